// Stands in for GoKit's TweenConfig (the fluent description of a tween), AbstractTweenProperty (the base of every
// animated property, built in or the game's own), the built-in properties and GoSpline. Written from the game's calls.
//
// AbstractTweenProperty, the contract for the game's own SolvaraGoKit*TweenProperty classes:
//  - The constructor takes the end value (or offset) and hands `isRelative` to base(isRelative).
//  - A Tween works on its own shallow copy (MemberwiseClone) of each property passed to
//    TweenConfig.addTweenProperty, so one config may serve many tweens; keep run state in fields set below.
//  - validateTarget(object target): false drops the property for that target (default: true).
//  - init(Tween owner): called once when the tween is made; `_ownerTween` is set (base.init), its `target` is the
//    object given to Go.to/Go.from/new Tween (e.g. a tk2dBaseSprite, a tk2dTextMesh or a Transform).
//  - prepareForUse(): called once, when the tween first passes its delay; read the target's current value as the
//    start, work out the end (`_isRelative`: start + value), then call swapForFrom(ref start, ref end), which swaps
//    them for a Go.from tween.
//  - tick(float totalElapsedTime): called each frame with the time into the current run (0..duration; loops and
//    ping-pong already folded in); set the target to start + (end - start) * easedFraction(totalElapsedTime).
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class AbstractTweenProperty
{
	protected bool _isRelative;
	protected Tween _ownerTween;

	protected AbstractTweenProperty(bool isRelative = false) { _isRelative = isRelative; }

	public virtual bool validateTarget(object target) { return true; }
	public virtual void init(Tween owner) { _ownerTween = owner; }
	public abstract void prepareForUse();
	public abstract void tick(float totalElapsedTime);

	// 0 at the start of a run, 1 at its end, shaped by the tween's ease type (may overshoot for Back/Elastic/Punch).
	protected float easedFraction(float totalElapsedTime)
	{
		float d = _ownerTween.duration;
		return d > 0f ? _ownerTween.easeFunction(Math.Min(totalElapsedTime, d), 0f, 1f, d) : 1f;
	}

	protected void swapForFrom<T>(ref T start, ref T end)
	{
		if (!_ownerTween.isFrom) return;
		T s = start;
		start = end;
		end = s;
	}

	internal AbstractTweenProperty copy() { return (AbstractTweenProperty)MemberwiseClone(); }

	// The transform a built-in property moves: the target itself, or the transform of a component or game object.
	internal static Transform transformOf(object target)
	{
		var c = target as Component;
		if (c != null) return c.transform;
		var g = target as GameObject;
		return g != null ? g.transform : null;
	}
}

public class TweenConfig
{
	internal readonly List<AbstractTweenProperty> tweenProperties = new List<AbstractTweenProperty>();
	internal float delay;
	internal int iterations = 1;
	internal LoopType loopType;
	internal EaseType easeType = EaseType.Linear;
	internal bool isFrom;
	internal Action<AbstractTween> onCompleteHandler, onStartHandler;

	public TweenConfig addTweenProperty(AbstractTweenProperty property)
	{
		tweenProperties.Add(property);
		return this;
	}

	public TweenConfig position(Vector3 endValue, bool isRelative = false)
	{
		return addTweenProperty(new Vector3TweenProperty(endValue, isRelative, t => transformOf(t).position, (t, v) => transformOf(t).position = v));
	}

	public TweenConfig localPosition(Vector3 endValue, bool isRelative = false)
	{
		return addTweenProperty(new Vector3TweenProperty(endValue, isRelative, t => transformOf(t).localPosition, (t, v) => transformOf(t).localPosition = v));
	}

	// On a tk2d sprite or text mesh target this is the widget's own scale, else the transform's local scale.
	public TweenConfig scale(Vector3 endValue, bool isRelative = false)
	{
		return addTweenProperty(new Vector3TweenProperty(endValue, isRelative, getScale, setScale));
	}

	public TweenConfig scale(float endValue, bool isRelative = false) { return scale(new Vector3(endValue, endValue, endValue), isRelative); }

	public TweenConfig localRotation(Vector3 endValue, bool isRelative = false) { return localEulerAngles(endValue, isRelative); }

	public TweenConfig localEulerAngles(Vector3 endValue, bool isRelative = false)
	{
		return addTweenProperty(new Vector3TweenProperty(endValue, isRelative, t => transformOf(t).localEulerAngles, (t, v) => transformOf(t).localEulerAngles = v));
	}

	public TweenConfig positionPath(GoSpline path, bool isRelative = false, LookAtType lookAtType = LookAtType.None)
	{
		return addTweenProperty(new PositionPathTweenProperty(path, isRelative));
	}

	public TweenConfig shake(Vector3 shakeMagnitude, ShakeType shakeType = ShakeType.Position, int frameMod = 1, bool useLocalProperties = false)
	{
		return addTweenProperty(new ShakeTweenProperty(shakeMagnitude, frameMod, useLocalProperties));
	}

