// The host's scene table: stands in for the game's Unity scenes, which are not written. Each scene lists the game
// scripts at its root (one object each, named after the class), and the few field values that the scenes would
// have held where a blank placeholder is not enough (counts the code indexes by, template classes, layer masks,
// prefab parts). Types are named, and resolved by reflection on the game, so entries whose class is not built yet
// are skipped.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;

namespace Player
{
	public static class SceneTable
	{
		/// <summary>Build order: PreloadScene is index 0.</summary>
		public static readonly (string Scene, string[] Roots)[] Scenes =
		{
			("PreloadScene", new[] { "PreLoadSceneManager" }),
			("MainMenuScene", new[] { "MainMenuManager", "MainMenuTopBar", "MainMenuBtmBar", "HomePanel", "AdventureMap", "TutorialPanel", "ChatPanel", "SolvaraWebViewService" }),
			("CoreGameScene", new[] { "CoreGameManager", "CoreGameTutorialManager", "CoreGameMissionsController", "CoreGameNetworkController",
				"CoreGameBtmPanel", "UIToastController", "UIUnitHighlightController", "CutscenesPanel" }),
		};

		/// <summary>A class named in a field value (resolved when the table is registered).</summary>
		public sealed class Named { public readonly string Name; public Named(string name) { Name = name; } }
		static Named T(string name) { return new Named(name); }

		/// <summary>(class, field or path of fields, value) as Engine.SetField takes them.</summary>
		public static readonly (string Owner, string Field, object Value)[] Fields =
		{
			// The first start's restore buttons are in the restore group, shown and hidden with it.
			("PreLoadSceneManager", "FBRestoreBtn", new Engine.Under("RestoreGroupGO")),
			("PreLoadSceneManager", "GoPlayRestoreBtn", new Engine.Under("RestoreGroupGO")),
			// The battle's bottom panel shows the four team slots and the friend's fifth.
			("CoreGameBtmPanel", "UnitIcons", 5),
			// A team shows four slots; a unit grid row is five wide.
			("TeamPanelScrollItem", "UnitIcons", 4),
			("UnitsSelectionGridScrollItemRow", "UnitIcons", 5),
			// The starter picker offers three units.
			("InitialUnitSelectionPanel", "_unitSelectionBtns", 3),
			// The language chooser offers English and Arabic.
			("LanguagePanel", "LanguageBtnGrp.toggleBtns", 2),
			// Rows of the recycling lists are of the class their panel casts them to.
			("MailPanel", "_quickScroll.ScrollItemTemplate", T("MailListScrollItem")),
			("UnitsSelectionGrid", "_unitsQuickScroll.ScrollItemTemplate", T("UnitsSelectionGridScrollItemRow")),
			("HomePanel", "_quickScrollArea.ScrollItemTemplate", T("HomePanelGameModeScrollItem")),
			// The map holds a node for each chapter of world 1 (stubs/GameServer/data/worlds.json) and an event node
			// listing the event world's chapters.
			("AdventureMap", "_worldsChapterBtn", 1),
			("AdventureMap", "_worldsChapterBtn.WorldId", 1),
			("AdventureMap", "_worldsChapterBtn.ChapterBtns", 2),
			("AdventureMap", "_worldsChapterBtn.ChapterBtns.ChapterId", new[] { 1, 2 }),
			("AdventureMapEventBtn", "MinChapterIdsToList", 1),
			("AdventureMapEventBtn", "MaxChapterIdsToList", 999),
			// The top bar's sale list holds its first row, the template of the others.
			("MainMenuTopBar", "_instantiatedScrollItems", 1),
			("AdventurePanel", "_chapterQuickScroll.ScrollItemTemplate", T("AdventurePanelChapterScrollItem")),
			("AdventurePanel", "_stageQuickScroll.ScrollItemTemplate", T("AdventurePanelStageScrollItem")),
			("FriendListPanel", "_quickScroll.ScrollItemTemplate", T("FriendListPanelScrollItem")),
			("MissionPanel", "_quickScroll.ScrollItemTemplate", T("MissionPanelScrollItem")),
			("ChatPanel", "_quickScroll.ScrollItemTemplate", T("ChatPanelScrollItem")),
			("InviteFriendsPanel", "_quickScrollArea.ScrollItemTemplate", T("InviteFriendsPanelScrollItem")),
			// The chat's full frame and its player pop-up are closed until opened.
			("ChatPanel", "_fullDisplayGO", Engine.Hidden),
			("ChatPanel", "_userDetailGO", Engine.Hidden),
			// Co-op room and arena lists; an arena row shows a team of four, and a ranked player's detail four units.
			("CoOpPanel", "_joinedRoomQuickScroll.ScrollItemTemplate", T("CoOpPanelJoinedRoomPlayerScrollItem")),
			("BattlersTab", "_arenaOpponentsScrollableArea.ScrollItemTemplate", T("ArenaPanelBattlerScrollItem")),
			("RankingsTab", "_arenaRankingScrollableArea.ScrollItemTemplate", T("ArenaPanelRankingScrollItem")),
			("WeeklyRewardsTab", "_arenaRewardsScrollableArea.ScrollItemTemplate", T("ArenaPanelRewardScrollItem")),
			("ArenaHallOfFamePanel", "_quickScroll.ScrollItemTemplate", T("ArenaHallOfFamePanelScrollItem")),
			("ArenaPanelBattlerScrollItem", "UnitIcons", 4),
			("ArenaHallOfFamePanelScrollItem", "UnitIcons", 4),
			("ArenaRankedUserDetailPanel", "_displayedUnits", 4),
			("ArenaPanelRewardScrollItem", "RewardsGO", 3),
			("ArenaPanelRewardScrollItem", "RewardsIcon", 3),
			("ArenaPanelRewardScrollItem", "RewardsTextMesh", 3),
			// The home and summon carousels scroll by index / 100 over 101 rows.
			("HomePanel", "_quickScrollArea._contentLength", 101),
			("SummonPanel", "SummonTypesQuickScroll._contentLength", 101),
			("SummonPanel", "SummonTypesQuickScroll.ScrollItemTemplate", T("SummonPanelSummonTypeScrollItem")),
			("ShopPanel", "_buyGemsQuickScroll.ScrollItemTemplate", T("ShopPanelScrollItem")),
			("ShopPanel", "_buySubscriptionQuickScroll.ScrollItemTemplate", T("ShopPanelScrollItem")),
			("ShopPanel", "_buyCoinsQuickScroll.ScrollItemTemplate", T("ShopPanelScrollItem")),
			("ShopPanel", "_valorShopQuickScroll.ScrollItemTemplate", T("ShopPanelScrollItem")),
			("SummonHighlightsPanel", "_quickScroll.ScrollItemTemplate", T("SummonHighlightsPanelScrollItem")),
			// A left-bar package's button is on the item itself (the click handler reads the item from the button).
			("LeftBarScrollItem", "Btn", Engine.OnOwner),
			// Battle units: the cast collider is a sphere, the movement part sits on the unit and points back to it,
			// and sweeps see every layer.
			("UserUnit", "_colliderCast", typeof(SphereCollider)),
			// A unit's own sphere is a trigger, as a creep's is: contacts with team-mates and enemies come as trigger messages.
			("UserUnit", "SphereCollider.<isTrigger>k__BackingField", true),
			("UnitEntity", "_mvtControl", Engine.OnOwner),
			("MovementController", "_parent", Engine.FromAncestor),
			("MovementController", "_raycastLayer", -5),
			("CoreGameAIController", "_coreGameEntityLayer", -5),
			// A disc's status label, the next-wave banner's text and a special skill's title sit under the node that is
			// hidden when they are done.
			("UnitEntity", "_statusDisplayTextMesh", new Engine.Under("_statusDisplayRootNode")),
			("UINextWaveTitleAnimation", "_textMesh", new Engine.Under("_activationNodeGO")),
			("UIActivateSSTitleAnimation", "SkillNameTextMesh", new Engine.Under("_activationNodeGO")),
			// The battle's banners are each of their own title-animation class.
			("UITurnTitleController", "_startGameAnimation", T("UIStartGameTitleAnimation")),
			("UITurnTitleController", "_playerTurnAnimation", T("UIPlayerTurnTitleAnimation")),
			("UITurnTitleController", "_enemyTurnAnimation", T("UIEnemyTurnTitleAnimation")),
			("UITurnTitleController", "_bossWarningAnimation", T("UIBossWarningTitleAnimation")),
			("UITurnTitleController", "_gameWonAnimation", T("UIStageClearTitleAnimation")),
			// Projectiles hit through their own sphere trigger; the sniper's grow as they fly (creeps' attacks).
			("ProjectileEntity", "SphereCol", Engine.OnOwner),
			("ProjectileEntity", "SphereCol.<isTrigger>k__BackingField", true),
			("SnipeShotFS", "ProjectilePrefab", T("GrowingProjectileEntity")),
			// A wave (RoarSS, SongSS, EnergyNovaFS...) is a sprite whose trigger sphere grows with it: radius 50, so the
			// skills' scale of 28 reaches 1400, past the far corner of the field.
			("WaveProjectileEntity", "WaveSprite", Engine.OnOwner),
			("WaveProjectileEntity", "SphereCollider.<isTrigger>k__BackingField", true),
			("WaveProjectileEntity", "SphereCollider.<radius>k__BackingField", 50f),
			// A slash (SlashFS) gathers what its own box trigger touches; the box turns with the slash.
			("SlashEntity", "BoxCollider", Engine.OnOwner),
			("SlashEntity", "BoxCollider.<isTrigger>k__BackingField", true),
		};

