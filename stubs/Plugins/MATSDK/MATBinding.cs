// Plain stand-in for the MobileAppTracking SDK (MATSDK.MATBinding, MATEvent): an analytics service is not rebuilt.
// It accepts the calls, keeps its settings and what it measured in MATBinding.Sent (the last 1000).
using System.Collections.Generic;

namespace MATSDK
{
	public class MATEvent
	{
		public string name;
		public string attribute1;
	}

	public static class MATBinding
	{
		internal static readonly List<string> Sent = new List<string>();
		internal static string AdvertiserId, PackageName, UserId, UserName, FacebookUserId, GoogleAdvertisingId;

		public static void Init(string advertiserId, string conversionKey) { AdvertiserId = advertiserId; }
		public static void SetPackageName(string packageName) { PackageName = packageName; }
		public static void SetUserId(string userId) { UserId = userId; }
		public static void SetUserName(string userName) { UserName = userName; }
		public static void SetFacebookUserId(string facebookUserId) { FacebookUserId = facebookUserId; }
		public static void SetGoogleAdvertisingId(string advertisingId, bool limitAdTracking) { GoogleAdvertisingId = advertisingId; }
		public static void MeasureSession() { Add("session"); }
		public static void MeasureEvent(MATEvent matEvent) { Add("event " + matEvent.name + " " + matEvent.attribute1); }

		static void Add(string entry)
		{
			if (Sent.Count >= 1000) Sent.RemoveAt(0);
			Sent.Add((UserId ?? "") + " " + entry);
		}
	}
}
