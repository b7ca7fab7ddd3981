// Plain stand-in for the Mixpanel SDK: an analytics service is not rebuilt. It accepts the calls.
using System.Collections.Generic;

public static class Mixpanel
{
	public static string Token { get; set; }
	public static string DistinctID { get; set; }

	public static void SendEvent(string eventName, string[] propertyNames, params object[] values) { }

	public static void SendProfile(string operation, Dictionary<string, object> properties) { }
}
