// Stands in for 2D Toolkit's tk2dCamera, tk2dCameraAnchor and tk2dUIAudioManager (with this game's BGM members
// PlayBgm, FadeBgm, FadeBgmForSeconds, BgmClip and BgmOn). Written from the game's calls. The camera is the
// engine's main camera (1 world unit a pixel); the audio manager records what would play and plays nothing.
using System;
using UnityEngine;

public class tk2dCamera : MonoBehaviour
{
	static tk2dCamera _instance;

	// Lives on the main camera's object, so moving its transform moves the view.
	public static tk2dCamera Instance
	{
		get
		{
			if (_instance) return _instance;
			Camera cam = Camera.main;
			if (!cam) return tk2dStandIn.single(ref _instance, "tk2dCamera");
			return _instance = cam.GetComponent<tk2dCamera>() ?? cam.gameObject.AddComponent<tk2dCamera>();
		}
	}

	public Camera ScreenCamera { get { return Camera.main; } }

	// The screen's rectangle in world units.
	public Rect ScreenExtents
	{
		get
		{
			Camera cam = ScreenCamera;
			Vector3 lo = cam.ScreenToWorldPoint(Vector3.zero), hi = cam.ScreenToWorldPoint(new Vector3(Screen.width, Screen.height, 0f));
			return new Rect(lo.x, lo.y, hi.x - lo.x, hi.y - lo.y);
		}
	}
}

// Keeps its object offset from where it was anchored by AnchorOffsetPixels (1 pixel = 1 world unit).
public class tk2dCameraAnchor : MonoBehaviour
{
	Vector2 _offset, _applied;

	public Camera AnchorCamera { get; set; }
	public Vector2 AnchorOffsetPixels
	{
		get { return _offset; }
		set { _offset = value; ForceUpdateTransform(); }
	}

	public void ForceUpdateTransform()
	{
		transform.localPosition += (Vector3)(_offset - _applied);
		_applied = _offset;
	}
}

public class tk2dUIAudioManager : MonoBehaviour
{
	static tk2dUIAudioManager _instance;
	public static tk2dUIAudioManager Instance { get { return tk2dStandIn.single(ref _instance, "tk2dUIAudioManager"); } }

	public AudioClip BgmClip { get; private set; }
	public bool BgmOn { get; set; } = true;
	// The music's volume (0..1) as the fades leave it, and the last sound effect played.
	public float BgmVolume { get; private set; } = 1f;
	public AudioClip LastSound { get; private set; }

	float _fadeFrom, _fadeTo, _fadeStart, _fadeTime, _restoreAt = -1f, _restoreFade;
	bool _stopAfterFade;

	public void Play(AudioClip clip) { LastSound = clip; }

	public void PlayBgm(AudioClip clip)
	{
		BgmClip = clip;
		_restoreAt = -1f;
		fade(1f, 0f, false);
	}

	// Fades the music out over the seconds, then stops it.
	public void FadeBgm(float seconds) { fade(0f, seconds, true); }

	// Fades the music out over fadeSeconds, keeps it quiet for the seconds, then fades it back in.
	public void FadeBgmForSeconds(float seconds, float fadeSeconds)
	{
		fade(0f, fadeSeconds, false);
		_restoreAt = Time.realtimeSinceStartup + seconds;
		_restoreFade = fadeSeconds;
	}

	void fade(float to, float seconds, bool stop)
	{
		_fadeFrom = BgmVolume;
		_fadeTo = to;
		_fadeStart = Time.realtimeSinceStartup;
		_fadeTime = seconds;
		_stopAfterFade = stop;
		Update();
	}

	void Update()
	{
		float now = Time.realtimeSinceStartup;
		if (_restoreAt >= 0f && now >= _restoreAt)
		{
			_restoreAt = -1f;
			fade(1f, _restoreFade, false);
			return;
		}
		float f = _fadeTime > 0f ? Mathf.Clamp01((now - _fadeStart) / _fadeTime) : 1f;
		BgmVolume = Mathf.Lerp(_fadeFrom, _fadeTo, f);
		if (f >= 1f && _stopAfterFade)
		{
			_stopAfterFade = false;
			BgmClip = null;
		}
	}
}
