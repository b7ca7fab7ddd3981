/*
 * Drives one inventory screen that lists units in a scrolling icon grid and changes its behaviour
 * by Mode: picking a team member, a fusion or evolve base, a leader, units to sell, plain viewing,
 * or a gallery of every unit number. Mode must be set before AnimateIn, which wires the grid and
 * button events once, sets the title and sort label, sorts the user's units and calls Refresh.
 * Refresh sizes the grid and asks it to redraw; the grid then calls HandleOnUnitIconNeedUpdate for
 * each slot, and taps come back through HandleOnUnitClicked, both dispatching on Mode. Sell mode
 * keeps its picks in _selectedUnits, shows a sell bar, and finishes through a confirmation dialog
 * and the OnSellComplete event.
 */
using UnityEngine;
using System.Collections.Generic;

public class UnitsInventoryPanel : NonStackablePanel<UnitsInventoryPanel> {
	#region class Enum
	/// <summary>
	/// Chooses the title, which list the grid shows, how each icon is drawn, what a tap does and
	/// where the back button goes; AnimateIn reads it, so it has to be assigned before the panel is
	/// shown.
	/// </summary>
	public enum ModeEnum {
		SelectTeamMember,			
		SelectMainFusionUnit,
		SelectMainEvolveUnit,
		SellUnits,
		ViewUnits,
		SelectLeader,
		Pokedex
	};
	#endregion
	
	#region Constants and Static Readonlys
	/// <summary>
	/// Sprite ids are static, so they are shared by every instance of the panel; -1 marks them as
	/// not yet looked up, and AnimateIn resolves all six together the first time it runs.
	/// </summary>
	private static int _removeIconSpriteId = -1;
	private static int _blankIconSpriteId = -1;
	private static int _unknownIconSpriteId = -1;
	private static int _selectedOverlayIconSpriteId = -1;
	private static int _lockedOverlayIconSpriteId = -1;
	private static int _leaderOverlayIconSpriteId = -1;
	public static readonly Color ColorIconGrey = new Color(0.7f, 0.7f, 0.7f, 1f);
	public static readonly Color ColorTextSet = new Color(0f, 1f, 1f, 1f);
	public static readonly Color ColorTextCost = new Color(1f, 0.3f, 0.3f, 1f);
	/// <summary>
	/// Indexed by the integer value of the user's InventoryFilter, so it needs one entry per filter
	/// value; HandleSortBtnOnClick wraps that value modulo 9, matching the nine entries here.
	/// </summary>
	public static readonly Color[] SortColours = new Color[] { new Color(0f, 1f, 1f), 
		new Color(0f, 1f, 0), new Color(1f, 0.3f, 0.3f), 
		new Color(1f, 1f, 0.5f), new Color(0.7f, 1f, 0.7f),
		new Color(1f, 1f, 0f), new Color(0.85f, 0.5f, 1f),
		new Color(1f, 1f, 1f), new Color(1f, 1f, 0.3f)
	};
	#endregion
	#region Serialized Unity Inspector Fields
	[SerializeField]
	private tk2dTextMesh _titleTextMesh = null;
	
	[SerializeField]
	private tk2dUIItem _sortBtn = null;
	
	[SerializeField]
	private tk2dTextMesh _sortBtnText = null;
	
	[SerializeField]
	private UnitsSelectionGrid _unitsSelectionGrid = null;
	
	[SerializeField]
	private GameObject _sellBarUINode = null;
	
	[SerializeField]
	private tk2dUIItem _sellBtn = null;
	
	[SerializeField]
	private tk2dTextMesh _sellUnitsSelectedCountTextMesh = null;
	
	[SerializeField]
	private tk2dTextMesh _sellUnitsCoinsCountTextMesh = null;
	
	[SerializeField]
	private AudioClip _sellUnitsCompleteSfx = null;
	
	[SerializeField]
	private tk2dSlicedSprite _backgroundFrame = null;
	
	[SerializeField]
	private Transform _btmMaskTransform = null;
	
	[SerializeField]
	private Transform _sellBarTransform = null;
	#endregion
	/// <summary>
	/// Set on the first AnimateIn so event subscriptions, sprite lookups and the tall-screen layout
	/// shift happen only once; repeating them would add duplicate handlers and move the UI down
	/// again.
	/// </summary>
	private bool _isInitialised;
	
