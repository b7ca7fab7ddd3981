using System;
using UnityEngine;

/// <summary>
/// Team choice before a battle: a story stage (with the friend brought from the friend list), a
/// co-op room to host, or an arena match. Start asks the server to start a story or arena game,
/// fills CoreGameManager.Setup and loads the battle scene; a co-op host hands the team to CoOpPanel.
/// Callers set PanelState and the stage (or ArenaOpponent) before AnimateIn.
/// </summary>
public class PreBattlePanel : NonStackablePanel<PreBattlePanel>
{
	public enum State
	{
		SelectingSPTeam,
		SelectingHostTeam,
		SelectingArenaTeam
	}

	[SerializeField] private tk2dTextMesh _titleTextMesh;
	[SerializeField] private TeamPanelScrollItem _teamDisplay;
	[SerializeField] private tk2dUIItem _teamSelectLeftBtn;
	[SerializeField] private tk2dUIItem _teamSelectRightBtn;
	[SerializeField] private GameObject _friendNode;
	[SerializeField] private TeamPanelUnitIcon _friendIcon;
	[SerializeField] private tk2dTextMesh _friendNameTextMesh;
	[SerializeField] private tk2dUIItem _startBtn;

	private bool _isInitialised;
	private int _curTeamShown;

	public State PanelState { get; set; }
	public WorldData WorldData { get; set; }
	public ChapterData ChapterData { get; set; }
	public StageData StageData { get; set; }
	public ArenaOpponentData ArenaOpponent { get; set; }
	public FriendData FriendToBring { get; set; }

	/// <summary>
	/// The four slots of the team chosen with Start.
	/// </summary>
	public UserUnitData[] UserTeam { get; private set; }

	public Transform StartBtn
	{
		get { return _startBtn.transform; }
	}

	public override void AnimateIn(float offset = 0f)
	{
		base.AnimateIn(offset);
		if (!_isInitialised)
		{
			_isInitialised = true;
			_backBtn.OnClick += HandleBackBtnOnClick;
			_teamSelectLeftBtn.OnClick += () => ShowTeam(_curTeamShown - 1);
			_teamSelectRightBtn.OnClick += () => ShowTeam(_curTeamShown + 1);
			_startBtn.OnClick += HandleStartBtnOnClick;
		}

		_titleTextMesh.text = PanelState == State.SelectingArenaTeam ? "VS " + ArenaOpponent.Name
			: ChapterData.Name.Replace('\n', ' ') + "\n" + StageData.Name;
		// Only a story stage brings a friend.
		bool bringsFriend = PanelState == State.SelectingSPTeam && FriendToBring != null;
		_friendNode.SetActive(bringsFriend);
		if (bringsFriend)
		{
			_friendNameTextMesh.text = FriendToBring.Name;
			_friendIcon.Display(FriendToBring.LeaderUnit);
		}
		_teamDisplay.SetDisplayUnitCount(4);
		ShowTeam(SolvaraMonoSingleton<PersistentDataController>.Instance.User.ActiveTeamIndex);
	}

	private void ShowTeam(int teamIdx)
	{
		_curTeamShown = Mathf.Clamp(teamIdx, 0, GameGlobals.NumTeamsTotal - 1);
		_teamDisplay.SetDisplayTeam(_curTeamShown);
		_teamSelectLeftBtn.gameObject.SetActive(_curTeamShown > 0);
		_teamSelectRightBtn.gameObject.SetActive(_curTeamShown + 1 < GameGlobals.NumTeamsTotal);
	}

	private void HandleBackBtnOnClick()
	{
		if (PanelState == State.SelectingSPTeam)
		{
			SolvaraMonoSingletonPanel<FriendListPanel>.Instance.Mode = FriendListPanel.DisplayTypeEnum.SelectFriendForBattle;
			SolvaraMonoSingletonPanel<FriendListPanel>.Instance.AnimateIn(0f);
		}
		else if (PanelState == State.SelectingHostTeam)
		{
			SolvaraMonoSingletonPanel<AdventurePanel>.Instance.AnimateIn(0f);
		}
		else
		{
			SolvaraMonoSingletonPanel<ArenaPanel>.Instance.AnimateIn(0f);
		}
	}

	private void HandleStartBtnOnClick()
	{
		UserData user = SolvaraMonoSingleton<PersistentDataController>.Instance.User;
		UserUnitData[] team = user.GetTeam(_curTeamShown);
		if (Array.TrueForAll(team, unit => unit == null))
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Team", "This team has no units. Please set up your team first.", "Ok", null, true, false);
			return;
		}
		UserTeam = team;

		if (PanelState == State.SelectingHostTeam)
		{
			SolvaraMonoSingletonPanel<CoOpPanel>.Instance.IsHost = true;
			SolvaraMonoSingletonPanel<CoOpPanel>.Instance.HandleHostFinishPrebattleSelection();
			return;
		}

