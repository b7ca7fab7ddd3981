using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Player;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace Game.Tests
{
	// Missions, mail, friends, invite/refer/share, chat, settings, review prompt, quit; driven through the Player.
	[Collection("Engine")]
	public class SocialTests : SignedUpPlayerTest
	{
		readonly ITestOutputHelper _out;

		public SocialTests(ITestOutputHelper output)
		{
			_out = output;
		}

		static void RunUntil(Func<bool> done, float seconds = 30f) { StartupTests.RunUntil(done, seconds); }

		/// <summary>A new player, signed up through the shared sign-up (StartupTests), on a device (data folder) of its own, at the main menu.</summary>
		Host SignedUp(string name)
		{
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", Path.Combine(Dir, name));
			Host = StartupTests.SignedUpHost(name);
			Host.Execute("wait 1");
			return Host;
		}

		/// <summary>Another player, who signs up and leaves; returns the referral code the game made for that player.</summary>
		string SignedUpElsewhere(string name)
		{
			SignedUp(name);
			string code = User.GeneratePromoCode();
			Host.Dispose();
			return code;
		}

		/// <summary>A returning player: starts the game on that player's device and waits for the main menu.</summary>
		Host AtMainMenu(string name)
		{
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", Path.Combine(Dir, name));
			Host = new Host().Start();
			RunUntil(() => Application.loadedLevelName == "MainMenuScene" && UserDataService.Instance.IsUserDataPulled && MainMenuTopBar.Reference.NameTextMesh.text == name, 60f);
			Host.Execute("wait 1");
			return Host;
		}

		string Do(string cmd)
		{
			string r = Host.Execute(cmd);
			_out.WriteLine("> " + cmd + "\n" + r);
			return r;
		}

		static UserData User { get { return PersistentDataController.Instance.User; } }

		/// <summary>Books a won stage through the game's own start and result calls (the battle itself is another job's).</summary>
		static void WinStage(int worldId, int chapterId, string stageId)
		{
			WorldData world = PersistentDataController.Instance.Worlds.First(w => w.Id == worldId);
			ChapterData chapter = world.Chapters.First(c => c.Id == chapterId);
			StageData stage = chapter.Stages.First(s => s.Id == stageId);
			UserDataService.StartGameReturnData started = null;
			UserDataService.Instance.StartGame(world, chapter, stage, User.Units.Take(1).ToArray(), null, (ok, reply) => started = reply);
			RunUntil(() => started != null);
			bool booked = false;
			UserDataService.Instance.OnSubmitGameResultComplete += () => booked = true;
			UserDataService.Instance.CompleteGame(new CoreGameSetup { GameInstanceId = started.GameInstanceId, StageId = stageId }, new CoreGameEarnings());
			RunUntil(() => booked);
		}

		// A daily mission done by a won stage is claimed from the mission panel.
		[Fact]
		public void ClaimingACompletedDailyMissionPaysItsReward()
		{
			SignedUp("Tester");
			WinStage(1, 1, "1-1-1");
			int gems = User.Currencies.Gems;

			Do("tap HomePanel/_missionBtn");
			Assert.Contains("MissionTitle: \"Daily Hunt\"", Host.Screen());
			Assert.Contains("CollectBtnTextmesh: \"Claim\"", Host.Screen());
			Do("tap CollectBtn");

			Assert.Contains("CollectBtnTextmesh: \"Claimed\"", Host.Screen());
			Assert.Equal(gems + 5, User.Currencies.Gems);
			Assert.Contains("GemsTextMesh: \"" + (gems + 5) + "\"", Host.Screen());
			Assert.True(User.DailyMissions.Single().Claimed);
		}

		// Accepting a mail books its reward and takes it out of the mailbox.
		[Fact]
		public void AcceptingAMailPaysItsRewardAndEmptiesTheMailbox()
		{
			SignedUp("Tester");
			int gems = User.Currencies.Gems;

			Do("tap HomePanel/_mailBtn");
			Assert.Contains("MailTitle: \"Welcome!\"", Host.Screen());
			Do("tap ReceiveMailBtn");

			string screen = Host.Screen();
			Assert.Contains("DialogBoxText: \"Gems x 10\"", screen);
			Assert.Contains("GemsTextMesh: \"" + (gems + 10) + "\"", screen);
			Assert.DoesNotContain("Welcome!", screen);
			Assert.Empty(User.Mail);
		}

		// A friend request sent by name badges the other player's Friends tab until it is accepted on that
		// player's device; both then list each other, and a friend's row opens the friend's details.
		[Fact]
		public void AFriendRequestSentByNameIsAcceptedByTheOtherPlayer()
		{
			SignedUpElsewhere("Friend");
			SignedUp("Tester");
			Do("tap FriendsBtn");
			Do("tap SocialPanel/_addFriendBtn");
			Do("type AddFriendsPanel/_nameInput Friend");
			Do("tap AddFriendsPanel/_addBtn");
			Assert.Contains("\"Request sent to Friend!\"", Host.Screen());
			Host.Dispose();

			AtMainMenu("Friend");
			Do("tap FriendsBtn");
			Assert.Contains("_friendRequestOutstandingTextmesh: \"1\"", Host.Screen());
			Do("tap SocialPanel/_friendRequestBtn");
			Assert.Contains("NameTextMesh: \"Tester\"", Host.Screen());
			Do("tap AcceptBtn");
			Assert.Contains("_friendRequestOutstandingTextmesh: \"0\"", Host.Screen());
			Do("tap FriendListPanel/_backBtn");
			Do("tap SocialPanel/_friendListBtn");

			string screen = Host.Screen();
			Assert.Contains("_titleTextMesh: \"FRIENDS 1/30\"", screen);
			Assert.Contains("NameTextMesh: \"Tester\"", screen);
			Assert.Equal("Tester", User.Friends.Active.Single().Name);
			Assert.Contains(User.MongoId, Server.accounts.Values.Single(a => a.User.Name == "Tester").Friends);

			Do("tap MainBtn");
			screen = Host.Screen();
			Assert.Contains("[FriendDetailPanel", screen);
			Assert.Contains("_nameTextMesh: \"Tester\"", screen);
			Assert.Contains("_leaderStatsPane/LevelTextMesh: \"Lv 1/20\"", screen);
			Assert.DoesNotContain("button _addFriendBtn", screen);
		}

		// Another player's referral code entered on the social panel gives the referral reward.
		[Fact]
		public void EnteringAnotherPlayersReferralCodeGivesTheReferralReward()
		{
			string code = SignedUpElsewhere("Friend");
			SignedUp("Tester");
			int gems = User.Currencies.Gems;
			Do("tap FriendsBtn");
			Do("tap SocialPanel/_promoCodeBtn");
			Do("type PromoCodePanel/_input " + code);
			Do("tap PromoCodePanel/_submitBtn");

			string screen = Host.Screen();
			Assert.Contains("\"Referral code of Friend accepted!\"", screen);
			Assert.Contains("GemsTextMesh: \"" + (gems + 20) + "\"", screen);
			Assert.True(User.UsedPromoCode);
		}

		// A message typed into the chat goes to the chat server and comes back listed under the sender's name.
		[Fact]
		public void AChatMessageSentIsListedUnderTheSendersName()
		{
			SignedUp("Tester");
			Do("tap ChatPanel/_openChatBtn");
			Assert.Contains("BodyText: \"<color=#00ffffff>Connected to channel " + ChatService.Instance.Channel + "</color>\"", Host.Screen());
			Do("type ChatPanel/_messageField Hello all");
			Do("wait 1");

			Assert.Contains("ScrollItemTemplate[1]/BodyText: \"<color=#eeeeeeff>[Tester] Hello all</color>\"", Host.Screen());
			Assert.Equal("Tester", ChatService.Instance.Messages.Last().Sender);

			// A poll that fails on the network is sent again, so the chat goes on updating once the network is back.
			Engine.NetworkReachable = false;
			Do("wait 3");
			Engine.NetworkReachable = true;
			ChatAs("Friend", ChatService.Instance.Channel, "Back");
			RunUntil(() => ChatService.Instance.Messages.Last().Msg == "Back");
		}

		// Settings open the preferences (music off is kept), the player's records and the guide.
		[Fact]
		public void SettingsTurnMusicOffShowThePlayersRecordsAndOpenTheGuide()
		{
			SignedUp("Tester");
			Do("tap SettingsBtn");
			Do("tap SettingsPanel/_preferenceBtn");
			Do("tap PreferencePanel/_bgmToggleBtn");
			Assert.False(PersistentDataController.Instance.UserPref.BGMOn);
			Assert.False(tk2dUIAudioManager.Instance.BgmOn);

			Do("tap SettingsBtn");
			Do("tap SettingsPanel/_playerInfoBtn");
			Assert.Contains("_valuesTextMesh: \"1\\n1\\n", Host.Screen());
			Do("tap PlayerInfoPanel/_backBtn");
			Do("tap SettingsPanel/_guideBtn");
			Assert.Contains("http://battlespheres.wikia.com/", Engine.OpenedUrls);
		}

		// The back key asks "Quit?"; Cancel keeps the game, OK quits it.
		[Fact]
		public void TheBackKeyAsksBeforeQuitting()
		{
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", Path.Combine(Dir, "new"));
			Host = new Host().Start();
			Do("key escape");
			Assert.Contains("Title: \"Quit?\"", Host.Screen());
			Do("tap DialogPanel/CancelBtn");
			// A closed stackable panel is parked off-screen, still active: its showing flag tells.
			Assert.False(DialogPanel.Instance.IsShowing);
			Assert.False(Host.Quit);

			Do("key escape");
			Assert.Contains("the game quit", Do("tap DialogPanel/OkBtn"));
			Assert.True(Engine.QuitRequested);
		}

		// Invite: Facebook friends picked on the invite panel get the app request and the inviter the invite reward.
		[Fact]
		public void InvitingAFacebookFriendSendsTheRequestAndPaysTheInviteReward()
		{
			Environment.SetEnvironmentVariable("FACEBOOK_USER", "1000000000001:Tester");
			Environment.SetEnvironmentVariable("FACEBOOK_FRIENDS", "1000000000002:Alice,1000000000003:Bob");
			try
			{
				SignedUp("Tester");
				int coins = User.Currencies.Coins;
				Do("tap FriendsBtn");
				Do("tap SocialPanel/_facebookInviteBtn");
				Assert.Contains("ScrollItemTemplate[0]/NameTextMesh: \"Alice\"", Host.Screen());
				Do("tap ScrollItemTemplate[0]/ToggleBtn");
				Do("tap InviteFriendsPanel/_inviteBtn");

				string screen = Host.Screen();
				Assert.Contains("\"You have sucessfully invited 1 new friend!\"", screen);
				Assert.Contains("ScrollItemTemplate[0]/InfoTextMesh: \"Invite again in 30 days\"", screen);
				Assert.Equal(new[] { "1000000000002" }, Prime31.FacebookSignIn.SentRequests.Last());
				Assert.Equal("1000000000001", User.FacebookId);
				Assert.Equal(coins + 100, User.Currencies.Coins);
			}
			finally
			{
				Prime31.FacebookSignIn.Logout();
				Environment.SetEnvironmentVariable("FACEBOOK_USER", null);
				Environment.SetEnvironmentVariable("FACEBOOK_FRIENDS", null);
			}
		}

		// Share: with no Twitter app taking over within a second, the tweet with the player's code opens in the browser.
		[Fact]
		public void SharingOnTwitterFallsBackToTheWebIntentWithThePlayersCode()
		{
			SignedUp("Tester");
			string code = User.GeneratePromoCode();
			Do("tap FriendsBtn");
			Do("tap SocialPanel/_twitterInviteBtn");
			Do("wait 1");

			Assert.Equal(2, Engine.OpenedUrls.Count);
			Assert.StartsWith("twitter://post?message=", Engine.OpenedUrls[0]);
			Assert.StartsWith("https://twitter.com/intent/tweet?text=", Engine.OpenedUrls[1]);
			Assert.Contains(Uri.EscapeDataString("Enter my ID (" + code + ")"), Engine.OpenedUrls[1]);
		}

		// A referral code whose check digits don't match is refused on the device, before any server call.
		[Fact]
		public void AMistypedReferralCodeIsRefusedOnTheDevice()
		{
			string code = SignedUpElsewhere("Friend");
			SignedUp("Tester");
			Do("tap FriendsBtn");
			Do("tap SocialPanel/_promoCodeBtn");
			Do("type PromoCodePanel/_input " + code.Substring(0, code.Length - 1) + (code.EndsWith("0") ? "1" : "0"));
			Do("tap PromoCodePanel/_submitBtn");

			Assert.Contains("DialogBoxText: \"Not a valid Id.\"", Host.Screen());
			Assert.False(User.UsedPromoCode);
			Assert.Equal(0, Server.accounts.Values.Single(a => a.User.Name == "Friend").User.ReferralCount);
		}

		// A request to a name no player has is refused by the server, and the refusal is shown.
		[Fact]
		public void AFriendRequestToAnUnknownNameShowsTheServersRefusal()
		{
			SignedUp("Tester");
			Do("tap FriendsBtn");
			Do("tap SocialPanel/_addFriendBtn");
			Do("type AddFriendsPanel/_nameInput Nobody");
			Do("tap AddFriendsPanel/_addBtn");

			string screen = Host.Screen();
			Assert.Contains("Title: \"Friends\"", screen);
			Assert.Contains("DialogBoxText: \"There is no player named Nobody\"", screen);
			Assert.Empty(User.Friends.PendingOtherApproval);
		}

		// Only channels 1 to MaxChatChannel can be joined; a joined channel is remembered.
		[Fact]
		public void OnlyChannelsUpToTheMaximumCanBeJoined()
		{
			SignedUp("Tester");
			Do("tap ChatPanel/_openChatBtn");
			int before = ChatService.Instance.Channel;
			Do("type ChatPanel/_channelField 11");
			Assert.Equal("Only channels 1 to 10 is allowed.", ChatService.Instance.Messages.Last().Msg);
			Assert.Equal(before, ChatService.Instance.Channel);

			int next = before == 3 ? 4 : 3;
			Do("type ChatPanel/_channelField " + next);
			Do("wait 1");
			Assert.Equal(next, ChatService.Instance.Channel);
			Assert.Equal(next, PersistentDataController.Instance.UserPref.LastChatChannel);
			Assert.Contains("_channelFieldPlaceholderText: \"Channel " + next + "\"", Host.Screen());
		}

		// A sixth channel message within five seconds is not sent; the chat shows a notice instead.
		[Fact]
		public void ASixthMessageWithinFiveSecondsIsHeldBackAsSpam()
		{
			SignedUp("Tester");
			Do("tap ChatPanel/_openChatBtn");
			for (int i = 1; i <= 6; i++)
			{
				Host.Execute("type ChatPanel/_messageField message " + i);
			}
			Do("wait 1");

			var msgs = ChatService.Instance.Messages;
			Assert.Contains(msgs, m => m.Msg == "message 5" && m.Sender == "Tester");
			Assert.DoesNotContain(msgs, m => m.Msg == "message 6");
			Assert.Contains(msgs, m => m.Msg == "Please do not spam the chat." && m.Type == ChatService.ChatMessageTypeEnum.System);
		}

		/// <summary>Opens stage 1-1-1 from the adventure panel with no helper and plays it (aiming each shot at the nearest
		/// creep) until the stage-end panel offers its OK button.</summary>
		void PlayStageUntilItEnds()
		{
			WorldData world = PersistentDataController.Instance.Worlds.First(w => w.Id == 1);
			AdventurePanel.Instance.SelectedWorld = world;
			AdventurePanel.Instance.SelectedChapter = world.Chapters.First(c => c.Id == 1);
			AdventurePanel.Instance.AnimateIn();
			Do("wait 0.5");
			Do("tap AdventurePanel/_stageQuickScroll/ScrollItemTemplate[0]/_startSPBtn");
			RunUntil(() => Host.Screen().Contains("button _noFriendBtn"));
			Do("tap FriendListPanel/_noFriendBtn");
			Do("tap PreBattlePanel/_startBtn");
			RunUntil(() => Host.Screen().Contains("button _continueBtn"));
			Do("wait 4");
			Do("tap SceneTransitionTipsOverlay/_continueBtn");
			RunUntil(() => Application.loadedLevelName == "CoreGameScene" && CoreGameManager.Reference, 60);
			MultiplayerTests.ShootUntil(Host, () => StageEndPanel.Reference && StageEndPanel.Instance.IsShowing, battle => battle.CreepUnits.Where(c => c).Select(c => c.transform));
			// The victory animation shows each newly captured unit until its page is closed, then offers OK.
			RunUntil(() =>
			{
				if (UnitDescriptionPanel.Reference && UnitDescriptionPanel.Instance.IsShowing) Host.Execute("tap UnitDescriptionPanel/_backBtn");
				return Host.Execute("tap StageEndPanel/_okBtn").StartsWith("tapped");
			}, 120);
		}

		// A player above level 8 who won a stage is asked for a review; OK opens the store page and ends the prompts.
		[Fact]
		public void AfterAWonStageAPlayerAboveLevel8IsAskedForAReview()
		{
			SignedUp("Tester");
			Host.Dispose();
			// A seasoned player in the server's books, pulled on the next start: level 10 (900 exp reach it), units at their top level.
			UserData books = Server.accounts.Values.Single(a => a.User.Name == "Tester").User;
			books.Progression.Exp = 1000;
			foreach (UserUnitData unit in books.Units) unit.Exp = 10000000;
			AtMainMenu("Tester");
			PlayStageUntilItEnds();
			Assert.True(CoreGameManager.Instance.Team1CurHP > 0);

			Assert.True(AskForReviewPanel.Instance.IsShowing);
			Do("tap AskForReviewPanel/_okBtn");
			Assert.Contains(GameGlobals.APP_STORE_URL, Engine.OpenedUrls);
			Assert.Equal(int.MaxValue, PersistentDataController.Instance.UserPref.AskForReviewHibernateTimestamp);
			// Then the game is left as after any won stage.
			RunUntil(() => Host.Screen().Contains("button _continueBtn"), 60);
			// The loading screen takes a tap after at least 3 s.
			Do("wait 4");
			Do("tap SceneTransitionTipsOverlay/_continueBtn");
			RunUntil(() => Application.loadedLevelName == "MainMenuScene", 60);
		}

		/// <summary>A returning player whose books the server changed since the last start (units at their top level...).</summary>
		Host WithBooks(string name, Action<UserData> change)
		{
			Host.Dispose();
			change(Server.accounts.Values.Single(a => a.User.Name == name).User);
			return AtMainMenu(name);
		}

		// A mission not done yet shows "Ongoing", and its button claims nothing.
		[Fact]
		public void AMissionNotDoneYetCannotBeClaimed()
		{
			SignedUp("Tester");
			int gems = User.Currencies.Gems;
			Do("tap HomePanel/_missionBtn");
			Assert.Contains("CollectBtnTextmesh: \"Ongoing\"", Host.Screen());
			Do("tap CollectBtn");
			Do("wait 1");

			Assert.Contains("CollectBtnTextmesh: \"Ongoing\"", Host.Screen());
			Assert.Equal(gems, User.Currencies.Gems);
			Assert.False(User.DailyMissions.Single().Claimed);
		}

		// The creeps defeated in a won stage count towards a self-recorded mission, which the server then finds done.
		[Fact]
		public void CreepsDefeatedInAWonStageCountTowardsASelfRecordedMission()
		{
			SignedUp("Tester");
			WithBooks("Tester", u => { foreach (UserUnitData unit in u.Units) unit.Exp = 10000000; });
			PlayStageUntilItEnds();
			RunUntil(() => Host.Screen().Contains("button _continueBtn"), 60);
			Do("wait 4");
			Do("tap SceneTransitionTipsOverlay/_continueBtn");
			RunUntil(() => Application.loadedLevelName == "MainMenuScene" && MainMenuTopBar.Reference, 60);
			Do("wait 1");

			MissionData hunt = User.LifetimeMissions.Single(m => m.Title == "Imp Hunter");
			Assert.Equal(3, hunt.CurValueClientSet);
			Assert.True(hunt.IsComplete);
			Do("tap HomePanel/_missionBtn");
			Do("tap MissionPanel/_btnLifetimeMission");
			string screen = Host.Screen();
			Assert.Contains("ScrollItemTemplate[0]/MissionTitle: \"Imp Hunter\"", screen);
			Assert.Contains("ScrollItemTemplate[0]/CollectBtnTextmesh: \"Claim\"", screen);
		}

		// "Accept all" takes every mail but those holding units (taken one by one); expired mail is not listed.
		[Fact]
		public void AcceptAllLeavesUnitMailAndExpiredMailIsNotListed()
		{
			SignedUp("Tester");
			WithBooks("Tester", u =>
			{
				int sent = u.Mail[0].Timestamp;
				u.Mail.Add(new MailData { MongoId = "m2", Title = "Coin gift", Timestamp = sent, Reward = new RewardData { Type = RewardData.RewardTypeEnum.Coins, Qty = 100, ItemIcon = "iconCoin" } });
				u.Mail.Add(new MailData { MongoId = "m3", Title = "Unit gift", Timestamp = sent, Reward = new RewardData { Type = RewardData.RewardTypeEnum.Unit, Qty = 1, Params = new[] { 20 } } });
				u.Mail.Add(new MailData { MongoId = "m4", Title = "Old gift", Timestamp = sent - 15 * 86400, Reward = new RewardData { Type = RewardData.RewardTypeEnum.Gems, Qty = 50, ItemIcon = "iconGem" } });
			});
			int gems = User.Currencies.Gems, coins = User.Currencies.Coins;
			Do("tap HomePanel/_mailBtn");
			string screen = Host.Screen();
			Assert.Contains("MailTitle: \"Welcome!\"", screen);
			Assert.Contains("MailTitle: \"Coin gift\"", screen);
			Assert.DoesNotContain("Old gift", screen);

			Do("tap MailPanel/_btnAcceptAll");
			screen = Host.Screen();
			Assert.Contains("MailTitle: \"Unit gift\"", screen);
			Assert.DoesNotContain("Welcome!", screen);
			Assert.Equal(gems + 10, User.Currencies.Gems);
			Assert.Equal(coins + 100, User.Currencies.Coins);
			Assert.Equal("Unit gift", User.Mail.Single().Title);
		}

		// "Remind" puts the review prompt off for 6 hours: the next won stage does not ask.
		[Fact]
		public void RemindPutsTheReviewPromptOffForSixHours()
		{
			SignedUp("Tester");
			WithBooks("Tester", u => { u.Progression.Exp = 1000; foreach (UserUnitData unit in u.Units) unit.Exp = 10000000; });
			PlayStageUntilItEnds();
			Assert.True(AskForReviewPanel.Instance.IsShowing);
			Do("tap AskForReviewPanel/_remindBtn");
			Assert.InRange(PersistentDataController.Instance.UserPref.AskForReviewHibernateTimestamp - GeneralService.Instance.ServerTimestamp, 6 * 60 * 60 - 2, 6 * 60 * 60);
			RunUntil(() => Host.Screen().Contains("button _continueBtn"), 60);
			Do("wait 4");
			Do("tap SceneTransitionTipsOverlay/_continueBtn");
			RunUntil(() => Application.loadedLevelName == "MainMenuScene" && MainMenuTopBar.Reference, 60);
			Do("wait 1");

			PlayStageUntilItEnds();
			Assert.True(CoreGameManager.Instance.Team1CurHP > 0);
			RunUntil(() => Host.Screen().Contains("button _continueBtn"), 60);
			Assert.False(AskForReviewPanel.Reference && AskForReviewPanel.Instance.IsShowing);
		}

		// On the main menu (past the guided tutorial) the back key with no panel open asks "Quit?", and OK quits.
		[Fact]
		public void TheBackKeyOnTheMainMenuAsksAndOkQuits()
		{
			SignedUp("Tester");
			// Stages 1-1-1 to 1-2-1 cleared on this device (the guide reads the saved progress) and in the server's books.
			int now = GeneralService.Instance.TryGetServerTime;
			Action<UserData> past = u =>
			{
				u.Progression.TutorialClearedTimestamp = now;
				foreach (string stage in new[] { "1-1-1", "1-1-2", "1-1-3", "1-2-1" }) u.Progression.StagesCleared[stage] = now;
			};
			past(User);
			PersistentDataController.Instance.SaveLocalData();
			WithBooks("Tester", past);
			// The home panel is the menu's first panel; the Home tab closes it, leaving the map. The day's calendar then
			// pops up, and the back key closes it as it closes any open panel.
			Do("wait 1");
			Do("tap MainMenuBtmBar/HomeBtn");
			RunUntil(() => CalendarPanel.Reference && CalendarPanel.Instance.IsShowing);
			Do("key escape");
			Do("wait 1");
			Assert.False(CalendarPanel.Instance.IsShowing);
			Do("key escape");
			Assert.Contains("Title: \"Quit?\"", Host.Screen());
			Assert.Contains("the game quit", Do("tap DialogPanel/OkBtn"));
			Assert.True(Engine.QuitRequested);
		}

		// Chat between players: what another player's chat sends to the chat server, as ChatService sends it (the
		// AES-encrypted sender name, channel, message, type and whisper list); a message of null only reads the channel.
		ChatService.ReturnData ChatAs(string name, int channel, string msg, ChatService.ChatMessageTypeEnum type = ChatService.ChatMessageTypeEnum.Channel, string[] to = null)
		{
			string iv = SolvaraAES.Instance.GenerateEncryptionVectorString();
			string data = Newtonsoft.Json.JsonConvert.SerializeObject(new { userName = name, channel, msg, chatType = type, whisperList = to });
			var form = new System.Net.Http.FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("iv", iv), new System.Collections.Generic.KeyValuePair<string, string>("data", SolvaraAES.Instance.Encrypt(data, iv)) });
			using (var http = new System.Net.Http.HttpClient())
			{
				string reply = http.PostAsync(Server.Url + (msg == null ? "/chatGet.php" : "/chatSendNGet.php"), form).Result.Content.ReadAsStringAsync().Result;
				return Newtonsoft.Json.JsonConvert.DeserializeObject<ChatService.ReturnData>(reply);
			}
		}

		/// <summary>Friend (signed up elsewhere) says hello in Tester's channel; Tester taps the message, which opens Friend's pop-up.</summary>
		void OpenTheSendersPopUp()
		{
			SignedUpElsewhere("Friend");
			SignedUp("Tester");
			Do("tap ChatPanel/_openChatBtn");
			ChatAs("Friend", ChatService.Instance.Channel, "Hello");
			Do("wait 3");
			Assert.Contains("ScrollItemTemplate[1]/BodyText: \"<color=#eeeeeeff>[Friend] Hello</color>\"", Host.Screen());
			Do("tap ChatPanel/_quickScroll/ScrollItemTemplate[1]/LeftBtn");
			Assert.Contains("_userDetailNameText: \"Friend\"", Host.Screen());
		}

		// Two Players on one server, in one channel, see each other's messages.
		[Fact]
		public void TwoPlayersSeeEachOthersMessagesInTheChat()
		{
			string buddyDir = Path.Combine(Dir, "Buddy");
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", buddyDir);
			StartupTests.MarkDemoPlayed();
			SignedUp("Tester");
			using (var buddy = new ChildPlayer(Server.Url, buddyDir))
			{
				foreach (string command in new[] { "tap _unitSelectionBtns[1]", "tap _okBtn", "type NameInput Buddy", "tap GuestLoginBtn", "wait 5", "tap ChatPanel/_openChatBtn", "type ChatPanel/_channelField 5" })
					buddy.Execute(command);
				Do("tap ChatPanel/_openChatBtn");
				Do("type ChatPanel/_channelField 5");
				Do("wait 1");
				buddy.Execute("type ChatPanel/_messageField Hi Tester");
				Do("wait 3");
				Do("type ChatPanel/_messageField Hello Buddy");
				buddy.Execute("wait 3");
				Assert.Contains("BodyText: \"<color=#eeeeeeff>[Buddy] Hi Tester</color>\"", Host.Screen());
				Assert.Contains("BodyText: \"<color=#eeeeeeff>[Tester] Hello Buddy</color>\"", buddy.Execute("screen"));
			}
		}

		// "Whisper" on a sender's pop-up addresses the next message to that player.
		[Fact]
		public void AWhisperFromASendersPopUpGoesToThatPlayer()
		{
			OpenTheSendersPopUp();
			Do("tap ChatPanel/_whisperBtn");
			Do("type ChatPanel/_messageField psst");
			Do("wait 1");

			string screen = Host.Screen();
			Assert.Contains("_targetField: \"Friend\"", screen);
			Assert.Contains("ScrollItemTemplate[2]/BodyText: \"<color=#00ffffff>[To: Friend] psst</color>\"", screen);
			ChatService.ChatMessage got = ChatAs("Friend", ChatService.Instance.Channel, null).Msgs.Single();
			Assert.Equal(("Tester", "psst", ChatService.ChatMessageTypeEnum.Whisper), (got.Sender, got.Msg, got.Type));
		}

		// A sender blocked from its pop-up (the server keeps the block too) whispers unseen; its channel messages still show.
		[Fact]
		public void ABlockedSendersWhispersAreNoLongerShown()
		{
			OpenTheSendersPopUp();
			Do("tap ChatPanel/_blockToggleBtn");
			Assert.True(User.ChatBlockDict.ContainsKey("Friend"));
			Assert.True(Server.accounts[User.MongoId].User.ChatBlockDict.ContainsKey("Friend"));

			ChatAs("Friend", ChatService.Instance.Channel, "secret", ChatService.ChatMessageTypeEnum.Whisper, new[] { "Tester" });
			ChatAs("Friend", ChatService.Instance.Channel, "still here");
			Do("wait 3");
			Assert.Contains("[Friend] still here", Host.Screen());
			Assert.DoesNotContain(ChatService.Instance.Messages, m => m.Msg == "secret");
		}

		// A friend request from a sender's pop-up reaches that player; a second one is refused on the device.
		[Fact]
		public void AFriendRequestFromASendersPopUpIsSentOnce()
		{
			OpenTheSendersPopUp();
			Do("tap ChatPanel/_friendRequestBtn");
			Assert.Contains("DialogBoxText: \"Request sent!\"", Host.Screen());
			Assert.Equal("Friend", User.Friends.PendingOtherApproval.Single().Name);
			Assert.Contains(User.MongoId, Server.accounts.Values.Single(a => a.User.Name == "Friend").RequestsIn);

			Do("tap DialogPanel/OkBtn");
			Do("tap ChatPanel/_friendRequestBtn");
			Assert.Contains("DialogBoxText: \"You have already sent a request to this player previously.\"", Host.Screen());
		}

		// In the Middle East release the chat is off: no chat on the main menu, nothing polled.
		[Fact]
		public void TheChatIsOffInTheMiddleEastRelease()
		{
			Environment.SetEnvironmentVariable("GAME_REGION", "MiddleEast");
			try
			{
				Environment.SetEnvironmentVariable("GAME_DATA_DIR", Path.Combine(Dir, "Amira"));
				StartupTests.MarkDemoPlayed();
				Host = new Host().Start();
				foreach (string command in new[] { "tap LanguageBtnGrp/toggleBtns[0]", "tap LanguagePanel/ConfirmBtn", "wait 2", "tap InitialUnitSelectionPanel/_okBtn", "type LoginPanel/NameInput Amira", "tap LoginPanel/GuestLoginBtn", "wait 5" })
					Do(command);

				Assert.Contains("NameTextMesh: \"Amira\"", Host.Screen());
				Assert.StartsWith("no shown button", Do("tap ChatPanel/_openChatBtn"));
				Assert.Empty(ChatService.Instance.Messages);
				Assert.Equal(ChatService.ConnectionStateEnum.Disconnected, ChatService.Instance.ConnectionState);
			}
			finally
			{
				Environment.SetEnvironmentVariable("GAME_REGION", null);
			}
		}
	}
}
