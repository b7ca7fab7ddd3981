/*
 * Runs a unit fusion screen. The player picks up to ten material units from a scrollable grid to
 * feed into a main unit. The screen shows the projected experience, blessing gains and coin cost,
 * and asks for confirmation in a dialog before the fusion service runs. AnimateIn wires listeners
 * once, rebuilds the grid list from the user's units minus the main unit, and starts a coroutine
 * that eases the displayed experience toward the projection. Icon refresh and click handlers read
 * and change _selectedUnits, and each accepted change calls UpdateUI. MainUnit must be set before
 * AnimateIn, because almost every method reads it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

public class FusionPanel : NonStackablePanel<FusionPanel>
{
	/// <summary>
	/// Shared by every instance and resolved from the grid's icon template on first show; -1 means
	/// not yet looked up, but only _unknownIconSpriteId is checked before the lookup.
	/// </summary>
	private static int _unknownIconSpriteId = -1;
	private static int _selectedOverlayIconSpriteId = -1;
	private static int _lockedOverlayIconSpriteId = -1;
	private static int _leaderOverlayIconSpriteId = -1;
	
	#region Members
	[SerializeField]
	private tk2dUIItem _sortBtn;
	
	[SerializeField]
	private tk2dTextMesh _sortBtnText;
	
	[SerializeField]
	private UnitStatsPane _statsPane;
		
	[SerializeField]
	private tk2dSprite _unitSprite;
	
	[SerializeField]
	private tk2dSprite _unitSpriteShadow;

	[SerializeField]
	private tk2dTextMesh _gainedExpTextMesh;

	[SerializeField] 
	private tk2dTextMesh _numMaterialSelectedTextMesh;

	[SerializeField] 
	private tk2dTextMesh _coinsRequiredTextMesh;
	
	[SerializeField]
	private tk2dUIItem _fuseBtn;
	
	[SerializeField]
	private tk2dSlicedSprite _fusionBtnFrame;

	[SerializeField]
	private UnitsSelectionGrid _unitsGrid;
	
	[SerializeField]
	private tk2dSlicedSprite _backgroundFrame;

	[SerializeField]
	private Transform _btmMaskTransform;

	[SerializeField]
	private Transform _acceptBtnBarTransform;

	/// <summary>
	/// Grid icon index maps straight into _gridUnitsList, which holds the user's units in their
	/// current sort order minus MainUnit. _selectedUnits holds the chosen materials and is capped
	/// at 10 by the click handler.
	/// </summary>
	private List<UserUnitData>	_gridUnitsList									= new List<UserUnitData>();
	private List<UserUnitData>	_selectedUnits									= new List<UserUnitData>();

	private bool 		_isInitialised;
	private UnitData 	_mainUnitGameData;
	/// <summary>
	/// Blessing deltas written by CountSelectedUnitsBlessings; they go negative when a Purify
	/// material is selected.
	/// </summary>
	private int 		_hpBless 						= 0;
	private int 		_atkBless						= 0;
	private int 		_spdBless						= 0;
	private int 		_recBless 						= 0;
	
	/// <summary>
	/// _targetExpGained is the projected experience of the selection; _curExpLerp is the displayed
	/// value, which eases toward it each frame.
	/// </summary>
	private int			_targetExpGained;
	private float		_curExpLerp;

	#endregion

	#region Accessors
	public UserUnitData MainUnit
	{
		get; set;
	}

	/// <summary>
	/// Returns the count of selected materials, not the list.
	/// </summary>
	public int SelectedUnits
	{
		get { return _selectedUnits.Count; }
	}

	public tk2dUIItem FuseBtn
	{
		get { return _fuseBtn; }
	}
	
	public UnitsSelectionGrid UnitsGrid
	{
		get { return _unitsGrid; }
	}
	#endregion
	
	/// <summary>
	/// The early return stops a second show from starting another exp coroutine and rebuilding the
	/// list.
	/// </summary>
	public override void AnimateIn(float offset = 0F)
	{
		if (_isShowing)
		{
			return;
		}
		
		base.AnimateIn(offset);
		
		// Runs once so the handlers are not added twice and the tall-screen offsets below are not
		// applied again.
		if (!_isInitialised)
		{
			_isInitialised = true;
			
			// general listeners
			_unitsGrid.OnUnitClicked += HandleOnUnitIconClicked;
			_unitsGrid.OnUnitIconNeedUpdate += HandleOnUnitIconNeedUpdate;
			_unitsGrid.Initialise();
			
			_fuseBtn.OnClick += HandleFuseBtnOnClick;
			BackBtn.OnClick += HandleBackBtnOnClick;
			_sortBtn.OnClick += HandleSortBtnOnClick;
			
			//Preload overlay id
			if (_unknownIconSpriteId < 0)
			{
				_unknownIconSpriteId = _unitsGrid.IconTemplate.Icon.GetSpriteIdByName("unknown");
				_selectedOverlayIconSpriteId = 
						_unitsGrid.IconTemplate.Icon.GetSpriteIdByName("selected");
				_lockedOverlayIconSpriteId = 
						_unitsGrid.IconTemplate.Icon.GetSpriteIdByName("lock");
				_leaderOverlayIconSpriteId = 
						_unitsGrid.IconTemplate.Icon.GetSpriteIdByName("leader");
			}
			
			// Stretch layout for tall screens
			if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75F)
			{
				Vector3 locPos = _btmMaskTransform.localPosition;
				locPos.y -= 255;
				_btmMaskTransform.localPosition = locPos;
				
				locPos = _acceptBtnBarTransform.localPosition;
				locPos.y -= 255;
				_acceptBtnBarTransform.localPosition = locPos;
				
				locPos = _backgroundFrame.dimensions;
				locPos.y += 255;
				_backgroundFrame.dimensions = locPos;
				
				_unitsGrid.QuickScrollArea.ScrollableArea.VisibleAreaLength += 255;
			}

			// Added only on first show and removed in OnDestroy.
			SolvaraMonoSingleton<UserUnitDataService>.Instance.OnFusionComplete += HandleOnFusionComplete;
		}
		
		// Set initial state of fusion panel
		_mainUnitGameData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(MainUnit.UnitNum);

		// Get initial unit list
		_gridUnitsList.Clear();
		_gridUnitsList.AddRange(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units);
		// Removed so the main unit can never be chosen as its own material.
		_gridUnitsList.Remove(MainUnit);

		// Set grid size
		_unitsGrid.SetContentLength((_gridUnitsList.Count - 1) / 5 + 1);

		_sortBtnText.text = SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter.ToString();
		_sortBtnText.color = UnitsInventoryPanel.SortColours[(int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter];
		
		// Set unit sprite
		tk2dSpriteCollectionData targetSpriteCollection = null;

		targetSpriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(MainUnit.UnitNum);
		if (targetSpriteCollection != null)
		{
			_unitSprite.gameObject.SetActive(true);
			_unitSprite.SetSprite(targetSpriteCollection, MainUnit.UnitNum.ToString());
			_unitSpriteShadow.gameObject.SetActive(true);
			Vector3 scale = _unitSpriteShadow.scale;
			// Widens the shadow so it tracks the portrait's width plus 10%, by comparing the x of
			// each sprite's boundsData[1].
			scale.x = _unitSprite.CurrentSprite.boundsData[1].x / _unitSpriteShadow.CurrentSprite.boundsData[1].x * 1.1F;
			_unitSpriteShadow.scale = scale;
		}
		else
		{
			_unitSprite.gameObject.SetActive(false);
			_unitSpriteShadow.gameObject.SetActive(false);
		}

		// Unity runs the coroutine body up to its first yield right away, so it zeroes the
		// blessings and the exp target first. UpdateUI then fills them from the current selection.
		StartCoroutine(RollExpBarCoroutine());
		
		UpdateUI();
		_unitsGrid.Refresh(true);
	}

	#region Monobehaviour

	/// <summary>
	/// Unsubscribes only when the service reference still exists.
	/// </summary>
	protected override void OnDestroy()
	{
		if(SolvaraMonoSingleton<UserUnitDataService>.Reference)
		{
			SolvaraMonoSingleton<UserUnitDataService>.Reference.OnFusionComplete -= HandleOnFusionComplete;
		}

		base.OnDestroy();
	}

	#endregion
	
	#region Listeners
	
	/// <summary>
	/// Steps through nine filters and wraps around, so value 8 becomes 9 % 9 = 0. The user's units
	/// are re-sorted and the grid list is rebuilt. The selection survives because _selectedUnits
	/// keeps its own references.
	/// </summary>
	private void HandleSortBtnOnClick()
	{
		// Cycle through the inventory filters
		int selector = (int) SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter + 1;
		selector %= 9;
		SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter = (InventoryFilterEnum)selector;
		SolvaraMonoSingleton<PersistentDataController>.Instance.User.SortUnits();

		_gridUnitsList.Clear();
		_gridUnitsList.AddRange(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units);
		_gridUnitsList.Remove(MainUnit);
		
		_unitsGrid.Refresh(true);
		
		_sortBtnText.text = SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter.ToString();
		_sortBtnText.color = UnitsInventoryPanel.SortColours[(int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter];
	}
	
	/// <summary>
	/// Called by the grid for each icon it redraws. Index 0 also resets the content length so
	/// changes in list size show up. Indices past the end of the list hide the icon and clear its
	/// unit.
	/// </summary>
	private void HandleOnUnitIconNeedUpdate(int iconIdx, UnitSelectionGridUnitIcon icon)
	{
		if (iconIdx == 0)
		{
			_unitsGrid.SetContentLength((_gridUnitsList.Count - 1) / 5 + 1);
		}
		
		if (iconIdx < _gridUnitsList.Count)
		{
			icon.gameObject.SetActive(true);
			UserUnitData unit = _gridUnitsList[iconIdx];
			icon.AssociatedPlayerUnitData = unit;
			tk2dSpriteCollectionData targetSpriteCollection = 
					SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(unit.UnitNum);
			int _spriteId = targetSpriteCollection.GetSpriteIdByName(unit.UnitNum.ToString());
			// A missing sprite name gives -1, in which case the unknown sprite id is used.
			if (_spriteId != -1)
			{
				icon.Icon.SetSprite(targetSpriteCollection, _spriteId);
			}
			else
			{
				icon.Icon.SetSprite(targetSpriteCollection, _unknownIconSpriteId);
			}
			
			// Set lower label
			
			if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsUnitInTeam(unit))
			{
				icon.CenterTextMesh.text = "TEAM";
				
				icon.Icon.color = UnitsInventoryPanel.ColorIconGrey;
				icon.IconOverlay.gameObject.SetActive(false);
			}
			else
			{
				icon.CenterTextMesh.text = string.Empty;
				
				icon.Icon.color = Color.white;
				if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsLeaderUnit(unit))
				{
					icon.IconOverlay.gameObject.SetActive(true);
					icon.IconOverlay.SetSprite(_leaderOverlayIconSpriteId);
				}
				else if (unit.Lock)
				{
					icon.IconOverlay.gameObject.SetActive(true);
					icon.IconOverlay.SetSprite(_lockedOverlayIconSpriteId);
				}
				else if (_selectedUnits.Contains(unit))
				{
					icon.IconOverlay.gameObject.SetActive(true);
					icon.IconOverlay.spriteId = _selectedOverlayIconSpriteId;
				}
				else
				{
					icon.IconOverlay.gameObject.SetActive(false);
				}
			}
			icon.LowerTextMesh.text = UnitsInventoryPanel.FilterString(unit);
			icon.LowerTextMesh.color = UnitsInventoryPanel.SortColours[(int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter];
		}
		else
		{
			icon.gameObject.SetActive(false);
			icon.AssociatedPlayerUnitData = null;
		}
	}
	
	/// <summary>
	/// Rejects locked, leader and team units. It also rejects taps while the grid is swiping faster
	/// than 1, so a scroll is not taken as a selection. After that, a tap toggles the unit, and
	/// adding is allowed only below 10. A rejected tap shakes the icon, and any accepted change
	/// refreshes the totals.
	/// </summary>
	private void HandleOnUnitIconClicked(int iconIdx, UnitSelectionGridUnitIcon icon)
	{
		bool invalid = false;
		UserUnitData unit = icon.AssociatedPlayerUnitData;
		if (unit.Lock)
		{
			invalid = true;
		}
		else if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsLeaderUnit(unit))
		{
			invalid = true;
		}
		else if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsUnitInTeam(unit))
		{
			invalid = true;
		}
		else if (Mathf.Abs(_unitsGrid.QuickScrollArea.ScrollableArea.SwipeScrollingVelocity) > 1F)
		{
			invalid = true;
		}
		else if (_selectedUnits.Contains(unit))
		{
			_selectedUnits.Remove(unit);
			icon.IconOverlay.gameObject.SetActive(false);
		}
		else if (_selectedUnits.Count < 10)
		{
			_selectedUnits.Add(unit);
			icon.IconOverlay.gameObject.SetActive(true);
			icon.IconOverlay.spriteId = _selectedOverlayIconSpriteId;
		}
		else
		{
			invalid = true;
		}
		
		if (invalid)
		{
			// Finishes a running shake first so offsets from two shakes don't add up. The relative
			// moves +7, -14, +7 add up to zero, which returns the icon to where it started.
			List<Tween> existingTweens = Go.tweensWithTarget(icon.transform);
			if (existingTweens.Count > 0)
			{
				existingTweens[0].complete();
			}
			TweenChain tc = new TweenChain();
			
			tc.append(Go.to(icon.transform, 0.05f, 
					new TweenConfig().localPosition(new Vector3(7, 0, 0), true).setEaseType(EaseType.QuadOut)));
			tc.append(Go.to(icon.transform, 0.1f, 
					new TweenConfig().localPosition(new Vector3(-14, 0, 0), true).setEaseType(EaseType.QuadInOut)));
			tc.append(Go.to(icon.transform, 0.05f, 
					new TweenConfig().localPosition(new Vector3(7, 0, 0), true).setEaseType(EaseType.QuadIn)));
			tc.play();
		}
		else
		{
			UpdateUI();
		}
	}
	
	private void HandleFuseBtnOnClick()
	{
		// The fuse button can be pressed even when its frame is red, so both empty selection and
		// cost are checked here.
		if (_selectedUnits.Count <= 0)
		{
			//No material
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Fusion", "Select 1 or more units!", "Ok", null);
		}
		else
		{
			bool containsRareMonster = false;
			for (int i = 0; i < _selectedUnits.Count; i++)
			{
				UnitData x = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(_selectedUnits[i].UnitNum);
				// A material of rarity 3 or above adds a warning line to the confirmation dialog.
				if (x.Rarity >= 3)
				{
					containsRareMonster = true;
				}
			}
			
			UnitData tmpUnitGameData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(MainUnit.UnitNum);
			int unitCurLv 	= MainUnit.CalculateCurLvl(tmpUnitGameData.ExpCurve, tmpUnitGameData.MaxLvl);
			int fusionCost 	= CountCostForFusion(unitCurLv);
			bool canAfford = fusionCost <= SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Coins;
			
			if (!canAfford)
			{
				// Not enough money
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Fusion", "Not enough coins!", "Ok", null);
			}
			else
			{
				// Sure to proceed?
				_curExpLerp = _targetExpGained;
				
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Fusion", "Proceed with fusion?" + 
						(containsRareMonster ? "\n^cF55FFused units contains Rare Monster(s)!" : string.Empty),
						"Ok", "Cancel");
				// Added just for this dialog. Both confirm and cancel remove both handlers, so
				// later uses of the shared dialog don't call back into this panel.
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleFuseConfirmDialogOkBtnOnClick;
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleFuseConfirmDialogCancelBtnOnClick;
			}
		}
	}
	
	private void HandleFuseConfirmDialogOkBtnOnClick()
	{
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleFuseConfirmDialogOkBtnOnClick;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleFuseConfirmDialogCancelBtnOnClick;
		
		// The material numbers and MainUnit.Clone() are handed to the animation panel before
		// FuseUnits runs, so the animation gets values taken before the fusion.
		int[] fuseMatNum = new int[_selectedUnits.Count];
		for (int i = 0; i < fuseMatNum.Length; ++i)
		{
			fuseMatNum[i] = _selectedUnits[i].UnitNum;
		}
		SolvaraMonoSingletonPanel<FusionAnimationPanel>.Instance.MaterialUnitsNum = fuseMatNum;

		SolvaraMonoSingletonPanel<FusionAnimationPanel>.Instance.MainUnitInitialClone = MainUnit.Clone();

		SolvaraMonoSingleton<UserUnitDataService>.Instance.FuseUnits(MainUnit, _selectedUnits.ToArray());
	}
	
	private void HandleFuseConfirmDialogCancelBtnOnClick()
	{
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleFuseConfirmDialogOkBtnOnClick;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleFuseConfirmDialogCancelBtnOnClick;
	}
	
	/// <summary>
	/// Raised by the fusion service. Passes the main unit and the result multiplier to the
	/// animation panel, then waits for it to close.
	/// </summary>
	private void HandleOnFusionComplete(UserUnitDataService.FuseUnitReturnData returnData)
	{
		SolvaraMonoSingletonPanel<FusionAnimationPanel>.Instance.MainUnitFused = MainUnit;
		SolvaraMonoSingletonPanel<FusionAnimationPanel>.Instance.Multiplier = returnData.Multiplier;
		SolvaraMonoSingletonPanel<FusionAnimationPanel>.Instance.AnimateIn();
		StartCoroutine(WaitForFusionAnimationCompleteCoroutine());
	}
	
	/// <summary>
	/// Checks once per frame until the animation panel is no longer showing, then clears the
	/// selection and rebuilds the grid from the updated user units.
	/// </summary>
	private IEnumerator WaitForFusionAnimationCompleteCoroutine()
	{
		while (SolvaraMonoSingletonPanel<FusionAnimationPanel>.Instance.IsShowing)
		{
			yield return null;
		}
		
		_selectedUnits.Clear();

		_gridUnitsList.Clear();
		_gridUnitsList.AddRange(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units);
		_gridUnitsList.Remove(MainUnit);
		
		// With the selection empty, UpdateUI gets 0 exp and 0 cost. The displayed exp is then set
		// to 0 so the bar restarts from the new base.
		UpdateUI();
		
		_curExpLerp = 0;
		_unitsGrid.SetContentLength((_gridUnitsList.Count-1) / 5 + 1);
		_unitsGrid.QuickScrollArea.ScrollableArea.Value = _unitsGrid.QuickScrollArea.ScrollableArea.Value;
		_unitsGrid.Refresh(true);
	}
	
	/// <summary>
	/// Clears MainUnit, so a new main unit must be set before the next AnimateIn.
	/// </summary>
	private void HandleBackBtnOnClick()
	{
		//Display unit panel
		SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.AnimateIn();
		MainUnit = null;

		//Clean up 
		_selectedUnits.Clear();
		_gridUnitsList.Clear();
		_unitsGrid.Clear();
	}
	
	#endregion
	
	#region Public

	/// <summary>
	/// Recomputes every projection from _selectedUnits. Blessing counts are multiplied by the main
	/// unit's per-stat multipliers before they go to the stats pane. The fuse frame turns red when
	/// the cost is above the coins held or nothing is selected.
	/// </summary>
	public void UpdateUI()
	{
		UnitData unitGameData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(MainUnit.UnitNum);
		
		_targetExpGained = CountSelectedUnitsExp();
		
		CountSelectedUnitsBlessings(out _hpBless, out _atkBless, out _spdBless, out _recBless);
		
		_statsPane.UpdateUIWithAddition(unitGameData, MainUnit, Mathf.RoundToInt(_curExpLerp),
				_hpBless * unitGameData.HPBlessMult, _atkBless * unitGameData.AtkBlessMult,
				_spdBless * unitGameData.SpdBlessMult, _recBless * unitGameData.RecBlessMult);
		
		_gainedExpTextMesh.text = _targetExpGained.ToString();
		
		_numMaterialSelectedTextMesh.text = _selectedUnits.Count + "/10";
		
		int tmpUnitCurLv 	= MainUnit.CalculateCurLvl(unitGameData.ExpCurve, unitGameData.MaxLvl);
		int fusionCost 		= CountCostForFusion(tmpUnitCurLv);
		
		_coinsRequiredTextMesh.text = fusionCost.ToString();
		if (fusionCost > SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Coins)
		{
			_coinsRequiredTextMesh.color = SolvaraColor.Red;
		}
		else
		{
			_coinsRequiredTextMesh.color = Color.white;
		}

		if (fusionCost > SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Coins || _selectedUnits.Count <= 0)
		{
			_fusionBtnFrame.SetSprite("sliceSpriteButtonRed");
		}
		else
		{
			_fusionBtnFrame.SetSprite("sliceSpriteButtonGreen");
		}
	}
	
	/// <summary>
	/// Loops while the panel is showing. Lerp with t = deltaTime * 3 covers about 5% of the
	/// remaining gap per frame at 60 fps, so a target of 100 first shows as 5. The stats pane
	/// redraws while the previous frame's rounded value differs from the target, and stops once the
	/// display settles on it.
	/// </summary>
	private IEnumerator RollExpBarCoroutine()
	{
		UnitData unitGameData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(MainUnit.UnitNum);
		_hpBless							= 0;
		_atkBless							= 0;
		_spdBless							= 0;
		_recBless							= 0;
		
		_targetExpGained					= 0;

		_curExpLerp							= 0F;

		int prevGainedExp = -1;
		int exp = 0;

		while (_isShowing)
		{
			_curExpLerp = Mathf.Lerp(_curExpLerp, Mathf.RoundToInt(_targetExpGained), Time.deltaTime * 3F);
			exp = Mathf.RoundToInt(_curExpLerp);
			if (prevGainedExp != _targetExpGained)
			{
				_statsPane.UpdateUIWithAddition(unitGameData, MainUnit,
						exp,
						Mathf.FloorToInt(_hpBless * unitGameData.HPBlessMult),
						Mathf.FloorToInt(_atkBless * unitGameData.AtkBlessMult),
						Mathf.FloorToInt(_spdBless * unitGameData.SpdBlessMult),
						Mathf.FloorToInt(_recBless * unitGameData.RecBlessMult));
			}
			prevGainedExp = exp;
			yield return null;
		}
		
		yield break;
	}
	
	#endregion
	
	/// <summary>
	/// Each material gives its FusionExp plus the floor of 60% of its own exp, times 1.5 (floored)
	/// when its element matches the main unit's. For example, FusionExp 100 and Exp 250 give 100 +
	/// 150 = 250, or 375 for the same element.
	/// </summary>
	private int CountSelectedUnitsExp()
	{
		UnitData mainUnitGameData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(MainUnit.UnitNum);
		int gainedExp = 0;
		for (int i = 0; i < _selectedUnits.Count; i++)
		{
			UnitData materialUnitGameData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(_selectedUnits[i].UnitNum);
			
			int tmpExp = materialUnitGameData.FusionExp + 
			Mathf.FloorToInt(_selectedUnits[i].Exp * 0.6F);

			if (materialUnitGameData.Elem == mainUnitGameData.Elem)
			{
				tmpExp = Mathf.FloorToInt(tmpExp * 1.5F);
			}
			
			gainedExp += tmpExp;
		}

		return gainedExp;
	}

	/// <summary>
	/// Only materials with MaxLvl 1 and at least one passive count. A first passive containing
	/// "Bless" queues a blessing, and one containing "Purify" sets each delta to cancel the main
	/// unit's current blessings. The queued blessings are then added on top of those deltas.
	/// </summary>
	private void CountSelectedUnitsBlessings(out int hpBless, out int atkBless, out int spdBless, out int recBless)
	{
		int unitBlessingCount = MainUnit.HpBless + MainUnit.AtkBless + MainUnit.SpdBless + MainUnit.RecBless;
		
		hpBless 							= 0;
		atkBless							= 0;
		spdBless							= 0;
		recBless 							= 0;

		List<UnitData> consumedUnitDataContainsBlessingPSList = new List<UnitData>(10/* max unit num*/);

		for (int i = 0; i < _selectedUnits.Count; i++)
		{
			UnitData x 						= SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(_selectedUnits[i].UnitNum);
			if (x.MaxLvl == 1 && x.Passives.Length > 0)
			{
				if (x.Passives[0].Contains("Bless"))
				{
					consumedUnitDataContainsBlessingPSList.Add(x);
				}
				else if (x.Passives[0].Contains("Purify"))
				{
					hpBless 					= -MainUnit.HpBless;
					atkBless					= -MainUnit.AtkBless;
					spdBless					= -MainUnit.SpdBless;
					recBless 					= -MainUnit.RecBless;
				}
			}
		}

		// Lower rarity blessings are applied first, so when the cap runs out the higher rarity
		// ones are the ones dropped.
		consumedUnitDataContainsBlessingPSList.Sort(
				(x, y) => { return x.Rarity.CompareTo(y.Rarity); });

		for (int i = 0; i < consumedUnitDataContainsBlessingPSList.Count; i++)
		{
			UnitData consumedUnitData = consumedUnitDataContainsBlessingPSList[i];
			BlessingPS blessingPs = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.
					LoadSkill(SkillType.ps, consumedUnitData.Passives[0]) as BlessingPS;
			
			// The running total starts from the main unit's existing blessings, even when Purify
			// is selected. For example, with 3 existing blessings and two materials whose
			// BlessMaxLevel is 4, the first raises the total to 4 and adds one, and the second is
			// skipped.
			if (unitBlessingCount < blessingPs.BlessMaxLevel)
			{
				unitBlessingCount++;
				if (blessingPs.AttributeType == AttributeEnum.HP)
				{
					hpBless += 1;
				}
				else if (blessingPs.AttributeType == AttributeEnum.ATK)
				{
					atkBless += 1;
				}
				else if (blessingPs.AttributeType == AttributeEnum.SPD)
				{
					spdBless += 1;
				}
				else if (blessingPs.AttributeType == AttributeEnum.REC)
				{
					recBless += 1;
				}
			}
		}
	}
	
	/// <summary>
	/// For each material, adds 10 times the main unit's level while the main unit is below max
	/// level, plus 10 times the material's own level. For example, a main unit at level 5 with
	/// materials at levels 1 and 3 costs (50+10) + (50+30) = 140. At max level the cost is only 40,
	/// and an empty selection costs 0.
	/// </summary>
	private int CountCostForFusion(int unitLv)
	{
		int coins = 0;
		for (int i = 0; i < _selectedUnits.Count; i++)
		{
			UnitData x = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(_selectedUnits[i].UnitNum);
			if (unitLv < _mainUnitGameData.MaxLvl)
			{
				coins += unitLv * 10;
			}
			coins += _selectedUnits[i].CalculateCurLvl(x.ExpCurve, x.MaxLvl) * 10;
		}
		
		return coins;
	}
}
