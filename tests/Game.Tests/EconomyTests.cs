using System;
using System.IO;
using System.Linq;
using Player;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
	/// <summary>Set-up shared by the economy and tutorial tests: a data folder and a server per test; the player
	/// signs up through the game's own sign-up call, and the Player then starts from that save.</summary>
	// Each test has a data folder (Dir) and a server stand-in of its own, and the Player's Host once it is started.
	public abstract class SignedUpPlayerTest : IDisposable
	{
		protected readonly string Dir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
		protected readonly GameServer.Server Server;
		protected Host Host;

		protected SignedUpPlayerTest()
		{
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", Dir);
			Engine.Quiet = true;
			Engine.Reset();
			Server = GameServer.Server.Start();
			Environment.SetEnvironmentVariable("GAME_SERVER_URL", Server.Url);
		}

		public virtual void Dispose()
		{
			if (Host != null) Host.Dispose();
			Engine.Reset();
			Server.Stop();
			Environment.SetEnvironmentVariable("GAME_SERVER_URL", null);
			Environment.SetEnvironmentVariable("GAME_DATA_DIR", null);
			if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
		}

		protected static UserData User { get { return PersistentDataController.Instance.User; } }

		protected static void RunUntil(Func<bool> done, float seconds = 20f)
		{
			for (float t = 0; t < seconds && !done(); t += 0.1f) Engine.RunFor(0.1f);
			Assert.True(done(), "timed out");
		}

		/// <summary>Signs up "Tester"; the account's server books may be set up before the Player starts at the main menu.</summary>
		protected void AtMainMenu(bool tutorialDone = true, Action<UserData> serverBooks = null, bool skipGuide = true)
		{
			PersistentDataController pdc = PersistentDataController.Instance;
			RunUntil(() => pdc.IsInitialised);
			UserDataService.Instance.Signup("Tester", 1, null);
			RunUntil(() => !string.IsNullOrEmpty(pdc.User.MongoId));
			if (tutorialDone)
			{
				pdc.User.Progression.TutorialClearedTimestamp = GeneralService.Instance.TryGetServerTime;
				UserUnitDataService.Instance.CompleteTutorial();
				Engine.RunFor(1f);
			}
			if (serverBooks != null) serverBooks(Server.accounts[pdc.User.MongoId].User);
			StartAtMainMenu();
			Host.Execute("wait 1");
			// F10 skips the main menu's guided tutorial.
			if (skipGuide) Host.Execute("key F10");
		}

		/// <summary>Starts the Player on this device's save and waits for the main menu with the account's name shown.</summary>
		protected void StartAtMainMenu()
		{
			Engine.Reset();
			Host = new Host().Start();
			RunUntil(() => Application.loadedLevelName == "MainMenuScene" && MainMenuTopBar.Reference && MainMenuTopBar.Reference.NameTextMesh.text == "Tester", 60f);
		}

		/// <summary>Starts the open stage list's first stage with no helper, as a user does; the loading screen follows.</summary>
		protected void StartFirstStage()
		{
			Do("tap AdventurePanel/_stageQuickScroll/ScrollItemTemplate[0]/_startSPBtn", "wait 2", "tap FriendListPanel/_noFriendBtn", "wait 1", "tap PreBattlePanel/_startBtn");
		}

		protected void Do(params string[] commands)
		{
			foreach (string c in commands)
			{
				string r = Host.Execute(c);
				Assert.False(r.StartsWith("no shown") || r.StartsWith("input is off"), c + ": " + r);
			}
		}
	}

	[Collection("Engine")]
	public class EconomyTests : SignedUpPlayerTest
	{
		// A premium summon pays the gems, and the unit the server rolled joins the box and is shown (and told of
		// in the chat when it is flagged so).
		[Fact]
		public void PremiumSummonPaysGemsAndAddsTheRolledUnit()
		{
			AtMainMenu();
			Do("tap MainMenuBtmBar/SummonBtn", "wait 1", "tap SummonPanel/_summon1Btn", "wait 3");

			Assert.Equal(10, User.Currencies.Gems);
			Assert.Equal(5, User.Units.Count);
			Assert.True(SummonAnimationPanel.Instance.IsShowing);
			Assert.Contains("GemsTextMesh: \"10\"", Host.Screen());
			Assert.Equal(5, Server.accounts[User.MongoId].User.Units.Count);

			// A unit flagged to be told of is broadcast to the chat channel.
			UnitData rolled = UnitDataService.Instance.GetLocalGameUnitData(User.Units.Last().UnitNum);
			Do("wait 5");
			Assert.Equal(rolled.IsToastWhenSummon > 0, Host.Screen().Contains("_headerText/UnitNameText: \"" + rolled.Name + "\""));
		}

		// The shop sells inventory space for gems behind a confirmation.
		[Fact]
		public void ShopExpandsTheInventoryForGems()
		{
			AtMainMenu();
			Do("tap MainMenuBtmBar/ShopBtn", "tap ShopPanel/_buyBoxBtn");
			Assert.Contains("It cost 10 gems to expand 5 slots", Host.Screen());
			Do("tap DialogPanel/OkBtn", "wait 2");

			Assert.Contains("Unit Inventory Expanded!", Host.Screen());
			Assert.Equal(45, User.Currencies.BoxSpace);
			Assert.Equal(50, User.Currencies.Gems);
			Assert.Equal(45, Server.accounts[User.MongoId].User.Currencies.BoxSpace);
		}

		// Valor items are limited per arena season: the fourth Gem Bundle of the season is refused.
		[Fact]
		public void ValorShopLimitsAnItemPerArenaSeason()
		{
			AtMainMenu(serverBooks: u => u.Currencies.ValorPoints = 300);
			Do("tap MainMenuBtmBar/ShopBtn", "tap ShopPanel/_buyValorItemsBtn", "wait 1");
			for (int i = 0; i < 3; i++)
			{
				Do("tap _valorShopQuickScroll/ScrollItemTemplate[0]/Btn", "wait 2");
				Assert.Contains("You received 10 gems.", Host.Screen());
				Do("tap DialogPanel/OkBtn");
			}
			Do("tap _valorShopQuickScroll/ScrollItemTemplate[0]/Btn", "wait 2");

			Assert.Contains("This item is only limited to 3 purchase(s) per week.", Host.Screen());
			Assert.Equal(150, User.Currencies.ValorPoints);
			Assert.Equal(90, Server.accounts[User.MongoId].User.Currencies.Gems);
		}

		// A gem pack is booked only once the store has been paid; the billing stand-in answers unpaid
		// unless the test approves the purchase.
		[Fact]
		public void GemPackIsBookedOnlyWhenTheStoreIsPaid()
		{
			AtMainMenu();
			Do("tap MainMenuBtmBar/ShopBtn", "tap ShopPanel/_buyGemsBtn", "wait 1");
			Assert.Contains("Handful of Gems", Host.Screen());

			Do("tap _buyGemsQuickScroll/ScrollItemTemplate[0]/Btn", "wait 2");
			Assert.Equal(60, User.Currencies.Gems);

			Unibiller.TestApproveNextPurchase();
			Do("tap _buyGemsQuickScroll/ScrollItemTemplate[0]/Btn", "wait 2");
			Assert.Equal(80, User.Currencies.Gems);
			Assert.Equal(80, Server.accounts[User.MongoId].User.Currencies.Gems);
		}

		// Without the gems for another summon the game offers the gem shop instead; without the orbs an orb summon is
		// refused.
		[Fact]
		public void SummonWithoutEnoughGemsOffersTheGemShop()
		{
			AtMainMenu(serverBooks: u => u.Currencies.Orbs = 100);
			Do("tap MainMenuBtmBar/SummonBtn", "wait 1", "tap SummonPanel/_rightBtn", "wait 1", "tap SummonPanel/_summonXBtn");
			Assert.Contains("Not enough Orbs!", Host.Screen());
			Do("tap DialogPanel/OkBtn", "wait 1", "tap SummonPanel/_leftBtn", "wait 1");

			Do("tap SummonPanel/_summon1Btn", "wait 3", "tap SummonAnimationPanel/_closePanelBtn", "wait 1");
			Do("tap SummonPanel/_summon1Btn");
			Assert.Contains("Not enough Gems!", Host.Screen());
			Do("tap DialogPanel/OkBtn", "wait 1");

			Assert.Contains("Handful of Gems", Host.Screen());
			Assert.Equal(10, Server.accounts[User.MongoId].User.Currencies.Gems);
			Assert.Equal(100, Server.accounts[User.MongoId].User.Currencies.Orbs);
			Assert.Equal(5, Server.accounts[User.MongoId].User.Units.Count);
			Assert.Equal(5, User.Units.Count);
		}

		// A paid 30-day pass adds its days and mails its reward; bought again while more than 3 days remain, it
		// asks to extend first.
		[Fact]
		public void SubscriptionAddsItsDaysAndAsksToExtendWhileTimeRemains()
		{
			AtMainMenu();
			Do("tap MainMenuBtmBar/ShopBtn", "tap ShopPanel/_buySubscriptionBtn", "wait 1");
			Unibiller.TestApproveNextPurchase();
			Do("tap _buySubscriptionQuickScroll/ScrollItemTemplate[0]/Btn", "wait 2");

			Assert.InRange(User.IAPRecords.EndSubscriptionTimestamp - GeneralService.Instance.ServerTimestamp, 30 * 86400 - 60, 30 * 86400);
			Assert.Contains(Server.accounts[User.MongoId].User.Mail, m => m.Title == "30-Day Pass");

			Do("tap _buySubscriptionQuickScroll/ScrollItemTemplate[0]/Btn");
			Assert.Contains("Extend the duration of your subscription by another 30 days.", Host.Screen());
		}

		// "View offers" lists the units featured in the premium summon, from the server's list.
		[Fact]
		public void ViewOffersListsTheFeaturedPremiumUnits()
		{
			AtMainMenu();
			Do("tap MainMenuBtmBar/SummonBtn", "wait 1", "tap SummonPanel/_viewOffersBtn", "wait 2");
			string screen = Host.Screen();
			Assert.Contains("ScrollItemTemplate[0]/NameTextmesh: \"Infernox\"", screen);
			Assert.Contains("ScrollItemTemplate[1]/NameTextmesh: \"Leviacrest\"", screen);
			Assert.Contains("ScrollItemTemplate[2]/NameTextmesh: \"Verdantus\"", screen);
		}

		// The top bar's time-limited package opens its offer; once paid, its rewards are given and the offer, bought
		// out, closes.
		[Fact]
		public void PaidPackageFromTheTopBarGivesItsRewards()
		{
			AtMainMenu();
			Do("tap MainMenuTopBar/_instantiatedScrollItems[0]", "wait 1");
			Assert.Contains("_packageNameTextMesh: \"Starter Pack\"", Host.Screen());
			Unibiller.TestApproveNextPurchase();
			Do("tap ShopPackagePanel/_buyBtn", "wait 3");

			Assert.Equal(110, User.Currencies.Gems);
			Assert.Contains(User.Units, u => u.UnitNum == 3);
			Assert.False(ShopPackagePanel.Instance.IsShowing);
			Assert.Equal(1, Server.accounts[User.MongoId].PackagesBought["pkgstarter"]);
		}

		// The top bar counts stamina back with the server clock and queues the "stamina full" notification.
		[Fact]
		public void StaminaComesBackWithTimeAndTheFullNotificationIsQueued()
		{
			int now = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			AtMainMenu(serverBooks: u => { u.Currencies.Stamina = 18; u.Currencies.LastStamRegen = now - 100; });
			Assert.Contains("StaminaTextMesh: \"18/20\"", Host.Screen());
			Assert.Matches("^[0-3]:[0-5][0-9]$", MainMenuTopBar.Instance.StaminaCooldownTextMesh.text);

			// The next point comes with the game's clock; the notification is queued again for the one point left.
			RunUntil(() => User.Currencies.Stamina == 19, 300f);
			Assert.Contains("StaminaTextMesh: \"19/20\"", Host.Screen());
			double fullIn = (SolvaraLocalNotification.Scheduled["Your stamina is full. Time to battle!"] - DateTime.UtcNow).TotalSeconds;
			Assert.InRange(fullIn, 280, 300);
			Do("wait 1");
			Assert.Matches("^4:5[0-9]$", MainMenuTopBar.Instance.StaminaCooldownTextMesh.text);
			Assert.Equal(19, User.Currencies.Stamina);
		}

		// Notifications turned off in the preferences stay off in the save, and spending stamina then queues no
		// "stamina full" notification; tapped again, they are back on.
		[Fact]
		public void NotificationsTurnedOffQueueNoStaminaFullNotification()
		{
			AtMainMenu(serverBooks: u => u.Currencies.Stamina = 10);
			Do("tap MainMenuBtmBar/SettingsBtn", "tap SettingsPanel/_preferenceBtn", "tap PreferencePanel/_notificationToggleBtn");
			Do("tap MainMenuBtmBar/HomeBtn", "tap AdventureMap/ChapterBtns[0]/UIItem", "wait 2");
			StartFirstStage();
			RunUntil(() => User.Currencies.Stamina == 7);
			Do("wait 1");
			Assert.False(SolvaraLocalNotification.Scheduled.ContainsKey("Your stamina is full. Time to battle!"));

			StartAtMainMenu();
			Assert.False(PersistentDataController.Instance.UserPref.NotificationOn);
			Do("key F10", "tap MainMenuBtmBar/SettingsBtn", "tap SettingsPanel/_preferenceBtn", "tap PreferencePanel/_notificationToggleBtn");
			Assert.True(PersistentDataController.Instance.UserPref.NotificationOn);
		}

		// The orb summon (the carousel's next type) summons one, then as many as the orbs pay for, each paid
		// in orbs; several summoned units are listed together. The summon panel shows the server's advert image.
		[Fact]
		public void OrbSummonsOneAndSeveralForOrbs()
		{
			AtMainMenu(serverBooks: u => u.Currencies.Orbs = 800);
			Do("tap MainMenuBtmBar/SummonBtn", "wait 1");
			Assert.True(Engine.AllGameObjects().Single(g => g.name == "_adImageRenderer").GetComponent<Renderer>().enabled);
			Do("tap SummonPanel/_rightBtn", "wait 1");
			Assert.Contains("_summonXTextMesh: \"4\"", Host.Screen());
			Do("tap SummonPanel/_summon1Btn", "wait 3", "tap SummonAnimationPanel/_closePanelBtn", "wait 5");
			Assert.Equal(600, User.Currencies.Orbs);
			Assert.Equal(5, User.Units.Count);

			Do("tap UnitDescriptionPanel/_backBtn", "wait 1", "tap SummonPanel/_leftBtn", "tap SummonPanel/_rightBtn", "wait 1");
			Assert.Contains("_summonXCostTextMesh: \"600\"", Host.Screen());
			Do("tap SummonPanel/_summonXBtn", "wait 3", "tap SummonAnimationPanel/_closePanelBtn", "wait 1", "tap SummonAnimationPanel/_closePanelBtn", "wait 2");
			Assert.True(SummonMultiResultPanel.Instance.IsShowing);
			Assert.Equal(8, User.Units.Count);
			Assert.Equal(0, Server.accounts[User.MongoId].User.Currencies.Orbs);
			Assert.Equal(8, Server.accounts[User.MongoId].User.Units.Count);
		}

		// A summon is refused once the box holds more units than its space (a box just full may still summon, past
		// its space).
		[Fact]
		public void SummonIsRefusedWithAnOverfullBox()
		{
			AtMainMenu(serverBooks: u => u.Currencies.BoxSpace = 4);
			Do("tap MainMenuBtmBar/SummonBtn", "wait 1", "tap SummonPanel/_summon1Btn", "wait 3", "tap SummonAnimationPanel/_closePanelBtn", "wait 5");
			Assert.Equal(5, User.Units.Count);
			Do("tap UnitDescriptionPanel/_backBtn", "wait 1", "tap SummonPanel/_summon1Btn");
			Assert.Contains("You have too many units (5/4). Please free your inventory or increase space.", Host.Screen());
			Do("tap DialogPanel/CancelBtn", "wait 1");
			Assert.True(ShopPanel.Instance.IsShowing);
			Assert.Equal(5, Server.accounts[User.MongoId].User.Units.Count);
			Assert.Equal(10, Server.accounts[User.MongoId].User.Currencies.Gems);
		}

		// The arena counts its tickets back with the server clock, showing the time to the next one.
		[Fact]
		public void ArenaTicketsComeBackWithTimeAndTheCountdownIsShown()
		{
			int now = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			AtMainMenu(serverBooks: u => { u.Progression.Exp = 1000; u.Currencies.ArenaTickets = 3; u.Currencies.LastArenaTicketsRefresh = now - 1600; });
			Do("tap MainMenuBtmBar/HomeBtn", "tap MainMenuBtmBar/_additionalUIBtnUI/_arenasHotkey", "wait 3");
			Assert.Contains("_staminaTextMesh: \"3/5\"", Host.Screen());
			Assert.Matches("^\\([0-3]:[0-5][0-9]\\)$", Shown("_staminaTimerTextMesh"));

			RunUntil(() => User.Currencies.ArenaTickets == 4, 300f);
			Do("wait 1");
			Assert.Contains("_staminaTextMesh: \"4/5\"", Host.Screen());
			Assert.Matches("^\\(29:[45][0-9]\\)$", Shown("_staminaTimerTextMesh"));
			Assert.Equal(4, User.Currencies.ArenaTickets);
		}

		string Shown(string textMesh)
		{
			string line = Host.Screen().Split('\n').First(l => l.Contains(textMesh + ": "));
			return line.Substring(line.IndexOf(": \"") + 3).TrimEnd('"');
		}
	}
}
