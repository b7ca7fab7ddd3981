using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Registers the device for the server's push notifications once the player's data is pulled: the
/// device token and whether the player wants notifications (the preference panel's toggle).
/// </summary>
public class NotificationService : SolvaraMonoSingleton<NotificationService>
{
	protected override void Awake()
	{
		base.Awake();
		DontDestroyOnLoad(this);
	}

	IEnumerator Start()
	{
		while (!SolvaraMonoSingleton<UserDataService>.Instance.IsUserDataPulled)
		{
			yield return null;
		}

		UserPreference pref = SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref;
		Hashtable data = new Hashtable();
		data["deviceToken"] = pref.DeviceToken;
		data["notificationOn"] = pref.NotificationOn;
		ServerCall.Send<ServerCall.Reply>("/userRegisterNotifications.php", data, null);
	}
}