	/// <summary>
	/// Units picked for selling, capped at ten by HandleonUnitClicked_SellUnitsMode; cleared on
	/// AnimateOut and after a completed sale.
	/// </summary>
	private List<UserUnitData> _selectedUnits;
	/// <summary>
	/// Only filled in evolve mode: the user's units whose game data lists at least one evolved
	/// form, in the order of the user's sorted unit list.
	/// </summary>
	private List<UserUnitData> _evolvableUnits;
	public UnitsInventoryPanel() : base() {
		_selectedUnits = new List<UserUnitData>(10);
		_evolvableUnits = new List<UserUnitData>(10);
	}
	public ModeEnum Mode {
		get; set;
	}
	#region Property
	public UnitsSelectionGrid UnitSelectionGrid {
		get {
			return _unitsSelectionGrid;
		}
	}
	#endregion
	/// <summary>
	/// Calls the base animation first, then runs the one-time setup, and on every call refreshes
	/// the title, sort button and grid for the current Mode.
	/// </summary>
	public override void AnimateIn(float offset = 0f) {
		base.AnimateIn(offset);	
		if(!_isInitialised) {			
			_isInitialised = true;			
			_unitsSelectionGrid.Initialise();
			_unitsSelectionGrid.OnUnitIconNeedUpdate += HandleOnUnitIconNeedUpdate;
			_unitsSelectionGrid.OnUnitClicked += HandleOnUnitClicked;
			_backBtn.OnClick += HandleBackBtnOnClick;
			_sellBtn.OnClick += HandleSellBtnOnClick;			
			_sortBtn.OnClick += HandleSortBtnOnClick;
			// Only the blank id is tested, since all six ids are filled in together; the sprites
			// are looked up by name in the grid's icon template.
			if(_blankIconSpriteId == -1) {
				_blankIconSpriteId = _unitsSelectionGrid.IconTemplate.Icon.GetSpriteIdByName("blank");
				_unknownIconSpriteId = _unitsSelectionGrid.IconTemplate.Icon.GetSpriteIdByName("unknown");
				_removeIconSpriteId = _unitsSelectionGrid.IconTemplate.Icon.GetSpriteIdByName("remove");
				_selectedOverlayIconSpriteId = _unitsSelectionGrid.IconTemplate.Icon.GetSpriteIdByName("selected");
				_lockedOverlayIconSpriteId = _unitsSelectionGrid.IconTemplate.Icon.GetSpriteIdByName("lock");
				_leaderOverlayIconSpriteId = _unitsSelectionGrid.IconTemplate.Icon.GetSpriteIdByName("leader");
			}
			
			#region Check if screen is taller than 1.75:1, if so move the UI a little bit down
			// Compares the screen's height to width; for a 1080 by 2160 screen the ratio is 2.0,
			// which is above 1.75, so the bottom mask and sell bar move down 255 units while the
			// frame and scroll visible area grow by the same 255.
			if ( tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f ) {
				Vector3 localPos = _btmMaskTransform.localPosition;
				localPos.y -= 255f;
				_btmMaskTransform.localPosition = localPos;
				
				localPos = _sellBarTransform.localPosition;
				localPos.y -= 255f;
				_sellBarTransform.localPosition = localPos;
				
				localPos = _backgroundFrame.dimensions;
				localPos.y += 255f;
				_backgroundFrame.dimensions = localPos;
				
				_unitsSelectionGrid.QuickScrollArea.ScrollableArea.VisibleAreaLength += 255f;
			}
			#endregion
			
			// Subscribed once here and removed in OnDestroy, so sale completions reach this panel
			// even after it has animated out.
			SolvaraMonoSingleton<UserUnitDataService>.Instance.OnSellComplete += HandleOnSellComplete;
		}
		
		if (Mode == ModeEnum.SelectTeamMember){
			_titleTextMesh.text = "TEAM";
		} else if(Mode == ModeEnum.SelectMainFusionUnit){
			_titleTextMesh.text = "FUSION";
		} else if(Mode == ModeEnum.SelectMainEvolveUnit){
			_titleTextMesh.text = "EVOLVE";
		} else if(Mode == ModeEnum.ViewUnits){
			_titleTextMesh.text = "INVENTORY";
		} else if(Mode == ModeEnum.SellUnits){
			_titleTextMesh.text = "SELL";
		} else if(Mode == ModeEnum.Pokedex){
			_titleTextMesh.text = "GALLERY";
		} else if(Mode == ModeEnum.SelectLeader){
			_titleTextMesh.text = "SET LEADER";
		}
		
		
		// The gallery lists fixed unit numbers rather than sorted user units, so the sort button
		// is hidden there.
		if(Mode == ModeEnum.Pokedex) {
			_sortBtn.gameObject.SetActive(false);	
		} else {
			_sortBtn.gameObject.SetActive(true);	
		}
		//sort button
		_sortBtnText.text = SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter.ToString();
		// The label text and its colour both come from the saved filter, so the button shows the
		// same state the icons use for their lower text.
		_sortBtnText.color = SortColours[(int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter];

		//Evolution
		if (Mode == ModeEnum.SelectMainEvolveUnit) {
			_evolvableUnits.Clear ();
			for (int i=0; i < SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count; i++) {
				UserUnitData curUnitData = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units [i];
				UnitData curGameUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData (curUnitData.UnitNum);
				if (curGameUnitData.EvolvedForms != null && curGameUnitData.EvolvedForms.Length > 0) {
					_evolvableUnits.Add (curUnitData);
				}
			}
		}
		
		_unitsSelectionGrid.QuickScrollArea.ScrollableArea.Value = _unitsSelectionGrid.QuickScrollArea.ScrollableArea.Value;
		// Sorting runs before Refresh so the icon update handlers, which index straight into the
		// user's unit list, read it in the chosen order.
		SolvaraMonoSingleton<PersistentDataController>.Instance.User.SortUnits();
		Refresh();
	}
	/// <summary>
	/// Unsubscribes from the sale event through Reference, skipping that step when Reference yields
	/// nothing, before the base cleanup.
	/// </summary>
	protected override void OnDestroy() {
		if(SolvaraMonoSingleton<UserUnitDataService>.Reference) {
			SolvaraMonoSingleton<UserUnitDataService>.Reference.OnSellComplete -= HandleOnSellComplete;
		}
		base.OnDestroy();
	}

	#region Handler
	/// <summary>
	/// Advances the saved filter by one and wraps it with modulo 9, e.g. value 8 becomes 9 % 9 = 0;
	/// then the units are re-sorted by the new filter and the grid is fully redrawn before the
	/// label is updated.
	/// </summary>
	private void HandleSortBtnOnClick() {
		int val = (int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter;
		val += 1;
		val %= 9;
		SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter = (InventoryFilterEnum)val;
		SolvaraMonoSingleton<PersistentDataController>.Instance.User.SortUnits();
		Refresh(true);
		_sortBtnText.text = SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter.ToString();
		_sortBtnText.color = SortColours[(int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter];
	}
	#endregion
	#region Public Utility Methods
	/// <summary>
	/// Empties the sell picks, the grid and the evolvable list before the base animation, so the
	/// next opening starts with no selection.
	/// </summary>
	public override void AnimateOut(bool setInactiveAfterAnimateOut) {
		_selectedUnits.Clear();
		_unitsSelectionGrid.Clear();
		_evolvableUnits.Clear ();
		base.AnimateOut(setInactiveAfterAnimateOut);
	}
	#endregion
	#region Internal Utility Methods
	/// <summary>
	/// Sizes the grid for the current Mode, redraws it and then shows or hides the sell bar;
	/// bruteForce is passed straight to the grid's own Refresh.
	/// </summary>
	private void Refresh(bool bruteForce = true) {
			if(Mode == ModeEnum.SelectMainEvolveUnit) {
				_evolvableUnits.Clear();
				for(int i = 0; i < SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count; i++) {
					UserUnitData curUnitData = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units[i];
					UnitData curGameUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(curUnitData.UnitNum);
					if(curGameUnitData.EvolvedForms != null && curGameUnitData.EvolvedForms.Length > 0) {
						_evolvableUnits.Add(curUnitData);
					}
				}
				
				// Passes the count divided by five, plus one; with 7 evolvable units that is 7/5 +
				// 1 = 2.
				_unitsSelectionGrid.SetContentLength(_evolvableUnits.Count / 5 + 1);
			} else if(Mode == ModeEnum.Pokedex) {
				// The gallery uses the full unit table length rather than the user's units; with
				// 20 entries it passes (20 - 1)/5 + 1 = 4.
				_unitsSelectionGrid.SetContentLength((SolvaraMonoSingleton<PersistentDataController>.Instance.Units.Length - 1) / 5 + 1);
			} else if(Mode == ModeEnum.SelectTeamMember) {
				// Team and view modes draw an extra icon at index 0, and use Count/5 + 1; with 10
				// units that gives 3, where the other modes' (10 - 1)/5 + 1 gives 2.
				_unitsSelectionGrid.SetContentLength(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count / 5 + 1);
			} else if(Mode == ModeEnum.ViewUnits) {
				_unitsSelectionGrid.SetContentLength(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count / 5 + 1);
			} else {
				// Fusion, sell and leader modes; with no units (0 - 1)/5 truncates to 0, so the
				// value is still 1.
				_unitsSelectionGrid.SetContentLength((SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count - 1) / 5 + 1);
			}
			_unitsSelectionGrid.QuickScrollArea.ScrollableArea.Value = _unitsSelectionGrid.QuickScrollArea.ScrollableArea.Value;
			_unitsSelectionGrid.Refresh(bruteForce);
		
		// Runs in every mode so leaving sell mode also hides the bar and restores the layout.
		UpdateSellModeUI();
	}
	#endregion
	#region Events Handler
	/// <summary>
	/// Returns to the screen each mode was opened from; gallery mode goes to settings and leader
	/// mode triggers the home button.
	/// </summary>
	private void HandleBackBtnOnClick() {
		if(Mode == ModeEnum.SelectTeamMember) {
			SolvaraMonoSingletonPanel<TeamPanel>.Instance.AnimateIn(0f);
		} else if(Mode == ModeEnum.SelectMainFusionUnit) {
			SolvaraMonoSingletonPanel<UnitsPanel>.Instance.AnimateIn(0f);
		} else if(Mode == ModeEnum.SelectMainEvolveUnit) {
			SolvaraMonoSingletonPanel<UnitsPanel>.Instance.AnimateIn(0f);
		} else if(Mode == ModeEnum.ViewUnits) {
			SolvaraMonoSingletonPanel<UnitsPanel>.Instance.AnimateIn(0f);
		} else if( Mode == ModeEnum.SellUnits ) {
			SolvaraMonoSingletonPanel<UnitsPanel>.Instance.AnimateIn(0f);
		}else if( Mode == ModeEnum.SelectLeader) {
			SolvaraMonoSingleton<MainMenuBtmBar>.Instance.TriggerHomeBtn();
		} else if(Mode == ModeEnum.Pokedex) {
			SolvaraMonoSingletonPanel<SettingsPanel>.Instance.AnimateIn(0f);
		}
	}
	
	/// <summary>
	/// Routes a tap to the behaviour for the current Mode; any branch that reports failure makes
	/// the tapped icon shake instead of opening another panel.
	/// </summary>
	private void HandleOnUnitClicked(int iconIdx, UnitSelectionGridUnitIcon icon) {
		// Make sure scroll is not too fast
		if(!_isShowing || Mathf.Abs(_unitsSelectionGrid.QuickScrollArea.ScrollableArea.SwipeScrollingVelocity) > 1f) {
			return;	
		}
		
		bool isProceedFurtherPanelSuccessful = true;
		if(Mode == ModeEnum.SelectTeamMember) {
			isProceedFurtherPanelSuccessful = HandleOnUnitClicked_SelectTeamMemberMode(iconIdx, icon);
		} else if(Mode == ModeEnum.SelectMainFusionUnit) {
			// Units whose game data has a MaxLvl of 1 are refused as a fusion base; the same units
			// are greyed out in the fusion icon update.
			UnitData checkUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(icon.AssociatedPlayerUnitData.UnitNum);
			if(checkUnitData.MaxLvl == 1) {
				isProceedFurtherPanelSuccessful = false;
			} else {
				SolvaraMonoSingletonPanel<FusionPanel>.Instance.MainUnit = icon.AssociatedPlayerUnitData;
				SolvaraMonoSingletonPanel<FusionPanel>.Instance.AnimateIn(0f);
			}
		} else if(Mode == ModeEnum.SelectMainEvolveUnit) {
			UnitData checkUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData (icon.AssociatedPlayerUnitData.UnitNum);
			// Refuses icons with no unit and units whose MaxLvl is 1, otherwise hands the unit to
			// the evolve panel and shows it.
			if (icon.AssociatedPlayerUnitData == null || checkUnitData.MaxLvl == 1) {
				isProceedFurtherPanelSuccessful = false;
			} else {
				SolvaraMonoSingletonPanel<EvolvePanel>.Instance.UserBaseUnit = icon.AssociatedPlayerUnitData;
				SolvaraMonoSingletonPanel<EvolvePanel>.Instance.AnimateIn (0f);
			}
		} else if(Mode == ModeEnum.ViewUnits) {
			if(icon.AssociatedPlayerUnitData == null) {
				isProceedFurtherPanelSuccessful = false;
			} else {
				// Tells the description panel to return here when its back button is pressed.
				SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.BackBtnPanelToCall = this;
				SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.DisplayMode = UnitDescriptionPanel.DisplayModeEnum.ShowUserUnit;
				SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.UserUnitToShow = icon.AssociatedPlayerUnitData;
				SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.AnimateIn(0f);
			}
		} else if(Mode == ModeEnum.SellUnits) {
			isProceedFurtherPanelSuccessful = HandleonUnitClicked_SellUnitsMode(iconIdx, icon);
		} else if(Mode == ModeEnum.SelectLeader) {
			isProceedFurtherPanelSuccessful = HandleonUnitClicked_SelectLeaderMode(iconIdx, icon);
			
		} else if(Mode == ModeEnum.Pokedex) {
			// Icon index 0 is unit number 1; the number must be found in the list of units owned
			// before, and List.BinarySearch gives a correct answer only when that list is sorted
			// ascending.
			if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.UnitsOwnedBefore.BinarySearch(iconIdx + 1) < 0) {
				isProceedFurtherPanelSuccessful = false;
			} else {
				// The gallery has no owned instance to show, so a new unit record carrying only
				// the unit number is passed to the description panel.
				UserUnitData unconstructiveUnitData = new UserUnitData();
				unconstructiveUnitData.UnitNum = iconIdx + 1;
				SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.BackBtnPanelToCall = this;
				SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.UserUnitToShow = unconstructiveUnitData;
				SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.DisplayMode = UnitDescriptionPanel.DisplayModeEnum.ShowUserUnit;
				SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.AnimateIn(0f);
			}
		}
		if(!isProceedFurtherPanelSuccessful) {
			// If the icon already has tweens running, the shake is skipped so a second tap doesn't
			// start another chain over the first.
			List<Tween> tweens = Go.tweensWithTarget(icon.transform, false);
			if(tweens.Count > 0) {
				return;
			}
			
			TweenChain chain = new TweenChain();
			// Three relative moves of +7, -14 and +7 on x sum to zero, so the icon ends back where
			// it started after 0.2 seconds.
			chain.append(Go.to(icon.transform, 0.05f, new TweenConfig().localPosition(new Vector3(7f, 0f, 0f), true).setEaseType(EaseType.QuadOut)));
			chain.append(Go.to(icon.transform, 0.1f, new TweenConfig().localPosition(new Vector3(-14f, 0f, 0f), true).setEaseType(EaseType.QuadInOut)));
			chain.append(Go.to(icon.transform, 0.05f, new TweenConfig().localPosition(new Vector3(7f, 0f, 0f), true).setEaseType(EaseType.QuadIn)));
			chain.play();
		}
	}
	
	/// <summary>
	/// Refuses units already in the team being modified, clears the slot for the remove icon at
	/// index 0, refuses units that would exceed the cost limit, and otherwise puts the unit in the
	/// slot and returns to the team panel.
	/// </summary>
	private bool HandleOnUnitClicked_SelectTeamMemberMode(int iconIdx, UnitSelectionGridUnitIcon icon) {
		//check if already in team
		if(icon.AssociatedPlayerUnitData != null && SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsUnitInTeam(icon.AssociatedPlayerUnitData, SolvaraMonoSingletonPanel<TeamPanel>.Instance.CurTeamModifying)) {
			return false;
		}
		// Index 0 is the remove icon, which the update handler gives no unit, so it passes the
		// team check above and clears the slot by passing null.
		if(iconIdx == 0) {
			SolvaraMonoSingletonPanel<TeamPanel>.Instance.ChangeCurModifyingSlotToUnit(null);
			SolvaraMonoSingletonPanel<TeamPanel>.Instance.AnimateIn(0f);
			return true;
		}
		//check if enough cost
		UnitData checkUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(icon.AssociatedPlayerUnitData.UnitNum);
		// Rejects when the unit's cost plus the team's current cost exceeds the maximum; with cost
		// 8, team cost 20 and maximum 25, 28 > 25 so the tap is refused.
		if(checkUnitData.Cost + SolvaraMonoSingletonPanel<TeamPanel>.Instance.CurModifyingTeamCost > SolvaraMonoSingleton<PersistentDataController>.Instance.User.GetTeamMaxCost()) {
			return false;
		}
		SolvaraMonoSingletonPanel<TeamPanel>.Instance.ChangeCurModifyingSlotToUnit(icon.AssociatedPlayerUnitData);
		SolvaraMonoSingletonPanel<TeamPanel>.Instance.AnimateIn(0f);
		return true;
	}
	
	/// <summary>
	/// Toggles a unit in the sell list; units in any team and locked units are refused, and adding
	/// stops at ten picks.
	/// </summary>
	private bool HandleonUnitClicked_SellUnitsMode(int iconIdx, UnitSelectionGridUnitIcon icon) {
		UserUnitData curUnitData = icon.AssociatedPlayerUnitData;	
		if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsUnitInTeam(curUnitData)) {
			return false;	
		}
		if(curUnitData.Lock) {
			return false;
		}
		
		// A second tap on a picked unit removes it and hides its overlay, so picks can be undone
		// one at a time.
		if(_selectedUnits.Contains(curUnitData)) {
			_selectedUnits.Remove(curUnitData);
			icon.IconOverlay.gameObject.SetActive(false);
		} else {
			if(_selectedUnits.Count < 10) {
				_selectedUnits.Add(curUnitData);
				icon.IconOverlay.gameObject.SetActive(true);
				// Sell-mode overlay sprites come from the icon collection for unit 1, the same
				// collection used for the other shared icons.
				icon.IconOverlay.SetSprite(SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1), _selectedOverlayIconSpriteId);
			} else {
				return false;
			}
		}
		// Refreshes the sell bar's count and coin total straight away, without redrawing the grid.
		UpdateSellModeUI();
		return true;
	}
	
