// Stands in for GoKit's Go (the tween manager) and its enums: Go.to/from start a tween at once, and a driver
// component that Go adds on demand (kept across scene loads) advances every running tween once a frame over the
// engine's simulated time. Written from the game's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum TweenState { Running, Paused, Complete, Destroyed }
public enum UpdateType { Update, TimeScaleIndependentUpdate }
public enum LoopType { RestartFromBeginning, PingPong }
public enum ShakeType { Position }
public enum LookAtType { None }

public class Go : MonoBehaviour
{
	static Go _instance;
	// Every tween that Go.to/from made or that was played; those inside a flow or chain are advanced by it.
	static readonly List<AbstractTween> _tweens = new List<AbstractTween>();

	public static UpdateType defaultUpdateType = UpdateType.Update;

	// The driver if it is alive (null before the first tween and after it was destroyed).
	public static Go reference { get { return _instance; } }

	public static Tween to(object target, float duration, TweenConfig config)
	{
		var tween = new Tween(target, duration, config);
		tween.play();
		return tween;
	}

	public static Tween from(object target, float duration, TweenConfig config)
	{
		config.isFrom = true;
		return to(target, duration, config);
	}

	// The tweens on this target that Go holds; with traverseCollections also those inside its flows and chains.
	public static List<Tween> tweensWithTarget(object target, bool traverseCollections = false)
	{
		var found = new List<Tween>();
		foreach (AbstractTween t in _tweens) collect(t, target, traverseCollections, found);
		return found;
	}

	public static void killAllTweensWithTarget(object target)
	{
		foreach (Tween tween in tweensWithTarget(target, true)) tween.destroy();
	}

	static void collect(AbstractTween t, object target, bool deep, List<Tween> found)
	{
		var tween = t as Tween;
		if (tween != null && ReferenceEquals(tween.target, target) && !found.Contains(tween)) found.Add(tween);
		var flow = t as TweenFlow;
		if (flow != null && deep)
			foreach (TweenFlow.Item item in flow._items) collect(item.tween, target, true, found);
	}

	internal static void addTween(AbstractTween tween)
	{
		if (!_instance)
		{
			var go = new GameObject("GoKit");
			DontDestroyOnLoad(go);
			_instance = go.AddComponent<Go>();
		}
		if (!_tweens.Contains(tween)) _tweens.Add(tween);
	}

	internal static void removeTween(AbstractTween tween) { _tweens.Remove(tween); }

	void Update()
	{
		foreach (AbstractTween tween in _tweens.ToArray())
		{
			if (tween._parent != null || tween.state != TweenState.Running) continue;
			try
			{
				tween.update(tween.updateType == UpdateType.TimeScaleIndependentUpdate ? Time.unscaledDeltaTime : Time.deltaTime);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				tween.destroy();
			}
		}
	}

	void OnDestroy()
	{
		if (_instance != this) return;
		_instance = null;
		_tweens.Clear();
	}
}