		if (PanelState == State.SelectingArenaTeam)
		{
			SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateIn(0f);
			SolvaraMonoSingleton<ArenaService>.Instance.StartArenaGame(ArenaOpponent, UserTeam, HandleOnStartArenaGameComplete);
			return;
		}

		// The stage's stamina, less the chapter's discount (the fraction taken off, rounded down), as the
		// stage list shows it.
		int stamina = StageData.StaminaReq;
		if (ChapterData.StaminaDiscount > 0)
		{
			stamina = Mathf.FloorToInt(stamina * (1f - ChapterData.StaminaDiscount));
		}
		if (user.Currencies.Stamina < stamina)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Not enough stamina", "This stage needs " + stamina + " stamina. Refill it in the shop?", "Shop", "Cancel", true, false);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += () => SolvaraMonoSingletonPanel<ShopPanel>.Instance.AnimateIn(0f);
			return;
		}
		SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateIn(0f);
		SolvaraMonoSingleton<UserDataService>.Instance.StartGame(WorldData, ChapterData, StageData, UserTeam, FriendToBring, HandleOnStartGameComplete);
	}

	private void HandleOnStartGameComplete(bool success, UserDataService.StartGameReturnData returnData)
	{
		SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateOut(true);
		if (!success)
		{
			ShowStartFailedDialog();
			return;
		}

		CoreGameSetup setup = new CoreGameSetup();
		setup.GameMode = GameModeEnum.Adventure;
		setup.ChapterName = ChapterData.Name.Replace("\n", " ");
		setup.ChapterCreationTimestamp = ChapterData.CreationTimestamp;
		setup.WorldType = WorldData.Type;
		setup.GameInstanceId = returnData.GameInstanceId;
		setup.RandomSeed = returnData.RandomSeed;
		setup.StageData = returnData.StageData;
		setup.WorldId = returnData.WorldId;
		setup.ChapterId = returnData.ChapterId;
		setup.StageId = returnData.StageData.Id;
		setup.Difficulty = SolvaraMonoSingletonPanel<AdventurePanel>.Instance.SelectedDifficulty;

		// The friend's leader unit fights in the fifth slot; a friend not on the friend list is a
		// stranger, whom the stage end offers to add.
		UserUnitData[] units = new UserUnitData[5];
		Array.Copy(UserTeam, units, UserTeam.Length);
		if (FriendToBring != null)
		{
			units[4] = FriendToBring.LeaderUnit;
			setup.FriendBrought = FriendToBring;
			setup.IsFriendBroughtStranger = !SolvaraMonoSingleton<PersistentDataController>.Instance.User.Friends.Active.Exists(f => f.MongoId == FriendToBring.MongoId);
		}
		LoadCoreGame(setup, units);
	}

	private void HandleOnStartArenaGameComplete(bool success)
	{
		SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateOut(true);
		if (!success)
		{
			ShowStartFailedDialog();
			return;
		}

		CoreGameSetup setup = new CoreGameSetup();
		setup.GameMode = GameModeEnum.Arena;
		setup.RandomSeed = SolvaraMonoSingleton<ArenaService>.Instance.CurArenaGame.RandomSeed;
		setup.ChapterName = "Arena";
		setup.OpponentName = ArenaOpponent.Name;
		setup.OpponentLevel = ArenaOpponent.CalculateCurLvl();
		// The defence team is played by the AI as team 2, owned by the second player index.
		setup.Team2StartingUnits = ArenaOpponent.ArenaDefenseTeam;
		setup.Team2UnitsPlayerIdx = new int[setup.Team2StartingUnits.Length];
		for (int i = 0; i < setup.Team2UnitsPlayerIdx.Length; i++)
		{
			setup.Team2UnitsPlayerIdx[i] = 1;
		}
		LoadCoreGame(setup, UserTeam);
	}

	/// <summary>
	/// The local player owns team 1; the cutscene (if any) is keyed by the stage id.
	/// </summary>
	private void LoadCoreGame(CoreGameSetup setup, UserUnitData[] team1)
	{
		setup.TeamIdx = 1;
		setup.PlayerIdx = 0;
		setup.Team1StartingUnits = team1;
		setup.Team1UnitsPlayerIdx = new int[team1.Length];
		CoreGameManager.Setup = setup;
		CutscenesPanel.StageId = setup.StageId;

		tk2dUIAudioManager.Instance.FadeBgm(1f);
		SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.SceneToLoad = "CoreGameScene";
		SolvaraMonoSingletonPanel<SceneTransitionTipsOverlay>.Instance.AnimateIn(0f);
	}

	private void ShowStartFailedDialog()
	{
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", "The battle could not be started. Please try again.", "Ok", null, true, false);
	}
}