	/// <summary>
	/// Sets the leader both on the local user data and through the unit data service, updates the
	/// adventure map and top bar, and goes home; taps on empty slots are refused.
	/// </summary>
	private bool HandleonUnitClicked_SelectLeaderMode(int iconIdx, UnitSelectionGridUnitIcon icon) {
		if(icon.AssociatedPlayerUnitData == null) {
			return false;
		}
		SolvaraMonoSingleton<PersistentDataController>.Instance.User.LeaderUnit = icon.AssociatedPlayerUnitData;
		SolvaraMonoSingleton<UserUnitDataService>.Instance.SetLeaderUnit(icon.AssociatedPlayerUnitData);
		SolvaraMonoSingleton<AdventureMap>.Instance.UpdateLeaderUnit(icon.AssociatedPlayerUnitData.UnitNum);
		SolvaraMonoSingleton<MainMenuBtmBar>.Instance.TriggerHomeBtn();
		SolvaraMonoSingleton<MainMenuTopBar>.Instance.UpdateUI();
		return true;
	}
	
	#endregion
	#region Callback
	/// <summary>
	/// Called by the grid for each icon that needs redrawing; each mode handler either fills the
	/// icon or hides it and clears its unit when the index is past that mode's list.
	/// </summary>
	private void HandleOnUnitIconNeedUpdate(int iconIdx, UnitSelectionGridUnitIcon icon) {
		if(Mode == ModeEnum.SelectTeamMember){
			HandleOnUnitIconNeedUpdate_SelectTeamMemberMode(iconIdx, icon);
		} else if(Mode == ModeEnum.SelectMainFusionUnit) {
			HandleOnUnitIconNeedUpdate_SelectMainFusionUnitMode(iconIdx, icon);
		} else if(Mode == ModeEnum.SelectMainEvolveUnit) {
			HandleOnUnitIconNeedUpdate_SelectMainEvolveUnitMode(iconIdx, icon);
		} else if(Mode == ModeEnum.SellUnits) {
			HandleOnUnitIconNeedUpdate_SellUnitsMode(iconIdx, icon);
		} else if(Mode == ModeEnum.ViewUnits) {
			HandleOnUnitIconNeedUpdate_ViewUnitsMode(iconIdx, icon);
		} else if( Mode == ModeEnum.SelectLeader) {
			HandleOnUnitIconNeedUpdate_SelectLeaderMode(iconIdx, icon);
		} else if(Mode == ModeEnum.Pokedex) {
			HandleOnUnitIconNeedUpdate_PokedexMode(iconIdx, icon);
		}
	}
	/// <summary>
	/// Index 0 is drawn as the remove icon with no unit attached; every later index shows user unit
	/// iconIdx - 1, so the whole list shifts by one slot.
	/// </summary>
	private void HandleOnUnitIconNeedUpdate_SelectTeamMemberMode(int iconIdx, UnitSelectionGridUnitIcon icon) {
		if(iconIdx == 0) {
			icon.gameObject.SetActive(true);
			icon.IconOverlay.gameObject.SetActive(false);
			//Display the remove icon
			icon.Icon.gameObject.SetActive(true);
			icon.Icon.SetSprite(SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1), _removeIconSpriteId);
			icon.CenterTextMesh.text = string.Empty;
			icon.LowerTextMesh.text = string.Empty;
			icon.AssociatedPlayerUnitData = null;
			return ;
		}
		
