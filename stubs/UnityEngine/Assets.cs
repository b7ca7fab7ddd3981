// Stands in for Unity's art and media objects (Renderer, Material, Texture, AudioClip,
// ParticleSystem, Animation, TrailRenderer, Camera): blanks that keep the values set on them; nothing is drawn or
// played. Particle systems play for duration + startLifetime of simulated time (1 s each unless set).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
	public class Renderer : Component
	{
		Material _material;
		public bool enabled { get; set; } = true;
		public Material material { get { return _material ?? (_material = new Material { name = name }); } set { _material = value; } }
	}

	public class TrailRenderer : Renderer { }

	public class Material : Object
	{
		public Texture mainTexture { get; set; }
		public Material() { }
	}

	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
	}

	public class Texture2D : Texture
	{
		public Texture2D() { }
		/// <summary>Reads the size from PNG or JPEG bytes; the pixels themselves are not kept.</summary>
		public bool LoadImage(byte[] data)
		{
			if (data == null || data.Length < 24) return false;
			if (data[0] == 0x89 && data[1] == 'P')
			{
				width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
				height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
				return true;
			}
			for (int i = 2; i + 8 < data.Length; i++)
				if (data[i] == 0xFF && (data[i + 1] == 0xC0 || data[i + 1] == 0xC2))
				{
					height = (data[i + 5] << 8) | data[i + 6];
					width = (data[i + 7] << 8) | data[i + 8];
					return true;
				}
			return false;
		}
	}

	public class AudioClip : Object
	{
		public float length { get; set; } = 1f;
	}

	public class ParticleSystem : Component
	{
		float _playedAt = -1f;
		bool _stopped = true;
		public float duration { get; set; } = 1f;
		public float startLifetime { get; set; } = 1f;
		public float startSize { get; set; } = 1f;
		public Color startColor { get; set; } = Color.white;
		public bool loop { get; set; }
		public int particleCount { get; private set; }
		public bool isPlaying
		{
			get { return !_stopped && gameObject.activeInHierarchy && (loop || Time.time - _playedAt < duration + startLifetime); }
		}
		public void Play() { Play(true); }
		public void Play(bool withChildren)
		{
			_playedAt = Time.time; _stopped = false;
			if (withChildren) foreach (ParticleSystem p in Children()) p.Play(false);
		}
		public void Stop() { Stop(true); }
		public void Stop(bool withChildren)
		{
			_stopped = true;
			if (withChildren) foreach (ParticleSystem p in Children()) p.Stop(false);
		}
		public void Clear() { Clear(true); }
		/// <summary>
		/// withChildren is ignored and only this system is emptied; in Unity, true also clears the
		/// child systems.
		/// </summary>
		public void Clear(bool withChildren) { particleCount = 0; }
		public void Emit(int count) { particleCount += count; }
		IEnumerable<ParticleSystem> Children()
		{
			foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) yield return p;
		}
	}

	public class AnimationState
	{
		public string name { get; internal set; }
		public float length { get; set; } = 1f;
		public float time { get; set; }
	}

	public class Animation : Behaviour
	{
		readonly Dictionary<string, AnimationState> _states = new Dictionary<string, AnimationState>();
		string _playing;
		float _playedAt;
		public AnimationState this[string name]
		{
			get
			{
				AnimationState s;
				if (!_states.TryGetValue(name, out s)) _states[name] = s = new AnimationState { name = name };
				return s;
			}
		}
		public AnimationClip clip { get; set; }
		public bool Play() { return Play(clip != null ? clip.name : "Default"); }
		/// <summary>
		/// Always returns true and makes a state for any name; Unity returns false when there is no
		/// such animation to play.
		/// </summary>
		public bool Play(string name) { _playing = name; _playedAt = Time.time - this[name].time; return true; }
	}

	public class AnimationClip : Object
	{
	}

	/// <summary>The main camera maps screen (0,0) bottom-left to world (-320,-568), one pixel to one world unit.</summary>
	public class Camera : Behaviour
	{
		static Camera _main;
		public static Camera main
		{
			get
			{
				if (_main == null)
				{
					_main = Engine.Find(typeof(Camera), true) as Camera;
					if (_main == null) _main = new GameObject("Main Camera").AddComponent<Camera>();
				}
				return _main;
			}
		}
		public Vector3 ScreenToWorldPoint(Vector3 p)
		{
			return new Vector3(p.x - Screen.width / 2f, p.y - Screen.height / 2f, p.z);
		}
		public Vector3 WorldToScreenPoint(Vector3 p)
		{
			return new Vector3(p.x + Screen.width / 2f, p.y + Screen.height / 2f, p.z);
		}
	}
}
