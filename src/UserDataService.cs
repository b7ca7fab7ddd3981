using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The player's account on the server: sign-up, restore and linking, the user data pulled once an
/// account exists, friends, the daily calendar, and the start and result of story and co-op games.
/// Kept across scene loads; Reset pulls the user data again.
/// </summary>
public class UserDataService : SolvaraMonoSingleton<UserDataService>
{
	/// <summary>
	/// Reply to the start of a story or co-op stage: the stage with its creep waves and the
	/// server's id and random seed for this game.
	/// </summary>
	public class StartGameReturnData : ServerCall.Reply
	{
		public StageData StageData;
		public string GameInstanceId;
		public int RandomSeed;
		public int WorldId;
		public int ChapterId;
	}

	/// <summary>
	/// Reply to a referral or restore code; MongoId is set only for a restore code.
	/// </summary>
	public class PromoCodeReturnData : ServerCall.Reply
	{
		public string Text;
		public string MongoId;
	}

	class UserReturnData : ServerCall.Reply
	{
		public UserData User;
	}

	class FriendsReturnData : ServerCall.Reply
	{
		public UserFriends Friends;
		public List<FriendData> Strangers;
		public FriendData Friend;
	}

	class GameResultReturnData : ServerCall.Reply
	{
		public List<MissionData> DailyMissions;
		public List<MissionData> LifetimeMissions;
		public List<EventMissionData> EventMissions;
	}

	public event Action<bool, string> OnSignupComplete;
	public event Action<bool, string> OnRestoreUsingFacebookComplete;
	public event Action<bool, string> OnFacebookLinkComplete;
	public event Action<bool, string[]> OnFacebookInviteComplete;
	public event Action<bool, PromoCodeReturnData> OnUsePromoCodeComplete;
	public event Action<bool, StartGameReturnData> OnStartCoOpGameComplete;
	public event Action OnSubmitGameResultComplete;
	public event Action OnFriendDataChanged;
	public event Action OnFriendListRefresh;

	bool _isUserDataPulled;

	public bool IsUserDataPulled
	{
		get { return _isUserDataPulled; }
	}

	public float FriendDataLastPulledTimeSinceStartup { get; private set; }

	UserData User
	{
		get { return SolvaraMonoSingleton<PersistentDataController>.Instance.User; }
	}

	protected override void Awake()
	{
		base.Awake();
		DontDestroyOnLoad(this);
	}

	public void Reset()
	{
		_isUserDataPulled = false;
		StartCoroutine(Start());
	}

	/// <summary>
	/// The user data is pulled once an account id is known (after sign-up or restore on a first run).
	/// </summary>
	IEnumerator Start()
	{
		while (!SolvaraMonoSingleton<PersistentDataController>.Instance.IsInitialised || string.IsNullOrEmpty(User.MongoId))
		{
			yield return null;
		}

		Hashtable data = new Hashtable();
		data["language"] = (int)User.PreferredLanguage;
		ServerCall.Send<UserReturnData>("/userGet.php", data, (reply, error) =>
		{
			if (reply == null)
			{
				// The server no longer knows this account: the local one is dropped and the game
				// starts over with a new account.
				Debug.LogError("User data refused: " + error);
				PlayerPrefs.DeleteKey("MongoId");
				SolvaraMonoSingleton<PersistentDataController>.Instance.ClearUserData();
				Application.LoadLevel(0);
				return;
			}
			SetUser(reply.User);
			FriendDataLastPulledTimeSinceStartup = Time.realtimeSinceStartup;
			_isUserDataPulled = true;
			if (OnFriendDataChanged != null) { OnFriendDataChanged(); }
		});
	}

	/// <summary>
	/// The server's copy of the account replaces the local one; the language chosen on this device
	/// is kept.
	/// </summary>
	void SetUser(UserData user)
	{
		user.PreferredLanguage = User.PreferredLanguage;
		SolvaraMonoSingleton<PersistentDataController>.Instance.User = user;
		SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
	}

	void Save()
	{
		SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
	}

	#region Account

