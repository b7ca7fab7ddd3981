using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Runs an action later: once its condition holds, or once a delay of game time has passed.
/// Conditions are checked once a frame, from the next frame on.
/// </summary>
public static class ContinuationManager
{
	public static void Add(Func<bool> condition, Action action)
	{
		Job.Make(WaitUntilCoroutine(condition, action));
	}

	public static void Add(float delay, Action action)
	{
		float dueTime = Time.time + delay;
		Add(() => Time.time >= dueTime, action);
	}

	static IEnumerator WaitUntilCoroutine(Func<bool> condition, Action action)
	{
		do
		{
			yield return null;
		}
		while (!condition());
		action();
	}
}
