using System;
using System.Collections;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// One call of a service to the game's web server, in the form the services share: the request's
/// parameters go AES-encrypted in "data" beside their "iv"; the reply comes back encrypted with the
/// same iv, or as "error: ..." text when the server refuses. A reply's account fields (the server's
/// books of currencies, the units it created or removed) are copied into the local user and saved
/// before the caller's callback runs.
/// </summary>
public static class ServerCall
{
	/// <summary>
	/// The account fields any reply may carry; each service's reply class derives from it.
	/// </summary>
	public class Reply
	{
		public UserCurrencies Currencies;
		public UserUnitData[] NewUnits;
		public string[] RemovedUnits;
	}

	/// <summary>
	/// Posts to the endpoint; onDone gets the reply, or null and the server's message when it
	/// refused. Network failures are repeated, behind a retry dialog when dialogOnFailure is set.
	/// </summary>
	public static void Send<T>(string php, Hashtable data, Action<T, string> onDone, bool dialogOnFailure = false) where T : Reply
	{
		UserData user = SolvaraMonoSingleton<PersistentDataController>.Instance.User;

		WWWForm form = new WWWForm();
		string iv = SolvaraAES.Instance.GenerateEncryptionVectorString();
		form.AddField("iv", iv);
		form.AddField("build", GameGlobals.Build.ToString());
		form.AddField("restarts", user.RestartVersion);
		if (!string.IsNullOrEmpty(user.MongoId))
		{
			form.AddField("user", user.MongoId);
		}

		if (data == null)
		{
			data = new Hashtable();
		}
		// Stamina and arena tickets come back with time on the client, so the server keeps the
		// values the client last counted.
		data["regen"] = new int[] { user.Currencies.Stamina, user.Currencies.LastStamRegen, user.Currencies.ArenaTickets, user.Currencies.LastArenaTicketsRefresh };
		form.AddField("data", SolvaraAES.Instance.Encrypt(JsonConvert.SerializeObject(data), iv));

		string url = GameGlobals.WebServerAddr + php;
		Func<WWW, bool> handler = (www) =>
		{
			if (www.error != null)
			{
				Debug.LogError("WWW call to [" + www.url + "] resulted in error [" + www.error + "]!");
				return false;
			}
			if (www.text.StartsWith("error:"))
			{
				Debug.LogWarning("WWW call to [" + www.url + "] was refused [" + www.text + "]");
				if (onDone != null)
				{
					onDone(null, www.text.Substring(6).Trim());
				}
				return true;
			}

			T reply;
			try
			{
				string ret = SolvaraAES.Instance.Decrypt(www.text, iv);
				if (Debug.isDebugBuild)
				{
					Debug.Log(php + ": " + ret);
				}
				reply = JsonConvert.DeserializeObject<T>(ret);
			}
			catch (Exception ex)
			{
				Debug.LogError(ex.Message);
				return false;
			}
			if (reply == null)
			{
				return false;
			}

			Apply(reply);
			if (onDone != null)
			{
				onDone(reply, null);
			}
			return true;
		};

		if (dialogOnFailure)
		{
			WWWUtility.DialogIfUnsucessfulJob(url, form, true, false, handler);
		}
		else
		{
			WWWUtility.RepeatIfUnsucessfulJob(url, form, handler);
		}
	}

	static void Apply(Reply reply)
	{
		UserData user = SolvaraMonoSingleton<PersistentDataController>.Instance.User;
		if (reply.Currencies == null && reply.NewUnits == null && reply.RemovedUnits == null)
		{
			return;
		}

		if (reply.Currencies != null)
		{
			UserCurrencies c = user.Currencies;
			c.ValorPoints = reply.Currencies.ValorPoints;
			c.Stamina = reply.Currencies.Stamina;
			c.LastStamRegen = reply.Currencies.LastStamRegen;
			c.ArenaTickets = reply.Currencies.ArenaTickets;
			c.LastArenaTicketsRefresh = reply.Currencies.LastArenaTicketsRefresh;
			c.BoxSpace = reply.Currencies.BoxSpace;
			// The three properties raise OnCurrenciesUpdated when they change, after the fields above.
			c.Orbs = reply.Currencies.Orbs;
			c.Gems = reply.Currencies.Gems;
			c.Coins = reply.Currencies.Coins;
		}
		if (reply.RemovedUnits != null)
		{
			user.Units.RemoveAll((u) => Array.IndexOf(reply.RemovedUnits, u.MongoId) >= 0);
		}
		if (reply.NewUnits != null)
		{
			user.Units.AddRange(reply.NewUnits);
		}
		SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
	}
}
