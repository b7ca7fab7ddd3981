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

		// Job 25: on the first run Start plays the scripted demo battle (nothing goes to the server); its end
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
			Assert.Empty(Server.accounts);
		}

		// Job 26: a story stage opens with its cutscene (1-2-1: Ross and Bob on the Veldt Prairie).
		[Fact]
		public void StoryStageOpensWithItsCutscene()
		{
			int now = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			Panel = "CutscenesPanel";
			AtMainMenu(serverBooks: u => { foreach (string id in new[] { "1-1-1", "1-1-2", "1-1-3" }) u.Progression.StagesCleared[id] = now; });
			Do("tap MainMenuBtmBar/HomeBtn", "tap AdventureMap/ChapterBtns[1]/UIItem", "wait 2");
			Assert.Contains("_title: \"Sunny Shore\"", Host.Screen());
			Do("tap AdventurePanel/_stageQuickScroll/ScrollItemTemplate[0]/_startSPBtn", "wait 2", "tap FriendListPanel/_noFriendBtn", "wait 1",
				"tap PreBattlePanel/_startBtn");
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

		// Job 27: a new player's main menu walks them step by step to their first stage.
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
	}
}