	public void Signup(string name, int unitNum, string facebookId, int goPlayId = 0)
	{
		Hashtable data = new Hashtable();
		data["name"] = name;
		data["unitNum"] = unitNum;
		data["facebookId"] = facebookId;
		data["goPlayId"] = goPlayId;
		data["language"] = (int)User.PreferredLanguage;
		ServerCall.Send<UserReturnData>("/userSignup.php", data, (reply, error) =>
		{
			if (reply != null)
			{
				SetUser(reply.User);
			}
			if (OnSignupComplete != null) { OnSignupComplete(reply != null, error); }
		}, true);
	}

	public void RestoreUsingFacebook(string facebookId, string name)
	{
		Hashtable data = new Hashtable();
		data["facebookId"] = facebookId;
		data["name"] = name;
		Restore("/userRestoreFacebook.php", data, (success, msg) =>
		{
			if (OnRestoreUsingFacebookComplete != null) { OnRestoreUsingFacebookComplete(success, msg); }
		});
	}

	public void RestoreUsingGoPlay(int goPlayId, Action<bool, string> onComplete)
	{
		Hashtable data = new Hashtable();
		data["goPlayId"] = goPlayId;
		Restore("/userRestoreGoPlay.php", data, onComplete);
	}

	void Restore(string php, Hashtable data, Action<bool, string> onComplete)
	{
		ServerCall.Send<UserReturnData>(php, data, (reply, error) =>
		{
			if (reply != null)
			{
				SetUser(reply.User);
			}
			if (onComplete != null) { onComplete(reply != null, error); }
		}, true);
	}

	public void LinkFacebookAccount(string facebookId, string name, Action<bool, string> onComplete)
	{
		Hashtable data = new Hashtable();
		data["facebookId"] = facebookId;
		data["name"] = name;
		ServerCall.Send<ServerCall.Reply>("/userLinkFacebook.php", data, (reply, error) =>
		{
			if (reply != null)
			{
				User.FacebookId = facebookId;
				Save();
			}
			if (onComplete != null) { onComplete(reply != null, error); }
			if (OnFacebookLinkComplete != null) { OnFacebookLinkComplete(reply != null, error); }
		}, true);
	}

	public void LinkGoPlayAccount(int goPlayId, Action<bool, string> onComplete)
	{
		Hashtable data = new Hashtable();
		data["goPlayId"] = goPlayId;
		ServerCall.Send<ServerCall.Reply>("/userLinkGoPlay.php", data, (reply, error) =>
		{
			if (reply != null)
			{
				User.GoPlayId = goPlayId;
				Save();
			}
			if (onComplete != null) { onComplete(reply != null, error); }
		}, true);
	}

	public void DeleteAccount(Action<bool> onComplete)
	{
		ServerCall.Send<ServerCall.Reply>("/userDelete.php", null, (reply, error) =>
		{
			if (reply != null)
			{
				// The backup of the id would bring the deleted account back on the next start.
				PlayerPrefs.DeleteKey("MongoId");
				PlayerPrefs.Save();
			}
			if (onComplete != null) { onComplete(reply != null); }
		}, true);
	}

	/// <summary>
	/// A referral id of another player, or a restore code (answered with that account's id).
	/// </summary>
	public void EnterReferralCode(string code)
	{
		Hashtable data = new Hashtable();
		data["code"] = code;
		ServerCall.Send<PromoCodeReturnData>("/userEnterReferralCode.php", data, (reply, error) =>
		{
			if (reply != null && string.IsNullOrEmpty(reply.MongoId))
			{
				User.UsedPromoCode = true;
				Save();
			}
			if (OnUsePromoCodeComplete != null) { OnUsePromoCodeComplete(reply != null, reply); }
		}, true);
	}

	#endregion

	#region Social

	/// <summary>
	/// Invites are kept by name without its digits, the key the invite panel reads them back by.
	/// </summary>
	public void FBInviteFriends(string[] names)
	{
		string[] keys = new string[names.Length];
		for (int i = 0; i < names.Length; i++)
		{
			keys[i] = System.Text.RegularExpressions.Regex.Replace(names[i], "[0-9]", string.Empty);
		}
		int now = SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;

		Hashtable data = new Hashtable();
		data["names"] = keys;
		data["time"] = now;
		ServerCall.Send<ServerCall.Reply>("/userFacebookInvite.php", data, (reply, error) =>
		{
			if (reply != null)
			{
				for (int i = 0; i < keys.Length; i++)
				{
					User.FbFriendInviteTimestamp[keys[i]] = now;
				}
				Save();
			}
			if (OnFacebookInviteComplete != null) { OnFacebookInviteComplete(reply != null, names); }
		}, true);
	}

