// Part of the plain stand-in of the game's web server: the accounts (sign-up, restore, linking, deletion, referral
// and restore codes), friends, chat blocks, the login calendar, the tutorial and notifications, and the start and
// result of story, co-op and duel games.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class Server
	{
		// An account: the user data the game syncs, and what the server keeps beside it.
		internal class Account
		{
			public UserData User;
			public string RestoreCode, DeviceToken;
			public bool NotificationOn;
			public int DailyMissionsDay;
			public readonly HashSet<string> Friends = new HashSet<string>(), RequestsIn = new HashSet<string>(), RequestsOut = new HashSet<string>();
			public readonly Dictionary<string, int> PackagesBought = new Dictionary<string, int>();
			public int Rating, ArenaWins, DuelWins, DuelLosses;
			public List<string> DefenseTeam = new List<string>(), Opponents = new List<string>();
			public readonly HashSet<string> Defeated = new HashSet<string>();
		}

		// A started game: story and co-op games by their players, arena matches by their owner.
		class Game
		{
			public string Owner;
			public string[] Players;
			public ArenaGameData Arena;
			public readonly HashSet<string> Booked = new HashSet<string>();
		}

		internal readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
		readonly Dictionary<string, Game> games = new Dictionary<string, Game>();
		ulong lastReferralId = 100000;

		// An account's route; its reply is a copy. A booking keeps the stamina and arena tickets the client counted
		// (sent as "regen"); the pulls made while the client may still hold another account's data don't.
		void On(string path, Func<Call, Account, object> route, bool books = true)
		{
			routes[path] = c =>
			{
				Account a = c.Acc;
				int[] regen = c.Get<int[]>("regen");
				if (books && regen != null && regen.Length == 4)
				{
					UserCurrencies cur = a.User.Currencies;
					cur.Stamina = regen[0];
					cur.LastStamRegen = regen[1];
					cur.ArenaTickets = regen[2];
					cur.LastArenaTicketsRefresh = regen[3];
				}
				// The reply is made here, under the lock, so it shares nothing with the books.
				return JToken.FromObject(route(c, a));
			};
		}

		void AddAccountRoutes()
		{
			routes["/userSignup.php"] = Signup;
			routes["/userRestoreFacebook.php"] = c => Restore(Find(a => a.User.FacebookId == c.Str("facebookId") && !NoId(c.Str("facebookId")), "No player is linked to this Facebook account"));
			routes["/userRestoreGoPlay.php"] = c => Restore(Find(a => a.User.GoPlayId == c.Int("goPlayId") && c.Int("goPlayId") != 0, "No player is linked to this GoPlay account"));
			On("/userGet.php", (c, a) => Restore(a), false);
			On("/userLinkFacebook.php", (c, a) =>
			{
				if (NoId(c.Str("facebookId"))) throw new Refusal("No Facebook account");
				a.User.FacebookId = Unlinked(a, c.Str("facebookId"), 0);
				return new { };
			});
			On("/userLinkGoPlay.php", (c, a) =>
			{
				int id = c.Int("goPlayId");
				if (id == 0) throw new Refusal("No GoPlay account");
				Unlinked(a, null, id);
				a.User.GoPlayId = id;
				return new { };
			});
			On("/userDelete.php", (c, a) =>
			{
				accounts.Remove(a.User.MongoId);
				foreach (Account o in accounts.Values)
				{
					o.Friends.Remove(a.User.MongoId);
					o.RequestsIn.Remove(a.User.MongoId);
					o.RequestsOut.Remove(a.User.MongoId);
				}
				return new { };
			});
			On("/userEnterReferralCode.php", EnterCode);
			On("/userFacebookInvite.php", (c, a) =>
			{
				// Each name invited for the first time earns the invite reward.
				var made = new List<UserUnitData>();
				foreach (string name in c.Get<string[]>("names") ?? new string[0])
				{
					if (!a.User.FbFriendInviteTimestamp.ContainsKey(name)) Give(a, Data<RewardData>(account, "InviteReward"), made);
					a.User.FbFriendInviteTimestamp[name] = c.Int("time");
				}
				return new { Currencies = a.User.Currencies, NewUnits = made };
			});
			On("/userFriendList.php", (c, a) => new { Friends = FriendsOf(a), Strangers = Strangers(a) }, false);
			On("/userFriendRequest.php", FriendRequest);
			On("/userFriendRespond.php", (c, a) =>
			{
				string id = c.Str("friendId");
				Account other;
				if (!a.RequestsIn.Contains(id) || !accounts.TryGetValue(id, out other)) throw new Refusal("There is no such friend request");
				if (c.Bool("accept")) MakeFriends(a, other);
				else Unrequest(other, a);
				return new { Friends = FriendsOf(a) };
			});
			On("/userDetails.php", (c, a) => new { Friend = Friend(ByName(c.Str("name"))) }, false);
			On("/userChatBlock.php", (c, a) =>
			{
				string name = c.Str("name");
				if (c.Bool("block")) a.User.ChatBlockDict[name] = c.Int("time");
				else a.User.ChatBlockDict.Remove(name);
				return new { };
			});
			On("/userCollectCalendarReward.php", CollectCalendarReward);
			On("/userResetChapterDuration.php", (c, a) =>
			{
				Pay(a, 0, c.Int("cost"));
				a.User.LimitedDurationChapterStartTime[c.Int("worldId") + "-" + c.Int("chapterId")] = c.Int("start");
				return new { Currencies = a.User.Currencies };
			});
			On("/userCompleteTutorial.php", (c, a) => { a.User.Progression.TutorialClearedTimestamp = c.Int("time"); return new { }; });
			On("/userRegisterNotifications.php", (c, a) => { a.DeviceToken = c.Str("deviceToken"); a.NotificationOn = c.Bool("notificationOn"); return new { }; });
			On("/userStartGame.php", StartGame);
			On("/userCompleteGame.php", CompleteGame);
			On("/userIncompleteGame.php", (c, a) => { EndGame(c, a); return new { }; });
			On("/userCompleteDuel.php", CompleteDuel);
		}

		#region Accounts

		static bool NoId(string facebookId)
		{
			return string.IsNullOrEmpty(facebookId) || facebookId == "0";
		}

		// A Facebook or GoPlay account belongs to one player.
		string Unlinked(Account a, string facebookId, int goPlayId)
		{
			if (!NoId(facebookId) && accounts.Values.Any(o => o != a && o.User.FacebookId == facebookId)) throw new Refusal("This Facebook account is linked to another player.");
			if (goPlayId != 0 && accounts.Values.Any(o => o != a && o.User.GoPlayId == goPlayId)) throw new Refusal("This GoPlay account is linked to another player.");
			return NoId(facebookId) ? null : facebookId;
		}

		Account Find(Func<Account, bool> match, string refusal)
		{
			Account a = accounts.Values.FirstOrDefault(match);
			if (a == null) throw new Refusal(refusal);
			return a;
		}

		Account ByName(string name)
		{
			return Find(a => string.Equals(a.User.Name, name, StringComparison.OrdinalIgnoreCase), "There is no player named " + name);
		}

		object Restore(Account a)
		{
			Login(a);
			Mailbox(a);
			a.User.Friends = FriendsOf(a);
			a.User.Strangers = Strangers(a);
			return JToken.FromObject(new { User = a.User });
		}

		object Signup(Call c)
		{
			string name = c.Str("name"), facebookId = c.Str("facebookId");
			int goPlayId = c.Int("goPlayId");
			if (string.IsNullOrEmpty(name)) throw new Refusal("Username cannot be empty.");
			if (accounts.Values.Any(o => string.Equals(o.User.Name, name, StringComparison.OrdinalIgnoreCase))) throw new Refusal("The name " + name + " is taken.");
			int starter = c.Int("unitNum");
			if (UnitInfo(starter) == null) throw new Refusal("Unknown unit");

			var user = new UserData
			{
				MongoId = NewId(),
				Name = name,
				FacebookId = Unlinked(null, facebookId, goPlayId),
				GoPlayId = goPlayId,
				PreferredLanguage = (Language)c.Int("language"),
				Currencies = Data<UserCurrencies>(account, "Currencies"),
				FriendLimit = (int)account["FriendLimit"],
				MaxChatChannel = (int)account["MaxChatChannel"],
				ReferralId = (++lastReferralId).ToString(),
				UsedPromoCode = false,
				CreationTime = Now,
				LifetimeMissions = Data<List<MissionData>>(account, "LifetimeMissions"),
			};
			user.Currencies.LastStamRegen = user.Currencies.LastArenaTicketsRefresh = Now;
			DateTime month = DateTime.UtcNow;
			user.CalendarRecords.CalendarRewards = new[] { new CalendarData { Id = month.Year + "-" + month.Month, Year = month.Year, Month = month.Month, CalendarReward = Data<CalendarRewardData[]>(account, "CalendarRewards") } };
			var a = new Account { User = user, RestoreCode = "R" + random.Next().ToString("X8") + random.Next().ToString("X8"), Rating = (int)arena["StartRating"] };
			foreach (MailData mail in Data<List<MailData>>(account, "Mail")) SendMail(a, mail);
			UserUnitData leader = AddUnit(a, starter, AttributeTypeEnum.Balance);
			foreach (int num in Data<int[]>(account, "TutorialUnits")) AddUnit(a, num, AttributeTypeEnum.Balance);
			user.LeaderUnit = leader;
			user.TeamData[0][0] = leader.MongoId;
			accounts[user.MongoId] = a;
			return Restore(a);
		}

		// The first call of a day counts the login days and brings new daily missions.
		void Login(Account a)
		{
			UserData u = a.User;
			int day = Now / 86400, last = u.LastLoginTime / 86400;
			if (day > last)
			{
				u.ConsecDaysLoggedIn = day == last + 1 ? u.ConsecDaysLoggedIn + 1 : 1;
				u.Records.ServerUpdated.UniqueDaysLoggedIn++;
				u.Records.ServerUpdated.LargestConsecLoginStreak = Math.Max(u.Records.ServerUpdated.LargestConsecLoginStreak, u.ConsecDaysLoggedIn);
			}
			u.LastLoginTime = Now;
			if (a.DailyMissionsDay != day)
			{
				a.DailyMissionsDay = day;
				u.DailyMissions = Data<List<MissionData>>(account, "DailyMissions");
			}
		}

		// A restore code gives that account's id (the client restarts with it). Another player's referral id gives
		// the referral reward to the player (once) and, by mail, to the referrer (up to the allowed count).
		object EnterCode(Call c, Account a)
		{
			string code = c.Str("code") ?? "";
			Account other = accounts.Values.FirstOrDefault(o => o.RestoreCode == code.ToUpperInvariant());
			if (other != null) return new { Text = "The account of " + other.User.Name + " will be restored.", MongoId = other.User.MongoId };

			other = accounts.Values.FirstOrDefault(o => o.User.ReferralId == code);
			if (other == null || other == a) throw new Refusal("Not a valid Id.");
			if (a.User.UsedPromoCode) throw new Refusal("You have already entered a referral code.");
			if (other.User.ReferralCount >= GameGlobals.TotalReferralsAllowed) throw new Refusal(other.User.Name + " cannot refer more friends.");
			a.User.UsedPromoCode = true;
			other.User.ReferralCount++;
			var reward = Data<RewardData>(account, "ReferralReward");
			var made = new List<UserUnitData>();
			Give(a, reward, made);
			SendMail(other, new MailData { Title = "Referral", Body = a.User.Name + " entered your referral code. Here is your reward!", Reward = reward });
			return new { Text = "Referral code of " + other.User.Name + " accepted!", Currencies = a.User.Currencies, NewUnits = made };
		}

		#endregion

		#region Friends

		static FriendData Friend(Account a)
		{
			return new FriendData { MongoId = a.User.MongoId, Name = a.User.Name, Exp = a.User.Progression.Exp, LeaderUnit = a.User.LeaderUnit };
		}

		UserFriends FriendsOf(Account a)
		{
			Func<HashSet<string>, List<FriendData>> list = ids => ids.Where(accounts.ContainsKey).Select(id => Friend(accounts[id])).ToList();
			return new UserFriends { Active = list(a.Friends), PendingSelfApproval = list(a.RequestsIn), PendingOtherApproval = list(a.RequestsOut) };
		}

		// Helpers to bring into battle: a few players picked at random among those who are not friends.
		List<FriendData> Strangers(Account a)
		{
			return accounts.Values.Where(o => o != a && !a.Friends.Contains(o.User.MongoId) && o.User.LeaderUnit != null)
				.OrderBy(o => random.Next()).Take(5).Select(Friend).ToList();
		}

		object FriendRequest(Call c, Account a)
		{
			Account other = ByName(c.Str("name"));
			string id = other.User.MongoId, me = a.User.MongoId;
			if (other == a) throw new Refusal("You cannot add yourself.");
			if (a.Friends.Contains(id)) throw new Refusal(other.User.Name + " is already your friend.");
			if (a.RequestsOut.Contains(id)) throw new Refusal("You already sent " + other.User.Name + " a friend request.");
			if (a.RequestsIn.Contains(id)) MakeFriends(a, other);
			else
			{
				if (a.Friends.Count >= a.User.FriendLimit) throw new Refusal("Your friend list is full.");
				a.RequestsOut.Add(id);
				other.RequestsIn.Add(me);
			}
			return new { Friends = FriendsOf(a) };
		}

		// Makes friends of the player and one who asked them.
		static void MakeFriends(Account a, Account b)
		{
			if (a.Friends.Count >= a.User.FriendLimit) throw new Refusal("Your friend list is full.");
			if (b.Friends.Count >= b.User.FriendLimit) throw new Refusal("The friend list of " + b.User.Name + " is full.");
			Unrequest(b, a);
			a.Friends.Add(b.User.MongoId);
			b.Friends.Add(a.User.MongoId);
		}

		static void Unrequest(Account from, Account to)
		{
			from.RequestsOut.Remove(to.User.MongoId);
			to.RequestsIn.Remove(from.User.MongoId);
		}

		#endregion

		#region Calendar

		// The next day of the month's calendar, at most once a day; a new month starts from its first day.
		object CollectCalendarReward(Call c, Account a)
		{
			CalendarRecords rec = a.User.CalendarRecords;
			int time = c.Int("time");
			DateTime now = DateTimeOffset.FromUnixTimeSeconds(time).UtcDateTime, last = DateTimeOffset.FromUnixTimeSeconds(rec.LastCalendarCollectionTimestamp).UtcDateTime;
			if (now.Year != last.Year || now.Month != last.Month) rec.NumOfCalendarCollectionThisMonth = 0;
			CalendarData calendar = rec.CalendarRewards.FirstOrDefault(d => d.Id == c.Str("calendarId"));
			if (calendar == null) throw new Refusal("No such calendar");
			if (time / 86400 <= rec.LastCalendarCollectionTimestamp / 86400) throw new Refusal("Today's reward is already collected.");
			int day = rec.NumOfCalendarCollectionThisMonth;
			if (day != c.Int("day") || day >= calendar.CalendarReward.Length) throw new Refusal("No reward for this day");
			var made = new List<UserUnitData>();
			Give(a, calendar.CalendarReward[day].Reward, made);
			rec.NumOfCalendarCollectionThisMonth = day + 1;
			rec.LastCalendarCollectionTimestamp = time;
			return new { Currencies = a.User.Currencies, NewUnits = made };
		}

		#endregion

		#region Games

		// Takes the stage's stamina (the client's cost) and answers with the stage and its waves.
		object StartGame(Call c, Account a)
		{
			int worldId = c.Int("worldId"), chapterId = c.Int("chapterId"), difficulty = c.Int("difficulty");
			JObject chapter = worlds["Worlds"].Where(w => (int)w["Id"] == worldId).SelectMany(w => w["Chapters"])
				.OfType<JObject>().FirstOrDefault(ch => (int)ch["Id"] == chapterId);
			JToken stages = chapter == null ? null : chapter[difficulty == 0 ? "Stages" : "StagesD" + (difficulty + 1)];
			JToken stage = stages == null ? null : stages.FirstOrDefault(s => (string)s["Id"] == c.Str("stageId"));
			if (stage == null) throw new Refusal("No such stage");
			int stamina = c.Int("stamina");
			UserCurrencies cur = a.User.Currencies;
			if (stamina < 0 || cur.Stamina < stamina) throw new Refusal("Not enough stamina");
			cur.Stamina -= stamina;

			string key = worldId + "-" + chapterId;
			if (c.Int("limitedStart") > 0) a.User.LimitedDurationChapterStartTime[key] = c.Int("limitedStart");
			a.User.LastPlayedWorld = worldId;
			a.User.LastPlayedChapter = chapterId;
			string id = NewId();
			games[id] = new Game { Owner = a.User.MongoId, Players = c.Get<string[]>("playerNames") ?? new string[0] };
			return new { StageData = stage, GameInstanceId = id, RandomSeed = random.Next(), WorldId = worldId, ChapterId = chapterId, Currencies = cur };
		}

		// A game is booked once for each of its players (the host and the co-op players it named by their Photon names,
		// which CoOpPanel sets to the accounts' ids).
		Game EndGame(Call c, Account a)
		{
			KeepClientCounts(c, a);
			Game game;
			string id = c.Str("gameInstanceId") ?? "";
			if (!games.TryGetValue(id, out game) || game.Arena != null) throw new Refusal("No such game");
			if (game.Owner != a.User.MongoId && !game.Players.Contains(a.User.MongoId)) throw new Refusal("Not your game");
			if (!game.Booked.Add(a.User.MongoId)) throw new Refusal("This game is already booked");
			return game;
		}

		// The records and self-recorded mission counts the client counted itself.
		void KeepClientCounts(Call c, Account a)
		{
			var records = c.Get<UserRecords.ClientUpdatedRecords>("records");
			if (records != null) a.User.Records.ClientUpdated = records;
			var counts = c.Get<Dictionary<string, int>>("missions") ?? new Dictionary<string, int>();
			foreach (MissionData m in AllMissions(a.User))
			{
				int n;
				if (m.IsSelfRecordingMission && counts.TryGetValue(m.Id.ToString(), out n)) m.CurValueClientSet = n;
			}
		}

		static IEnumerable<MissionData> AllMissions(UserData u)
		{
			return u.DailyMissions.Concat(u.LifetimeMissions).Concat(u.EventMissions);
		}

		// The duel's winner reports it, naming the opponent (a user name), who is booked the loss.
		object CompleteDuel(Call c, Account a)
		{
			KeepClientCounts(c, a);
			if (!c.Bool("won")) return new { };
			a.DuelWins++;
			Account loser = accounts.Values.FirstOrDefault(o => o != a && o.User.Name == c.Str("opponent"));
			if (loser != null) loser.DuelLosses++;
			return new { };
		}

		// Books the won stage's earnings as the client counted them, then checks the missions.
		object CompleteGame(Call c, Account a)
		{
			EndGame(c, a);
			UserData u = a.User;
			Gain(a, Math.Max(0, c.Int("coins")), Math.Max(0, c.Int("gems")), Math.Max(0, c.Int("orbs")));
			u.Records.ServerUpdated.CoinsFromStages += Math.Max(0, c.Int("coins"));
			u.Records.ServerUpdated.GemsFromStages += Math.Max(0, c.Int("gems"));
			u.Progression.Exp += Math.Max(0, c.Int("exp"));
			var made = (c.Get<int[]>("captured") ?? new int[0]).Where(n => UnitInfo(n) != null)
				.Select(n => AddUnit(a, n, (AttributeTypeEnum)random.Next(5))).ToList();
			string cleared = c.Str("cleared");
			if (!string.IsNullOrEmpty(cleared)) u.Progression.StagesCleared[cleared] = c.Int("clearTime");
			CheckMissions(u);
			return new { Currencies = u.Currencies, NewUnits = made, DailyMissions = u.DailyMissions, LifetimeMissions = u.LifetimeMissions, EventMissions = u.EventMissions };
		}

		// Stage missions are done when their stage is cleared, chapter missions when every stage of the chapter is;
		// self-recorded ones when the client's count reaches the number after the stage id (or world and chapter ids).
		void CheckMissions(UserData u)
		{
			var cleared = u.Progression.StagesCleared;
			foreach (MissionData m in AllMissions(u).Where(m => !m.IsComplete))
			{
				object[] p = m.MissionParams ?? new object[0];
				int at = (int)m.Type < 4000 ? 2 : 1;
				if (m.IsSelfRecordingMission)
					m.IsComplete = p.Length > at && m.CurValueClientSet >= Convert.ToInt32(p[at]);
				else if (m.Type == MissionType.WinStage && p.Length > 0)
					m.IsComplete = cleared.ContainsKey(Convert.ToString(p[0]));
				else if (m.Type == MissionType.WinChapter && p.Length > 1)
				{
					var ids = worlds["Worlds"].Where(w => (int)w["Id"] == Convert.ToInt32(p[0])).SelectMany(w => w["Chapters"])
						.Where(ch => (int)ch["Id"] == Convert.ToInt32(p[1])).SelectMany(ch => ch["Stages"]).Select(s => (string)s["Id"]).ToList();
					m.IsComplete = ids.Count > 0 && ids.All(cleared.ContainsKey);
				}
			}
		}

		#endregion
	}
}
