using System;
using System.Linq;
using Player;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
	// The main menu, calendar, news, adventure map and units, driven as a user does through the Player.
	[Collection("Engine")]
	public class MainMenuTests : SignedUpPlayerTest
	{
		/// <summary>The tap path of the shown grid icon of the given unit in the named panel.</summary>
		static string Icon(string panel, int unitNum)
		{
			UnitSelectionGridUnitIcon icon = Engine.AllGameObjects().Where(g => g.activeInHierarchy)
				.Select(g => g.GetComponents<Component>().OfType<UnitSelectionGridUnitIcon>().FirstOrDefault())
				.First(i => i != null && i.AssociatedPlayerUnitData != null && i.AssociatedPlayerUnitData.UnitNum == unitNum && Engine.PathOf(i.gameObject).Contains(panel));
			string path = Engine.PathOf(icon.gameObject);
			return panel + path.Substring(path.IndexOf('/', path.IndexOf(panel))) + "/UIItem";
		}

		/// <summary>The player started a game of the 30-minute event Crystal Rush at its daily opening, and the game's
		/// clock runs until that game's time is over (at once, unless the event opened less than 30 minutes ago).</summary>
		static void CrystalRushTimerRunOut()
		{
			WorldData events = PersistentDataController.Instance.Worlds.Single(w => w.Id == 0);
			ChapterData crystalRush = events.Chapters.Single(c => c.Id == 2);
			User.LimitedDurationChapterStartTime["0-2"] = crystalRush.GetActivateTime();
			bool started, over;
			int left;
			RunUntil(() => { StageDataUtility.ProcessTimeLimitedEvent(events, crystalRush, out started, out over, out left); return over; }, 1900f);
		}

		/// <summary>The player's account in the server's books.</summary>
		UserData Books { get { return Server.accounts[User.MongoId].User; } }

		// The home screen shows the active team and the mail badge; leaving it lets the queued pop-ups show
		// (the daily calendar); the back key closes the open panel, then asks to quit.
		[Fact]
		public void MainMenuHomeScreenQueuesPopUpsAndBackKeyClosesPanels()
		{
			AtMainMenu(skipGuide: false);
			Do("key F10");
			string home = Host.Screen();
			Assert.Contains("_teamTitle: \"TEAM 1\"", home);
			Assert.Contains("_mailCountTextMesh: \"1\"", home);
			Assert.Contains("NameTextMesh: \"Tester\"", home);

			Do("tap MainMenuBtmBar/HomeBtn", "wait 1");
			Assert.IsType<CalendarPanel>(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel);
			Do("key escape");
			Assert.Null(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel);
			Do("key escape");
			Assert.Contains("Do you wish to quit the game?", Host.Screen());
		}

		// The calendar pops up once a server day and claims today's reward.
		[Fact]
		public void DailyCalendarClaimsTodaysReward()
		{
			AtMainMenu(skipGuide: false);
			Do("key F10", "tap MainMenuBtmBar/HomeBtn", "wait 3");
			string screen = Host.Screen();
			Assert.Contains("_daysLoggedInTextMesh: \"1\"", screen);
			Assert.Contains("CoinsTextMesh: \"5,500\"", screen);
			Assert.Equal(1, User.CalendarRecords.NumOfCalendarCollectionThisMonth);

			// Opened again from the settings the same day, it claims nothing more.
			Do("key escape", "tap MainMenuBtmBar/SettingsBtn", "tap SettingsPanel/_calendarBtn", "wait 2");
			Assert.Equal(5500, User.Currencies.Coins);
			Assert.Equal(1, User.CalendarRecords.NumOfCalendarCollectionThisMonth);
		}

		// The news button opens the server's news page in the web view; closing it records the view.
		[Fact]
		public void NewsButtonShowsTheServersNewsPage()
		{
			AtMainMenu(false, skipGuide: false);
			Do("key F10", "tap MainMenuBtmBar/SettingsBtn", "tap SettingsPanel/_newsBtn", "wait 1");
			UniWebView web = SolvaraWebViewService.Instance.GetComponent<UniWebView>();
			Assert.True(SolvaraWebViewService.Instance.IsShowing);
			Assert.StartsWith(Server.Url + "/news/index.php?uid=" + User.MongoId + "&", web.url);

			Do("tap SolvaraWebViewService/_closeBtn");
			Assert.False(SolvaraWebViewService.Instance.IsShowing);
			Assert.True(PersistentDataController.Instance.UserPref.NewsPanelLastViewTimestamp > 0);
		}

		// A chapter on the map opens its stage list, which shows only the stages whose requirements are met.
		[Fact]
		public void MapChapterListsItsOpenStages()
		{
			AtMainMenu(false, skipGuide: false);
			Do("key F10", "tap MainMenuBtmBar/HomeBtn", "tap AdventureMap/ChapterBtns[0]/UIItem", "wait 2");
			Assert.Equal(1, AdventurePanel.Instance.SelectedChapter.Id);
			string screen = Host.Screen();
			Assert.Contains("_title: \"Meadow Path\"", screen);
			Assert.Contains("_staminaTextMesh: \"3\"", screen);
			Assert.DoesNotContain("Reed Bank", screen);

			// A stamina discount is the share taken off: the 3-stamina stage shows 2 and starting it costs 2.
			AdventurePanel.Instance.SelectedChapter.StaminaDiscount = 0.2f;
			Do("key escape", "tap AdventureMap/ChapterBtns[0]/UIItem", "wait 2");
			Assert.Contains("_staminaTextMesh: \"2\"", Host.Screen());
			int stamina = User.Currencies.Stamina;
			StartFirstStage();
			RunUntil(() => Books.Currencies.Stamina == stamina - 2);
		}

		// The home panel's story icon opens the chapter where the map token stands (Green Fields on a new
		// account, and the map's first chapter while the token stands on the events node); a stage starts from it.
		[Fact]
		public void HomeStoryIconOpensTheChapterOfTheMapToken()
		{
			void ContinueOnceLoaded()
			{
				RunUntil(() => Host.Screen().Contains("button _continueBtn") && !Host.Screen().Contains("_indicatorText"));
				Do("tap SceneTransitionTipsOverlay/_continueBtn");
			}
			void StartStage()
			{
				StartFirstStage();
				ContinueOnceLoaded();
				RunUntil(() => Application.loadedLevelName == "CoreGameScene" && CoreGameManager.Reference && CoreGameManager.Instance.CreepUnits.Any(c => c), 30f);
			}
			AtMainMenu(false, skipGuide: false);
			Do("key F10", "tap HomePanel/_quickScrollArea/ScrollItemTemplate[50]/Btn", "wait 2");
			Assert.Contains("_titleTextMesh: \"ADVENTURE\"", Host.Screen());
			Assert.Contains("_title: \"Meadow Path\"", Host.Screen());

			// The token goes to the events node; an event battle left there brings the home panel back.
			Do("tap AdventurePanel/_backBtn", "wait 1", "tap AdventureMap/_eventBtn/UIItem", "wait 2", "tap AdventurePanel/_chapterQuickScroll/ScrollItemTemplate[0]/_btn", "wait 1");
			StartStage();
			Do("tap CoreGameBtmPanel/MenuBtn", "tap CoreGameMenuPanel/_quitBtn", "tap DialogPanel/OkBtn");
			ContinueOnceLoaded();
			RunUntil(() => Application.loadedLevelName == "MainMenuScene" && HomePanel.Reference && HomePanel.Instance.IsShowing, 60f);
			Assert.Equal(0, PersistentDataController.Instance.UserPref.LastVisitedWorld);
			Do("key F10", "tap HomePanel/_quickScrollArea/ScrollItemTemplate[50]/Btn", "wait 3");
			Assert.Contains("_titleTextMesh: \"ADVENTURE\"", Host.Screen());
			Assert.Contains("_title: \"Meadow Path\"", Host.Screen());
			StartStage();
		}

		// A team slot takes a unit from the inventory within the cost limit; leaving sends the setup.
		[Fact]
		public void TeamSetupPutsAUnitInASlot()
		{
			AtMainMenu(false, skipGuide: false);
			Do("key F10", "tap MainMenuBtmBar/UnitsBtn", "tap UnitsPanel/TeamSetupBtn", "tap TeamPanel/_scrollItemTemplate/UnitIcons[1]/UIItem", "wait 1");
			Do("tap " + Icon("UnitsInventoryPanel", 64), "wait 1");
			Assert.Contains("_teamCostTextMesh: \"COST 13/30\"", Host.Screen());
			Do("tap TeamPanel/_backBtn", "wait 1");
			Assert.Equal(64, User.GetTeamSlot(0, 1).UnitNum);
			Assert.Equal(User.GetTeamSlot(0, 1).MongoId, Books.TeamData[0][1]);
		}

		// Fusing a material into a unit costs coins, removes the material and gives its exp.
		[Fact]
		public void FusionFeedsAMaterialToAUnit()
		{
			AtMainMenu(false, skipGuide: false);
			Do("key F10", "tap MainMenuBtmBar/UnitsBtn", "tap UnitsPanel/LevelUpBtn", "wait 1");
			Do("tap " + Icon("UnitsInventoryPanel", 1), "wait 1");
			Do("tap " + Icon("FusionPanel", 170));
			Assert.Contains("_gainedExpTextMesh: \"500\"", Host.Screen());
			Do("tap FusionPanel/_fuseBtn", "tap DialogPanel/OkBtn", "wait 5");
			// The server rolls a bonus multiplier now and then; the title names the one it rolled.
			int exp = User.Units.Single(u => u.UnitNum == 1).Exp;
			string title = exp == 500 ? "SUCCESS!" : exp == 750 ? "GREAT!" : exp == 1000 ? "EXCELLENT!" : exp == 1500 ? "FANTASTIC!" : "exp " + exp;
			Assert.Contains("TitleTextMesh: \"" + title + "\"", Host.Screen());
			Assert.Contains("CoinsTextMesh: \"4,980\"", Host.Screen());
			Assert.DoesNotContain(User.Units, u => u.UnitNum == 170);
		}

		// A unit at its max level evolves with materials of its rarity into its evolved form.
		[Fact]
		public void EvolveTurnsAMaxLevelUnitIntoItsEvolvedForm()
		{
			AtMainMenu(false, skipGuide: false);
			Do("key F10", "tap MainMenuBtmBar/UnitsBtn", "tap UnitsPanel/LevelUpBtn", "wait 1");
			Do("tap " + Icon("UnitsInventoryPanel", 64), "wait 1");
			Do("tap " + Icon("FusionPanel", 170), "tap FusionPanel/_fuseBtn", "tap DialogPanel/OkBtn", "wait 5");
			Do("tap FusionAnimationPanel/SkipBtn", "tap FusionAnimationPanel/BackgroundBtn", "wait 1");
			Do("tap MainMenuBtmBar/UnitsBtn", "tap UnitsPanel/EvolveBtn", "wait 1");
			Do("tap " + Icon("UnitsInventoryPanel", 64), "wait 1");
			Do("tap " + Icon("EvolvePanel", 56), "tap EvolvePanel/EvolveBtn", "tap DialogPanel/OkBtn", "wait 5");
			Assert.Contains(User.Units, u => u.UnitNum == 65);
			Assert.DoesNotContain(User.Units, u => u.UnitNum == 64 || u.UnitNum == 56);
			Assert.Contains("SUCCESS!", Host.Screen());
		}

		// A unit picked in the sell grid is sold for its sell value.
		[Fact]
		public void SellingAUnitGivesItsSellValue()
		{
			AtMainMenu(false, skipGuide: false);
			Do("key F10", "tap MainMenuBtmBar/UnitsBtn", "tap UnitsPanel/SellBtn", "wait 1");
			Do("tap " + Icon("UnitsInventoryPanel", 56));
			Assert.Contains("_sellUnitsCoinsCountTextMesh: \"50\"", Host.Screen());
			Do("tap UnitsInventoryPanel/_sellBtn", "tap DialogPanel/OkBtn", "wait 1");
			Assert.Contains("CoinsTextMesh: \"5,050\"", Host.Screen());
			Assert.DoesNotContain(User.Units, u => u.UnitNum == 56);
			Assert.DoesNotContain(Books.Units, u => u.UnitNum == 56);
			Assert.Equal(5050, Books.Currencies.Coins);
		}

		// The inventory opens a unit's details (stats, skills); its lock is kept and sent on leaving; the
		// gallery opens the details of a unit owned before.
		[Fact]
		public void UnitDetailsShowStatsAndLockTheUnit()
		{
			AtMainMenu(false, skipGuide: false);
			Do("key F10", "tap MainMenuBtmBar/UnitsBtn", "tap UnitsPanel/ViewInventoryBtn", "wait 1");
			Do("tap " + Icon("UnitsInventoryPanel", 64), "wait 1");
			string screen = Host.Screen();
			Assert.Contains("_nameTextMesh: \"Glimmerbug\"", screen);
			Assert.Contains("LevelTextMesh: \"Lv 1/5\"", screen);
			Assert.Contains("_skillNameTextMesh: \"BoostSS\"", screen);
			Do("tap UnitDescriptionPanel/_lockToggle", "tap UnitDescriptionPanel/_backBtn", "wait 1");
			UserUnitData unit = User.Units.Single(u => u.UnitNum == 64);
			Assert.True(unit.Lock);
			Assert.Contains(unit.MongoId, Books.LockedUnits);

			Do("tap MainMenuBtmBar/SettingsBtn", "tap SettingsPanel/_unitsListBtn", "wait 1");
			Assert.Contains("_titleTextMesh: \"GALLERY\"", Host.Screen());
			Do("tap UnitsInventoryPanel/_unitsSelectionGrid/_unitsQuickScroll/ScrollItemTemplate[0]/UnitIcons[0]/UIItem", "wait 1");
			Assert.Contains("_nameTextMesh: \"Emberpup\"", Host.Screen());
		}

		// The leader button's dialog opens the leader picker; the unit picked becomes the leader.
		[Fact]
		public void LeaderUnitIsChosenFromTheInventory()
		{
			AtMainMenu(false, skipGuide: false);
			Do("key F10", "tap MainMenuTopBar/LeaderUnitBtn", "tap DialogPanel/OkBtn", "wait 1");
			Assert.Contains("_titleTextMesh: \"SET LEADER\"", Host.Screen());
			Do("tap " + Icon("UnitsInventoryPanel", 64), "wait 1");
			Assert.Equal(64, User.LeaderUnit.UnitNum);
			Assert.Equal(64, Books.LeaderUnit.UnitNum);
			Assert.Null(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel);
		}

		// Back in the game after more than five minutes away, the services are reset and the game reloads
		// through the preload scene; a short break changes nothing.
		[Fact]
		public void ResumingAfterFiveMinutesAwayReloadsThroughThePreloadScene()
		{
			AtMainMenu(false, skipGuide: false);
			Do("key F10", "wait 10");
			Engine.SendApplicationPause(true);
			Do("wait 60");
			Engine.SendApplicationPause(false);
			Engine.RunFrame();
			Assert.Equal("MainMenuScene", Application.loadedLevelName);

			Engine.SendApplicationPause(true);
			Do("wait 301");
			Engine.SendApplicationPause(false);
			Engine.RunFrame();
			Assert.Equal("PreloadScene", Application.loadedLevelName);
			RunUntil(() => Application.loadedLevelName == "MainMenuScene" && MainMenuTopBar.Reference && MainMenuTopBar.Reference.NameTextMesh.text == "Tester", 60f);
		}

		// Units in a team or locked cannot be picked for sale.
		[Fact]
		public void TeamAndLockedUnitsCannotBeSold()
		{
			AtMainMenu(false, skipGuide: false);
			User.Units.Single(u => u.UnitNum == 64).Lock = true;
			Do("key F10", "tap MainMenuBtmBar/UnitsBtn", "tap UnitsPanel/SellBtn", "wait 1");
			Do("tap " + Icon("UnitsInventoryPanel", 1));
			Do("tap " + Icon("UnitsInventoryPanel", 64));
			Assert.Contains("_sellUnitsSelectedCountTextMesh: \"0/10\"", Host.Screen());
			Do("tap " + Icon("UnitsInventoryPanel", 56));
			Assert.Contains("_sellUnitsSelectedCountTextMesh: \"1/10\"", Host.Screen());
		}

		// A unit below its max level is refused with a message, and nothing is sent.
		[Fact]
		public void EvolveRefusesAUnitBelowItsMaxLevel()
		{
			AtMainMenu(false, skipGuide: false);
			Do("key F10", "tap MainMenuBtmBar/UnitsBtn", "tap UnitsPanel/EvolveBtn", "wait 1");
			Do("tap " + Icon("UnitsInventoryPanel", 64), "wait 1");
			Do("tap " + Icon("EvolvePanel", 56), "tap EvolvePanel/EvolveBtn");
			Assert.Contains("Main unit needs to be at max level to evolve!", Host.Screen());
			Assert.Contains(User.Units, u => u.UnitNum == 64);
		}


		// An event chapter whose limited time ran out is reopened for gems from the events list.
		[Fact]
		public void EndedLimitedTimeEventIsReopenedForGems()
		{
			AtMainMenu(false, skipGuide: false);
			CrystalRushTimerRunOut();
			Do("key F10", "tap MainMenuBtmBar/HomeBtn", "tap MainMenuBtmBar/_additionalUIBtnUI/_eventsHotkey", "wait 2");
			Assert.Contains("_endingTimeTextMesh: \"Time Over!\"", Host.Screen());
			Do("tap AdventurePanel/_chapterQuickScroll/ScrollItemTemplate[1]/_btn");
			Assert.Contains("unlock it for 30 mins using 10 Gems?", Host.Screen());
			Do("tap DialogPanel/OkBtn", "wait 1");
			Assert.Contains("Event duration has been reset!", Host.Screen());
			Assert.Contains("_endingTimeTextMesh: \"30 mins left!\"", Host.Screen());
			Assert.Equal(50, User.Currencies.Gems);
		}

		// Above level 4 the news opens by itself at the start of the day's first visit, not again that day.
		[Fact]
		public void NewsOpensByItselfOnceADayAboveLevel4()
		{
			AtMainMenu(false, skipGuide: false, serverBooks: u => u.Progression.Exp = 1000);
			Assert.True(User.Progression.CalculateCurLvl() > 4);
			Assert.True(SolvaraWebViewService.Instance.IsShowing);
			Do("tap SolvaraWebViewService/_closeBtn");
			PersistentDataController.Instance.SaveLocalData();

			StartAtMainMenu();
			Do("wait 2");
			Assert.False(SolvaraWebViewService.Instance.IsShowing);
		}

		// The details of a newly summoned unit offer a share, which posts to Facebook.
		[Fact]
		public void NewUnitDetailsShareToFacebook()
		{
			AtMainMenu(false, skipGuide: false);
			Environment.SetEnvironmentVariable("FACEBOOK_USER", "fb1:Tester");
			try
			{
				Prime31.FacebookSignIn.Shared.Clear();
				Do("key F10", "tap MainMenuBtmBar/SummonBtn", "wait 1", "tap SummonPanel/_summon1Btn", "wait 8", "tap SummonAnimationPanel/_closePanelBtn", "wait 5");
				Assert.True(UnitDescriptionPanel.Instance.IsShowing);
				Do("tap UnitDescriptionPanel/_shareBtn", "wait 1");
				Assert.Single(Prime31.FacebookSignIn.Shared);
				Assert.StartsWith("Look at my new unit", Prime31.FacebookSignIn.Shared[0]);
			}
			finally
			{
				Environment.SetEnvironmentVariable("FACEBOOK_USER", null);
				Prime31.FacebookSignIn.Logout();
			}
		}

		// Hard mode is locked until every stage of the area is cleared in normal; then the mode button switches
		// between the lists, and a hard stage starts from the hard list, booked under its hard clear key.
		[Fact]
		public void HardModeOpensOnceTheAreaIsClearedInNormal()
		{
			AtMainMenu(false, skipGuide: false);
			Do("key F10", "tap MainMenuBtmBar/HomeBtn", "tap AdventureMap/ChapterBtns[0]/UIItem", "wait 2", "tap AdventurePanel/_modeBtn");
			Assert.Contains("Hard mode will only be unlocked when you clear this area in Normal mode", Host.Screen());
			Do("tap DialogPanel/OkBtn", "tap AdventurePanel/_backBtn", "wait 1");

			foreach (string id in new[] { "1-1-1", "1-1-2", "1-1-3" }) User.Progression.StagesCleared[id] = GeneralService.Instance.TryGetServerTime;
			Do("tap AdventureMap/ChapterBtns[0]/UIItem", "wait 2");
			Assert.Contains("_modeText: \"HARD\"", Host.Screen());
			Assert.DoesNotContain("Reed Bank", Host.Screen());
			Do("tap AdventurePanel/_modeBtn", "wait 1");
			Assert.Contains("_modeText: \"NORMAL\"", Host.Screen());
			Assert.Contains("Old Gate", Host.Screen());
			Do("tap AdventurePanel/_modeBtn", "wait 1");

			StartFirstStage();
			RunUntil(() => Host.Screen().Contains("button _continueBtn"));
			Do("wait 4", "tap SceneTransitionTipsOverlay/_continueBtn");
			RunUntil(() => Application.loadedLevelName == "CoreGameScene" && CoreGameManager.Reference && CoreGameManager.Instance.CreepUnits.Any(c => c), 30f);
			Assert.Equal(1, CoreGameManager.Setup.Difficulty);
			Assert.All(CoreGameManager.Instance.CreepUnits.Where(c => c), c => Assert.Equal(6, c.AssignedCreepUnitData.Lvl));

			bool booked = false;
			UserDataService.Instance.OnSubmitGameResultComplete += () => booked = true;
			UserDataService.Instance.CompleteGame(CoreGameManager.Setup, CoreGameManager.Earnings);
			RunUntil(() => booked);
			Assert.True(Books.Progression.StagesCleared.ContainsKey("1-1-1_D2"));
		}

		// Without the gems, reopening an ended event is refused and the gem shop is offered instead.
		[Fact]
		public void ReopeningAnEventWithoutTheGemsOffersTheGemShop()
		{
			AtMainMenu(false, skipGuide: false, serverBooks: u => u.Currencies.Gems = 5);
			CrystalRushTimerRunOut();
			Do("key F10", "tap MainMenuBtmBar/HomeBtn", "tap MainMenuBtmBar/_additionalUIBtnUI/_eventsHotkey", "wait 2");
			Do("tap AdventurePanel/_chapterQuickScroll/ScrollItemTemplate[1]/_btn", "tap DialogPanel/OkBtn", "wait 1");
			Assert.Contains("You do not have sufficent gems. Would you like to buy some?", Host.Screen());
			Do("tap DialogPanel/OkBtn", "wait 1");
			Assert.Contains("Handful of Gems", Host.Screen());
			Assert.Equal(5, Books.Currencies.Gems);
			Assert.Equal(5, User.Currencies.Gems);
		}

		// A unit whose cost would take the team over the cost limit is refused (its icon reads COST).
		[Fact]
		public void TeamSetupRefusesAUnitOverTheCostLimit()
		{
			AtMainMenu(false, skipGuide: false, serverBooks: u =>
			{
				u.Units.Add(new UserUnitData { MongoId = "infernox", UnitNum = 3 });
				u.Units.Add(new UserUnitData { MongoId = "leviacrest", UnitNum = 7 });
				u.TeamData[0][1] = "infernox";
			});
			Do("key F10", "tap MainMenuBtmBar/UnitsBtn", "tap UnitsPanel/TeamSetupBtn");
			Assert.Contains("_teamCostTextMesh: \"COST 24/30\"", Host.Screen());
			Do("tap TeamPanel/_scrollItemTemplate/UnitIcons[2]/UIItem", "wait 1");
			string leviacrest = Icon("UnitsInventoryPanel", 7);
			Assert.Contains(leviacrest.Replace("UnitsInventoryPanel/", "").Replace("/UIItem", "/CenterTextMesh") + ": \"COST\"", Host.Screen());
			Do("tap " + leviacrest, "wait 1");
			Assert.True(UnitsInventoryPanel.Instance.IsShowing);
			Assert.Null(User.GetTeamSlot(0, 2));
		}

		// A fusion the player's coins cannot pay for is refused, and nothing is fused.
		[Fact]
		public void FusionWithoutTheCoinsIsRefused()
		{
			AtMainMenu(false, skipGuide: false, serverBooks: u => u.Currencies.Coins = 10);
			Do("key F10", "tap MainMenuBtmBar/UnitsBtn", "tap UnitsPanel/LevelUpBtn", "wait 1");
			Do("tap " + Icon("UnitsInventoryPanel", 1), "wait 1");
			Do("tap " + Icon("FusionPanel", 170));
			Assert.Contains("_coinsRequiredTextMesh: \"20\"", Host.Screen());
			Do("tap FusionPanel/_fuseBtn");
			Assert.Contains("Not enough coins!", Host.Screen());
			Do("tap DialogPanel/OkBtn", "wait 2");
			Assert.Contains(User.Units, u => u.UnitNum == 170);
			Assert.Contains(Books.Units, u => u.UnitNum == 170);
			Assert.Equal(10, Books.Currencies.Coins);
		}
	}
}
