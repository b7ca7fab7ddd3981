using System;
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
			_out.WriteLine(screen);
			Assert.Contains("_titleTextMesh: \"FRIENDS 1/30\"", screen);
			Assert.Contains("NameTextMesh: \"Tester\"", screen);
			Assert.Equal("Tester", User.Friends.Active.Single().Name);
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

		[Fact]
		public void Explore()
		{
			Host host = SignedUp("Tester");
			_out.WriteLine(host.Screen());
			foreach (string cmd in (Environment.GetEnvironmentVariable("SOCIAL_CMDS") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
			{
				Do(cmd);
				_out.WriteLine(host.Screen());
				_out.WriteLine("stack0=" + StackablePanelStacks.Stacks[0] + " cur=" + NonStackablePanelCurrentDisplay.CurrentDisplayedPanel + " tut=" + User.Progression.TutorialClearedTimestamp);
			}
		}
	}
}
