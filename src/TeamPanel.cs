using UnityEngine;

/// <summary>
/// Team setup: the user's GameGlobals.NumTeamsTotal teams of four side by side. Tapping a slot opens
/// the unit picker (UnitsInventoryPanel, SelectTeamMember), which puts its choice in that slot
/// through ChangeCurModifyingSlotToUnit within the team cost limit. The team shown on leaving
/// becomes the active team, and a changed setup is sent to the server then.
/// </summary>
public class TeamPanel : NonStackablePanel<TeamPanel>
{
	[SerializeField] private tk2dUIScrollableArea _scrollableArea;
	[SerializeField] private TeamPanelScrollItem _scrollItemTemplate;
	[SerializeField] private float _scrollItemXSpacing = 1080f;
	[SerializeField] private tk2dUIItem _teamSelectLeftBtn;
	[SerializeField] private tk2dUIItem _teamSelectRightBtn;
	[SerializeField] private tk2dTextMesh _teamCostTextMesh;

	private TeamPanelScrollItem[] _scrollItems = new TeamPanelScrollItem[GameGlobals.NumTeamsTotal];
	private bool _isInitialised;
	private int _curTeamShown;
	private int _curModifyingSlot;
	private bool _isTeamSetupChanged;

	public TeamPanelScrollItem[] ScrollItems
	{
		get { return _scrollItems; }
	}

	public tk2dUIScrollableArea ScrollableArea
	{
		get { return _scrollableArea; }
	}

	public int CurTeamShown
	{
		get { return _curTeamShown; }
	}

	public int CurTeamModifying { get; private set; }

	/// <summary>
	/// Cost of the team being modified without the unit in the slot being changed, so a unit fits
	/// when its cost plus this stays within the user's maximum.
	/// </summary>
	public int CurModifyingTeamCost
	{
		get { return TeamCost(CurTeamModifying, _curModifyingSlot); }
	}

	public override void AnimateIn(float offset = 0f)
	{
		base.AnimateIn(offset);
		if (!_isInitialised)
		{
			_isInitialised = true;
			_backBtn.OnClick += () => SolvaraMonoSingleton<MainMenuBtmBar>.Instance.TriggerHomeBtn();
			_teamSelectLeftBtn.OnClick += () => ShowTeam(_curTeamShown - 1);
			_teamSelectRightBtn.OnClick += () => ShowTeam(_curTeamShown + 1);

			// The template is the first team; the others are copies placed one spacing apart.
			for (int t = 0; t < _scrollItems.Length; t++)
			{
				_scrollItems[t] = t == 0 ? _scrollItemTemplate : Instantiate(_scrollItemTemplate) as TeamPanelScrollItem;
				_scrollItems[t].transform.parent = _scrollItemTemplate.transform.parent;
				_scrollItems[t].transform.localPosition = _scrollItemTemplate.transform.localPosition + new Vector3(t * _scrollItemXSpacing, 0, 0);
				_scrollItems[t].SetDisplayUnitCount(4);
				for (int s = 0; s < _scrollItems[t].UnitIcons.Length; s++)
				{
					int teamIdx = t;
					int slotIdx = s;
					_scrollItems[t].UnitIcons[s].UIItem.OnClick += () => HandleSlotOnClick(teamIdx, slotIdx);
				}
			}
			_scrollableArea.ContentLength = _scrollItems.Length * _scrollItemXSpacing;
			_scrollableArea.VisibleAreaLength = _scrollItemXSpacing;
		}

		for (int t = 0; t < _scrollItems.Length; t++)
		{
			_scrollItems[t].SetDisplayTeam(t);
		}
		ShowTeam(SolvaraMonoSingleton<PersistentDataController>.Instance.User.ActiveTeamIndex);
	}

	public override void AnimateOut(bool setInactiveAfterAnimateOut = true)
	{
		if (_isShowing)
		{
			UserData user = SolvaraMonoSingleton<PersistentDataController>.Instance.User;
			_isTeamSetupChanged |= user.ActiveTeamIndex != _curTeamShown;
			user.ActiveTeamIndex = _curTeamShown;
			// The unit picker is still part of the setup; the server hears of it once the user
			// goes elsewhere.
			if (_isTeamSetupChanged && !(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel is UnitsInventoryPanel))
			{
				_isTeamSetupChanged = false;
				SolvaraMonoSingleton<UserUnitDataService>.Instance.UpdateTeamSetup();
			}
		}
		base.AnimateOut(setInactiveAfterAnimateOut);
	}

	/// <summary>
	/// Puts unit (null empties it) in the slot last tapped.
	/// </summary>
	public void ChangeCurModifyingSlotToUnit(UserUnitData unit)
	{
		SolvaraMonoSingleton<PersistentDataController>.Instance.User.TeamData[CurTeamModifying][_curModifyingSlot] = unit == null ? null : unit.MongoId;
		_isTeamSetupChanged = true;
	}

	private void HandleSlotOnClick(int teamIdx, int slotIdx)
	{
		CurTeamModifying = _curTeamShown = teamIdx;
		_curModifyingSlot = slotIdx;
		SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.Mode = UnitsInventoryPanel.ModeEnum.SelectTeamMember;
		SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.AnimateIn(0f);
	}

	private void ShowTeam(int teamIdx)
	{
		_curTeamShown = Mathf.Clamp(teamIdx, 0, _scrollItems.Length - 1);
		_teamSelectLeftBtn.gameObject.SetActive(_curTeamShown > 0);
		_teamSelectRightBtn.gameObject.SetActive(_curTeamShown + 1 < _scrollItems.Length);
		_teamCostTextMesh.text = "COST " + TeamCost(_curTeamShown, -1) + "/" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.GetTeamMaxCost();
	}

	private static int TeamCost(int teamIdx, int skipSlot)
	{
		int cost = 0;
		for (int s = 0; s < 4; s++)
		{
			UserUnitData unit = SolvaraMonoSingleton<PersistentDataController>.Instance.User.GetTeamSlot(teamIdx, s);
			if (s != skipSlot && unit != null)
			{
				cost += SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(unit.UnitNum).Cost;
			}
		}
		return cost;
	}

	/// <summary>
	/// Dragging picks the team nearest the scroll position; otherwise the area settles on the team
	/// shown.
	/// </summary>
	private void Update()
	{
		if (!_isShowing)
		{
			return;
		}
		if (_scrollableArea.backgroundUIItem.IsPressed)
		{
			int nearest = Mathf.RoundToInt(_scrollableArea.Value * (_scrollItems.Length - 1));
			if (nearest != _curTeamShown)
			{
				ShowTeam(nearest);
			}
		}
		else
		{
			_scrollableArea.SetScrollPercentWithoutEvent(Mathf.Lerp(_scrollableArea.Value, _curTeamShown / (_scrollItems.Length - 1f), Time.deltaTime * 7f));
		}
	}
}
