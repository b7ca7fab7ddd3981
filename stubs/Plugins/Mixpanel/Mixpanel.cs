// Plain stand-in for the Mixpanel SDK: an analytics service is not rebuilt. It accepts the calls and keeps the
// events and profile updates it was given in Mixpanel.Sent (the last 1000).
using System.Collections.Generic;
using System.Linq;

public static class Mixpanel
{
	internal static readonly List<string> Sent = new List<string>();

	public static string Token { get; set; }
	public static string DistinctID { get; set; }

	public static void SendEvent(string eventName, string[] propertyNames, params object[] values)
	{
		var pairs = (propertyNames ?? new string[0]).Select((n, i) => n + "=" + (values != null && i < values.Length ? values[i] : null));
		Add("event " + eventName + " " + string.Join(",", pairs));
	}

	public static void SendProfile(string operation, Dictionary<string, object> properties)
	{
		Add("profile " + operation + " " + string.Join(",", (properties ?? new Dictionary<string, object>()).Select(kv => kv.Key + "=" + kv.Value)));
	}

	static void Add(string entry)
	{
		if (Sent.Count >= 1000) Sent.RemoveAt(0);
		Sent.Add((DistinctID ?? "") + " " + entry);
	}
}
