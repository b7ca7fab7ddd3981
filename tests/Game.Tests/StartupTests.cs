using System;
using System.IO;
using System.Linq;
using GameServer;
using Player;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
	// Boot and sync, sign-up, restore, linking, log out / delete, localisation, asset download (persistence:
	// PersistenceTests). Each test has its own data folder and its own server, so restarts meet the same accounts.
	[Collection("Engine")]
	public class StartupTests : SignedUpPlayerTest
	{
		public StartupTests()
		{
			Environment.SetEnvironmentVariable("GOPLAY_ACCOUNTS", Path.Combine(Dir, "goplay-accounts.json"));
			Environment.SetEnvironmentVariable("FACEBOOK_USER", null);
		}

		public override void Dispose()
		{
			base.Dispose();
			Prime31.FacebookSignIn.Logout();
			Environment.SetEnvironmentVariable("FACEBOOK_USER", null);
			Environment.SetEnvironmentVariable("GAME_REGION", null);
			Environment.SetEnvironmentVariable("GOPLAY_ACCOUNTS", null);
		}

		#region Shared helpers (other areas may call these)

		/// <summary>
		/// A Host at MainMenuScene with a new guest account, signed up through the starter and login panels as a user
		/// does. The save in GAME_DATA_DIR is first marked as having played the demo battle (the demo is another job).
		/// The server is the one named by GAME_SERVER_URL, or one the Host starts.
		/// </summary>
		public static Host SignedUpHost(string name = "Tester", int starter = 0)
		{
			MarkDemoPlayed();
			Host host = new Host().Start();
			RunUntil(() => Shown(host, "_unitSelectionBtns[" + starter + "]"), 60);
			host.Execute("tap _unitSelectionBtns[" + starter + "]");
			host.Execute("tap InitialUnitSelectionPanel/_okBtn");
			host.Execute("type LoginPanel/NameInput " + name);
			host.Execute("tap LoginPanel/GuestLoginBtn");
			RunUntil(() => Application.loadedLevelName == "MainMenuScene" && UserDataService.Instance.IsUserDataPulled, 60);
			return host;
		}

		/// <summary>Writes a save in GAME_DATA_DIR in which the demo battle was played (a first run then offers sign-up).</summary>
		public static void MarkDemoPlayed()
		{
			Engine.Reset();
			PersistentDataController pdc = PersistentDataController.Instance;
			Engine.RunFor(0.1f);
			pdc.UserPref.WentThroughDemoGame = true;
			pdc.SaveLocalData();
			Engine.Reset();
		}

		/// <summary>Runs frames until the condition holds (fails after the given simulated seconds).</summary>
		public static void RunUntil(Func<bool> condition, float seconds = 30)
		{
			for (float t = 0; !condition(); t += 0.1f)
			{
				Assert.True(t < seconds, "timed out waiting");
				Engine.RunFor(0.1f);
			}
		}

		static bool Shown(Host host, string button)
		{
			return host.Screen().Contains("button " + button);
		}

		#endregion

		static PersistentDataController Pdc { get { return PersistentDataController.Instance; } }

		Server.Account ServerAccount(string name)
		{
			return Server.accounts.Values.FirstOrDefault(a => a.User.Name == name);
		}

		/// <summary>A restart of the app on this device: the engine's world goes, the save and the server stay.</summary>
		void Restart()
		{
			Host.Dispose();
			Host = new Host().Start();
		}

		/// <summary>Another device: no save and no prefs here (the sign-in services' own books stay).</summary>
		void NewDevice()
		{
			if (Host != null) Host.Dispose();
			Host = null;
			Engine.Reset();
			Prime31.FacebookSignIn.Logout();
			File.Delete(Path.Combine(Dir, "gameData.dat"));
			File.Delete(Path.Combine(Dir, "PlayerPrefs.json"));
		}

		/// <summary>Taps the button once it is shown and takes input.</summary>
		void Tap(string button)
		{
			RunUntil(() => Host.Execute("tap " + button).StartsWith("tapped"));
		}

		// The first start waits for the network, loads the language pack, the unit data and the skill bundles,
		// then offers to start (or restore).
		[Fact]
		public void FirstStartWaitsForTheNetworkThenLoadsTheGameDataAndOffersToStart()
		{
			Engine.NetworkReachable = false;
			Host = new Host().Start(2f);
			Assert.Contains("DialogBoxText: \"No network access detected\"", Host.Screen());
			Assert.False(UnitDataService.Instance.IsInitialised);

			Engine.NetworkReachable = true;
			RunUntil(() => Shown(Host, "StartGameBtn"));
			Assert.DoesNotContain("No network access detected", Host.Screen());
			Assert.True(UnitDataService.Instance.IsInitialised);
			Assert.True(DynamicAssetsManager.Instance.IsSkillsLoadingComplete);
			Assert.Equal(Language.English, Pdc.LanguagePack.CurrentLanguage);
			Assert.Contains("button RestoreGroupGO/FBRestoreBtn", Host.Screen());
		}

		// A start with an account syncs the clock and the account with the server and opens the main menu.
		[Fact]
		public void StartWithAnAccountSyncsWithTheServerAndOpensTheMainMenu()
		{
			Host = SignedUpHost("Syncer");
			ServerAccount("Syncer").User.Currencies.Coins = 1234;

			Restart();
			RunUntil(() => Application.loadedLevelName == "MainMenuScene");
			Assert.True(GeneralService.Instance.IsServerClockLoaded);
			Assert.Equal(1234, Pdc.User.Currencies.Coins);
			RunUntil(() => Host.Screen().Contains("CoinsTextMesh: \"1,234\""), 5);
		}

		[Fact]
		public void GuestSignUpCreatesTheAccountOnTheServerAndKeepsItsId()
		{
			Host = SignedUpHost("Tester1", 1);

			Server.Account account = ServerAccount("Tester1");
			Assert.NotNull(account);
			Assert.Equal(account.User.MongoId, Pdc.User.MongoId);
			Assert.Equal(5, account.User.LeaderUnit.UnitNum);
			Assert.Equal(account.User.MongoId, SolvaraAES.Instance.Decrypt(PlayerPrefs.GetString("MongoId")));
			Assert.Contains("NameTextMesh: \"Tester1\"", Host.Screen());
		}

		// Signing up with Facebook binds the new account to the Facebook user.
		[Fact]
		public void FacebookSignUpBindsTheNewAccountToTheFacebookUser()
		{
			Environment.SetEnvironmentVariable("FACEBOOK_USER", "fb100:Fiona");
			MarkDemoPlayed();
			Host = new Host().Start();
			Tap("InitialUnitSelectionPanel/_okBtn");
			Host.Execute("type LoginPanel/NameInput Fiona1");
			Tap("LoginPanel/FacebookLoginBtn");
			RunUntil(() => Application.loadedLevelName == "MainMenuScene");

			Assert.Equal("fb100", ServerAccount("Fiona1").User.FacebookId);
			Assert.Equal("fb100", Pdc.User.FacebookId);
		}

		// A name that breaks the rules is refused before any sign-up, and the default name comes back.
		[Fact]
		public void AShortNameIsRefusedAndNothingIsSignedUp()
		{
			MarkDemoPlayed();
			Host = new Host().Start();
			Tap("InitialUnitSelectionPanel/_okBtn");
			Host.Execute("type LoginPanel/NameInput abc");
			Tap("LoginPanel/GuestLoginBtn");

			string screen = Host.Screen();
			Assert.Contains("DialogBoxText: \"Your username should have 4 to 16 characters.\"", screen);
			Assert.Contains("field NameInput: \"user", screen);
			Assert.Empty(Server.accounts);
		}

		// Signing up through GoPlay registers the GoPlay user, logs in and binds the new account to it.
		[Fact]
		public void GoPlaySignUpRegistersAndBindsTheNewAccount()
		{
			MarkDemoPlayed();
			Host = new Host().Start();
			Tap("InitialUnitSelectionPanel/_okBtn");
			Host.Execute("type LoginPanel/NameInput Gary1");
			Tap("LoginPanel/GoPlayLoginBtn");
			Host.Execute("type GoPlayLoginPanel/GoPlayUsernameInput gary");
			Host.Execute("type GoPlayLoginPanel/PasswordInput secret");
			Tap("GoPlayLoginPanel/GoPlayRegisterBtn");
			Host.Execute("type GoPlayLoginPanel/EmailInput gary@example.com");
			Tap("GoPlayLoginPanel/GoPlayRegisterBtn");
			RunUntil(() => Application.loadedLevelName == "MainMenuScene");

			int goPlayId = GoPlaySDK.Singleton<GoPlaySDK.GoPlaySdk>.Instance.UserSession.CurrentUser.Id;
			Assert.NotEqual(0, goPlayId);
			Assert.Equal(goPlayId, ServerAccount("Gary1").User.GoPlayId);
		}

		// On another device, the Facebook restore of the first start brings back the account bound to it.
		[Fact]
		public void FacebookRestoreOnAnotherDeviceBringsBackTheBoundAccount()
		{
			Host = SignedUpHost("Rita1");
			ServerAccount("Rita1").User.FacebookId = "fb7";
			NewDevice();

			Environment.SetEnvironmentVariable("FACEBOOK_USER", "fb7:Rita");
			Host = new Host().Start();
			RunUntil(() => Shown(Host, "StartGameBtn"));
			Tap("FBRestoreBtn");
			RunUntil(() => Application.loadedLevelName == "MainMenuScene");

			Assert.Equal(ServerAccount("Rita1").User.MongoId, Pdc.User.MongoId);
			Assert.Contains("NameTextMesh: \"Rita1\"", Host.Screen());
		}

		// GoPlay restore of the first start.
		[Fact]
		public void GoPlayRestoreOnAnotherDeviceBringsBackTheBoundAccount()
		{
			Host = SignedUpHost("Gina1");
			GoPlaySDK.GoPlaySdk sdk = GoPlaySDK.Singleton<GoPlaySDK.GoPlaySdk>.Instance;
			sdk.Register("gina", "pw", "gina@example.com", null, GoPlaySDK.Gender.Other, null);
			sdk.Login("gina", "pw");
			RunUntil(() => sdk.UserSession.HasLoggedIn);
			ServerAccount("Gina1").User.GoPlayId = sdk.UserSession.CurrentUser.Id;
			NewDevice();

			Host = new Host().Start();
			RunUntil(() => Shown(Host, "StartGameBtn"));
			Tap("GoPlayRestoreBtn");
			Host.Execute("type GoPlayLoginPanel/GoPlayUsernameInput gina");
			Host.Execute("type GoPlayLoginPanel/PasswordInput pw");
			Tap("GoPlayLoginPanel/GoPlayLoginBtn");
			RunUntil(() => Application.loadedLevelName == "MainMenuScene");

			Assert.Equal(ServerAccount("Gina1").User.MongoId, Pdc.User.MongoId);
		}

		// A restore code entered in Settings switches to that account once the game restarts.
		[Fact]
		public void ARestoreCodeEnteredInSettingsSwitchesToThatAccount()
		{
			Host = SignedUpHost("Owner1");
			string code = ServerAccount("Owner1").RestoreCode;
			NewDevice();
			Host = SignedUpHost("Other1");

			Tap("SettingsBtn");
			Tap("SettingsPanel/_restoreAcctBtn");
			Host.Execute("type PromoCodePanel/_input " + code);
			Tap("PromoCodePanel/_submitBtn");
			RunUntil(() => Host.Screen().Contains("Title: \"RESTORE\""));
			Tap("DialogPanel/OkBtn");
			RunUntil(() => Application.loadedLevelName == "MainMenuScene" && UserDataService.Instance.IsUserDataPulled);

			Assert.Equal(ServerAccount("Owner1").User.MongoId, Pdc.User.MongoId);
			Assert.Equal("Owner1", Pdc.User.Name);
		}

		// Linking Facebook from Settings binds the account; a second link is refused by the game itself.
		[Fact]
		public void LinkingFacebookFromSettingsBindsTheAccountOnce()
		{
			Host = SignedUpHost("Linker1");
			Environment.SetEnvironmentVariable("FACEBOOK_USER", "fb9:Lin");
			Tap("SettingsBtn");
			Tap("SettingsPanel/_facebookLoginBtn");
			RunUntil(() => Host.Screen().Contains("Facebook login success!"));
			Assert.Equal("fb9", ServerAccount("Linker1").User.FacebookId);
			Assert.Equal("fb9", Pdc.User.FacebookId);

			Tap("DialogPanel/OkBtn");
			Tap("SettingsPanel/_facebookLoginBtn");
			Assert.Contains("Game account is already binded to a Facebook Account.", Host.Screen());
		}

		// Linking GoPlay from Settings (register, log in, link); a second link is refused.
		[Fact]
		public void LinkingGoPlayFromSettingsBindsTheAccountOnce()
		{
			Host = SignedUpHost("Linker2");
			Tap("SettingsBtn");
			Tap("SettingsPanel/_goPlayLoginBtn");
			Host.Execute("type GoPlayLoginPanel/GoPlayUsernameInput linker");
			Host.Execute("type GoPlayLoginPanel/PasswordInput pw2");
			Tap("GoPlayLoginPanel/GoPlayRegisterBtn");
			Tap("GoPlayLoginPanel/GoPlayRegisterBtn");
			RunUntil(() => Host.Screen().Contains("Your account is succesfully linked to a GoPlay Account!"));
			Assert.NotEqual(0, ServerAccount("Linker2").User.GoPlayId);
			Assert.Equal(ServerAccount("Linker2").User.GoPlayId, Pdc.User.GoPlayId);

			Tap("DialogPanel/OkBtn");
			Tap("SettingsBtn");
			Tap("SettingsPanel/_goPlayLoginBtn");
			Assert.Contains("Game account is already binded to a Go Play Account.", Host.Screen());
		}

		// Log out (its action sits on the dialog's Cancel button) forgets the account here and restarts.
		[Fact]
		public void LogOutForgetsTheAccountAndRestartsAtTheFirstStart()
		{
			Host = SignedUpHost("Leaver1");
			Tap("SettingsBtn");
			Tap("SettingsPanel/_logOutBtn");
			Tap("DialogPanel/CancelBtn");
			RunUntil(() => Shown(Host, "StartGameBtn"));

			Assert.Equal("PreloadScene", Application.loadedLevelName);
			Assert.Null(Pdc.User.MongoId);
			Assert.False(PlayerPrefs.HasKey("MongoId"));
			Assert.NotNull(ServerAccount("Leaver1"));
		}

		// Delete asks the server to remove the account, then forgets it here and restarts.
		[Fact]
		public void DeleteRemovesTheAccountFromTheServerAndRestarts()
		{
			Host = SignedUpHost("Wiper1");
			Tap("SettingsBtn");
			Tap("SettingsPanel/_wipeBtn");
			Tap("DialogPanel/CancelBtn");
			RunUntil(() => Shown(Host, "StartGameBtn"));

			Assert.Null(ServerAccount("Wiper1"));
			Assert.Null(Pdc.User.MongoId);
		}

		// In the Middle East release the first start asks for the language; Arabic downloads its pack.
		[Fact]
		public void ChoosingArabicAtTheFirstStartLoadsTheArabicPack()
		{
			Environment.SetEnvironmentVariable("GAME_REGION", "MiddleEast");
			Host = new Host().Start();
			Tap("LanguageBtnGrp/toggleBtns[1]");
			Tap("LanguagePanel/ConfirmBtn");
			RunUntil(() => Shown(Host, "StartGameBtn"));

			Assert.Equal(Language.Arabic, Pdc.User.PreferredLanguage);
			Assert.Equal(Language.Arabic, Pdc.LanguagePack.CurrentLanguage);
			Assert.Equal("\u062d\u0627\u0631\u0633 \u0627\u0644\u0628\u0648\u0627\u0628\u0629 \u064a\u0646\u062a\u0638\u0631.", Pdc.LanguagePack.Translate("The warden of the gate awaits."));
		}

		// The skill bundles are downloaded at start and their skills load from them.
		[Fact]
		public void TheSkillBundlesAreDownloadedAndTheirSkillsLoad()
		{
			Host = SignedUpHost("Assets1");

			Assert.True(DynamicAssetsManager.Instance.IsLoadingComplete);
			SpecialSkillBase ss = (SpecialSkillBase)DynamicAssetsManager.Instance.LoadSkill(SkillType.ss, "HealingWaveSS");
			Assert.Equal(5, ss.Cooldown);
			Assert.NotNull(DynamicAssetsManager.Instance.LoadSkill(SkillType.fs, "HealFS"));
			Assert.NotNull(DynamicAssetsManager.Instance.LoadSkill(SkillType.ps, "QuickRecoveryPS"));
		}

		/// <summary>A first start outside the Global release: the language is chosen, then a guest signs up.</summary>
		void SignUpChoosingLanguage(int language, string name)
		{
			MarkDemoPlayed();
			Host = new Host().Start();
			Tap("LanguageBtnGrp/toggleBtns[" + language + "]");
			Tap("LanguagePanel/ConfirmBtn");
			Tap("InitialUnitSelectionPanel/_okBtn");
			Host.Execute("type LoginPanel/NameInput " + name);
			Tap("LoginPanel/GuestLoginBtn");
			RunUntil(() => Application.loadedLevelName == "MainMenuScene" && UserDataService.Instance.IsUserDataPulled);
		}

		// Switching to Arabic in Settings downloads the Arabic pack and restarts the game in Arabic.
		[Fact]
		public void ChoosingArabicInSettingsRestartsTheGameInArabic()
		{
			Environment.SetEnvironmentVariable("GAME_REGION", "MiddleEast");
			SignUpChoosingLanguage(0, "Amira1");
			Assert.Equal(Language.English, Pdc.User.PreferredLanguage);

			ChooseLanguageInSettings(1);

			Assert.Equal(Language.Arabic, Pdc.User.PreferredLanguage);
			Assert.Equal(Language.Arabic, Pdc.LanguagePack.CurrentLanguage);
			Assert.Contains("_descriptionTextMesh: \"\u0627\u0644\u0639\u0641\u0627\u0631\u064a\u062a \u0627\u0644\u0628\u0631\u064a\u0629", StageList());

			// Back to English, then the program is quit and started again: the texts are English again.
			ChooseLanguageInSettings(0);
			Host.Execute("quit");
			Restart();
			RunUntil(() => Application.loadedLevelName == "MainMenuScene" && UserDataService.Instance.IsUserDataPulled);
			Assert.Contains("_descriptionTextMesh: \"Wild imps block the meadow path.\"", StageList());
		}

		/// <summary>Chooses the language in Settings; the game restarts into the main menu.</summary>
		void ChooseLanguageInSettings(int language)
		{
			Tap("SettingsBtn");
			Tap("SettingsPanel/_languageBtn");
			Tap("LanguageBtnGrp/toggleBtns[" + language + "]");
			Tap("LanguagePanel/ConfirmBtn");
			RunUntil(() => Application.loadedLevelName == "PreloadScene");
			RunUntil(() => Application.loadedLevelName == "MainMenuScene" && UserDataService.Instance.IsUserDataPulled);
		}

		/// <summary>The screen of the first chapter's stage list, opened from the world map.</summary>
		string StageList()
		{
			Host.Execute("key F10");
			Tap("HomeBtn");
			Tap("AdventureMap/ChapterBtns[0]/UIItem");
			Host.Execute("wait 2");
			string screen = Host.Screen();
			Host.Execute("key escape");
			return screen;
		}

		// The F2P release has English only.
		[Fact]
		public void TheLanguageCannotBeChangedInTheF2PRelease()
		{
			Environment.SetEnvironmentVariable("GAME_REGION", "F2P");
			SignUpChoosingLanguage(0, "Fred1");
			Tap("SettingsBtn");
			Tap("SettingsPanel/_languageBtn");

			Assert.Contains("Only English is available in the region you have downloaded Battle Spheres.", Host.Screen());
			Assert.DoesNotContain("[LanguagePanel", Host.Screen());
		}

		// A MongoId lost from the save is taken back from its encrypted copy in the prefs.
		[Fact]
		public void AnIdLostFromTheSaveIsRecoveredFromItsEncryptedCopy()
		{
			Host = SignedUpHost("Keeper1");
			string id = Pdc.User.MongoId;
			Host.Dispose();
			Host = null;
			Engine.Reset();
			File.Delete(Path.Combine(Dir, "gameData.dat"));

			Host = new Host().Start();
			RunUntil(() => Application.loadedLevelName == "MainMenuScene" && UserDataService.Instance.IsUserDataPulled);
			Assert.Equal(id, Pdc.User.MongoId);
			Assert.Equal("Keeper1", Pdc.User.Name);
		}

		// A name the server refuses is shown in a dialog; the typed name stays and no account is made.
		[Fact]
		public void ATakenNameIsRefusedWithTheServersMessage()
		{
			Host = SignedUpHost("Taken1");
			NewDevice();
			MarkDemoPlayed();
			Host = new Host().Start();
			Tap("InitialUnitSelectionPanel/_okBtn");
			Host.Execute("type LoginPanel/NameInput Taken1");
			Tap("LoginPanel/GuestLoginBtn");
			RunUntil(() => Host.Screen().Contains("The name Taken1 is taken."));

			Assert.Contains("field NameInput: \"Taken1\"", Host.Screen());
			Assert.Null(Pdc.User.MongoId);
			Assert.Single(Server.accounts);
		}

		// A Facebook user bound to another player can't be linked; the server's reason is shown.
		[Fact]
		public void LinkingAFacebookUserOfAnotherPlayerIsRefused()
		{
			Host = SignedUpHost("First1");
			ServerAccount("First1").User.FacebookId = "fb5";
			NewDevice();
			Host = SignedUpHost("Second1");
			Environment.SetEnvironmentVariable("FACEBOOK_USER", "fb5:Fay");
			Tap("SettingsBtn");
			Tap("SettingsPanel/_facebookLoginBtn");
			RunUntil(() => Host.Screen().Contains("This Facebook account is linked to another player."));

			Assert.Null(Pdc.User.FacebookId);
			Assert.Null(ServerAccount("Second1").User.FacebookId);
		}

		// Art of a unit in bundle 1 (Sproutle, the third starter) is downloaded, cached in the data folder and
		// shown (the leader icon); a release build keeps the cache, so the next start loads it with the server's copy gone.
		[Fact]
		public void UnitArtBundlesAreDownloadedCachedAndLoadedFromTheCacheAtTheNextStart()
		{
			Environment.SetEnvironmentVariable("GAME_DEBUG_BUILD", "0");
			try
			{
				Host = SignedUpHost("Artist1", 2);
				RunUntil(() => MainMenuTopBar.Instance.LeaderUnitIcon.Collection != null);
				Assert.Equal("UnitIcons1SpriteCollection", MainMenuTopBar.Instance.LeaderUnitIcon.Collection.name);

				foreach (string art in new[] { "portraits", "icons", "creeps", "discs" })
					Server.skills.Remove("android_" + art + "1");
				Restart();
				RunUntil(() => Application.loadedLevelName == "MainMenuScene" && UserDataService.Instance.IsUserDataPulled);
				RunUntil(() => MainMenuTopBar.Instance.LeaderUnitIcon.Collection != null);
				Assert.Equal("UnitIcons1SpriteCollection", MainMenuTopBar.Instance.LeaderUnitIcon.Collection.name);
				Assert.Equal("UnitPortraits1SpriteCollection", DynamicAssetsManager.Instance.GetPortraitSpriteCollectionByUnit(9).name);
			}
			finally
			{
				Environment.SetEnvironmentVariable("GAME_DEBUG_BUILD", null);
			}
		}
	}
}
