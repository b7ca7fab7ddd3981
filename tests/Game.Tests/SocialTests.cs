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
	// Jobs 42-49: missions, mail, friends, invite/refer/share, chat, settings, review prompt, quit; driven through the Player.
	[Collection("Engine")]
	public class SocialTests : IDisposable
	{
		readonly string _dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
		readonly GameServer.Server _server;
		readonly ITestOutputHelper _out;
		Host _host;

		public SocialTests(ITestOutputHelper output)
		{
			_out = output;
			Engine.Quiet = true;
			Engine.Reset();
			_server = GameServer.Server.Start();
			Environment.SetEnvironmentVariable("GAME_SERVER_URL", _server.Url);
		}

		public void Dispose()
		{
			if (_host != null) _host.Dispose();
			Engine.Reset();
			_server.Stop();
			Environment.SetEnvironmentVariable("GAME_SERVER_URL", null);
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", null);
			if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
		}

		static void RunUntil(Func<bool> done, float seconds = 30f) { StartupTests.RunUntil(done, seconds); }

		/// <summary>A new player, signed up through the shared sign-up (StartupTests), on a device (data folder) of its own, at the main menu.</summary>
		Host SignedUp(string name)
		{
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", Path.Combine(_dir, name));
			_host = StartupTests.SignedUpHost(name);
			_host.Execute("wait 1");
			return _host;
		}

		/// <summary>Another player, who signs up and leaves; returns the referral code the game made for that player.</summary>
		string SignedUpElsewhere(string name)
		{
			SignedUp(name);
			string code = User.GeneratePromoCode();
			_host.Dispose();
			return code;
		}

		/// <summary>A returning player: starts the game on that player's device and waits for the main menu.</summary>
		Host AtMainMenu(string name)
		{
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", Path.Combine(_dir, name));
			_host = new Host().Start();
			RunUntil(() => Application.loadedLevelName == "MainMenuScene" && UserDataService.Instance.IsUserDataPulled && MainMenuTopBar.Reference.NameTextMesh.text == name, 60f);
			_host.Execute("wait 1");
			return _host;
		}

		string Do(string cmd)
		{
			string r = _host.Execute(cmd);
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

		// Job 42: a daily mission done by a won stage is claimed from the mission panel.
		[Fact]
		public void ClaimingACompletedDailyMissionPaysItsReward()
		{
			SignedUp("Tester");
			WinStage(1, 1, "1-1-1");
			int gems = User.Currencies.Gems;

			Do("tap HomePanel/_missionBtn");
			Assert.Contains("MissionTitle: \"Daily Hunt\"", _host.Screen());
			Assert.Contains("CollectBtnTextmesh: \"Claim\"", _host.Screen());
			Do("tap CollectBtn");

			Assert.Contains("CollectBtnTextmesh: \"Claimed\"", _host.Screen());
			Assert.Equal(gems + 5, User.Currencies.Gems);
			Assert.Contains("GemsTextMesh: \"" + (gems + 5) + "\"", _host.Screen());
			Assert.True(User.DailyMissions.Single().Claimed);
		}

		// Job 43: accepting a mail books its reward and takes it out of the mailbox.
		[Fact]
		public void AcceptingAMailPaysItsRewardAndEmptiesTheMailbox()
		{
			SignedUp("Tester");
			int gems = User.Currencies.Gems;

			Do("tap HomePanel/_mailBtn");
			Assert.Contains("MailTitle: \"Welcome!\"", _host.Screen());
			Do("tap ReceiveMailBtn");

			string screen = _host.Screen();
			Assert.Contains("DialogBoxText: \"Gems x 10\"", screen);
			Assert.Contains("GemsTextMesh: \"" + (gems + 10) + "\"", screen);
			Assert.DoesNotContain("Welcome!", screen);
			Assert.Empty(User.Mail);
		}

		// Job 44: a friend request sent by name is accepted on the other player's device; both then list each other.
		[Fact]
		public void AFriendRequestSentByNameIsAcceptedByTheOtherPlayer()
		{
			SignedUpElsewhere("Friend");
			SignedUp("Tester");
			Do("tap FriendsBtn");
			Do("tap SocialPanel/_addFriendBtn");
			Do("type AddFriendsPanel/_nameInput Friend");
			Do("tap AddFriendsPanel/_addBtn");
			Assert.Contains("\"Request sent to Friend!\"", _host.Screen());
			_host.Dispose();

			AtMainMenu("Friend");
			Do("tap FriendsBtn");
			Assert.Contains("_friendRequestOutstandingTextmesh: \"1\"", _host.Screen());
			Do("tap SocialPanel/_friendRequestBtn");
			Assert.Contains("NameTextMesh: \"Tester\"", _host.Screen());
			Do("tap AcceptBtn");
			Do("tap FriendListPanel/_backBtn");
			Do("tap SocialPanel/_friendListBtn");

			string screen = _host.Screen();
			Assert.Contains("_titleTextMesh: \"FRIENDS 1/30\"", screen);
			Assert.Contains("NameTextMesh: \"Tester\"", screen);
			Assert.Equal("Tester", User.Friends.Active.Single().Name);
			Assert.Contains(User.MongoId, _server.accounts.Values.Single(a => a.User.Name == "Tester").Friends);
		}

		// Job 45: another player's referral code entered on the social panel gives the referral reward.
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

			string screen = _host.Screen();
			Assert.Contains("\"Referral code of Friend accepted!\"", screen);
			Assert.Contains("GemsTextMesh: \"" + (gems + 20) + "\"", screen);
			Assert.True(User.UsedPromoCode);
		}

		// Job 46: a message typed into the chat goes to the chat server and comes back listed under the sender's name.
		[Fact]
		public void AChatMessageSentIsListedUnderTheSendersName()
		{
			SignedUp("Tester");
			Do("tap ChatPanel/_openChatBtn");
			Assert.Contains("BodyText: \"<color=#00ffffff>Connected to channel " + ChatService.Instance.Channel + "</color>\"", _host.Screen());
			Do("type ChatPanel/_messageField Hello all");
			Do("wait 1");

			Assert.Contains("ScrollItemTemplate[1]/BodyText: \"<color=#eeeeeeff>[Tester] Hello all</color>\"", _host.Screen());
			Assert.Equal("Tester", ChatService.Instance.Messages.Last().Sender);
		}

		// Job 47: settings open the preferences (music off is kept), the player's records and the guide.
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
			Assert.Contains("_valuesTextMesh: \"1\\n1\\n", _host.Screen());
			Do("tap PlayerInfoPanel/_backBtn");
			Do("tap SettingsPanel/_guideBtn");
			Assert.Contains("http://battlespheres.wikia.com/", Engine.OpenedUrls);
		}

		// Job 49: the back key asks "Quit?"; Cancel keeps the game, OK quits it.
		[Fact]
		public void TheBackKeyAsksBeforeQuitting()
		{
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", Path.Combine(_dir, "new"));
			_host = new Host().Start();
			Do("key escape");
			Assert.Contains("Title: \"Quit?\"", _host.Screen());
			Do("tap DialogPanel/CancelBtn");
			// A closed stackable panel is parked off-screen, still active: its showing flag tells.
			Assert.False(DialogPanel.Instance.IsShowing);
			Assert.False(_host.Quit);

			Do("key escape");
			Assert.Contains("the game quit", Do("tap DialogPanel/OkBtn"));
			Assert.True(Engine.QuitRequested);
		}

		// Job 45, invite: Facebook friends picked on the invite panel get the app request and the inviter the invite reward.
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
				Assert.Contains("ScrollItemTemplate[0]/NameTextMesh: \"Alice\"", _host.Screen());
				Do("tap ScrollItemTemplate[0]/ToggleBtn");
				Do("tap InviteFriendsPanel/_inviteBtn");

				string screen = _host.Screen();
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

		// Job 45, share: with no Twitter app taking over within a second, the tweet with the player's code opens in the browser.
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

		// Job 45: a referral code whose check digits don't match is refused on the device, before any server call.
		[Fact]
		public void AMistypedReferralCodeIsRefusedOnTheDevice()
		{
			string code = SignedUpElsewhere("Friend");
			SignedUp("Tester");
			Do("tap FriendsBtn");
			Do("tap SocialPanel/_promoCodeBtn");
			Do("type PromoCodePanel/_input " + code.Substring(0, code.Length - 1) + (code.EndsWith("0") ? "1" : "0"));
			Do("tap PromoCodePanel/_submitBtn");

			Assert.Contains("DialogBoxText: \"Not a valid Id.\"", _host.Screen());
			Assert.False(User.UsedPromoCode);
			Assert.Equal(0, _server.accounts.Values.Single(a => a.User.Name == "Friend").User.ReferralCount);
		}

		// Job 44: a request to a name no player has is refused by the server, and the refusal is shown.
		[Fact]
		public void AFriendRequestToAnUnknownNameShowsTheServersRefusal()
		{
			SignedUp("Tester");
			Do("tap FriendsBtn");
			Do("tap SocialPanel/_addFriendBtn");
			Do("type AddFriendsPanel/_nameInput Nobody");
			Do("tap AddFriendsPanel/_addBtn");

			string screen = _host.Screen();
			Assert.Contains("Title: \"Friends\"", screen);
			Assert.Contains("DialogBoxText: \"There is no player named Nobody\"", screen);
			Assert.Empty(User.Friends.PendingOtherApproval);
		}

		// Job 46: only channels 1 to MaxChatChannel can be joined; a joined channel is remembered.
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
			Assert.Contains("_channelFieldPlaceholderText: \"Channel " + next + "\"", _host.Screen());
		}

		// Job 46: a sixth channel message within five seconds is not sent; the chat shows a notice instead.
		[Fact]
		public void ASixthMessageWithinFiveSecondsIsHeldBackAsSpam()
		{
			SignedUp("Tester");
			Do("tap ChatPanel/_openChatBtn");
			for (int i = 1; i <= 6; i++)
			{
				_host.Execute("type ChatPanel/_messageField message " + i);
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
			RunUntil(() => _host.Screen().Contains("button _noFriendBtn"));
			Do("tap FriendListPanel/_noFriendBtn");
			Do("tap PreBattlePanel/_startBtn");
			RunUntil(() => _host.Screen().Contains("button _continueBtn"));
			Do("wait 4");
			Do("tap SceneTransitionTipsOverlay/_continueBtn");
			RunUntil(() => Application.loadedLevelName == "CoreGameScene" && CoreGameManager.Reference, 60);
			for (float t = 0; !(StageEndPanel.Reference && StageEndPanel.Instance.IsShowing); t += 0.2f)
			{
				Assert.True(t < 600, "the stage did not end");
				CoreGameManager battle = CoreGameManager.Instance;
				UserUnit unit = battle.CurActivePlayerUnit;
				CreepUnit target = battle.CreepUnits.Where(c => c).OrderBy(c => unit ? (c.transform.position - unit.transform.position).sqrMagnitude : 0).FirstOrDefault();
				if (battle.CurActiveTeamIdx == 1 && unit != null && !unit.HasMadeMoveYet && CoreGameInputController.Instance.EnableUserInput && target)
				{
					Vector2 at = unit.transform.position;
					Vector2 from = at + new Vector2(Screen.width / 2f, Screen.height / 2f);
					Vector2 to = from - ((Vector2)target.transform.position - at).normalized * 300f;
					_host.Execute(string.Format(CultureInfo.InvariantCulture, "drag {0} {1} {2} {3}", from.x, from.y, to.x, to.y));
				}
				Engine.RunFor(0.2f);
			}
			// The victory animation shows each newly captured unit until its page is closed, then offers OK.
			RunUntil(() =>
			{
				if (UnitDescriptionPanel.Reference && UnitDescriptionPanel.Instance.IsShowing) _host.Execute("tap UnitDescriptionPanel/_backBtn");
				return _host.Execute("tap StageEndPanel/_okBtn").StartsWith("tapped");
			}, 120);
		}

		// Job 48: a player above level 8 who won a stage is asked for a review; OK opens the store page and ends the prompts.
		[Fact]
		public void AfterAWonStageAPlayerAboveLevel8IsAskedForAReview()
		{
			SignedUp("Tester");
			_host.Dispose();
			// A seasoned player in the server's books, pulled on the next start: level 10 (900 exp reach it), units at their top level.
			UserData books = _server.accounts.Values.Single(a => a.User.Name == "Tester").User;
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
			RunUntil(() => _host.Screen().Contains("button _continueBtn"), 60);
			// The loading screen takes a tap after at least 3 s.
			Do("wait 4");
			Do("tap SceneTransitionTipsOverlay/_continueBtn");
			RunUntil(() => Application.loadedLevelName == "MainMenuScene", 60);
		}
	}
}