	public void UpdateFriendList(Action onComplete)
	{
		ServerCall.Send<FriendsReturnData>("/userFriendList.php", null, (reply, error) =>
		{
			if (reply == null)
			{
				return;
			}
			User.Friends = reply.Friends;
			User.Strangers = reply.Strangers;
			Save();
			FriendDataLastPulledTimeSinceStartup = Time.realtimeSinceStartup;
			if (OnFriendListRefresh != null) { OnFriendListRefresh(); }
			if (OnFriendDataChanged != null) { OnFriendDataChanged(); }
			if (onComplete != null) { onComplete(); }
		});
	}

	/// <summary>
	/// Sends a friend request to the player of that name; onRequestSent runs only when it was sent.
	/// </summary>
	public void FriendSearchAndAdd(string name, Action onRequestSent)
	{
		Hashtable data = new Hashtable();
		data["name"] = name;
		SendFriendChange("/userFriendRequest.php", data, (success) =>
		{
			if (success && onRequestSent != null) { onRequestSent(); }
		});
	}

	/// <summary>
	/// Accepts or declines a friend request received from that player.
	/// </summary>
	public void RespondFriendRequest(FriendData friend, bool accept, Action<bool> onComplete)
	{
		Hashtable data = new Hashtable();
		data["friendId"] = friend.MongoId;
		data["accept"] = accept;
		SendFriendChange("/userFriendRespond.php", data, onComplete);
	}

