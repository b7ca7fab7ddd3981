using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GameServer;
using Player;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
	// Creep turns, the arena AI's turn, waves, the stage's end and its rewards, the in-battle menu, and
	// saving and resuming a battle. The battle is entered the way PreBattlePanel enters it (the server starts the
	// game, the setup is filled, CoreGameScene loads); from there the Player's taps and drags drive it.
	[Collection("Engine")]
	public class BattleFlowTests : SignedUpPlayerTest
	{
		static CoreGameManager Battle { get { return CoreGameManager.Instance; } }
		static PersistentDataController Pdc { get { return PersistentDataController.Instance; } }
		static CreepUnit[] Creeps { get { return Battle.CreepUnits.Where(c => c).ToArray(); } }
		Server.Account Account { get { return Server.accounts.Values.First(a => a.User.Name == "Tester"); } }

		/// <summary>Signs up, has the server start a stage of chapter 1-1 (1-1-1 unless told) with the starter alone or
		/// the first four units, and enters the battle as PreBattlePanel does; returns at the player's first turn.</summary>
		void StartStory(bool fourUnits, int stage = 0, string helper = null)
		{
			if (helper != null)
			{
				Environment.SetEnvironmentVariable("GAME_DATA_DIR", Path.Combine(Dir, "helper"));
				StartupTests.SignedUpHost(helper).Dispose();
				Environment.SetEnvironmentVariable("GAME_DATA_DIR", Dir);
			}
			Host = StartupTests.SignedUpHost();
			FriendData friend = null;
			if (helper != null) UserDataService.Instance.GetUserDetails(helper, f => friend = f);
			if (helper != null) StartupTests.RunUntil(() => friend != null);
			WorldData world = Pdc.Worlds.First(w => w.Id == 1);
			ChapterData chapter = world.Chapters.First(c => c.Id == 1);
			UserUnitData[] team = fourUnits ? Pdc.User.Units.Take(4).ToArray() : Pdc.User.GetTeam(0);
			UserDataService.StartGameReturnData started = null;
			UserDataService.Instance.StartGame(world, chapter, chapter.Stages[stage], team, friend, (ok, r) => started = r);
			StartupTests.RunUntil(() => started != null);

			CoreGameSetup setup = new CoreGameSetup();
			setup.GameMode = GameModeEnum.Adventure;
			setup.ChapterName = chapter.Name;
			setup.ChapterCreationTimestamp = chapter.CreationTimestamp;
			setup.WorldType = world.Type;
			setup.GameInstanceId = started.GameInstanceId;
			setup.RandomSeed = started.RandomSeed;
			setup.StageData = started.StageData;
			setup.WorldId = started.WorldId;
			setup.ChapterId = started.ChapterId;
			setup.StageId = started.StageData.Id;
			UserUnitData[] units = new UserUnitData[5];
			Array.Copy(team, units, team.Length);
			if (friend != null)
			{
				// A helper not on the friend list fights in the fifth slot.
				units[4] = friend.LeaderUnit;
				setup.FriendBrought = friend;
				setup.IsFriendBroughtStranger = true;
			}
			Enter(setup, units);
		}

		/// <summary>Has the server start an arena match against the first opponent offered, entered as PreBattlePanel
		/// does (the defence team is team 2, played by the AI).</summary>
		void StartArena()
		{
			Host = StartupTests.SignedUpHost();
			UserUnitData[] team = Pdc.User.Units.Take(4).ToArray();
			bool started = false;
			ArenaService.Instance.GetArenaOpponents(false, () =>
				ArenaService.Instance.StartArenaGame(ArenaService.Instance.OpponentList[0], team, ok => started = ok));
			StartupTests.RunUntil(() => started);

			ArenaOpponentData opponent = ArenaService.Instance.OpponentList[0];
			CoreGameSetup setup = new CoreGameSetup();
			setup.GameMode = GameModeEnum.Arena;
			setup.RandomSeed = ArenaService.Instance.CurArenaGame.RandomSeed;
			setup.ChapterName = "Arena";
			setup.OpponentName = opponent.Name;
			setup.Team2StartingUnits = opponent.ArenaDefenseTeam;
			setup.Team2UnitsPlayerIdx = Enumerable.Repeat(1, opponent.ArenaDefenseTeam.Length).ToArray();
			Enter(setup, team);
		}

		void Enter(CoreGameSetup setup, UserUnitData[] team1)
		{
			setup.TeamIdx = 1;
			setup.PlayerIdx = 0;
			setup.Team1StartingUnits = team1;
			setup.Team1UnitsPlayerIdx = new int[team1.Length];
			CoreGameManager.Setup = setup;
			Application.LoadLevel("CoreGameScene");
			StartupTests.RunUntil(() => CoreGameManager.Reference && PlayersTurn(), 60);
		}

		static bool PlayersTurn()
		{
			UserUnit unit = Battle.CurActivePlayerUnit;
			return Battle.CurActiveTeamIdx == 1 && unit != null && !unit.HasMadeMoveYet && CoreGameInputController.Instance.EnableUserInput;
		}

		/// <summary>The Player's drag: presses on the active disc and pulls back away from the target (screen pixels
		/// are world + half the screen), then waits for the player's next turn.</summary>
		void Shoot(Vector2 target, float pull = 300f)
		{
			int turn = Battle.TurnNumber;
			Vector2 at = Battle.CurActivePlayerUnit.transform.position;
			Vector2 from = at + new Vector2(Screen.width / 2f, Screen.height / 2f);
			Vector2 to = from - (target - at).normalized * pull;
			Assert.Equal("dragged", Host.Execute(string.Format(CultureInfo.InvariantCulture, "drag {0} {1} {2} {3}", from.x, from.y, to.x, to.y)));
			StartupTests.RunUntil(() => Battle.TurnNumber > turn && PlayersTurn() || Battle.Team1CurHP <= 0 || StageEndPanel.Instance.IsShowing, 60);
		}

		/// <summary>Shoots at the weakest creep until the condition holds.</summary>
		void ShootCreepsUntil(Func<bool> condition, int turns = 30)
		{
			for (int i = 0; !condition(); i++)
			{
				Assert.True(i < turns && Battle.Team1CurHP > 0, "the battle did not get there");
				Shoot(Creeps.OrderBy(c => c.CurHp).First().transform.position);
			}
		}

		void Tap(string name)
		{
			Assert.StartsWith("tapped", Host.Execute("tap " + name));
		}

		/// <summary>Leaves through the loading screen's tap to continue.</summary>
		void ContinueToMainMenu()
		{
			StartupTests.RunUntil(() => Host.Screen().Contains("button _continueBtn"), 30);
			Host.Execute("wait 4");
			Tap("SceneTransitionTipsOverlay/_continueBtn");
			StartupTests.RunUntil(() => Application.loadedLevelName == "MainMenuScene");
		}

		/// <summary>Closes the level-up and new-unit pop-ups of the victory animation and taps OK, until the condition.</summary>
		void TapThroughStageEnd(Func<bool> until)
		{
			for (int i = 0; !until(); i++)
			{
				Assert.True(i < 60, "the stage end did not finish");
				if (UserLevelUpDialogPanel.Reference && UserLevelUpDialogPanel.Instance.IsShowing) Tap("UserLevelUpDialogPanel/_backBtn");
				else if (UnitDescriptionPanel.Reference && UnitDescriptionPanel.Instance.IsShowing) Tap("UnitDescriptionPanel/_backBtn");
				else if (Host.Screen().Contains("button _okBtn") && StageEndPanel.Instance.IsShowing) Host.Execute("tap StageEndPanel/_okBtn");
				Host.Execute("wait 1");
			}
		}

		/// <summary>The server closed the game as given up: a claim of its rewards is refused.</summary>
		void AssertClosedAsGivenUp(CoreGameSetup setup, int coins)
		{
			bool answered = false;
			UserDataService.Instance.OnSubmitGameResultComplete += () => answered = true;
			CoreGameEarnings claim = new CoreGameEarnings();
			claim.CoinsEarned = 100;
			UserDataService.Instance.CompleteGame(setup, claim);
			StartupTests.RunUntil(() => answered);
			Assert.Equal(coins, Account.User.Currencies.Coins);
		}

		[Fact]
		public void CreepsCountDownTheirAttacksAndFireWhenReady()
		{
			StartStory(false);
			Assert.Equal(2, Creeps.Length);
			Assert.All(Creeps, c => Assert.Equal(2, c.AttackSkillsCooldown[0]));
			// A soft shot down, away from the imps: the creep phase only counts down.
			Shoot(Battle.CurActivePlayerUnit.transform.position + Vector3.down * 100, 60);
			Assert.Equal(2, Creeps.Length);
			Assert.Contains("_atkCdTextMeshTemplate: \"1\"", Host.Screen());
			Assert.Contains("HPValueTextMesh: \"400 / 400\"", Host.Screen());

			Shoot(Battle.CurActivePlayerUnit.transform.position + Vector3.down * 100, 60);
			// At 0 each imp fires its sniper shot at the team, and its cooldown starts again.
			Assert.True(Battle.Team1CurHP < 400, "the imps' shots hit nothing");
			// The HP shown rolls down to the team's HP.
			StartupTests.RunUntil(() => Host.Screen().Contains("HPValueTextMesh: \"" + Battle.Team1CurHP + " / 400\""), 5);
			Assert.All(Creeps, c => Assert.Equal(2, c.AttackSkillsCooldown[0]));
		}

		[Fact]
		public void TheArenaOpponentAimsAndShootsOnItsTurn()
		{
			StartArena();
			UserUnit[] opponents = Battle.Team2PlayerUnits.Where(u => u != null).ToArray();
			Vector3[] before = opponents.Select(u => u.transform.position).ToArray();
			Shoot(Battle.CurActivePlayerUnit.transform.position + Vector3.down * 100, 60);
			// Team 2 had its turn (the AI's shot) before team 1's next one.
			Assert.Equal(1, Battle.TurnNumber);
			UserUnit shooter = opponents[0];
			Assert.True(shooter.HasMadeMoveYet);
			Assert.True((shooter.transform.position - before[0]).magnitude > 20f, "the opponent did not move");
		}

		[Fact]
		public void ClearingAWaveBringsInTheNextOne()
		{
			StartStory(true);
			Assert.Equal(0, Battle.WaveNumber);
			Assert.True(Creeps.All(c => c.AssignedCreepUnitData.UnitNum == 20));
			// Wave 2 of 2: its one slime, announced by the next-wave banner, which is gone by the player's turn.
			bool announced = false;
			Engine.OnFrame(() => { if (!announced && Battle.WaveNumber == 1) announced = Host.Screen().Contains("_textMesh: \"Wave 2/2\""); });
			ShootCreepsUntil(() => Battle.WaveNumber == 1);
			StartupTests.RunUntil(() => PlayersTurn());
			Assert.True(announced);
			Assert.DoesNotContain("Wave 2/2", Host.Screen());
			Assert.Equal(new[] { 21 }, Creeps.Select(c => c.AssignedCreepUnitData.UnitNum).ToArray());
			Assert.True(CoreGameManager.Earnings.PlayerExpEarned > 0);
		}

		[Fact]
		public void WinningAStageSubmitsItsEarningsAndTheServerCreditsThem()
		{
			StartStory(true);
			// 10 exp from earlier battles: the stage's kills reach level 2 (20). Every creep is caught here.
			Pdc.User.Progression.Exp = Account.User.Progression.Exp = 10;
			foreach (StageCreepWaveData wave in CoreGameManager.Setup.StageData.CreepWaves)
				foreach (CreepUnitData creep in wave.Creeps) creep.CaptureData[0].Chance = 1f;
			int coins = Account.User.Currencies.Coins, gems = Account.User.Currencies.Gems;
			ShootCreepsUntil(() => StageEndPanel.Instance.IsShowing);
			CoreGameEarnings earned = CoreGameManager.Earnings;
			// The first clear of the stage pays its gem reward.
			Assert.True(earned.GemsEarned >= 1);
			Assert.Equal(3, earned.CapturedUnits.Count);
			string levelUp = null, newUnit = null;
			TapThroughStageEnd(() =>
			{
				if (levelUp == null && UserLevelUpDialogPanel.Reference && UserLevelUpDialogPanel.Instance.IsShowing) levelUp = Host.Screen();
				if (newUnit == null && UnitDescriptionPanel.Reference && UnitDescriptionPanel.Instance.IsShowing) newUnit = Host.Screen();
				return Host.Screen().Contains("button _continueBtn");
			});
			string end = Host.Screen();
			// The panel counts the coins up only when some dropped (the drops are random).
			if (earned.CoinsEarned > 0) Assert.Contains("_coinsTextmesh: \"" + earned.CoinsEarned + "\"", end);
			Assert.Contains("_gemsTextmesh: \"" + earned.GemsEarned + "\"", end);
			Assert.Contains("_expGainedTextmesh: \"" + earned.PlayerExpEarned + "\"", end);
			// The panel counted the battle's exp once, from the level before the battle.
			Assert.Contains("_playerLvlTextmesh: \"LV 2\"", end);
			Assert.Contains("_levelTextMesh: \"Level 2\"", levelUp);
			// The first catch of a kind opens its description, with a share button.
			Assert.Contains("_nameTextMesh: \"Cinder Imp\"", newUnit);
			Assert.Contains("button _shareBtn", newUnit);
			// One disc a captured unit, with its icon.
			UIStageClearPanelUnitIcon[] icons = UnityEngine.Object.FindObjectsOfType(typeof(UIStageClearPanelUnitIcon)).Cast<UIStageClearPanelUnitIcon>().ToArray();
			Assert.Equal(3, icons.Length);
			Assert.All(icons, i => Assert.True(i.Icon.gameObject.activeSelf));
			ContinueToMainMenu();

			Server.Account account = Account;
			Assert.Equal(coins + earned.CoinsEarned, account.User.Currencies.Coins);
			Assert.Equal(gems + earned.GemsEarned, account.User.Currencies.Gems);
			Assert.Equal(10 + earned.PlayerExpEarned, account.User.Progression.Exp);
			Assert.Equal(4 + earned.CapturedUnits.Count, account.User.Units.Count);
			Assert.True(account.User.Progression.StagesCleared.ContainsKey("1-1-1"));
			Assert.Equal(account.User.Currencies.Coins, Pdc.User.Currencies.Coins);
			Assert.Null(Pdc.SaveGame);
		}

		[Fact]
		public void QuittingFromTheBattleMenuForfeitsTheStage()
		{
			StartStory(false);
			int coins = Account.User.Currencies.Coins;
			Tap("CoreGameBtmPanel/MenuBtn");
			string menu = Host.Screen();
			Assert.Contains("_chapterTextMesh: \"Green Fields\"", menu);
			Assert.Contains("_stageTextMesh: \"Meadow Path\"", menu);
			Assert.Contains("_waveTextMesh: \"Wave 1/2\"", menu);
			Tap("CoreGameMenuPanel/_bgmToggleBtn");
			Assert.False(Pdc.UserPref.BGMOn);

			Tap("CoreGameMenuPanel/_quitBtn");
			Assert.Contains("You will lose all of the coins and units captured", Host.Screen());
			Tap("DialogPanel/OkBtn");
			ContinueToMainMenu();
			Assert.Null(Pdc.SaveGame);
			AssertClosedAsGivenUp(CoreGameManager.Setup, coins);
		}

		[Fact]
		public void ABattleLeftMidwayIsOfferedOnTheNextStartAndRebuilt()
		{
			StartStory(false);
			UserUnit unit = Battle.CurActivePlayerUnit;
			// A poison an earlier turn left on an imp; a strike, then Emberpup's BoostSS (+20% ATK for 2 turns) and a
			// turn in which the imps shoot back.
			Creeps[0].StatusControl.Add(new PoisonStatus { Duration = 4, DamagePercent = 5 }, unit);
			Shoot(Creeps[1].transform.position);
			unit.SpecialSkillTurnsBeforeUsable = 0;
			Tap("CoreGameBtmPanel/UnitIcons[0]/UIItem");
			Tap("DialogPanel/OkBtn");
			Host.Execute("wait 3");
			Shoot(unit.transform.position + Vector3.down * 100, 60);
			Assert.True(Battle.Team1CurHP < 400, "the imps did not shoot");
			Assert.NotNull(unit.StatusControl.Find<AttackBoostStatus>("BoostSS"));
			string before = BattleState();
			Assert.Contains("[PoisonStatus  2]", before);
			Assert.Equal(Battle.TurnNumber, Pdc.SaveGame.TurnNum);
			// The app is put away, then started again.
			Engine.SendApplicationPause(true);
			Host.Dispose();
			Host = new Host().Start();
			StartupTests.RunUntil(() => Host.Screen().Contains("Do you wish to resume the battle?"), 60);
			Tap("DialogPanel/OkBtn");
			StartupTests.RunUntil(() => Application.loadedLevelName == "CoreGameScene" && CoreGameManager.Reference && PlayersTurn(), 60);

			Assert.Equal(before, BattleState());
			Assert.Equal(1, Pdc.SaveGame.ResumeCount);
			Assert.Equal("1-1-1", CoreGameManager.Setup.StageId);
		}

		[Fact]
		public void ALostBattleRevivesTheTeamForGemsAndGoesOn()
		{
			StartStory(false);
			int gems = Account.User.Currencies.Gems;
			for (int i = 0; Battle.Team1CurHP > 0; i++)
			{
				Assert.True(i < 20, "the team did not fall");
				Shoot(Battle.CurActivePlayerUnit.transform.position + Vector3.down * 100, 60);
			}
			StartupTests.RunUntil(() => StageEndPanel.Instance.IsShowing);
			Assert.Contains("_reviveCostTextmesh: \"5\"", Host.Screen());
			Tap("StageEndPanel/_reviveBtn");
			StartupTests.RunUntil(() => PlayersTurn());
			Assert.Equal(400, Battle.Team1CurHP);
			Assert.Equal(gems - 5, Account.User.Currencies.Gems);
			Assert.Equal(gems - 5, Pdc.User.Currencies.Gems);
			// The next revive of this battle costs more.
			Assert.Equal(1, CoreGameManager.Setup.ReviveCount.Value);
		}

		[Fact]
		public void DecliningToResumeReportsTheBattleGivenUp()
		{
			StartStory(false);
			int coins = Account.User.Currencies.Coins;
			Shoot(Creeps[0].transform.position);
			CoreGameSetup setup = CoreGameManager.Setup;
			Engine.SendApplicationPause(true);
			Host.Dispose();
			Host = new Host().Start();
			StartupTests.RunUntil(() => Host.Screen().Contains("Do you wish to resume the battle?"), 60);
			Tap("DialogPanel/CancelBtn");
			StartupTests.RunUntil(() => Application.loadedLevelName == "MainMenuScene");
			Assert.Null(Pdc.SaveGame);
			AssertClosedAsGivenUp(setup, coins);
		}

		[Fact]
		public void QuittingAnArenaMatchCountsAsALoss()
		{
			StartArena();
			int rating = Account.Rating;
			Tap("CoreGameBtmPanel/MenuBtn");
			Assert.Contains("_stageTextMesh: \"Tester VS Rival\"", Host.Screen());
			Tap("CoreGameMenuPanel/_quitBtn");
			Assert.Contains("You will lose the match if you quit", Host.Screen());
			Tap("DialogPanel/OkBtn");
			ContinueToMainMenu();
			Assert.Equal(rating - 10, Account.Rating);
			Assert.Equal(0, Account.ArenaWins);
		}

		[Fact]
		public void ABattleResumedOnceIsNotOfferedAgain()
		{
			StartStory(false);
			// A creep summoned mid-battle, as SummonMinionFS summons one, is saved beyond the wave's own creeps.
			CreepUnitData wavesCreep = CoreGameManager.Setup.StageData.CreepWaves[0].Creeps[0];
			Battle.InstantiateCreepUnits(new[] { new CreepUnitData { UnitNum = wavesCreep.UnitNum, Lvl = wavesCreep.Lvl, Radius = wavesCreep.Radius, HP = wavesCreep.HP, X = 540, Y = 900 } }, false, true);
			Shoot(Creeps[0].transform.position);
			for (int start = 0; start < 2; start++)
			{
				Engine.SendApplicationPause(true);
				Host.Dispose();
				Host = new Host().Start();
				StartupTests.RunUntil(() => Host.Screen().Contains("Do you wish to resume the battle?") || Application.loadedLevelName == "MainMenuScene", 60);
				if (start == 1) break;
				Tap("DialogPanel/OkBtn");
				StartupTests.RunUntil(() => Application.loadedLevelName == "CoreGameScene" && CoreGameManager.Reference && PlayersTurn(), 60);
			}
			Assert.Equal("MainMenuScene", Application.loadedLevelName);
			Assert.Equal(1, Pdc.SaveGame.ResumeCount);
		}

		[Fact]
		public void ABossWaveIsAnnouncedAndBringsTheBossMusic()
		{
			StartStory(true, 2);
			Assert.Equal("_battleBgm", tk2dUIAudioManager.Instance.BgmClip.name);
			ShootCreepsUntil(() => Battle.WaveNumber == 1);
			StartupTests.RunUntil(() => PlayersTurn());
			CreepUnit boss = Creeps.Single();
			Assert.True(boss.IsBoss);
			Assert.Equal("_bossBgm", tk2dUIAudioManager.Instance.BgmClip.name);

			// Its weak spot (the arrow around it) turns to a new angle each time it attacks.
			Transform arrow = Engine.AllGameObjects().First(g => g.name == "_weakPointArrowRotationTransform" && Engine.PathOf(g).StartsWith(Engine.PathOf(boss.gameObject) + "/")).transform;
			float before = arrow.localRotation.eulerAngles.z;
			int[] cooldown = (int[])boss.AttackSkillsCooldown.Clone();
			while (boss && boss.AttackSkillsCooldown[0] <= cooldown[0] && Battle.Team1CurHP > 0)
			{
				before = arrow.localRotation.eulerAngles.z;
				cooldown = (int[])boss.AttackSkillsCooldown.Clone();
				Shoot(Battle.CurActivePlayerUnit.transform.position + Vector3.down * 100, 60);
			}
			Assert.True(boss && Battle.Team1CurHP > 0, "the boss did not attack");
			Assert.NotEqual(before, arrow.localRotation.eulerAngles.z, 1);

			// The last boss's death clears the wave and is reported once.
			int bossDeaths = 0;
			Battle.OnCreepKilled += c => { if (c.IsBoss) bossDeaths++; };
			ShootCreepsUntil(() => StageEndPanel.Instance.IsShowing);
			Assert.Equal(1, bossDeaths);
		}

		[Fact]
		public void AfterAWinAStrangerHelperCanBeAskedToBeAFriend()
		{
			StartStory(true, 0, "Helper");
			ShootCreepsUntil(() => StageEndPanel.Instance.IsShowing);
			TapThroughStageEnd(() => FriendDetailPanel.Reference && FriendDetailPanel.Instance.IsShowing);
			Assert.Contains("button _addFriendBtn", Host.Screen());
			Tap("FriendDetailPanel/_addFriendBtn");
			StartupTests.RunUntil(() => Host.Screen().Contains("Request sent!"));
			Server.Account helper = Server.accounts.Values.First(a => a.User.Name == "Helper");
			Assert.Contains(Account.User.MongoId, helper.RequestsIn);
			Tap("DialogPanel/OkBtn");
			ContinueToMainMenu();
		}

		/// <summary>Worn down to 1 HP by earlier turns, the team falls to the imps' next shots.</summary>
		void LoseTheTeam()
		{
			Battle.Team1CurHP = 1;
			for (int i = 0; Battle.Team1CurHP > 0; i++)
			{
				Assert.True(i < 10, "the team did not fall");
				Shoot(Battle.CurActivePlayerUnit.transform.position + Vector3.down * 100, 60);
			}
			StartupTests.RunUntil(() => StageEndPanel.Instance.IsShowing);
		}

		[Fact]
		public void EachReviveCostsMoreAndOneThePlayerCannotPayIsRefused()
		{
			StartStory(false);
			Pdc.User.Currencies.Gems = Account.User.Currencies.Gems = 12;
			LoseTheTeam();
			Assert.Contains("_reviveCostTextmesh: \"5\"", Host.Screen());
			Tap("StageEndPanel/_reviveBtn");
			StartupTests.RunUntil(() => PlayersTurn());
			LoseTheTeam();
			Assert.Contains("_reviveCostTextmesh: \"10\"", Host.Screen());
			// 7 gems left: the game offers the gem shop instead.
			Tap("StageEndPanel/_reviveBtn");
			Assert.Contains("You have insufficent gems. Do you wish to purchase some?", Host.Screen());
			Host.Execute("wait 1");
			Assert.Equal(7, Account.User.Currencies.Gems);
			Assert.Equal(0, Battle.Team1CurHP);
			Assert.Equal(1, CoreGameManager.Setup.ReviveCount.Value);
			Tap("DialogPanel/OkBtn");
			StartupTests.RunUntil(() => ShopPanel.Reference && ShopPanel.Instance.IsShowing);
			Assert.Contains("TitleTextMesh: \"Handful of Gems\"", Host.Screen());
		}

		/// <summary>What a resumed battle must give back: wave, turn, HP, places, statuses and cooldowns.</summary>
		static string BattleState()
		{
			Func<StatusController, string> statuses = c => string.Join(",", c.Statuses.Select(st => st.GetType().Name + " " + st.Name + " " + st.Remaining));
			string s = "wave " + Battle.WaveNumber + " turn " + Battle.TurnNumber + " hp " + Battle.Team1CurHP + "/" + Battle.Team1MaxHP;
			foreach (UserUnit u in Battle.Team1PlayerUnits.Where(u => u != null))
				s += string.Format(CultureInfo.InvariantCulture, "\nunit {0:F1},{1:F1} ss {2} atk {3} [{4}]", u.transform.position.x, u.transform.position.y, u.SpecialSkillTurnsBeforeUsable, u.TotalAtk, statuses(u.StatusControl));
			foreach (CreepUnit c in Creeps)
				s += string.Format(CultureInfo.InvariantCulture, "\ncreep {0:F1},{1:F1} hp {2} cd {3} [{4}]", c.transform.position.x, c.transform.position.y, c.CurHp, string.Join(",", c.AttackSkillsCooldown), statuses(c.StatusControl));
			return s;
		}
	}
}
