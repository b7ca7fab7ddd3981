// Plain stand-in for the MobileAppTracking SDK (MATSDK.MATBinding, MATEvent): an analytics service is not rebuilt.
// It accepts the calls and keeps its settings.

namespace MATSDK
{
	public class MATEvent
	{
		public string name;
		public string attribute1;
	}

	public static class MATBinding
	{
		internal static string AdvertiserId, PackageName, UserId, UserName, FacebookUserId, GoogleAdvertisingId;

		public static void Init(string advertiserId, string conversionKey) { AdvertiserId = advertiserId; }
		public static void SetPackageName(string packageName) { PackageName = packageName; }
		public static void SetUserId(string userId) { UserId = userId; }
		public static void SetUserName(string userName) { UserName = userName; }
		public static void SetFacebookUserId(string facebookUserId) { FacebookUserId = facebookUserId; }
		public static void SetGoogleAdvertisingId(string advertisingId, bool limitAdTracking) { GoogleAdvertisingId = advertisingId; }
		public static void MeasureSession() { }
		public static void MeasureEvent(MATEvent matEvent) { }
	}
}