	void SendFriendChange(string php, Hashtable data, Action<bool> onComplete)
	{
		ServerCall.Send<FriendsReturnData>(php, data, (reply, error) =>
		{
			if (reply == null)
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Friends", error, "Ok", null, true, false);
			}
			else
			{
				User.Friends = reply.Friends;
				Save();
				if (OnFriendDataChanged != null) { OnFriendDataChanged(); }
			}
			if (onComplete != null) { onComplete(reply != null); }
		}, true);
	}

	/// <summary>
	/// The public profile of a player, or null when there is none of that name.
	/// </summary>
	public void GetUserDetails(string name, Action<FriendData> onComplete)
	{
		Hashtable data = new Hashtable();
		data["name"] = name;
		ServerCall.Send<FriendsReturnData>("/userDetails.php", data, (reply, error) =>
		{
			if (onComplete != null) { onComplete(reply == null ? null : reply.Friend); }
		});
	}

	/// <summary>
	/// The local block list is changed by the chat panel; the server keeps the same list.
	/// </summary>
	public void ChatBlockUser(string name, bool block)
	{
		Hashtable data = new Hashtable();
		data["name"] = name;
		data["block"] = block;
		data["time"] = SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp;
		ServerCall.Send<ServerCall.Reply>("/userChatBlock.php", data, null);
		Save();
	}

	#endregion

	#region Calendar and chapters

	/// <summary>
	/// Claims the next day of the month's calendar; onComplete runs after the count has gone up.
	/// </summary>
	public void CollectCalendarReward(string calendarId, DateTime date, Action onComplete)
	{
		int day = User.CalendarRecords.NumOfCalendarCollectionThisMonth;
		int time = Utility.DateTimeToUnixTimestamp(date);

		Hashtable data = new Hashtable();
		data["calendarId"] = calendarId;
		data["day"] = day;
		data["time"] = time;
		ServerCall.Send<ServerCall.Reply>("/userCollectCalendarReward.php", data, (reply, error) =>
		{
			if (reply == null)
			{
				return;
			}
			User.CalendarRecords.NumOfCalendarCollectionThisMonth = day + 1;
			User.CalendarRecords.LastCalendarCollectionTimestamp = time;
			Save();
			if (onComplete != null) { onComplete(); }
		}, true);
	}

	/// <summary>
	/// Restarts the timer of a limited-time chapter for its reset cost in gems.
	/// </summary>
	public void ResetChapterLimitedDuration(int worldId, int chapterId, Action<bool> onComplete)
	{
		ChapterData chapter = FindChapter(worldId, chapterId);
		int now = SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;

		Hashtable data = new Hashtable();
		data["worldId"] = worldId;
		data["chapterId"] = chapterId;
		data["cost"] = chapter == null ? 0 : chapter.LimitedDurationResetCost;
		data["start"] = now;
		ServerCall.Send<ServerCall.Reply>("/userResetChapterDuration.php", data, (reply, error) =>
		{
			if (reply != null)
			{
				User.LimitedDurationChapterStartTime[worldId + "-" + chapterId] = now;
				Save();
			}
			if (onComplete != null) { onComplete(reply != null); }
		}, true);
	}

	static ChapterData FindChapter(int worldId, int chapterId)
	{
		WorldData[] worlds = SolvaraMonoSingleton<PersistentDataController>.Instance.Worlds;
		for (int i = 0; i < worlds.Length; i++)
		{
			if (worlds[i].Id != worldId || worlds[i].Chapters == null) continue;
			for (int j = 0; j < worlds[i].Chapters.Length; j++)
			{
				if (worlds[i].Chapters[j].Id == chapterId) return worlds[i].Chapters[j];
			}
		}
		return null;
	}

	#endregion

	#region Games

	/// <summary>
	/// Starts a solo story stage: the stage's stamina is taken and the server answers with the
	/// stage's waves, or onComplete(false, null) when it refused.
	/// </summary>
	public void StartGame(WorldData world, ChapterData chapter, StageData stage, UserUnitData[] team, FriendData friend, Action<bool, StartGameReturnData> onComplete)
	{
		Hashtable data = StartGameData(world, chapter, stage, team);
		data["friendId"] = friend == null ? null : friend.MongoId;
		ServerCall.Send<StartGameReturnData>("/userStartGame.php", data, (reply, error) =>
		{
			if (onComplete != null) { onComplete(reply != null, reply); }
		}, true);
	}

	public void StartCoOpGame(WorldData world, ChapterData chapter, StageData stage, UserUnitData[] team, string[] playerNames)
	{
		Hashtable data = StartGameData(world, chapter, stage, team);
		data["coop"] = true;
		data["playerNames"] = playerNames;
		ServerCall.Send<StartGameReturnData>("/userStartGame.php", data, (reply, error) =>
		{
			if (OnStartCoOpGameComplete != null) { OnStartCoOpGameComplete(reply != null, reply); }
		}, true);
	}

	/// <summary>
	/// The stamina cost (discounted chapters pay the floor of cost less the discount), the regeneration
	/// timer that starts when a full bar is spent, and a limited-time chapter's timer that starts
	/// with the first game of its current opening.
	/// </summary>
	Hashtable StartGameData(WorldData world, ChapterData chapter, StageData stage, UserUnitData[] team)
	{
		int now = SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;
		int cost = stage.StaminaReq;
		if (chapter.StaminaDiscount > 0)
		{
			cost = Mathf.FloorToInt(cost * (1f - chapter.StaminaDiscount));
		}
		if (User.Currencies.Stamina >= UserCurrencies.GetMaxStaminaAtLvl(User.Progression.CalculateCurLvl()))
		{
			User.Currencies.LastStamRegen = now;
		}

		string key = world.Id + "-" + chapter.Id;
		int start;
		if (chapter.IsLimitedTime && (!User.LimitedDurationChapterStartTime.TryGetValue(key, out start) || start < chapter.GetActivateTime()))
		{
			User.LimitedDurationChapterStartTime[key] = now;
		}
		User.LastPlayedWorld = world.Id;
		User.LastPlayedChapter = chapter.Id;
		Save();

		string[] teamIds = new string[team.Length];
		for (int i = 0; i < team.Length; i++)
		{
			teamIds[i] = team[i] == null ? null : team[i].MongoId;
		}

		Hashtable data = new Hashtable();
		data["worldId"] = world.Id;
		data["chapterId"] = chapter.Id;
		data["stageId"] = stage.Id;
		data["difficulty"] = SolvaraMonoSingletonPanel<AdventurePanel>.Instance.SelectedDifficulty;
		data["stamina"] = cost;
		data["team"] = teamIds;
		data["limitedStart"] = User.LimitedDurationChapterStartTime.ContainsKey(key) ? User.LimitedDurationChapterStartTime[key] : 0;
		return data;
	}

	/// <summary>
	/// Books a won story or co-op stage: the earned exp (a level-up refills the stamina to the new
	/// level's maximum), coins, gems, orbs and captured units, the stage's clear time and the
	/// battle's records and mission counts.
	/// </summary>
	public void CompleteGame(CoreGameSetup setup, CoreGameEarnings earnings)
	{
		int now = SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;
		string clearKey = StageDataUtility.StageClearKey(setup.StageId, setup.Difficulty);
		int[] captured = new int[earnings.CapturedUnits == null ? 0 : earnings.CapturedUnits.Count];
		for (int i = 0; i < captured.Length; i++)
		{
			captured[i] = earnings.CapturedUnits[i].UnitNum;
		}

		Hashtable data = GameResultData(setup);
		data["exp"] = earnings.PlayerExpEarned;
		data["coins"] = earnings.CoinsEarned;
		data["gems"] = earnings.GemsEarned;
		data["orbs"] = earnings.OrbsEarned;
		data["captured"] = captured;
		data["cleared"] = clearKey;
		data["clearTime"] = now;
		ServerCall.Send<GameResultReturnData>("/userCompleteGame.php", data, (reply, error) =>
		{
			// Booked on the answer: the stage-end panel, opened meanwhile, animates the exp from the
			// level the player had before the battle.
			if (reply != null)
			{
				int lvl = User.Progression.CalculateCurLvl();
				User.Progression.Exp += earnings.PlayerExpEarned;
				int newLvl = User.Progression.CalculateCurLvl();
				if (newLvl > lvl)
				{
					User.Currencies.Stamina = Mathf.Max(User.Currencies.Stamina, UserCurrencies.GetMaxStaminaAtLvl(newLvl));
				}
				User.Progression.StagesCleared[clearKey] = now;
				Save();
			}
			if (reply != null && reply.DailyMissions != null)
			{
				User.DailyMissions = reply.DailyMissions;
				User.LifetimeMissions = reply.LifetimeMissions;
				User.EventMissions = reply.EventMissions;
				Save();
			}
			if (OnSubmitGameResultComplete != null) { OnSubmitGameResultComplete(); }
		}, true);
	}

	/// <summary>
	/// Closes a story or co-op game that was given up or left: nothing it earned is kept.
	/// </summary>
	public void IncompleteGame(CoreGameSetup setup, CoreGameEarnings earnings)
	{
		ServerCall.Send<ServerCall.Reply>("/userIncompleteGame.php", GameResultData(setup), (reply, error) =>
		{
			if (OnSubmitGameResultComplete != null) { OnSubmitGameResultComplete(); }
		}, true);
	}

	public void CompleteDuel(CoreGameSetup setup, bool won)
	{
		Hashtable data = GameResultData(setup);
		data["won"] = won;
		data["opponent"] = setup.OpponentName;
		ServerCall.Send<ServerCall.Reply>("/userCompleteDuel.php", data, null);
	}

	/// <summary>
	/// The game's id, and what the client counted itself: its records and the self-recorded missions.
	/// </summary>
	Hashtable GameResultData(CoreGameSetup setup)
	{
		Hashtable missions = new Hashtable();
		List<MissionData> all = new List<MissionData>(User.DailyMissions);
		all.AddRange(User.LifetimeMissions);
		if (User.EventMissions != null) all.AddRange(User.EventMissions.ConvertAll((m) => (MissionData)m));
		for (int i = 0; i < all.Count; i++)
		{
			if (all[i].IsSelfRecordingMission)
			{
				missions[all[i].Id.ToString()] = all[i].CurValueClientSet;
			}
		}

		Hashtable data = new Hashtable();
		data["gameInstanceId"] = setup.GameInstanceId;
		data["records"] = User.Records.ClientUpdated;
		data["missions"] = missions;
		return data;
	}

	#endregion
}
