// Stands in for GoKit's tweens: AbstractTween (timing, loops, state, handlers), Tween (one target and its
// properties), TweenFlow (tweens inserted at start times) and TweenChain (tweens one after another).
// Written from the game's calls. A tween's time is its delay, then `iterations` runs of `duration` (-1: for ever).
// The running state is named three ways in the game: TweenState.Running, AbstractTween.State.Running and
// Tween.TweenState.Running; the last two are constants of the nested classes below, all of type TweenState.
using System;
using System.Collections.Generic;
using UnityEngine;
using TS = TweenState;

public abstract class AbstractTween
{
	public static class State
	{
		public const TS Running = TS.Running, Paused = TS.Paused, Complete = TS.Complete, Destroyed = TS.Destroyed;
	}

	public TS state { get; protected set; }
	public float duration { get; protected set; }
	public float delay { get; protected set; }
	public int iterations { get; protected set; }
	public LoopType loopType { get; protected set; }
	public UpdateType updateType { get; protected set; }
	public bool autoRemoveOnComplete = true;

	internal AbstractTween _parent;	// the flow or chain that advances this tween
	float _elapsed;
	bool _started, _completed, _forceComplete;
	Action<AbstractTween> _onComplete, _onStart;

	protected AbstractTween()
	{
		state = TS.Paused;
		iterations = 1;
		updateType = Go.defaultUpdateType;
	}

	internal float totalDuration { get { return delay + duration * Math.Max(iterations, 1); } }

	public void setOnCompleteHandler(Action<AbstractTween> onComplete) { _onComplete = onComplete; }
	public void setOnStartHandler(Action<AbstractTween> onStart) { _onStart = onStart; }

	public void play()
	{
		if (state == TS.Destroyed) return;
		if (state == TS.Complete)
		{
			restart(false);
			return;
		}
		state = TS.Running;
		if (_parent == null) Go.addTween(this);
	}

	public void pause() { if (state == TS.Running) state = TS.Paused; }

	public void restart(bool skipDelay = true)
	{
		if (state == TS.Destroyed) return;
		rewind();
		state = TS.Running;
		if (_parent == null) Go.addTween(this);
		goTo(skipDelay ? delay : 0f);
	}

	// Jumps to the end (of the first run, for an endless tween) and completes.
	public void complete()
	{
		if (state == TS.Destroyed || _completed) return;
		_forceComplete = true;
		goTo(totalDuration);
	}

	public virtual void destroy()
	{
		state = TS.Destroyed;
		Go.removeTween(this);
	}

	internal virtual void rewind()
	{
		_elapsed = 0f;
		_started = _completed = _forceComplete = false;
		if (state != TS.Destroyed) state = TS.Running;
	}

	internal void update(float deltaTime) { goTo(_elapsed + deltaTime); }

	// Shows the tween as it is `time` seconds after it started (delay included).
	internal void goTo(float time)
	{
		if (state == TS.Destroyed || _completed) return;
		_elapsed = time;
		if (time < delay) return;
		if (!_started)
		{
			_started = true;
			onStart();
			if (state == TS.Destroyed) return;
			if (_onStart != null) _onStart(this);
		}
		float t = time - delay, at;
		bool done = _forceComplete || (iterations >= 0 && t >= duration * iterations);
		if (done) at = loopType == LoopType.PingPong && iterations > 0 && iterations % 2 == 0 ? 0f : duration;
		else if (duration <= 0f) at = 0f;
		else
		{
			int run = (int)(t / duration);
			at = t - run * duration;
			if (loopType == LoopType.PingPong && run % 2 == 1) at = duration - at;
		}
		applyAt(at);
		if (!done || state == TS.Destroyed) return;
		_completed = true;
		state = TS.Complete;
		if (_onComplete != null) _onComplete(this);
		if (autoRemoveOnComplete && state == TS.Complete) Go.removeTween(this);
	}

	// Called once when the tween first passes its delay.
	protected virtual void onStart() { }
	// Sets the targets as they are `time` seconds into one run.
	protected abstract void applyAt(float time);

	protected void configure(TweenConfig config)
	{
		delay = config.delay;
		iterations = config.iterations;
		loopType = config.loopType;
		_onComplete = config.onCompleteHandler;
		_onStart = config.onStartHandler;
	}
}

public class Tween : AbstractTween
{
	public static class TweenState
	{
		public const TS Running = TS.Running, Paused = TS.Paused, Complete = TS.Complete, Destroyed = TS.Destroyed;
	}

	public object target { get; private set; }
	public bool isFrom { get; private set; }
	public EaseType easeType { get; private set; }
	internal readonly Func<float, float, float, float, float> easeFunction;
	readonly List<AbstractTweenProperty> _properties = new List<AbstractTweenProperty>();
	bool _prepared;

	public Tween(object target, float duration, TweenConfig config)
	{
		this.target = target;
		this.duration = duration;
		configure(config);
		isFrom = config.isFrom;
		easeType = config.easeType;
		easeFunction = GoEasing.get(config.easeType);
		foreach (AbstractTweenProperty p in config.tweenProperties)
		{
			if (!p.validateTarget(target)) continue;
			AbstractTweenProperty own = p.copy();
			own.init(this);
			_properties.Add(own);
		}
	}

	protected override void onStart()
	{
		if (isDead()) return;
		if (_prepared) return;
		_prepared = true;
		foreach (AbstractTweenProperty p in _properties) p.prepareForUse();
	}

	protected override void applyAt(float time)
	{
		if (isDead()) return;
		foreach (AbstractTweenProperty p in _properties) p.tick(time);
	}

	// A tween whose target object was destroyed ends with it.
	bool isDead()
	{
		if (target == null || (target is UnityEngine.Object && !(UnityEngine.Object)target))
		{
			destroy();
			return true;
		}
		return false;
	}
}

public class TweenFlow : AbstractTween
{
	internal struct Item { public float start; public AbstractTween tween; }
	internal readonly List<Item> _items = new List<Item>();

	public TweenFlow insert(float startTime, AbstractTween tween)
	{
		if (tween == null) return this;
		tween._parent = this;
		int i = _items.Count;
		while (i > 0 && _items[i - 1].start > startTime) i--;	// kept in start order, equal starts in insertion order
		_items.Insert(i, new Item { start = startTime, tween = tween });
		duration = Math.Max(duration, startTime + tween.totalDuration);
		return this;
	}

	protected override void applyAt(float time)
	{
		foreach (Item item in _items.ToArray())
			if (time >= item.start) item.tween.goTo(time - item.start);
	}

	internal override void rewind()
	{
		base.rewind();
		foreach (Item item in _items) item.tween.rewind();
	}

	public override void destroy()
	{
		base.destroy();
		foreach (Item item in _items) item.tween.destroy();
	}
}

public class TweenChain : TweenFlow
{
	public TweenChain append(AbstractTween tween)
	{
		insert(duration, tween);
		return this;
	}

	// Starts the chain again from the tween at this index.
	public void goToAndPlay(int index)
	{
		if (state == TS.Destroyed) return;
		rewind();
		state = TS.Running;
		if (_parent == null) Go.addTween(this);
		float start = index > 0 && index < _items.Count ? _items[index].start : 0f;
		for (int i = 0; i < index && i < _items.Count; i++) _items[i].tween.complete();
		goTo(delay + start);
	}
}
