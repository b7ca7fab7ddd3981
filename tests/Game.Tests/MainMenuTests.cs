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
	// Jobs 9-12 (main menu, calendar, news, adventure map) and 32-37 (units), driven as a user does through the Player.
	[Collection("Engine")]
	public class MainMenuTests : IDisposable
	{
		readonly string _dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
		readonly GameServer.Server _server;
		readonly ITestOutputHelper _out;
		Host _host;

		public MainMenuTests(ITestOutputHelper output)
		{
			_out = output;
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", _dir);
			Engine.Quiet = Environment.GetEnvironmentVariable("MENU_LOUD") == null;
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

		static void RunUntil(Func<bool> done, float seconds = 20f)
		{
			for (float t = 0; t < seconds && !done(); t += 0.1f) Engine.RunFor(0.1f);
			Assert.True(done(), "timed out");
		}

		/// <summary>A player signed up through the game's own sign-up call, whose save then starts the game at the main menu.</summary>
		Host AtMainMenu(bool tutorialDone = true, string name = "Tester", int unitNum = 1)
		{
			PersistentDataController pdc = PersistentDataController.Instance;
			RunUntil(() => pdc.IsInitialised);
			UserDataService.Instance.Signup(name, unitNum, null);
			RunUntil(() => !string.IsNullOrEmpty(pdc.User.MongoId));
			if (tutorialDone)
			{
				pdc.User.Progression.TutorialClearedTimestamp = GeneralService.Instance.TryGetServerTime;
				UserUnitDataService.Instance.CompleteTutorial();
				Engine.RunFor(1f);
			}
			Engine.Reset();
			_host = new Host().Start();
			RunUntil(() => Application.loadedLevelName == "MainMenuScene" && MainMenuTopBar.Reference && MainMenuTopBar.Reference.NameTextMesh.text == name, 60f);
			_host.Execute("wait 1");
			return _host;
		}

		/// <summary>The tap path of the shown grid icon of the given unit in the named panel.</summary>
		static string Icon(string panel, int unitNum)
		{
			UnitSelectionGridUnitIcon icon = Engine.AllGameObjects().Where(g => g.activeInHierarchy)
				.Select(g => g.GetComponents<Component>().OfType<UnitSelectionGridUnitIcon>().FirstOrDefault())
				.First(i => i != null && i.AssociatedPlayerUnitData != null && i.AssociatedPlayerUnitData.UnitNum == unitNum && Engine.PathOf(i.gameObject).Contains(panel));
			string path = Engine.PathOf(icon.gameObject);
			return panel + path.Substring(path.IndexOf(panel) + path.Substring(path.IndexOf(panel)).IndexOf('/')) + "/UIItem";
		}

		static UserData User { get { return PersistentDataController.Instance.User; } }

		void Do(params string[] commands)
		{
			foreach (string c in commands)
			{
				string r = _host.Execute(c);
				Assert.False(r.StartsWith("no shown"), r);
			}
		}

		// Job 9: the home screen shows the active team and the mail badge; leaving it lets the queued pop-ups show
		// (the daily calendar); the back key closes the open panel, then asks to quit.
		[Fact]
		public void MainMenuHomeScreenQueuesPopUpsAndBackKeyClosesPanels()
		{
			AtMainMenu();
			Do("key F10");
			string home = _host.Screen();
			Assert.Contains("_teamTitle: \"TEAM 1\"", home);
			Assert.Contains("_mailCountTextMesh: \"1\"", home);
			Assert.Contains("NameTextMesh: \"Tester\"", home);

			Do("tap MainMenuBtmBar/HomeBtn", "wait 1");
			Assert.IsType<CalendarPanel>(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel);
			Do("key escape");
			Assert.Null(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel);
			Do("key escape");
			Assert.Contains("Do you wish to quit the game?", _host.Screen());
		}

		// Job 10: the calendar pops up once a server day and claims today's reward.
		[Fact]
		public void DailyCalendarClaimsTodaysReward()
		{
			AtMainMenu();
			Do("key F10", "tap MainMenuBtmBar/HomeBtn", "wait 3");
			string screen = _host.Screen();
			Assert.Contains("_daysLoggedInTextMesh: \"1\"", screen);
			Assert.Contains("CoinsTextMesh: \"5,500\"", screen);
			Assert.Equal(1, User.CalendarRecords.NumOfCalendarCollectionThisMonth);

			// Opened again from the settings the same day, it claims nothing more.
			Do("key escape", "tap MainMenuBtmBar/SettingsBtn", "tap SettingsPanel/_calendarBtn", "wait 2");
			Assert.Equal(5500, User.Currencies.Coins);
			Assert.Equal(1, User.CalendarRecords.NumOfCalendarCollectionThisMonth);
		}

		// Job 11: the news button opens the server's news page in the web view; closing it records the view.
		[Fact]
		public void NewsButtonShowsTheServersNewsPage()
		{
			AtMainMenu(false);
			Do("key F10", "tap MainMenuBtmBar/SettingsBtn", "tap SettingsPanel/_newsBtn", "wait 1");
			UniWebView web = SolvaraWebViewService.Instance.GetComponent<UniWebView>();
			Assert.True(SolvaraWebViewService.Instance.IsShowing);
			Assert.StartsWith(_server.Url + "/news/index.php?uid=" + User.MongoId + "&", web.url);

			Do("tap SolvaraWebViewService/_closeBtn");
			Assert.False(SolvaraWebViewService.Instance.IsShowing);
			Assert.True(PersistentDataController.Instance.UserPref.NewsPanelLastViewTimestamp > 0);
		}

		// Job 12: a chapter on the map opens its stage list, which shows only the stages whose requirements are met.
		[Fact]
		public void MapChapterListsItsOpenStages()
		{
			AtMainMenu(false);
			Do("key F10", "tap MainMenuBtmBar/HomeBtn", "tap AdventureMap/ChapterBtns[0]/UIItem", "wait 2");
			Assert.Equal(1, AdventurePanel.Instance.SelectedChapter.Id);
			string screen = _host.Screen();
			Assert.Contains("_title: \"Meadow Path\"", screen);
			Assert.Contains("_staminaTextMesh: \"3\"", screen);
			Assert.DoesNotContain("Reed Bank", screen);
		}

		// Job 32: a team slot takes a unit from the inventory within the cost limit; leaving sends the setup.
		[Fact]
		public void TeamSetupPutsAUnitInASlot()
		{
			AtMainMenu(false);
			Do("key F10", "tap MainMenuBtmBar/UnitsBtn", "tap UnitsPanel/TeamSetupBtn", "tap TeamPanel/_scrollItemTemplate/UnitIcons[1]/UIItem", "wait 1");
			Do("tap " + Icon("UnitsInventoryPanel", 64), "wait 1");
			Assert.Contains("_teamCostTextMesh: \"COST 13/30\"", _host.Screen());
			Do("tap TeamPanel/_backBtn", "wait 1");
			Assert.Equal(64, User.GetTeamSlot(0, 1).UnitNum);
		}

		// Job 33: fusing a material into a unit costs coins, removes the material and gives its exp.
		[Fact]
		public void FusionFeedsAMaterialToAUnit()
		{
			AtMainMenu(false);
			Do("key F10", "tap MainMenuBtmBar/UnitsBtn", "tap UnitsPanel/LevelUpBtn", "wait 1");
			Do("tap " + Icon("UnitsInventoryPanel", 1), "wait 1");
			Do("tap " + Icon("FusionPanel", 170));
			Assert.Contains("_gainedExpTextMesh: \"500\"", _host.Screen());
			Do("tap FusionPanel/_fuseBtn", "tap DialogPanel/OkBtn", "wait 5");
			Assert.Contains("TitleTextMesh: \"SUCCESS!\"", _host.Screen());
			Assert.Contains("CoinsTextMesh: \"4,980\"", _host.Screen());
			Assert.DoesNotContain(User.Units, u => u.UnitNum == 170);
			Assert.Equal(500, User.Units.Single(u => u.UnitNum == 1).Exp);
		}

		// Job 34: a unit at its max level evolves with materials of its rarity into its evolved form.
		[Fact]
		public void EvolveTurnsAMaxLevelUnitIntoItsEvolvedForm()
		{
			AtMainMenu(false);
			Do("key F10", "tap MainMenuBtmBar/UnitsBtn", "tap UnitsPanel/LevelUpBtn", "wait 1");
			Do("tap " + Icon("UnitsInventoryPanel", 64), "wait 1");
			Do("tap " + Icon("FusionPanel", 170), "tap FusionPanel/_fuseBtn", "tap DialogPanel/OkBtn", "wait 5");
			Do("tap FusionAnimationPanel/SkipBtn", "tap FusionAnimationPanel/BackgroundBtn", "wait 1");
			Do("tap MainMenuBtmBar/UnitsBtn", "tap UnitsPanel/EvolveBtn", "wait 1");
			Do("tap " + Icon("UnitsInventoryPanel", 64), "wait 1");
			Do("tap " + Icon("EvolvePanel", 56), "tap EvolvePanel/EvolveBtn", "tap DialogPanel/OkBtn", "wait 5");
			Assert.Contains(User.Units, u => u.UnitNum == 65);
			Assert.DoesNotContain(User.Units, u => u.UnitNum == 64 || u.UnitNum == 56);
			Assert.Contains("SUCCESS!", _host.Screen());
		}

		[Fact]
		public void Explore()
		{
			var err = new StringWriter();
			if (Environment.GetEnvironmentVariable("MENU_LOUD") != null) Console.SetError(err);
			Host host = AtMainMenu(Environment.GetEnvironmentVariable("MENU_TUT") != null);
			_out.WriteLine(host.Screen());
			foreach (string cmd in (Environment.GetEnvironmentVariable("MENU_CMDS") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
			{
				_out.WriteLine("> " + cmd);
				_out.WriteLine(host.Execute(cmd));
				_out.WriteLine(host.Screen());
				_out.WriteLine("ERR: " + err.ToString()); err.GetStringBuilder().Clear();
				foreach (var i in Engine.AllGameObjects().Where(g => g.activeInHierarchy).Select(g => g.GetComponents<Component>().OfType<UnitSelectionGridUnitIcon>().FirstOrDefault()).Where(i => i != null))
					_out.WriteLine("ICON " + Engine.PathOf(i.gameObject) + " = " + (i.AssociatedPlayerUnitData == null ? "-" : i.AssociatedPlayerUnitData.UnitNum.ToString()));
				_out.WriteLine("tut showing=" + TutorialPanel.Instance.IsShowing + " stack0=" + StackablePanelStacks.Stacks[0] + " cur=" + NonStackablePanelCurrentDisplay.CurrentDisplayedPanel + " active=" + TutorialPanel.Instance.gameObject.activeSelf);
			}
		}
	}
}
