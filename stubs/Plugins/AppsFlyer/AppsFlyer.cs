// Plain stand-in for the AppsFlyer SDK (install attribution): an analytics service is not rebuilt. It accepts the
// calls and keeps its settings.
using System.Collections.Generic;

public static class AppsFlyer
{
	internal static string DevKey, AppId, CustomerUserId;

	public static void setAppsFlyerKey(string key) { DevKey = key; }
	public static void setAppID(string appId) { AppId = appId; }
	public static void setCustomerUserID(string id) { CustomerUserId = id; }

	// There is no attribution here: the conversion data callback is never called.
	public static void loadConversionData(string callbackObject, string callbackMethod) { }

	public static void trackAppLaunch() { }

	public static void trackRichEvent(string eventName, Dictionary<string, string> values) { }
}
