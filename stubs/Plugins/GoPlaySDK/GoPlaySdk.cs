// Plain stand-in for the GoPlay SDK (sign-in service): a sign-in service is not rebuilt. Its accounts (user name,
// password, e-mail, id) live in one file that every install on this machine reaches, as the service's books would:
// the setting GOPLAY_ACCOUNTS, by default goplay-accounts.json in the system temp folder. So a user registered on
// one install logs in on another, and ids are unique in the file. Results come as the OnLogin / OnRegister /
// OnLogOut events, raised in the SDK object's next Update (inside a frame).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace GoPlaySDK
{
	public enum Gender { Other }

	public interface IResult
	{
		bool Succeeded { get; }
		int ErrorCode { get; }
		string Message { get; }
	}

	public class GoPlayUser
	{
		public int Id { get; internal set; }
	}

	public class UserSession
	{
		public GoPlayUser CurrentUser { get; internal set; }
		public bool HasLoggedIn { get { return CurrentUser != null; } }
	}

	// A MonoBehaviour singleton: Instance makes its object on demand (kept across scene loads); Reference is the live
	// one or null.
	public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
	{
		static T instance;

		public static T Reference { get { return instance; } }

		public static T Instance
		{
			get
			{
				if (instance == null)
				{
					var go = new GameObject(typeof(T).Name);
					DontDestroyOnLoad(go);
					instance = go.AddComponent<T>();
				}
				return instance;
			}
		}
	}

	public class GoPlaySdk : Singleton<GoPlaySdk>
	{
		class Result : IResult
		{
			public bool Succeeded { get; set; }
			public int ErrorCode { get; set; }
			public string Message { get; set; }
		}

		class Account
		{
			public int Id;
			public string UserName, Email, NickName, Gender, Referral, Password;
		}

		const int ErrorBadInput = 1, ErrorUserExists = 2, ErrorNoUser = 3, ErrorWrongPassword = 4;

		readonly List<Action> pending = new List<Action>();
		readonly UserSession session = new UserSession();

		public event Action<IResult> OnLogin;
		public event Action<IResult> OnLogOut;
		public event Action<IResult> OnRegister;

		public bool UseLiveServer { get; set; }
		public UserSession UserSession { get { return session; } }

		public void Login(string userName, string password)
		{
			Account a = Load().FirstOrDefault(x => string.Equals(x.UserName, userName, StringComparison.OrdinalIgnoreCase));
			Result r = a == null ? Fail(ErrorNoUser, "No GoPlay account with that user name")
				: a.Password != password ? Fail(ErrorWrongPassword, "Wrong password") : new Result { Succeeded = true };
			pending.Add(() =>
			{
				if (r.Succeeded) session.CurrentUser = new GoPlayUser { Id = a.Id };
				if (OnLogin != null) OnLogin(r);
			});
		}

		public void LogOut()
		{
			pending.Add(() =>
			{
				session.CurrentUser = null;
				if (OnLogOut != null) OnLogOut(new Result { Succeeded = true });
			});
		}

		public void Register(string userName, string password, string email, string nickName, Gender gender, string referralCode)
		{
			List<Account> accounts = Load();
			Result r;
			if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password)) r = Fail(ErrorBadInput, "User name and password are needed");
			else if (accounts.Any(x => string.Equals(x.UserName, userName, StringComparison.OrdinalIgnoreCase))) r = Fail(ErrorUserExists, "That user name is taken");
			else
			{
				accounts.Add(new Account
				{
					Id = accounts.Count == 0 ? 1 : accounts.Max(x => x.Id) + 1, UserName = userName, Email = email, NickName = nickName,
					Gender = gender.ToString(), Referral = referralCode, Password = password,
				});
				Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
				File.WriteAllText(StorePath, JsonConvert.SerializeObject(accounts, Formatting.Indented));
				r = new Result { Succeeded = true };
			}
			pending.Add(() => { if (OnRegister != null) OnRegister(r); });
		}

		void Update()
		{
			var now = pending.ToList();
			pending.Clear();
			foreach (var action in now) action();
		}

		static string StorePath
		{
			get
			{
				string path = Environment.GetEnvironmentVariable("GOPLAY_ACCOUNTS");
				return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "goplay-accounts.json") : path;
			}
		}

		static List<Account> Load()
		{
			return File.Exists(StorePath) ? JsonConvert.DeserializeObject<List<Account>>(File.ReadAllText(StorePath)) ?? new List<Account>() : new List<Account>();
		}

		static Result Fail(int code, string message) { return new Result { ErrorCode = code, Message = message }; }
	}
}
