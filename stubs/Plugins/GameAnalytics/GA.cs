// Plain stand-in for the GameAnalytics SDK (namespace GA, GA_User, GA_Queue): an analytics service is not rebuilt.
// It accepts the calls.

namespace GA
{
	public static class API
	{
		public static class Design
		{
			public static void NewEvent(string eventName) { }
		}

		public static class GenericInfo
		{
			public static void SetSessionUUID(string sessionUUID) { }
		}

		public static class User
		{
			// The gender and the user's details in the order the game gives them (most are null).
			public static void NewUser(GA_User.Gender gender, params string[] details) { }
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
	public static void ForceSubmit() { }
}
