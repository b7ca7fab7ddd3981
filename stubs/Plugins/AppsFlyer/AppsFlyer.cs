// Plain stand-in for the AppsFlyer SDK (install attribution): an analytics service is not rebuilt. It accepts the
// calls, keeps its settings and the events it was given in AppsFlyer.Sent (the last 1000).
using System.Collections.Generic;
using System.Linq;

public static class AppsFlyer
{
	internal static readonly List<string> Sent = new List<string>();
	internal static string DevKey, AppId, CustomerUserId;

	public static void setAppsFlyerKey(string key) { DevKey = key; }
	public static void setAppID(string appId) { AppId = appId; }
	public static void setCustomerUserID(string id) { CustomerUserId = id; }

	// There is no attribution here: the conversion data callback is never called.
	public static void loadConversionData(string callbackObject, string callbackMethod) { Add("conversion data to " + callbackObject + "." + callbackMethod); }

	public static void trackAppLaunch() { Add("launch"); }

	public static void trackRichEvent(string eventName, Dictionary<string, string> values)
	{
		Add("event " + eventName + " " + string.Join(",", (values ?? new Dictionary<string, string>()).Select(kv => kv.Key + "=" + kv.Value)));
	}

	static void Add(string entry)
	{
		if (Sent.Count >= 1000) Sent.RemoveAt(0);
		Sent.Add((CustomerUserId ?? "") + " " + entry);
	}
}
