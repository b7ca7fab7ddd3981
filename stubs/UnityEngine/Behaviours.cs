// Stands in for Unity's MonoBehaviour (coroutines; the messages Awake/Start/Update... are found by reflection in
// StandIn/Engine.cs), Transform (hierarchy, local/world position, rotation, scale) and the coroutine yield types.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal bool _awoken, _started, _onEnabled, _startQueued;
		internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var co = new Coroutine(this, routine);
			if (!_go.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				co.done = true;
				return co;
			}
			_coroutines.Add(co);
			Engine.Step(co, Coroutine.Phase.Frame);
			return co;
		}
		public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
		public void StopCoroutine(IEnumerator routine)
		{
			foreach (Coroutine c in _coroutines.ToArray())
				if (c.Root == routine) c.Stop();
		}
		public void StopAllCoroutines()
		{
			foreach (Coroutine c in _coroutines.ToArray()) c.Stop();
		}
	}

	public class YieldInstruction { }

	/// <summary>A running coroutine: a stack of IEnumerators and what the top one waits for.</summary>
	public sealed class Coroutine : YieldInstruction
	{
		internal enum Phase { Frame, Fixed, EndOfFrame }
		internal readonly MonoBehaviour owner;
		internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal readonly IEnumerator Root;
		internal object wait;
		internal int readyFrame;
		internal float readyTime;
		internal bool done;
		internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; Root = routine; stack.Push(routine); }
		internal void Stop() { done = true; owner._coroutines.Remove(this); }
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}
	public sealed class WaitForFixedUpdate : YieldInstruction { }
	public sealed class WaitForEndOfFrame : YieldInstruction { }

	public enum Space { World, Self }

	public class Transform : Component, IEnumerable
	{
		internal Transform _parent;
		internal readonly List<Transform> _children = new List<Transform>();
		Vector3 _lpos, _lscale = Vector3.one;
		Quaternion _lrot = Quaternion.identity;

		public Vector3 localPosition { get { return _lpos; } set { _lpos = value; } }
		public Quaternion localRotation { get { return _lrot; } set { _lrot = value; } }
		public Vector3 localScale { get { return _lscale; } set { _lscale = value; } }
		public Vector3 localEulerAngles { get { return _lrot.eulerAngles; } set { _lrot = Quaternion.Euler(value); } }

		public Vector3 position
		{
			get { return _parent == null ? _lpos : _parent.TransformPoint(_lpos); }
			set { _lpos = _parent == null ? value : _parent.InverseTransformPoint(value); }
		}
		public Quaternion rotation
		{
			get { return _parent == null ? _lrot : _parent.rotation * _lrot; }
			set { _lrot = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
		}
		public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
		public Vector3 lossyScale { get { return _parent == null ? _lscale : Vector3.Scale(_parent.lossyScale, _lscale); } }
		public Vector3 up { get { return rotation * Vector3.up; } }

		public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }
		public Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 s = lossyScale, v = Quaternion.Inverse(rotation) * (p - position);
			return new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);
		}

		/// <summary>Setting the parent keeps the world position, rotation and scale, as Unity does.</summary>
		public Transform parent { get { return _parent; } set { SetParent(value, true); } }
		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (p == _parent) return;
			bool wasActive = _go.activeInHierarchy;
			Vector3 wp = position, ws = lossyScale;
			Quaternion wr = rotation;
			if (_parent != null) _parent._children.Remove(this);
			_parent = p;
			if (p != null) p._children.Add(this);
			if (worldPositionStays)
			{
				position = wp; rotation = wr;
				Vector3 ps = p == null ? Vector3.one : p.lossyScale;
				_lscale = new Vector3(ps.x != 0 ? ws.x / ps.x : ws.x, ps.y != 0 ? ws.y / ps.y : ws.y, ps.z != 0 ? ws.z / ps.z : ws.z);
			}
			if (wasActive != _go.activeInHierarchy) Engine.RefreshTree(_go);
		}
		public Transform root { get { return _parent == null ? this : _parent.root; } }
		public IEnumerator GetEnumerator() { return _children.ToArray().GetEnumerator(); }

		public void Translate(Vector3 v, Space space) { position += space == Space.Self ? rotation * v : v; }
		public void Translate(float x, float y, float z) { Translate(new Vector3(x, y, z), Space.Self); }
		public void Translate(float x, float y, float z, Space space) { Translate(new Vector3(x, y, z), space); }
		public void Rotate(Vector3 euler) { Rotate(euler, Space.Self); }
		public void Rotate(Vector3 euler, Space space)
		{
			Quaternion q = Quaternion.Euler(euler);
			if (space == Space.Self) _lrot = _lrot * q; else rotation = q * rotation;
		}
	}
}
