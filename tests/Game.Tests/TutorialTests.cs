using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Player;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Game.Tests
{
	[Collection("Engine")]
	public class TutorialTests : SignedUpPlayerTest
	{
		/// <summary>The text of the panel's shown text mesh of that name.</summary>
		static string Shown(string panel, string objectName)
		{
			GameObject g = Engine.AllGameObjects().FirstOrDefault(o => o.name == objectName && o.activeInHierarchy && Engine.PathOf(o).Contains(panel));
			return g == null ? "" : g.GetComponent<tk2dTextMesh>().text;
		}

		string Panel = "CoreGameTutorialPanel2";

		static bool HandShown { get { return Engine.AllGameObjects().Any(g => g.name == "_handGO" && g.activeSelf); } }

		/// <summary>One move of a player going through the demo: answer the open dialog, tap the skill the hand points
		/// at, shoot the active unit at the first creep standing on the player's turn, else tap to go on.</summary>
		void DemoMove()
		{
			CoreGameManager m = CoreGameManager.Instance;
			string tip = Shown(Panel, "_contentTextMesh");
			if (DialogPanel.Instance.IsShowing) Host.Execute("tap DialogPanel/OkBtn");
			else if (UnitDescriptionPanel.Instance.IsShowing) Host.Execute("tap UnitDescriptionPanel/_backBtn");
			else if (StageEndPanel.Instance.IsShowing) Host.Execute("tap StageEndPanel/_okBtn");
			else if (tip.Contains("Active Skills") && HandShown) Host.Execute("tap UnitIcons[" + (tip.Contains("as many") ? 2 : 0) + "]/UIItem");
			else if (CoreGameInputController.Instance.EnableUserInput && m.CurActivePlayerUnit != null && !m.CurActivePlayerUnit.HasMadeMoveYet)
			{
				CreepUnit target = m.CreepUnits.First(c => c != null && c.CurHp > 0);
				Vector3 from = Camera.main.WorldToScreenPoint(m.CurActivePlayerUnit.transform.position);
				Vector3 to = from - (Camera.main.WorldToScreenPoint(target.transform.position) - from).normalized * 200f;
				Host.Execute(string.Format(CultureInfo.InvariantCulture, "drag {0:0} {1:0} {2:0} {3:0}", from.x, from.y, to.x, to.y));
				Host.Execute("wait 3");
			}
			else Host.Execute("tap _fullscreenBtn");
			Host.Execute("wait 1");
		}

		// On the first run Start plays the scripted demo battle (nothing goes to the server); its end
		// records the demo and brings the player back to choose a starter unit.
		[Fact]
		public void FirstRunDemoBattleLeadsToTheStarterUnitChoice()
		{
			Host = new Host().Start(5);
			Do("tap StartGameBtn", "wait 5");
			Assert.Equal("CoreGameScene", Application.loadedLevelName);

			var tips = new HashSet<string>();
			for (int i = 0; i < 400 && Application.loadedLevelName == "CoreGameScene"; i++)
			{
				tips.Add(Shown(Panel, "_contentTextMesh"));
				DemoMove();
			}

			Assert.Equal("PreloadScene", Application.loadedLevelName);
			RunUntil(() => InitialUnitSelectionPanel.Reference && InitialUnitSelectionPanel.Instance.IsShowing);
			Assert.Contains(tips, t => t.Contains("You activated") || t.Contains("Boss"));
			Assert.Contains(tips, t => t.StartsWith("NICE! You ^cff4fcaptured"));
			Assert.Contains(tips, t => t.EndsWith("Byeeee!"));
			Assert.True(PersistentDataController.Instance.UserPref.WentThroughDemoGame);
			Assert.DoesNotContain("RestoreBtn", Host.Screen());
			Assert.Empty(Server.accounts);
		}

		// A story stage opens with its cutscene (1-2-1: Ross and Bob on the Veldt Prairie).
		[Fact]
		public void StoryStageOpensWithItsCutscene()
		{
			int now = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			Panel = "CutscenesPanel";
			AtMainMenu(serverBooks: u => { foreach (string id in new[] { "1-1-1", "1-1-2", "1-1-3" }) u.Progression.StagesCleared[id] = now; });
			Do("tap MainMenuBtmBar/HomeBtn", "tap AdventureMap/ChapterBtns[1]/UIItem", "wait 2");
			Assert.Contains("_title: \"Sunny Shore\"", Host.Screen());
			StartFirstStage();
			// The loading screen asks for a tap once the battle is loaded.
			RunUntil(() => Host.Screen().Contains("button _continueBtn"));
			Do("wait 4", "tap SceneTransitionTipsOverlay/_continueBtn");
			RunUntil(() => Application.loadedLevelName == "CoreGameScene" && CutscenesPanel.Reference && CutscenesPanel.Instance.IsShowing, 30f);

			RunUntil(() => Shown(Panel, "_contentTextMesh").EndsWith("this is the Veldt Prairie it's home to creatures aligned with ^cff4fNature^cffff!"));
			Assert.Equal("Ross", Shown(Panel, "_titleTextMesh"));
			// A tap on the screen turns to the next line.
			Do("drag 320 100 320 100");
			RunUntil(() => Shown(Panel, "_contentTextMesh").StartsWith("Watch your step!"));
			Assert.Equal("Bob", Shown(Panel, "_titleTextMesh"));
			RunUntil(() => Shown(Panel, "_contentTextMesh").EndsWith("^cff4fFire Spheres^cffff!"));
			Do("drag 320 100 320 100");
			RunUntil(() => !CutscenesPanel.Instance.IsShowing);
		}

		// A new player's main menu walks them step by step to their first stage.
		[Fact]
		public void MainMenuGuideWalksANewPlayerToTheFirstStage()
		{
			Panel = "TutorialPanel";
			AtMainMenu(false, skipGuide: false);
			Do("wait 2");
			Assert.Equal("Let's go back to the ^cff4fWorld Map^cffff.", Shown(Panel, "_contentTextMesh"));
			Do("tap MainMenuBtmBar/HomeBtn", "wait 3");
			Assert.StartsWith("Hi, I'm Bob!", Shown(Panel, "_contentTextMesh"));
			Do("tap AdventureMap/ChapterBtns[0]/UIItem", "wait 2", "tap AdventurePanel/_stageQuickScroll/ScrollItemTemplate[0]/_startSPBtn", "wait 3");
			Assert.StartsWith("Ross helped us pick an ^cff4fally", Shown(Panel, "_contentTextMesh"));
			Do("tap FriendListPanel/_noFriendBtn", "wait 2");

			Assert.True(PreBattlePanel.Instance.IsShowing);
			Transform pointer = Engine.AllGameObjects().First(g => g.name == "_pointerSprite").transform;
			Assert.Equal(PreBattlePanel.Instance.StartBtn, pointer.parent);
		}

		// Past the first chapter, with no gems for the summon lesson, the guide records itself done on the server.
		[Fact]
		public void GuideIsRecordedDoneOnceTheFirstChapterIsCleared()
		{
			int now = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			AtMainMenu(false, u =>
			{
				u.Currencies.Gems = 0;
				foreach (string id in new[] { "1-1-1", "1-1-2", "1-1-3" }) u.Progression.StagesCleared[id] = now;
			}, false);

			Assert.True(User.Progression.TutorialClearedTimestamp > 0);
			RunUntil(() => Server.accounts[User.MongoId].User.Progression.TutorialClearedTimestamp == User.Progression.TutorialClearedTimestamp);
		}

		/// <summary>Starts at the main menu with the guide on, the account's progress set on the server: the first
		/// stages of chapter 1 cleared, gems held and spent on summons, units on team 1 (besides the leader), exp.</summary>
		void AtGuide(int stages, int gems = 60, int gemsSummoned = 0, int teamSize = 1, int exp = 0)
		{
			int now = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			AtMainMenu(false, u =>
			{
				foreach (string id in new[] { "1-1-1", "1-1-2", "1-1-3" }.Take(stages)) u.Progression.StagesCleared[id] = now;
				u.Currencies.Gems = gems;
				u.Records.ServerUpdated.GemsUsedToSummonUnits = gemsSummoned;
				for (int i = 1; i < teamSize; i++) u.TeamData[0][i] = u.Units[i].MongoId;
				u.Progression.Exp = exp;
				// The fusion lesson leaves the unit of the evolve lesson at its top level.
				if (stages >= 2) u.Units.First(x => x.UnitNum == TutorialUnits.EVOLVE_UNIT).Exp = 100000;
				// The chapter's mission is done once its last stage is cleared, as the server books it at a game's end.
				foreach (MissionData m in u.LifetimeMissions) m.IsComplete = m.Type == MissionType.WinChapter && stages == 3;
			}, false);
			Do("wait 2");
		}

		// The lesson the main menu's guide picks from the account's progress: fusion after 1-1-1, evolve after 1-1-2,
		// summon with 50 gems after 1-1-3, then placing a unit on a short team, then the quest board; level 6 the arena.
		[Theory]
		[InlineData(1, 60, 0, 1, 0, "FUSION")]
		[InlineData(2, 60, 0, 1, 0, "EVOLVE")]
		[InlineData(3, 60, 0, 1, 0, "SUMMONING")]
		[InlineData(3, 10, 50, 1, 0, "TEAM SETUP")]
		[InlineData(3, 10, 50, 3, 0, "QUESTS")]
		[InlineData(3, 0, 0, 1, 1000, "ARENA")]
		public void GuidePicksTheLessonTheProgressCallsFor(int stages, int gems, int gemsSummoned, int teamSize, int exp, string lesson)
		{
			AtGuide(stages, gems, gemsSummoned, teamSize, exp);
			// From level 5 the day's news opens first; the arena lesson waits for it to be closed.
			if (exp > 0) Do("tap SolvaraWebViewService/_closeBtn", "wait 2");
			Assert.Equal(lesson, Shown("TutorialPanel", "_titleTextMesh"));
		}

		/// <summary>Taps the button the guide's pointer is on (or the icon under the pointer).</summary>
		void TapPointed(string button)
		{
			Transform pointer = Engine.AllGameObjects().First(g => g.name == "_pointerSprite").transform;
			Assert.True(pointer.gameObject.activeInHierarchy, "no pointer before " + button);
			Assert.EndsWith(button.Replace("/UIItem", ""), Engine.PathOf(pointer.parent.gameObject));
			Do("tap " + button, "wait 2");
		}

		// After the first summon the team lesson points the way to placing a unit on team 1, then the quest lesson
		// to claiming the chapter's reward; its end records the guide done on the server.
		[Fact]
		public void TeamAndQuestLessonsLeadToTheGuidesEnd()
		{
			AtGuide(3, gems: 10, gemsSummoned: 50);
			Assert.Equal("TEAM SETUP", Shown("TutorialPanel", "_titleTextMesh"));
			Do("drag 320 100 320 100", "wait 1");
			TapPointed("MainMenuBtmBar/UnitsBtn");
			TapPointed("UnitsPanel/TeamSetupBtn");
			Do("drag 320 100 320 100", "wait 1");
			TapPointed("TeamPanel/_scrollItemTemplate/UnitIcons[1]/UIItem");
			TapPointed("UnitsInventoryPanel/_unitsSelectionGrid/_unitsQuickScroll/ScrollItemTemplate[0]/UnitIcons[3]/UIItem");
			Assert.NotNull(User.TeamData[0][1]);
			Assert.Equal("Your team looks so much stronger now!", Shown("TutorialPanel", "_contentTextMesh"));

			Do("drag 320 100 320 100", "wait 2", "drag 320 100 320 100", "wait 1");
			TapPointed("MainMenuBtmBar/HomeBtn");
			Do("drag 320 100 320 100", "wait 1");
			TapPointed("MainMenuBtmBar/_additionalUIBtnUI/_missionBtn");
			TapPointed("MissionPanel/_btnLifetimeMission");
			Assert.Equal("ACHIEVEMENTS", Shown("TutorialPanel", "_titleTextMesh"));
			TapPointed("MissionPanel/_quickScroll/ScrollItemTemplate[0]/CollectBtn");
			Assert.Equal("GOOD LUCK", Shown("TutorialPanel", "_titleTextMesh"));
			Assert.Equal(0, User.Progression.TutorialClearedTimestamp);

			// The reward is a summon; the tap closing it ends the guide.
			Do("wait 6", "tap SummonAnimationPanel/_closePanelBtn");
			Assert.True(User.Progression.TutorialClearedTimestamp > 0);
			RunUntil(() => Server.accounts[User.MongoId].User.Progression.TutorialClearedTimestamp == User.Progression.TutorialClearedTimestamp);
		}

		// With no achievement ready to claim, the quest lesson still comes to its end.
		[Fact]
		public void QuestLessonWithNothingToClaimStillEnds()
		{
			AtGuide(3, 10, 50, 3);
			foreach (MissionData m in User.LifetimeMissions) m.IsComplete = false;
			Do("drag 320 100 320 100", "wait 1");
			TapPointed("MainMenuBtmBar/HomeBtn");
			Do("drag 320 100 320 100", "wait 1");
			TapPointed("MainMenuBtmBar/_additionalUIBtnUI/_missionBtn");
			TapPointed("MissionPanel/_btnLifetimeMission");
			Do("wait 6", "drag 320 100 320 100", "wait 1");
			Assert.True(User.Progression.TutorialClearedTimestamp > 0);
		}
	}
}
