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
	// Start a story stage, aim and shoot, special skills, support (friendship) skills, passive skills and
	// statuses, driven as a user does through the Player; then rules of the battle, through the game's own classes.
	[Collection("Engine")]
	public class BattleTests : SignedUpPlayerTest
	{
		int _staminaBeforeStart;

		static CoreGameManager Battle { get { return CoreGameManager.Instance; } }

		/// <summary>
		/// Signs up (after another player, the helper, when asked), opens stage 1-1-1 from the adventure map, picks the
		/// helper (or no one), starts with team 1 and taps through the loading screen; returns once the first turn is
		/// the player's.
		/// </summary>
		Host StartStage(string name, int starter = 0, string helper = null)
		{
			if (helper != null)
			{
				Environment.SetEnvironmentVariable("GAME_DATA_DIR", Path.Combine(Dir, "helper"));
				StartupTests.SignedUpHost(helper).Dispose();
				Environment.SetEnvironmentVariable("GAME_DATA_DIR", Dir);
			}
			Host = StartupTests.SignedUpHost(name, starter);
			// The map's first chapter, Green Fields: its first stage is 1-1-1, Meadow Path.
			Tap("AdventureMap/ChapterBtns[0]/UIItem");
			StartupTests.RunUntil(() => Host.Screen().Contains("_stageQuickScroll/ScrollItemTemplate[0]/_title: \"Meadow Path\""));
			Tap("AdventurePanel/_stageQuickScroll/ScrollItemTemplate[0]/_startSPBtn");
			StartupTests.RunUntil(() => Host.Screen().Contains("button _noFriendBtn"));
			Tap(helper == null ? "FriendListPanel/_noFriendBtn" : "FriendListPanel/_quickScroll/ScrollItemTemplate[0]/MainBtn");
			_staminaBeforeStart = Account(name).User.Currencies.Stamina;
			Tap("PreBattlePanel/_startBtn");
			// The loading screen asks for a tap once the battle is loaded, after at least 3 s.
			StartupTests.RunUntil(() => Host.Screen().Contains("button _continueBtn"));
			Host.Execute("wait 4");
			Tap("SceneTransitionTipsOverlay/_continueBtn");
			StartupTests.RunUntil(() => Application.loadedLevelName == "CoreGameScene" && CoreGameManager.Reference && PlayersTurn(), 60);
			return Host;
		}

		Server.Account Account(string name) { return Server.accounts.Values.First(a => a.User.Name == name); }

		void Tap(string name)
		{
			string r = Host.Execute("tap " + name);
			Assert.StartsWith("tapped", r);
		}

		static bool PlayersTurn()
		{
			UserUnit unit = Battle.CurActivePlayerUnit;
			return Battle.CurActiveTeamIdx == 1 && unit != null && !unit.HasMadeMoveYet && CoreGameInputController.Instance.EnableUserInput;
		}

		/// <summary>
		/// Presses at the screen point (on the active unit's disc unless given) and pulls back by the given length, away
		/// from the world point, then releases: the Player's drag, in screen pixels (world + (320, 568)).
		/// </summary>
		void Shoot(Vector2 target, float pull = 300f, Vector2? pressAt = null)
		{
			Vector2 at = Battle.CurActivePlayerUnit.transform.position;
			Vector2 from = pressAt ?? at + new Vector2(Screen.width / 2f, Screen.height / 2f);
			Vector2 to = from - (target - at).normalized * pull;
			Assert.Equal("dragged", Host.Execute(string.Format(CultureInfo.InvariantCulture, "drag {0} {1} {2} {3}", from.x, from.y, to.x, to.y)));
		}

		static CreepUnit[] Creeps { get { return Battle.CreepUnits.Where(c => c).ToArray(); } }

		[Fact]
		public void StartingAStoryStageBuildsTheTeamAndTheFirstWave()
		{
			Host host = StartStage("Tester");
			string screen = host.Screen();
			Assert.StartsWith("== CoreGameScene", screen);
			Assert.Contains("HPValueTextMesh: \"400 / 400\"", screen);
			Assert.Equal("1-1-1", CoreGameManager.Setup.StageId);
			Assert.Equal(GameModeEnum.Adventure, CoreGameManager.Setup.GameMode);
			Assert.Equal(1, Battle.Team1PlayerUnits.Count(u => u != null));
			Assert.Equal(2, Creeps.Length);
			// The server started the game: the stage's 3 stamina are spent.
			Assert.Equal(_staminaBeforeStart - 3, Account("Tester").User.Currencies.Stamina);
		}

		[Fact]
		public void PullingBackAndReleasingTheActiveDiscStrikesTheCreepItFliesInto()
		{
			// Tidefin (water, 80 ATK) against fire imps: each strike deals 80 + 50% = 120.
			StartStage("Tester", 1);
			UserUnit unit = Battle.CurActivePlayerUnit;
			Assert.Contains("SSCooldownTM: \"5\"", Host.Screen());
			// The drag may start anywhere on the screen: here well away from the disc.
			Vector2 pressAt = new Vector2(320f, 900f);
			Assert.True((pressAt - new Vector2(Screen.width / 2f, Screen.height / 2f) - (Vector2)unit.transform.position).magnitude > 3 * unit.Radius);
			Shoot(Creeps.OrderBy(c => c.transform.position.x).Last().transform.position, pressAt: pressAt);
			Assert.True(unit.HasMadeMoveYet);
			StartupTests.RunUntil(() => PlayersTurn());
			int dealt = UIToastController.Instance.PlayerLastTurnDmg;
			Assert.True(dealt > 0 && dealt % 120 == 0, "damage " + dealt);
			Assert.Equal(dealt, PersistentDataController.Instance.User.Records.ClientUpdated.OneTurnMostDamage);
			Assert.Equal(1, Battle.TurnNumber);
			// A turn that dealt damage brings the special skill a turn closer.
			Assert.Contains("SSCooldownTM: \"4\"", Host.Screen());
		}

		[Fact]
		public void ActivatingAReadySpecialSkillBoostsTheActiveUnitAndRestartsItsCooldown()
		{
			// Emberpup's BoostSS: +20% ATK for 2 turns, cooldown 4.
			StartStage("Tester");
			UserUnit unit = Battle.CurActivePlayerUnit;
			Assert.Equal(80, unit.TotalAtk);
			unit.SpecialSkillTurnsBeforeUsable = 0; // as after four turns that dealt damage
			Tap("CoreGameBtmPanel/UnitIcons[0]/UIItem");
			string dialog = Host.Screen();
			Assert.Contains("Active unit's ATK is increased by 20% for 2 turns.", dialog);
			Tap("DialogPanel/OkBtn");
			Host.Execute("wait 3");
			AttackBoostStatus boost = unit.StatusControl.Find<AttackBoostStatus>("BoostSS");
			Assert.NotNull(boost);
			Assert.Equal(96, unit.TotalAtk);
			Assert.Equal(4, unit.SpecialSkillTurnsBeforeUsable);
			Assert.Contains("SSCooldownTM: \"4\"", Host.Screen());
			Assert.Equal(1, PersistentDataController.Instance.User.Records.ClientUpdated.ActiveSkillActivations);
			Assert.True(PlayersTurn());
		}

		[Fact]
		public void TouchingATeamMateFiresItsSupportSkillOnceThatTurn()
		{
			// The helper's Emberpup joins in the fifth slot with its SlashFS: seven slashes at the nearest enemy.
			StartStage("Tester", 1, "Helper");
			Assert.Equal("Helper", CoreGameManager.Setup.FriendBrought.Name);
			Assert.Contains("HPValueTextMesh: \"800 / 800\"", Host.Screen());
			UserUnit friend = Battle.Team1PlayerUnits[4];
			// Emberpup (80 ATK), as a turn may leave it, 180 below an imp: each slash cuts at that imp for 50% of its ATK
			// (fire on fire: no element bonus; no critical here).
			CreepUnit imp = Creeps.OrderBy(c => c.transform.position.x).Last();
			friend.transform.position = imp.transform.position + new Vector3(0f, -180f, -1f);
			friend.StatusControl.Parameters.CriticalPctChance = 0f;
			var slashes = new System.Collections.Generic.List<int>();
			imp.BeforeTakingDamage += d => { if (d.DamageType == DamageType.FS && d.Originator == friend) slashes.Add(d.OriginalDmg + d.AdditionalDmg); };
			int fired = 0;
			FriendshipSkillBase skill = null;
			friend.BeforeFSActivate += fs => { fired++; skill = fs; };
			Shoot(friend.transform.position);
			StartupTests.RunUntil(() => PlayersTurn());
			Assert.Equal(1, fired);
			Assert.IsType<SlashFS>(skill);
			Assert.Same(friend.FSSkill, skill);
			Assert.Equal(1, PersistentDataController.Instance.User.Records.ClientUpdated.OneStageMostFriendsActivated);
			Assert.NotEmpty(slashes);
			Assert.All(slashes, dmg => Assert.Equal(40, dmg));
		}

		/// <summary>A short pull straight down: the disc moves a little and touches nothing.</summary>
		void NudgeDown()
		{
			Vector2 at = Battle.CurActivePlayerUnit.transform.position;
			Shoot(at - new Vector2(0f, 1f), 45f);
			StartupTests.RunUntil(() => PlayersTurn());
		}

		[Fact]
		public void ABuffCountsDownAtTheEndOfEachOfItsUnitsTurnsAndThenWearsOff()
		{
			// BoostSS gives Emberpup +20% ATK for 2 turns.
			StartStage("Tester");
			UserUnit unit = Battle.CurActivePlayerUnit;
			unit.SpecialSkillTurnsBeforeUsable = 0;
			Tap("CoreGameBtmPanel/UnitIcons[0]/UIItem");
			Tap("DialogPanel/OkBtn");
			Host.Execute("wait 3");
			AttackBoostStatus boost = unit.StatusControl.Find<AttackBoostStatus>("BoostSS");
			Assert.Equal(2, boost.Remaining);
			Assert.Contains("_statusDisplayTextMesh: \"ATK\"", Host.Screen());
			NudgeDown();
			Assert.Equal(1, boost.Remaining);
			Assert.Equal(96, unit.TotalAtk);
			NudgeDown();
			Assert.Null(unit.StatusControl.Find<AttackBoostStatus>());
			Assert.DoesNotContain("_statusDisplayTextMesh", Host.Screen());
			Assert.Null(boost.AffectedUnit);
			Assert.Equal(80, unit.TotalAtk);
			Assert.Equal(0f, unit.StatusControl.Parameters.AtkMult - 1f, 3);
		}

		[Fact]
		public void APassiveSkillActsWhenItsUnitIsHit()
		{
			// Sproutle's ArmouredPS: 10% less damage taken, announced the first time it is hit in a turn.
			StartStage("Tester", 2);
			UserUnit unit = Battle.CurActivePlayerUnit;
			DefenseBoostStatus armour = unit.StatusControl.Find<DefenseBoostStatus>("ArmouredPS");
			Assert.Equal(-1, armour.Duration);
			int hits = 0, expectedLoss = 0, hpBefore = Battle.Team1CurHP;
			string screen = null;
			unit.BeforeTakingDamage += d => { hits++; expectedLoss += d.OriginalDmg + d.AdditionalDmg - Mathf.RoundToInt((d.OriginalDmg + d.AdditionalDmg) * 0.1f); };
			unit.AfterTakingDamage += d => screen = screen ?? Host.Screen();
			// The imps shoot when their cooldown of 2 runs out, after the player's second turn.
			NudgeDown();
			NudgeDown();
			Assert.True(hits > 0, "no hit");
			Assert.Equal(hpBefore - expectedLoss, Battle.Team1CurHP);
			Assert.Contains("\"ARMOURED\"", screen);
		}

		// Rules and branches of the battle.

		[Fact]
		public void APullShorterThanTheMinimumShootsNothing()
		{
			StartStage("Tester");
			UserUnit unit = Battle.CurActivePlayerUnit;
			Vector2 target = Creeps[0].transform.position;
			Shoot(target, CoreGameInputController.MIN_LENGTH_OF_PULL - 10f);
			Assert.False(unit.HasMadeMoveYet);
			Assert.Equal(0, Battle.TurnNumber);
			Shoot(target);
			Assert.True(unit.HasMadeMoveYet);
		}

		[Fact]
		public void ASpecialSkillNotReadyOnlyShowsItsTurnsLeftAndATurnWithoutDamageBringsItNoCloser()
		{
			StartStage("Tester");
			Tap("CoreGameBtmPanel/UnitIcons[0]/UIItem");
			string dialog = Host.Screen();
			Assert.Contains("(Ready in 4 Turns)", dialog);
			Assert.DoesNotContain("button OkBtn", dialog);
			Tap("DialogPanel/CancelBtn");
			NudgeDown();
			Assert.Equal(0, UIToastController.Instance.PlayerLastTurnDmg);
			Assert.Equal(4, Battle.CurActivePlayerUnit.SpecialSkillTurnsBeforeUsable);
		}

		[Fact]
		public void DamageTakenIsCutByPercentThenByAFlatAmountButNeverBelowOne()
		{
			// Tidefin's strike on a fire imp: 80 ATK + 50% = 120.
			StartStage("Tester", 1);
			UserUnit unit = Battle.CurActivePlayerUnit;
			CreepUnit imp = Creeps[0];
			imp.StatusControl.Add(new DefenseBoostStatus { Name = "test", Duration = 3, AddedDmgReductionMult = 0.25f, AddedDmgReduction = 5 }, imp);
			int hp = imp.CurHp;
			DamageObject strike = unit.CreateDamageObj(imp, imp.transform.position, 1f, DamageType.Strike);
			Assert.Equal(120, strike.OriginalDmg + strike.AdditionalDmg);
			unit.DealDamageToTargetInDmgObj(strike);
			Assert.Equal(hp - (120 - 30 - 5), imp.CurHp);
			hp = imp.CurHp;
			imp.StatusControl.Find<DefenseBoostStatus>("test").ResetValue(500);
			unit.DealDamageToTargetInDmgObj(unit.CreateDamageObj(imp, imp.transform.position, 1f, DamageType.Strike));
			Assert.Equal(hp - 1, imp.CurHp);
		}

		[Fact]
		public void PoisonTakesItsShareOfHealthAtEachEnemyTurnUntilItRunsOutAndImmunityTurnsItAway()
		{
			StartStage("Tester");
			UserUnit unit = Battle.CurActivePlayerUnit;
			CreepUnit[] imps = Creeps;
			imps[1].StatusControl.Add(new ImmunityStatus { Duration = 3 }, imps[1]);
			imps[1].StatusControl.Add(new PoisonStatus { Duration = 2, DamagePercent = 5 }, unit);
			Assert.Null(imps[1].StatusControl.Find<PoisonStatus>());
			PoisonStatus poison = new PoisonStatus { Duration = 2, DamagePercent = 5 };
			imps[0].StatusControl.Add(poison, unit);
			int max = imps[0].TotalHp;
			NudgeDown();
			Assert.Equal(max - max / 20, imps[0].CurHp);
			Assert.Equal(1, poison.Remaining);
			NudgeDown();
			Assert.Equal(max - 2 * (max / 20), imps[0].CurHp);
			Assert.Null(imps[0].StatusControl.Find<PoisonStatus>());
			NudgeDown();
			Assert.Equal(max - 2 * (max / 20), imps[0].CurHp);
			Assert.Equal(max, imps[1].CurHp);
		}

		[Fact]
		public void ARoarLowersTheDefenceOfEveryEnemyItsWaveReaches()
		{
			// Sproutle's RoarSS: enemies take 20% more damage for 2 turns.
			StartStage("Tester", 2);
			UserUnit unit = Battle.CurActivePlayerUnit;
			int strike = unit.CreateDamageObj(Creeps[0], Creeps[0].transform.position, 1f, DamageType.Strike).OriginalDmg;
			unit.SpecialSkillTurnsBeforeUsable = 0;
			Tap("CoreGameBtmPanel/UnitIcons[0]/UIItem");
			Tap("DialogPanel/OkBtn");
			// Input comes back once the wave has passed.
			StartupTests.RunUntil(() => Creeps.All(c => c.StatusControl.Find<DefenseBoostStatus>("RoarSS") != null) && PlayersTurn());
			foreach (CreepUnit imp in Creeps)
			{
				DefenseBoostStatus roar = imp.StatusControl.Find<DefenseBoostStatus>("RoarSS");
				Assert.Equal(-0.2f, roar.AddedDmgReductionMult, 3);
				Assert.Equal(2, roar.Remaining);
				Assert.Equal("+20% in damage received", roar.Description);
			}
			int hp = Creeps[0].CurHp;
			DamageObject roared = unit.CreateDamageObj(Creeps[0], Creeps[0].transform.position, 1f, DamageType.Strike);
			Assert.Equal(strike, roared.OriginalDmg + roared.AdditionalDmg);
			unit.DealDamageToTargetInDmgObj(roared);
			Assert.Equal(hp - Mathf.RoundToInt(strike * 1.2f), Creeps[0].CurHp);
		}
	
		[Fact]
		public void ACriticalStrikeAddsTwiceItsDamageAndIsAnnounced()
		{
			// Emberpup's CriticalStrikePS gives a 10% chance; made certain here.
			StartStage("Tester");
			UserUnit unit = Battle.CurActivePlayerUnit;
			Assert.Equal(0.1f, unit.StatusControl.Parameters.CriticalPctChance, 3);
			unit.StatusControl.Parameters.CriticalPctChance = 1f;
			CreepUnit imp = Creeps[0];
			int hp = imp.CurHp;
			unit.DealDamageToTargetInDmgObj(unit.CreateDamageObj(imp, imp.transform.position, 1f, DamageType.Strike));
			Assert.Equal(hp - 240, imp.CurHp);
			Assert.Contains("\"CRITICAL\"", Host.Screen());
		}

		[Fact]
		public void AStunnedTeamMateIsPushedButFiresNoSupportSkill()
		{
			StartStage("Tester", 1, "Helper");
			UserUnit friend = Battle.Team1PlayerUnits[4];
			friend.StatusControl.Add(new StunStatus { Duration = 1 }, Creeps[0]);
			Vector3 start = friend.transform.position;
			int fired = 0;
			friend.BeforeFSActivate += fs => fired++;
			Shoot(friend.transform.position);
			StartupTests.RunUntil(() => PlayersTurn());
			Assert.Equal(0, fired);
			Assert.NotEqual(start, friend.transform.position);
			Assert.Equal(0, PersistentDataController.Instance.User.Records.ClientUpdated.OneStageMostFriendsActivated);
		}

		[Fact]
		public void AShotBouncesOffWallsAndEnemiesAndPicksUpAHealOnItsWay()
		{
			// Tidefin (REC 30) alone: a heal pickup on the top edge (where the game drops them) heals the team by 30.
			StartStage("Tester", 1);
			UserUnit unit = Battle.CurActivePlayerUnit;
			Vector2 top = new Vector2(unit.transform.position.x, 1290f);
			Battle.CreateDeposit("Heal", top);
			Battle.Team1CurHP -= 100;
			Vector2 wall = Vector2.zero;
			unit.CollidedWithWall += at => wall = at;
			Shoot(top);
			StartupTests.RunUntil(() => PlayersTurn());
			Assert.Equal(330, Battle.Team1CurHP);
			Assert.Empty(Battle.Deposits.Where(d => d));
			Assert.Equal(1, DepositEntity.OneStageMostBoostsCollected);
			// It met the top wall and came back down.
			Assert.True(wall.y > 1290f, "no wall at " + wall);
			Assert.True(unit.transform.position.y < wall.y - 100f);

			// Straight at an imp from below: it strikes it and comes back off it.
			CreepUnit imp = Creeps.OrderBy(c => Mathf.Abs(c.transform.position.x - unit.transform.position.x)).First();
			unit = Battle.CurActivePlayerUnit;
			UnitEntity met = null;
			unit.CollidedWithEnemyUnit += e => met = met ?? e;
			unit.transform.position = new Vector3(imp.transform.position.x, 300f, unit.transform.position.z);
			Shoot(imp.transform.position);
			StartupTests.RunUntil(() => PlayersTurn());
			Assert.Same(imp, met);
			Assert.True(unit.transform.position.y < imp.transform.position.y - 80f, "ended at " + unit.transform.position);
		}
	}
}