		/// <summary>Parts that an object carrying the script always has, as its prefab would.</summary>
		public static readonly (string Owner, string[] Components)[] Components =
		{
			("UserUnit", new[] { "SphereCollider", "Rigidbody" }),
			("CreepUnit", new[] { "Rigidbody" }),
			("ProjectileEntity", new[] { "Rigidbody" }),
			("WaveProjectileEntity", new[] { "SphereCollider" }),
		};

		static Assembly GameAssembly { get { return typeof(SolvaraMonoBehaviour).Assembly; } }

		/// <summary>A class of the game, the plug-ins or the engine by name, or null when it is not built.</summary>
		public static Type Resolve(string name)
		{
			return GameAssembly.GetType(name) ?? typeof(tk2dUIItem).Assembly.GetType(name) ?? typeof(GameObject).Assembly.GetType("UnityEngine." + name);
		}

		/// <summary>Registers the scenes and field values with the engine; returns the classes not found.</summary>
		public static List<string> Register()
		{
			var missing = new List<string>();
			Func<string, Type> find = n => { Type t = Resolve(n); if (t == null && !missing.Contains(n)) missing.Add(n); return t; };
			foreach (var s in Scenes)
				Engine.RegisterScene(s.Scene, s.Roots.Select(find).Where(t => t != null).ToArray());
			foreach (var f in Fields)
			{
				Type owner = find(f.Owner);
				object v = f.Value is Named ? find(((Named)f.Value).Name) : f.Value;
				if (owner != null && v != null) Engine.SetField(owner, f.Field, v);
			}
			foreach (var c in Components)
			{
				Type owner = find(c.Owner);
				Type[] parts = c.Components.Select(find).Where(t => t != null).ToArray();
				if (owner != null) Engine.SetComponents(owner, parts);
			}
			return missing;
		}
	}
}
