using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The local notifications that tell the player stamina or arena tickets are full again. There
/// is no device here to show them, so the queued ones are kept in Scheduled (message and time
/// due) and logged; queueing one again replaces the earlier. While the player has turned
/// notifications off, queueing one only cancels the earlier.
/// </summary>
public static class SolvaraLocalNotification
{
	private const string LIVES_FULL = "Your stamina is full. Time to battle!";
	private const string ARENA_LIVES_FULL = "Your Arena Tickets are full. Time to battle!";

	public static readonly Dictionary<string, DateTime> Scheduled = new Dictionary<string, DateTime>();

	public static void QueueLivesFullLocalNotification(int secondsFromNow)
	{
		Queue(LIVES_FULL, secondsFromNow);
	}

	public static void EmptyLivesFullLocalNotification()
	{
		Cancel(LIVES_FULL);
	}

	public static void QueueArenaLivesFullLocalNotification(int secondsFromNow)
	{
		Queue(ARENA_LIVES_FULL, secondsFromNow);
	}

	public static void EmptyArenaLivesFullLocalNotification()
	{
		Cancel(ARENA_LIVES_FULL);
	}

	private static void Queue(string message, int secondsFromNow)
	{
		if (!SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.NotificationOn)
		{
			Cancel(message);
			return;
		}
		Scheduled[message] = DateTime.UtcNow.AddSeconds(secondsFromNow);
		Debug.Log("Local notification in " + secondsFromNow + " s: " + message);
	}

	private static void Cancel(string message)
	{
		if (Scheduled.Remove(message))
			Debug.Log("Local notification cancelled: " + message);
	}
}