		if(iconIdx - 1 < SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count) {
			icon.gameObject.SetActive(true);
			icon.Icon.gameObject.SetActive(true);
			
			UserUnitData curUnitData = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units[iconIdx - 1];
			icon.AssociatedPlayerUnitData = curUnitData;
			tk2dSpriteCollectionData spriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(curUnitData.UnitNum);
			// Icon sprites are looked up by the unit number as text; when the collection has no
			// such sprite, the shared unknown icon is used instead.
			int spriteCollectionId = spriteCollection.GetSpriteIdByName(curUnitData.UnitNum.ToString());
			if(spriteCollectionId != -1) {
				icon.Icon.SetSprite(spriteCollection, spriteCollectionId);
			} else {
				icon.Icon.SetSprite(SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1), _unknownIconSpriteId);
			}
			
			UnitData curUnitGameData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(curUnitData.UnitNum);
			// A unit in the team being shown is labelled TEAM in the set colour and greyed;
			// otherwise it is labelled COST and greyed when adding it would exceed the team's
			// maximum cost, the same test the click handler uses.
			if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsUnitInTeam(curUnitData, SolvaraMonoSingletonPanel<TeamPanel>.Instance.CurTeamShown)) {
				icon.CenterTextMesh.text = "TEAM";
				icon.CenterTextMesh.color = ColorTextSet;
				icon.Icon.color = ColorIconGrey;
			} else if(curUnitGameData.Cost + SolvaraMonoSingletonPanel<TeamPanel>.Instance.CurModifyingTeamCost > SolvaraMonoSingleton<PersistentDataController>.Instance.User.GetTeamMaxCost()) {
				icon.CenterTextMesh.text = "COST";
				icon.CenterTextMesh.color = ColorTextCost;
				icon.Icon.color = ColorIconGrey;
			} else {
				icon.CenterTextMesh.text = string.Empty;
				icon.Icon.color = Color.white;
			}
			
			icon.LowerTextMesh.text = FilterString(curUnitData);
			icon.LowerTextMesh.color = SortColours[(int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter];
			
			// The leader overlay wins over the lock overlay when a unit is both.
			if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsLeaderUnit(curUnitData)) {
				icon.IconOverlay.gameObject.SetActive(true);
				icon.IconOverlay.SetSprite(_leaderOverlayIconSpriteId);
			} else if(curUnitData.Lock) {
				icon.IconOverlay.gameObject.SetActive(true);
				icon.IconOverlay.SetSprite(_lockedOverlayIconSpriteId);
			} else {
				icon.IconOverlay.gameObject.SetActive(false);
			}
		} else {
			icon.gameObject.SetActive(false);
			icon.AssociatedPlayerUnitData = null;
		}
	}
	/// <summary>
	/// Shows user units from index 0 with no extra slot; units with MaxLvl 1 are greyed to match
	/// the click handler, which refuses them as a fusion base.
	/// </summary>
	private void HandleOnUnitIconNeedUpdate_SelectMainFusionUnitMode(int iconIdx, UnitSelectionGridUnitIcon icon) {
		if(iconIdx < SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count) {
			icon.gameObject.SetActive(true);
			icon.Icon.gameObject.SetActive(true);
			
			UserUnitData curUnitData = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units[iconIdx];
			icon.AssociatedPlayerUnitData = curUnitData;
			tk2dSpriteCollectionData spriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(curUnitData.UnitNum);
			int spriteCollectionId = spriteCollection.GetSpriteIdByName(curUnitData.UnitNum.ToString());
			if(spriteCollectionId != -1) {
				icon.Icon.SetSprite(spriteCollection, spriteCollectionId);
			} else {
				icon.Icon.SetSprite(SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1), _unknownIconSpriteId);
			}
			UnitData checkUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(icon.AssociatedPlayerUnitData.UnitNum);
			if(checkUnitData.MaxLvl == 1) {
				icon.Icon.color = ColorIconGrey;
			} else {
				icon.Icon.color = Color.white;
			}
			if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsUnitInTeam(curUnitData)) {
				icon.CenterTextMesh.text = "TEAM";
				icon.CenterTextMesh.color = ColorTextSet;
			} else {
				icon.CenterTextMesh.text = string.Empty;
			}
			
			icon.LowerTextMesh.text = FilterString(curUnitData);
			icon.LowerTextMesh.color = SortColours[(int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter];
			
			if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsLeaderUnit(curUnitData)) {
				icon.IconOverlay.gameObject.SetActive(true);
				icon.IconOverlay.SetSprite(_leaderOverlayIconSpriteId);
			} else if(curUnitData.Lock) {
				icon.IconOverlay.gameObject.SetActive(true);
				icon.IconOverlay.SetSprite(_lockedOverlayIconSpriteId);
			} else {
				icon.IconOverlay.gameObject.SetActive(false);
			}
		} else {
			icon.gameObject.SetActive(false);
			icon.AssociatedPlayerUnitData = null;
		}
	}
	/// <summary>
	/// Reads from _evolvableUnits rather than the full unit list, so iconIdx here matches the
	/// filtered list built in Refresh.
	/// </summary>
	private void HandleOnUnitIconNeedUpdate_SelectMainEvolveUnitMode(int iconIdx, UnitSelectionGridUnitIcon icon) {
		if(iconIdx < _evolvableUnits.Count) {
			icon.gameObject.SetActive(true);
			icon.Icon.gameObject.SetActive(true);
			
			UserUnitData curUnitData = _evolvableUnits[iconIdx];
			icon.AssociatedPlayerUnitData = curUnitData;
			tk2dSpriteCollectionData spriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(curUnitData.UnitNum);
			int spriteCollectionId = spriteCollection.GetSpriteIdByName(curUnitData.UnitNum.ToString());
			if(spriteCollectionId != -1) {
				icon.Icon.SetSprite(spriteCollection, spriteCollectionId);
			} else {
				icon.Icon.SetSprite(SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1), _unknownIconSpriteId);
			}
			
			if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsUnitInTeam(curUnitData)) {
				icon.CenterTextMesh.text = "TEAM";
				icon.CenterTextMesh.color = ColorTextSet;
			} else {
				icon.CenterTextMesh.text = string.Empty;
			}
			
			icon.LowerTextMesh.text = FilterString(curUnitData);
			icon.LowerTextMesh.color = SortColours[(int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter];
			
			UnitData checkUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(icon.AssociatedPlayerUnitData.UnitNum);
			if(checkUnitData.MaxLvl == 1) {
				icon.Icon.color = ColorIconGrey;
			} else {
				icon.Icon.color = Color.white;
			}
			
			if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsLeaderUnit(curUnitData)) {
				icon.IconOverlay.gameObject.SetActive(true);
				icon.IconOverlay.SetSprite(_leaderOverlayIconSpriteId);
			} else if(curUnitData.Lock) {
				icon.IconOverlay.gameObject.SetActive(true);
				icon.IconOverlay.SetSprite(_lockedOverlayIconSpriteId);
			} else {
				icon.IconOverlay.gameObject.SetActive(false);
			}
		} else {
			icon.gameObject.SetActive(false);
			icon.AssociatedPlayerUnitData = null;
		}
	}
	
	/// <summary>
	/// Team units and locked units are greyed, matching the ones the click handler refuses; the
	/// overlay shows leader first, then lock, then the selected mark for units in _selectedUnits,
	/// so picks survive a redraw.
	/// </summary>
	private void HandleOnUnitIconNeedUpdate_SellUnitsMode(int iconIdx, UnitSelectionGridUnitIcon icon) {
		if(iconIdx < SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count) {
			icon.gameObject.SetActive(true);
			icon.Icon.gameObject.SetActive(true);
			
			UserUnitData curUnitData = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units[iconIdx];
			icon.AssociatedPlayerUnitData = curUnitData;
			tk2dSpriteCollectionData spriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(curUnitData.UnitNum);
			int spriteCollectionId = spriteCollection.GetSpriteIdByName(curUnitData.UnitNum.ToString());
			if(spriteCollectionId != -1) {
				icon.Icon.SetSprite(spriteCollection, spriteCollectionId);
			} else {
				icon.Icon.SetSprite(SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1), _unknownIconSpriteId);
			}
			if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsUnitInTeam(curUnitData)) {
				icon.CenterTextMesh.text = "TEAM";
				icon.CenterTextMesh.color = ColorTextSet;
				icon.Icon.color = ColorIconGrey;
			} else if(curUnitData.Lock) {
				icon.CenterTextMesh.text = string.Empty;
				icon.Icon.color = ColorIconGrey;
			} else {
				icon.CenterTextMesh.text = string.Empty;
				icon.Icon.color = Color.white;
			}
			icon.LowerTextMesh.text = FilterString(curUnitData);
			icon.LowerTextMesh.color = SortColours[(int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter];
			
			if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsLeaderUnit(curUnitData)) {
				icon.IconOverlay.gameObject.SetActive(true);
				icon.IconOverlay.SetSprite(_leaderOverlayIconSpriteId);
			} else if(curUnitData.Lock) {
				icon.IconOverlay.gameObject.SetActive(true);
				icon.IconOverlay.SetSprite(_lockedOverlayIconSpriteId);
			} else if(_selectedUnits.Contains(curUnitData)) {
				icon.IconOverlay.gameObject.SetActive(true);
				icon.IconOverlay.SetSprite(_selectedOverlayIconSpriteId);
			} else {
				icon.IconOverlay.gameObject.SetActive(false);
			}
		} else {
			icon.gameObject.SetActive(false);
			icon.AssociatedPlayerUnitData = null;
		}
	}

	/// <summary>
	/// Index 0 shows the unit count against box space, such as 52/50 in red when the count is over;
	/// index i from 1 up to Count shows user unit i - 1, and anything beyond is hidden.
	/// </summary>
	private void HandleOnUnitIconNeedUpdate_ViewUnitsMode(int iconIdx, UnitSelectionGridUnitIcon icon) {
		if(iconIdx == 0) {
			icon.gameObject.SetActive(true);
			icon.CenterTextMesh.text = string.Concat(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count, "/",SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.BoxSpace); 
			if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count > SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.BoxSpace) {
				icon.CenterTextMesh.color = SolvaraColor.Red;
			} else {
				icon.CenterTextMesh.color = Color.white;
			}
			icon.LowerTextMesh.text = "SPACE";
			icon.Icon.gameObject.SetActive( false );
			icon.IconOverlay.gameObject.SetActive( false );
		} else if(iconIdx < SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count + 1) {
			icon.gameObject.SetActive(true);
			icon.Icon.gameObject.SetActive(true);
			icon.Icon.color = Color.white;
			
			UserUnitData curUnitData = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units[iconIdx - 1];
			icon.AssociatedPlayerUnitData = curUnitData;
			
			tk2dSpriteCollectionData spriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(curUnitData.UnitNum);
			int spriteCollectionId = spriteCollection.GetSpriteIdByName(curUnitData.UnitNum.ToString());
			if(spriteCollectionId != -1) {
				icon.Icon.SetSprite(spriteCollection, spriteCollectionId);
			} else {
				icon.Icon.SetSprite(SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1), _unknownIconSpriteId);
			}
			
			if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsUnitInTeam(curUnitData)) {
				icon.CenterTextMesh.text = "TEAM";
				icon.CenterTextMesh.color = ColorTextSet;
			} else {
				icon.CenterTextMesh.text = string.Empty;
			}
			icon.LowerTextMesh.text = FilterString(curUnitData);
			icon.LowerTextMesh.color = SortColours[(int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter];
			
			if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsLeaderUnit(curUnitData)) {
				icon.IconOverlay.gameObject.SetActive(true);
				icon.IconOverlay.SetSprite(_leaderOverlayIconSpriteId);
			} else if(curUnitData.Lock) {
				icon.IconOverlay.gameObject.SetActive(true);
				icon.IconOverlay.SetSprite(_lockedOverlayIconSpriteId);
			} else {
				icon.IconOverlay.gameObject.SetActive(false);
			}
		} else {
			icon.gameObject.SetActive(false);
			icon.AssociatedPlayerUnitData = null;
		}
	}

	/// <summary>
	/// The TEAM label here is shown for the unit whose identifier matches the current leader's,
	/// compared with string.Compare returning 0 for equal strings.
	/// </summary>
	private void HandleOnUnitIconNeedUpdate_SelectLeaderMode(int iconIdx, UnitSelectionGridUnitIcon icon) {
		if(iconIdx < SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count) {
			icon.gameObject.SetActive(true);
			icon.Icon.gameObject.SetActive(true);
			
			UserUnitData curUnitData = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units[iconIdx];
			icon.AssociatedPlayerUnitData = curUnitData;
			tk2dSpriteCollectionData spriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(curUnitData.UnitNum);
			int spriteCollectionId = spriteCollection.GetSpriteIdByName(curUnitData.UnitNum.ToString());
			if(spriteCollectionId != -1) {
				icon.Icon.SetSprite(spriteCollection, spriteCollectionId);
			} else {
				icon.Icon.SetSprite(SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1), _unknownIconSpriteId);
			}
			
			if(string.Compare(SolvaraMonoSingleton<PersistentDataController>.Instance.User.LeaderUnit.MongoId, curUnitData.MongoId) == 0) {
				icon.CenterTextMesh.text = "TEAM";
				icon.CenterTextMesh.color = ColorTextSet;
			} else {
				icon.CenterTextMesh.text = string.Empty;
			}
			
			icon.LowerTextMesh.text = FilterString(curUnitData);
			icon.LowerTextMesh.color = SortColours[(int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter];
			
			if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsLeaderUnit(curUnitData)) {
				icon.IconOverlay.gameObject.SetActive(true);
				icon.IconOverlay.SetSprite(_leaderOverlayIconSpriteId);
			} else if(curUnitData.Lock) {
				icon.IconOverlay.gameObject.SetActive(true);
				icon.IconOverlay.SetSprite(_lockedOverlayIconSpriteId);
			} else {
				icon.IconOverlay.gameObject.SetActive(false);
			}
		} else {
			icon.gameObject.SetActive(false);
			icon.AssociatedPlayerUnitData = null;
		}
	}
	
	/// <summary>
	/// Lists every unit number from 1 up to the unit table length; owned-before numbers get their
	/// own sprite and the rest the unknown icon, and no user unit is attached so taps go by index.
	/// </summary>
	private void HandleOnUnitIconNeedUpdate_PokedexMode(int iconIdx, UnitSelectionGridUnitIcon icon) {
		if(iconIdx < SolvaraMonoSingleton<PersistentDataController>.Instance.Units.Length) {
			icon.gameObject.SetActive(true);
			icon.Icon.gameObject.SetActive(true);
			icon.AssociatedPlayerUnitData = null;
			
			int curUnitNum = iconIdx + 1;
			tk2dSpriteCollectionData spriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(curUnitNum);
			if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.UnitsOwnedBefore.BinarySearch(curUnitNum) >= 0) {
				int spriteCollectionId = spriteCollection.GetSpriteIdByName(curUnitNum.ToString());
				if(spriteCollectionId != -1) {
					icon.Icon.SetSprite(spriteCollection, spriteCollectionId);
				} else {
					icon.Icon.SetSprite(SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1), _unknownIconSpriteId);
				}
			} else {
				icon.Icon.SetSprite(SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1), _unknownIconSpriteId);
			}
			icon.Icon.color = Color.white;
			
			icon.CenterTextMesh.text = string.Empty;
			icon.LowerTextMesh.text = curUnitNum.ToString();
			icon.LowerTextMesh.color = Color.white;
			
			icon.IconOverlay.gameObject.SetActive(false);
		} else {
			icon.gameObject.SetActive(false);
			icon.AssociatedPlayerUnitData = null;
		}
	}

	/// <summary>
	/// Uses the sell bar's active state as the record of whether the 125-unit shift is applied, so
	/// the layout moves only when the bar switches on or off and repeated calls don't add up.
	/// </summary>
	private void UpdateSellModeUI() {
		if(Mode == ModeEnum.SellUnits) {
			if(!_sellBarUINode.activeSelf) {
				// Showing the bar moves the bottom mask and bar up by 125 and shrinks the frame
				// and scroll visible area by 125; hiding it below undoes each change.
				Vector3 localPos = _btmMaskTransform.localPosition;
				localPos.y += 125f;
				_btmMaskTransform.localPosition = localPos;
				
				localPos = _sellBarTransform.localPosition;
				localPos.y += 125f;
				_sellBarTransform.localPosition = localPos;
				
				localPos = _backgroundFrame.dimensions;
				localPos.y -= 125f;
				_backgroundFrame.dimensions = localPos;
				
				_unitsSelectionGrid.QuickScrollArea.ScrollableArea.VisibleAreaLength -= 125f;
			}
			_sellBarUINode.SetActive(true);
			// Shows the pick count against the ten-unit cap, and the coin total formatted with
			// group separators.
			_sellUnitsSelectedCountTextMesh.text = _selectedUnits.Count + "/10";
			_sellUnitsCoinsCountTextMesh.text = CalCoinsFromSelling().ToString("n0");
		} else {
			if(_sellBarUINode.activeSelf) {
				Vector3 localPos = _btmMaskTransform.localPosition;
				localPos.y -= 125f;
				_btmMaskTransform.localPosition = localPos;
				
				localPos = _sellBarTransform.localPosition;
				localPos.y -= 125f;
				_sellBarTransform.localPosition = localPos;
				
				localPos = _backgroundFrame.dimensions;
				localPos.y += 125f;
				_backgroundFrame.dimensions = localPos;
				
		
				_unitsSelectionGrid.QuickScrollArea.ScrollableArea.VisibleAreaLength += 125f;
			}
			_sellBarUINode.SetActive(false);
		}
	}
	
	/// <summary>
	/// Checks there is at least one pick and none is the leader, then opens a confirmation dialog
	/// and subscribes both of its buttons.
	/// </summary>
	private void HandleSellBtnOnClick() {
		if(_selectedUnits.Count <= 0) {
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Inventory", "No units selected", "Ok", null, true, false);
			return ;
		} else {
			for(int i = 0; i < _selectedUnits.Count; i++) {
				if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsLeaderUnit(_selectedUnits[i])) {
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Inventory", "Leader unit cannot be sold!", "Ok", null, true, false);
					return ;
				}	
			}
		}
		
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Inventory", string.Concat("Sell the selected units for ", CalCoinsFromSelling(), " coins?"), "Ok", "Cancel", true, true);		
		// These handlers are added on every confirmation; the OK and Cancel handlers each remove
		// both, so they fire once per dialog and don't pile up.
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleSellUnitsDialogOkBtnOnClick;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleSellUnitsDialogCancelBtnOnClick;
	}
	
	private void HandleSellUnitsDialogOkBtnOnClick() {
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleSellUnitsDialogOkBtnOnClick;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleSellUnitsDialogCancelBtnOnClick;
		// Passes the picks as a new array; the panel reacts to the result in HandleOnSellComplete.
		SolvaraMonoSingleton<UserUnitDataService>.Instance.SellUnits(_selectedUnits.ToArray());
	}
	
	/// <summary>
	/// Shows the reward with the coin total computed before _selectedUnits is cleared; swapping
	/// those steps would report 0 coins.
	/// </summary>
	private void HandleOnSellComplete(UserUnitDataService.SellUnitsReturnData returnData) {
		SolvaraMonoSingletonPanel<PanelRewardCollection>.Instance.AnimateIn(0f);
		SolvaraMonoSingletonPanel<PanelRewardCollection>.Instance.Rewards = new RewardData[] {new RewardData(){Qty = CalCoinsFromSelling()} };
		
		_selectedUnits.Clear();
		Refresh();
	}
	
	private void HandleSellUnitsDialogCancelBtnOnClick() {
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleSellUnitsDialogOkBtnOnClick;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleSellUnitsDialogCancelBtnOnClick;
	}
	
	/// <summary>
	/// Sums, per picked unit, the base sell value plus the per-level value times the levels above
	/// 1; a unit with SellValue 100, level 5 and SellValueLvl 20 gives 100 + 4 * 20 = 180.
	/// </summary>
	private int CalCoinsFromSelling() {
		int returnVal = 0;
		for(int i = 0; i < _selectedUnits.Count; i++) {
			UnitData checkUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(_selectedUnits[i].UnitNum);
			// + (level -1) * sellValue
			returnVal += checkUnitData.SellValue + (_selectedUnits[i].CalculateCurLvl(checkUnitData.ExpCurve, checkUnitData.MaxLvl) - 1) * checkUnitData.SellValueLvl;
		}
		return returnVal;
	}
	#endregion
	
	/// <summary>
	/// Builds the lower label text for a unit from the saved filter; stats use the base plus gain
	/// times levels above 1, scaled by the unit's attribute multiplier and floored.
	/// </summary>
	public static string FilterString(UserUnitData userUnitData) {
		UnitData checkUnitGameData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(userUnitData.UnitNum);
		int curLevel = userUnitData.CalculateCurLvl(checkUnitGameData.ExpCurve, checkUnitGameData.MaxLvl);
		switch(SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter) {
			case InventoryFilterEnum.ATK:
				// With AtkBase 50, AtkGain 3, level 11 and a multiplier of 1.5, this is floor((50
				// + 3 * 10) * 1.5) = 120.
				int val = Mathf.FloorToInt((checkUnitGameData.AtkBase + checkUnitGameData.AtkGain * (curLevel - 1)) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.ATK, userUnitData.AttrType));
				return val.ToString();
			case InventoryFilterEnum.COST:
				return checkUnitGameData.Cost.ToString();
			case InventoryFilterEnum.ELEM:
				return string.Empty;
			case InventoryFilterEnum.HP:
				val = Mathf.FloorToInt((checkUnitGameData.HPBase + checkUnitGameData.HPGain * (curLevel - 1)) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.HP, userUnitData.AttrType));
				return val.ToString();
			case InventoryFilterEnum.LVL:
				// Shows current against maximum level, e.g. 11/50.
				return string.Concat(curLevel, "/", checkUnitGameData.MaxLvl.ToString());
			case InventoryFilterEnum.RARE:
				return Utility.ToRoman(checkUnitGameData.Rarity);
			case InventoryFilterEnum.REC:
				val = Mathf.FloorToInt((checkUnitGameData.RecBase + checkUnitGameData.RecGain * (curLevel - 1)) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.REC, userUnitData.AttrType));
				return val.ToString();
			case InventoryFilterEnum.SPD:
				val = Mathf.FloorToInt((checkUnitGameData.SpdBase + checkUnitGameData.SpdGain * (curLevel - 1)) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.SPD, userUnitData.AttrType));
				return val.ToString();
			case InventoryFilterEnum.TIME:
				return string.Empty;
		}
		// ELEM, TIME and any filter value not listed all produce an empty label.
		return string.Empty;
	}
}
