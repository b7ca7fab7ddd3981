// Plain stand-in for the GameAnalytics SDK (namespace GA, GA_User, GA_Queue): an analytics service is not rebuilt.
// It accepts the calls and keeps what they sent in GA_Queue.Sent (the last 1000 entries) until ForceSubmit.
using System.Collections.Generic;

namespace GA
{
	public static class API
	{
		public static class Design
		{
			public static void NewEvent(string eventName) { GA_Queue.Add("design " + eventName); }
		}

		public static class GenericInfo
		{
			public static void SetSessionUUID(string sessionUUID) { GA_Queue.Add("session " + (sessionUUID ?? "(new)")); }
		}

		public static class User
		{
			// The gender and the user's details in the order the game gives them (most are null).
			public static void NewUser(GA_User.Gender gender, params string[] details)
			{
				GA_Queue.Add("user " + gender + " " + string.Join("|", details ?? new string[0]));
			}
		}
	}

	public static class SettingsGA
	{
		// No device here, so no advertising id.
		public static string GetAdvertisingIDAndroid() { return string.Empty; }
	}
}

public static class GA_User
{
	public enum Gender { Unknown }
}

public static class GA_Queue
{
	internal static readonly List<string> Sent = new List<string>();
	internal static readonly List<string> Submitted = new List<string>();

	internal static void Add(string entry)
	{
		if (Sent.Count >= 1000) Sent.RemoveAt(0);
		Sent.Add(entry);
	}

	public static void ForceSubmit()
	{
		Submitted.AddRange(Sent);
		Sent.Clear();
		if (Submitted.Count > 1000) Submitted.RemoveRange(0, Submitted.Count - 1000);
	}
}