	public TweenConfig setDelay(float seconds) { delay = seconds; return this; }
	public TweenConfig setEaseType(EaseType type) { easeType = type; return this; }
	public TweenConfig setIterations(int count, LoopType type = LoopType.RestartFromBeginning)
	{
		iterations = count;
		loopType = type;
		return this;
	}
	public TweenConfig onComplete(Action<AbstractTween> handler) { onCompleteHandler = handler; return this; }
	public TweenConfig onStart(Action<AbstractTween> handler) { onStartHandler = handler; return this; }

	static Transform transformOf(object target) { return AbstractTweenProperty.transformOf(target); }

	static Vector3 getScale(object t)
	{
		if (t is tk2dBaseSprite) return ((tk2dBaseSprite)t).scale;
		if (t is tk2dTextMesh) return ((tk2dTextMesh)t).scale;
		return transformOf(t).localScale;
	}

	static void setScale(object t, Vector3 v)
	{
		if (t is tk2dBaseSprite) ((tk2dBaseSprite)t).scale = v;
		else if (t is tk2dTextMesh) ((tk2dTextMesh)t).scale = v;
		else transformOf(t).localScale = v;
	}
}

// A Vector3 on the target, read and written through the given accessors.
sealed class Vector3TweenProperty : AbstractTweenProperty
{
	readonly Vector3 _value;
	readonly Func<object, Vector3> _get;
	readonly Action<object, Vector3> _set;
	Vector3 _start, _end;

	public Vector3TweenProperty(Vector3 value, bool isRelative, Func<object, Vector3> get, Action<object, Vector3> set) : base(isRelative)
	{
		_value = value;
		_get = get;
		_set = set;
	}

	public override void prepareForUse()
	{
		_start = _get(_ownerTween.target);
		_end = _isRelative ? _start + _value : _value;
		swapForFrom(ref _start, ref _end);
	}

	public override void tick(float totalElapsedTime)
	{
		_set(_ownerTween.target, _start + (_end - _start) * easedFraction(totalElapsedTime));
	}
}

// Moves the transform's position along the spline (relative: offset by where it started).
sealed class PositionPathTweenProperty : AbstractTweenProperty
{
	readonly GoSpline _path;
	Vector3 _offset;

	public PositionPathTweenProperty(GoSpline path, bool isRelative) : base(isRelative) { _path = path; }

	public override void prepareForUse() { _offset = _isRelative ? transformOf(_ownerTween.target).position : Vector3.zero; }

	public override void tick(float totalElapsedTime)
	{
		float f = easedFraction(totalElapsedTime);
		transformOf(_ownerTween.target).position = _offset + _path.getPointOnPath(_ownerTween.isFrom ? 1f - f : f);
	}
}

// Jolts the position by up to the magnitude every frameMod frames, fading as the eased time runs out, and puts it
// back at the end.
sealed class ShakeTweenProperty : AbstractTweenProperty
{
	readonly Vector3 _magnitude;
	readonly int _frameMod;
	readonly bool _local;
	Vector3 _origin;
	int _frame;

	public ShakeTweenProperty(Vector3 magnitude, int frameMod, bool local)
	{
		_magnitude = magnitude;
		_frameMod = Math.Max(frameMod, 1);
		_local = local;
	}

	public override void prepareForUse() { _origin = get(); }

	public override void tick(float totalElapsedTime)
	{
		if (totalElapsedTime >= _ownerTween.duration)
		{
			set(_origin);
			return;
		}
		if (_frame++ % _frameMod != 0) return;
		float strength = 1f - easedFraction(totalElapsedTime);
		set(_origin + Vector3.Scale(_magnitude, new Vector3(jolt(), jolt(), jolt())) * strength);
	}

	// Its own random numbers, so shakes leave the game's random sequence alone.
	static readonly System.Random _random = new System.Random(7);
	static float jolt() { return (float)_random.NextDouble() * 2f - 1f; }

	Vector3 get() { Transform t = transformOf(_ownerTween.target); return _local ? t.localPosition : t.position; }
	void set(Vector3 v)
	{
		Transform t = transformOf(_ownerTween.target);
		if (_local) t.localPosition = v;
		else t.position = v;
	}
}

// A path through its nodes (Catmull-Rom between each pair, the end nodes repeated).
public class GoSpline
{
	public Vector3[] nodes;

	public GoSpline(Vector3[] nodes) { this.nodes = nodes; }

	internal Vector3 getPointOnPath(float t)
	{
		int last = nodes.Length - 1;
		if (last <= 0) return last == 0 ? nodes[0] : Vector3.zero;
		float s = Mathf.Clamp01(t) * last;
		int i = Math.Min((int)s, last - 1);
		float u = s - i;
		Vector3 p0 = nodes[Math.Max(i - 1, 0)], p1 = nodes[i], p2 = nodes[i + 1], p3 = nodes[Math.Min(i + 2, last)];
		return 0.5f * (2f * p1 + (p2 - p0) * u + (2f * p0 - 5f * p1 + 4f * p2 - p3) * (u * u) + (3f * p1 - p0 - 3f * p2 + p3) * (u * u * u));
	}
}
