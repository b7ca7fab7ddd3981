// Plain stand-in for the Facebook sign-in service (the plug-in's login, Graph "me", invitable friends, app requests
// and share), for the game's own wrapper SolvaraFacebook. A sign-in service is not rebuilt: it signs in the user named
// by the call or by the setting FACEBOOK_USER ("id:name"); with neither, sign-in fails. Everything answers in a
// later frame (inside a frame, on the main thread), through the callback or the FacebookManager events.
//
// API (namespace Prime31):
//   bool FacebookSignIn.IsLoggedIn; FacebookMeResult FacebookSignIn.Me (null until signed in)
//   Login(string user = null)  user "id:name", else FACEBOOK_USER → FacebookManager.sessionOpenedEvent,
//                              or loginFailedEvent(P31Error) when no user is named
//   Logout()
//   GetMe(Action<string error, FacebookMeResult me>)                      error "Not logged in" when signed out
//   GetInvitableFriends(Action<string error, string json>)               Graph-shaped JSON:
//       {"data":[{"id":"..","name":"..","picture":{"data":{"url":""}}}]} from FACEBOOK_FRIENDS ("id:name,id:name"),
//       else an empty list; there are no pictures (url is empty)
//   SendAppRequest(string message, string[] to) → dialogCompletedWithUrlEvent({"request":"<n>","to":[ids sent]}),
//                                                 or dialogFailedEvent(P31Error) when signed out; kept in SentRequests
//   Share(string message) → dialogCompletedWithUrlEvent({"post_id":"<id>_<n>"}), or dialogFailedEvent when signed
//                           out; kept in Shared
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class FacebookMeResult
{
	public string id;
	public string name;
}

namespace Prime31
{
	public static class FacebookSignIn
	{
		public static readonly List<string[]> SentRequests = new List<string[]>();
		public static readonly List<string> Shared = new List<string>();

		public static FacebookMeResult Me { get; private set; }
		public static bool IsLoggedIn { get { return Me != null; } }

		public static void Login(string user = null)
		{
			user = user ?? Environment.GetEnvironmentVariable("FACEBOOK_USER");
			FacebookMeResult me = string.IsNullOrEmpty(user) ? null : Parse(user);
			Later(() =>
			{
				Me = me;
				if (me == null) FacebookManager.LoginFailed(new P31Error("No Facebook user: none named by the call or FACEBOOK_USER"));
				else FacebookManager.SessionOpened();
			});
		}

		public static void Logout()
		{
			Me = null;
		}

		public static void GetMe(Action<string, FacebookMeResult> completion)
		{
			Later(() => completion(IsLoggedIn ? null : "Not logged in", Me));
		}

		public static void GetInvitableFriends(Action<string, string> completion)
		{
			Later(() =>
			{
				if (!IsLoggedIn) { completion("Not logged in", null); return; }
				string setting = Environment.GetEnvironmentVariable("FACEBOOK_FRIENDS") ?? "";
				var data = new JArray(setting.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(Parse)
					.Where(f => f.id != Me.id)
					.Select(f => new JObject { ["id"] = f.id, ["name"] = f.name, ["picture"] = new JObject { ["data"] = new JObject { ["url"] = "" } } }));
				completion(null, new JObject { ["data"] = data }.ToString(Newtonsoft.Json.Formatting.None));
			});
		}

		public static void SendAppRequest(string message, string[] to)
		{
			string[] ids = (to ?? new string[0]).ToArray();
			Later(() =>
			{
				if (!IsLoggedIn) { FacebookManager.DialogFailed(new P31Error("Not logged in")); return; }
				SentRequests.Add(ids);
				FacebookManager.DialogCompleted(new JObject { ["request"] = SentRequests.Count.ToString(), ["to"] = new JArray(ids) }.ToString(Newtonsoft.Json.Formatting.None));
			});
		}

		public static void Share(string message)
		{
			Later(() =>
			{
				if (!IsLoggedIn) { FacebookManager.DialogFailed(new P31Error("Not logged in")); return; }
				Shared.Add(message);
				FacebookManager.DialogCompleted(new JObject { ["post_id"] = Me.id + "_" + Shared.Count }.ToString(Newtonsoft.Json.Formatting.None));
			});
		}

		// "id:name"; a bare name is its own id.
		static FacebookMeResult Parse(string entry)
		{
			entry = entry.Trim();
			int colon = entry.IndexOf(':');
			return colon < 0 ? new FacebookMeResult { id = entry, name = entry }
				: new FacebookMeResult { id = entry.Substring(0, colon).Trim(), name = entry.Substring(colon + 1).Trim() };
		}

		static void Later(Action action)
		{
			FacebookDriver.Later(action);
		}
	}

	// Runs the sign-in stand-in's answers in the next frame; created on demand, kept across scene loads.
	internal class FacebookDriver : MonoBehaviour
	{
		static FacebookDriver instance;
		static readonly List<Action> queue = new List<Action>();

		internal static void Later(Action action)
		{
			queue.Add(action);
			if (instance != null) return;
			var go = new GameObject("FacebookStandIn");
			DontDestroyOnLoad(go);
			instance = go.AddComponent<FacebookDriver>();
		}

		void Update()
		{
			var now = queue.ToList();
			queue.Clear();
			foreach (var action in now) action();
		}
	}
}
