// Stands in for 2D Toolkit's input side: tk2dUIItem (a pressable item and its events, with this game's additions
// OnDownAndHold and DeleteOnClickEvents), tk2dUIManager (with the game's Gettk2dUICameraForControl, ResultTouch
// and HitUIItem), tk2dUICamera and tk2dUITouch. Written from the game's calls. There is no touch screen: the
// Player (and the game's own SimulateClick calls) press items directly.
//  - SimulateClick(): OnDown, then OnUp, OnClick, OnClickUIItem, OnRelease; IsPressed reads true until the end of
//    the next frame, so code that waits for a press and then a release sees both.
//  - SimulatePress() / SimulateRelease(): a press held over frames (OnDownAndHold each frame while held).
using System;
using UnityEngine;

public class tk2dUIItem : MonoBehaviour
{
	public event Action OnDown, OnUp, OnClick, OnRelease, OnDownAndHold;
	public event Action<tk2dUIItem> OnClickUIItem;

	bool _held;
	int _clickFrame = int.MinValue;

	internal bool held { get { return _held && this; } }
	public bool IsPressed { get { return _held || (_clickFrame != int.MinValue && Time.frameCount - _clickFrame <= 1); } }

	public void SimulateClick()
	{
		_clickFrame = Time.frameCount;
		SimulatePress();
		SimulateRelease();
	}

	public void SimulatePress()
	{
		if (_held) return;
		_held = true;
		tk2dUIManager.Instance.HitUIItem = this;
		if (OnDown != null) OnDown();
	}

	public void SimulateRelease()
	{
		if (!_held) return;
		_held = false;
		if (OnUp != null) OnUp();
		if (OnClick != null) OnClick();
		if (OnClickUIItem != null) OnClickUIItem(this);
		if (OnRelease != null) OnRelease();
	}

	public void DeleteOnClickEvents()
	{
		OnClick = null;
		OnClickUIItem = null;
	}

	void Update()
	{
		if (_held && OnDownAndHold != null) OnDownAndHold();
	}

	void OnDisable()
	{
		_held = false;
	}
}

public struct tk2dUITouch
{
	public Vector2 position;
	public tk2dUITouch(Vector2 position) { this.position = position; }
}

public class tk2dUICamera : MonoBehaviour { }

public class tk2dUIManager : MonoBehaviour
{
	static tk2dUIManager _instance;
	public static tk2dUIManager Instance { get { return tk2dStandIn.single(ref _instance, "tk2dUIManager"); } }

	// False while the game blocks input; the Player does not tap then.
	public bool InputEnabled { get; set; } = true;
	tk2dUIItem _hit;
	// The item under the pointer: the one being pressed, while it is held.
	public tk2dUIItem HitUIItem { get { return _hit != null && _hit.held ? _hit : null; } internal set { _hit = value; } }
	public tk2dUITouch ResultTouch { get { return new tk2dUITouch(Input.mousePosition); } }

	// All controls are seen through the main camera.
	public Camera GetUICameraForControl(GameObject control) { return Camera.main; }

	public tk2dUICamera Gettk2dUICameraForControl(GameObject control)
	{
		Camera cam = GetUICameraForControl(control);
		GameObject holder = cam ? cam.gameObject : gameObject;
		return holder.GetComponent<tk2dUICamera>() ?? holder.AddComponent<tk2dUICamera>();
	}
}

// Finds the one live instance of a manager, or makes it on its own object kept across scene loads.
static class tk2dStandIn
{
	internal static T single<T>(ref T cache, string name) where T : Component
	{
		if ((UnityEngine.Object)cache != null) return cache;
		cache = UnityEngine.Object.FindObjectOfType<T>();
		if ((UnityEngine.Object)cache != null) return cache;
		var go = new GameObject(name);
		UnityEngine.Object.DontDestroyOnLoad(go);
		return cache = go.AddComponent<T>();
	}
}
