/*
 * Shows a chosen unit beside its first evolved form, lets the player pick material units of the
 * same rarity from a grid, and starts the evolution once level, coin and material-count
 * requirements hold. The caller sets UserBaseUnit and then calls AnimateIn. AnimateIn does
 * one-time setup: sprite ids, event hookups and a tall-screen layout. It then fills the stats and
 * portraits and calls UpdateUI. UpdateUI recomputes the requirement labels and rebuilds
 * _selectionGridUnitList through FilterSelectedUnitsList, and the grid's icon and click callbacks
 * read that list and _selectedUnits. Confirming asks UserUnitDataService to evolve, and
 * HandleOnEvolveComplete passes the result to FusionAnimationPanel.
 */
using UnityEngine;
using System.Collections.Generic;

public class EvolvePanel : NonStackablePanel<EvolvePanel> {

    [SerializeField]
    private tk2dUIItem _sortBtn;
    [SerializeField]
    private tk2dTextMesh _sortBtnText;
    [SerializeField]
    private UnitStatsPane _baseUnitStats;
    [SerializeField]
    private tk2dSprite _baseUnitPortrait;
    [SerializeField]
    private tk2dSprite _baseUnitPortraitShadow;
    [SerializeField]
    private UnitStatsPane _evolveUnitStats;
    [SerializeField]
    private tk2dSprite _evolvedUnitPortrait;
    [SerializeField]
    private tk2dSprite _evolvedUnitPortraitShadow;
    public tk2dUIItem EvolveBtn;
    [SerializeField]
    private tk2dSlicedSprite _evolveBtnFrame;
    [SerializeField]
    private tk2dTextMesh _unitsRequiredTitleTextMesh;
    [SerializeField]
    private tk2dTextMesh _unitsRequiredValueTextMesh;
    [SerializeField]
    private tk2dTextMesh _coinsRequiredTextMesh;
    [SerializeField]
    private UnitsSelectionGrid _unitsSelectionGrid;
    [SerializeField]
    private tk2dTextMesh _noAvailUnitsTextMesh;
    [SerializeField]
    private tk2dSlicedSprite _backgroundFrame;
    [SerializeField]
    private Transform _btmMaskTransform;
    [SerializeField]
    private Transform _acceptBtnBarTransform;

    /// <summary>
    /// Game data for UserBaseUnit's unit number, loaded in every AnimateIn; rarity, evolved forms
    /// and bless multipliers are all read from it, so it must be set before UpdateUI or the grid
    /// callbacks run.
    /// </summary>
    private UnitData _gameUnitData;
    /// <summary>
    /// Guards the one-time block in AnimateIn so handlers are subscribed and layout offsets applied
    /// only on the first opening of this instance.
    /// </summary>
    private bool _isInitialised;
    /// <summary>
    /// Units offered as materials, rebuilt by FilterSelectedUnitsList; a grid icon index maps
    /// directly to a position in this list.
    /// </summary>
    private List<UserUnitData> _selectionGridUnitList;
    /// <summary>
    /// Material units picked by the player; emptied by the back button and after an evolve
    /// completes.
    /// </summary>
    private List<UserUnitData> _selectedUnits;

    /// <summary>
    /// Static, so one lookup serves every instance; -1 means not yet looked up, and only this id is
    /// tested before looking up all four.
    /// </summary>
    private static int _unknownIconSpriteId = -1;
    private static int _selectedOverlayIconSpriteId = -1;
    private static int _lockedOverlayIconSpriteId = -1;
    private static int _leaderOverlayIconSpriteId = -1;

    /// <summary>
    /// Must be set before AnimateIn, which dereferences it without a null check; the back button
    /// clears it.
    /// </summary>
    public UserUnitData UserBaseUnit { get; set; }

    public List<UserUnitData> SelectedUnits
    {
        get
        {
            return _selectedUnits;
        }
    }

    public UnitsSelectionGrid UnitsSelectionGrid
    {
        get
        {
            return _unitsSelectionGrid;
        }
    }

    public override void AnimateIn(float offset = 0f)
    {
        base.AnimateIn(offset);

        if (!_isInitialised)
        {
            _isInitialised = true;
            _selectionGridUnitList = new List<UserUnitData>(30);
            _selectedUnits = new List<UserUnitData>(6);

            // Skipped when an earlier instance already resolved the ids, since the statics outlive
            // any one panel.
            if (_unknownIconSpriteId < 0)
            {
                _unknownIconSpriteId = _unitsSelectionGrid.IconTemplate.Icon.GetSpriteIdByName("unknown");
                _selectedOverlayIconSpriteId = _unitsSelectionGrid.IconTemplate.Icon.GetSpriteIdByName("selected");
                _lockedOverlayIconSpriteId = _unitsSelectionGrid.IconTemplate.Icon.GetSpriteIdByName("lock");
                _leaderOverlayIconSpriteId = _unitsSelectionGrid.IconTemplate.Icon.GetSpriteIdByName("leader");
            }

            // The grid calls back to fill each icon and to report clicks; both handlers use the
            // lists created just above.
            _unitsSelectionGrid.OnUnitClicked += HandleSelectionGridOnUnitClicked;
            _unitsSelectionGrid.OnUnitIconNeedUpdate += HandleOnSelectionGridOnUnitIconNeedUpdate;
            _unitsSelectionGrid.Initialise();

            // On screens more than 1.75 times taller than wide (e.g. 1080x2340 gives 2.17), the
            // bottom mask and accept bar drop 255 units and the background and the grid's visible
            // length grow by 255, so the extra height shows more grid. It runs only once because
            // the offsets add to the current values and would pile up.
            if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f)
            {
                Vector3 position = _btmMaskTransform.localPosition;
                position.y -= 255f;
                _btmMaskTransform.localPosition = position;

                position = _acceptBtnBarTransform.localPosition;
                position.y -= 255f;
                _acceptBtnBarTransform.localPosition = position;

                Vector2 dimensions = _backgroundFrame.dimensions;
                dimensions.y += 255f;
                _backgroundFrame.dimensions = dimensions;

                _unitsSelectionGrid.QuickScrollArea.ScrollableArea.VisibleAreaLength += 255f;
            }

            // Back returns to the unit inventory and drops the base unit and the selection, so the
            // next opening starts empty.
            _backBtn.OnClick += () =>
            {
                SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.AnimateIn(0f);
                UserBaseUnit = null;
                _selectedUnits.Clear();
            };
            _sortBtn.OnClick += HandleSortBtnOnClick;
            EvolveBtn.OnClick += HandleEvolveBtnOnClick;
            // Removed again in OnDestroy.
            SolvaraMonoSingleton<UserUnitDataService>.Instance.OnEvolveComplete += HandleOnEvolveComplete;
        }

        // Refreshed on every opening rather than only the first, so it matches the current filter
        // preference; the filter's integer value indexes SortColours.
        _sortBtnText.text = SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter.ToString();
        _sortBtnText.color = UnitsInventoryPanel.SortColours[(int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter];

        _gameUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(UserBaseUnit.UnitNum);
        _baseUnitStats.UpdateUIWithAddition(_gameUnitData, UserBaseUnit, 0, 0f, 0f, 0f, 0f);

        // With no portrait collection for the unit, both the portrait and its shadow are hidden.
        tk2dSpriteCollectionData portraitCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(UserBaseUnit.UnitNum);
        if (portraitCollection != null)
        {
            _baseUnitPortrait.gameObject.SetActive(true);
            _baseUnitPortraitShadow.gameObject.SetActive(true);
            _baseUnitPortrait.SetSprite(portraitCollection, UserBaseUnit.UnitNum.ToString());
            Vector3 shadowScale = _baseUnitPortraitShadow.scale;
            // The shadow width follows the portrait: the ratio of the two sprites'
            // boundsData[1].x, times 1.2, times the portrait's y scale. For example, 200 / 100 *
            // 1.2 * 0.5 gives 1.2.
            shadowScale.x = _baseUnitPortrait.CurrentSprite.boundsData[1].x / _baseUnitPortraitShadow.CurrentSprite.boundsData[1].x * 1.2f * _baseUnitPortrait.scale.y;
            _baseUnitPortraitShadow.scale = shadowScale;
        }
        else
        {
            _baseUnitPortrait.gameObject.SetActive(false);
            _baseUnitPortraitShadow.gameObject.SetActive(false);
        }

        // Here the level check only warns, with red level text and a dialog, and the panel still
        // opens; HandleEvolveBtnOnClick repeats the check and blocks.
        if (UserBaseUnit.CalculateCurLvl(_gameUnitData.ExpCurve, _gameUnitData.MaxLvl) < _gameUnitData.MaxLvl)
        {
            _baseUnitStats.LevelTextMesh.color = SolvaraColor.Red;
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Evolve", "Note: This Sphere needs to be at maximum level to evolve", "Ok", null, true, false);
        }
        else
        {
            _baseUnitStats.LevelTextMesh.color = Color.white;
        }

        // Only evolved form 0 is shown and used anywhere in this panel; a unit without one hides
        // the evolved side and skips UpdateUI, which indexes EvolvedForms[0].
        if (_gameUnitData.EvolvedForms.Length > 0)
        {
            int evolveIdx = 0;
            EvolveData evolveData = _gameUnitData.EvolvedForms[evolveIdx];
            UnitData evolvedUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(evolveData.EvolveToUnitNum);
            // A form owned before is revealed at level 1 with blessings carried over, each scaled
            // by the base unit's multiplier and floored: HpBless 7 × HPBlessMult 1.5 = 10.5 gives
            // 10. Otherwise an unknown stats pane is shown.
            bool ownedBefore = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.UnitsOwnedBefore.Contains(evolveData.EvolveToUnitNum);

            if (ownedBefore)
            {
                _evolveUnitStats.UpdateUI(evolvedUnitData, UserBaseUnit.AttrType, 1, 0,
                    Mathf.FloorToInt(UserBaseUnit.HpBless * _gameUnitData.HPBlessMult),
                    Mathf.FloorToInt(UserBaseUnit.AtkBless * _gameUnitData.AtkBlessMult),
                    Mathf.FloorToInt(UserBaseUnit.SpdBless * _gameUnitData.SpdBlessMult),
                    Mathf.FloorToInt(UserBaseUnit.RecBless * _gameUnitData.RecBlessMult));
            }
            else
            {
                _evolveUnitStats.UpdateUIUnknown(evolvedUnitData);
            }

            portraitCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(evolveData.EvolveToUnitNum);
            if (portraitCollection != null)
            {
                _evolvedUnitPortrait.gameObject.SetActive(true);
                _evolvedUnitPortraitShadow.gameObject.SetActive(true);
                _evolvedUnitPortrait.SetSprite(portraitCollection, evolveData.EvolveToUnitNum.ToString());
                Vector3 shadowScale = _evolvedUnitPortraitShadow.scale;
                shadowScale.x = _evolvedUnitPortrait.CurrentSprite.boundsData[1].x / _evolvedUnitPortraitShadow.CurrentSprite.boundsData[1].x * 1.2f * _evolvedUnitPortrait.scale.y;
                _evolvedUnitPortraitShadow.scale = shadowScale;

                if (ownedBefore)
                {
                    _evolvedUnitPortrait.color = Color.white;
                }
                else
                {
                    // A form never owned shows as a black silhouette.
                    _evolvedUnitPortrait.color = Color.black;
                }
            }
            else
            {
                _evolvedUnitPortrait.gameObject.SetActive(false);
                _evolvedUnitPortraitShadow.gameObject.SetActive(false);
            }

            UpdateUI();
        }
        else
        {
            _evolveUnitStats.gameObject.SetActive(false);
            _evolvedUnitPortrait.gameObject.SetActive(false);
            _evolvedUnitPortraitShadow.gameObject.SetActive(false);
        }
    }

    protected override void OnDestroy()
    {
        // Unsubscribes only when a service reference still exists; the handler was added once, in
        // the first AnimateIn.
        if (SolvaraMonoSingleton<UserUnitDataService>.Reference != null)
        {
            SolvaraMonoSingleton<UserUnitDataService>.Reference.OnEvolveComplete -= HandleOnEvolveComplete;
        }
        base.OnDestroy();
    }

    /// <summary>
    /// Fills one scroll row with the stats of evolved form rowIdx and hides rows past the number of
    /// forms; row 0 also resets the grid length.
    /// </summary>
    private void HandleOnUpdateScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItem)
    {
        if (rowIdx == 0)
        {
            // Five icons per row, rounded up: 11 units give (11-1)/5+1 = 3 rows. 0 units give
            // -1/5+1 = 1, because integer division truncates toward zero.
            _unitsSelectionGrid.SetContentLength((_selectionGridUnitList.Count - 1) / 5 + 1);
        }

        if (rowIdx < _gameUnitData.EvolvedForms.Length)
        {
            scrollItem.gameObject.SetActive(true);
            EvolvePanelScrollItem item = scrollItem as EvolvePanelScrollItem;
            EvolveData evolveData = _gameUnitData.EvolvedForms[rowIdx];
            UnitData evolvedUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(evolveData.EvolveToUnitNum);
            item.EvolvedUnitStats.UpdateUI(evolvedUnitData, UserBaseUnit.AttrType, 1, 0,
                Mathf.FloorToInt(UserBaseUnit.HpBless * _gameUnitData.HPBlessMult),
                Mathf.FloorToInt(UserBaseUnit.AtkBless * _gameUnitData.AtkBlessMult),
                Mathf.FloorToInt(UserBaseUnit.SpdBless * _gameUnitData.SpdBlessMult),
                Mathf.FloorToInt(UserBaseUnit.RecBless * _gameUnitData.RecBlessMult));
        }
        else
        {
            scrollItem.gameObject.SetActive(false);
        }

        UpdateUI();
    }

    private void HandleSortBtnOnClick()
    {
        // Cycles through nine filter values, wrapping 8 back to 0. It then re-sorts the user's
        // units and rebuilds the grid list in the new order.
        int filter = (int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter + 1;
        filter %= 9;
        SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter = (InventoryFilterEnum)filter;
        SolvaraMonoSingleton<PersistentDataController>.Instance.User.SortUnits();
        FilterSelectedUnitsList();
        _sortBtnText.text = SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter.ToString();
        _sortBtnText.color = UnitsInventoryPanel.SortColours[(int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter];
    }

    /// <summary>
    /// Keeps every owned unit except the base unit instance itself, units whose game data has
    /// MaxLvl 1, and units whose rarity differs from the base unit's. Grid order follows
    /// User.Units, so its sorting decides what appears first.
    /// </summary>
    private void FilterSelectedUnitsList()
    {
        _selectionGridUnitList.Clear();

        for (int i = 0; i < SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count; i++)
        {
            UserUnitData userUnit = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units[i];
            // Compares by reference, so only the exact base unit object is excluded; other copies
            // of the same unit number stay eligible.
            if (ReferenceEquals(UserBaseUnit, userUnit))
                continue;

            UnitData unitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(userUnit.UnitNum);
            if (unitData.MaxLvl == 1)
                continue;

            if (_gameUnitData.Rarity != unitData.Rarity)
                continue;

            _selectionGridUnitList.Add(userUnit);
        }

        _unitsSelectionGrid.SetContentLength((_selectionGridUnitList.Count - 1) / 5 + 1);
        _unitsSelectionGrid.Refresh(true);
    }

    /// <summary>
    /// Called for each grid slot; iconIdx indexes _selectionGridUnitList. Slot 0 also toggles the
    /// no-units message and resets the content length.
    /// </summary>
    private void HandleOnSelectionGridOnUnitIconNeedUpdate(int iconIdx, UnitSelectionGridUnitIcon icon)
    {
        if (iconIdx == 0)
        {
            if (_selectionGridUnitList.Count <= 0)
            {
                _noAvailUnitsTextMesh.gameObject.SetActive(true);
            }
            else
            {
                _noAvailUnitsTextMesh.gameObject.SetActive(false);
            }
            _unitsSelectionGrid.SetContentLength((_selectionGridUnitList.Count - 1) / 5 + 1);
        }

        if (iconIdx < _selectionGridUnitList.Count)
        {
            icon.gameObject.SetActive(true);
            UserUnitData userUnit = _selectionGridUnitList[iconIdx];
            icon.AssociatedPlayerUnitData = userUnit;

            tk2dSpriteCollectionData iconCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(userUnit.UnitNum);
            int spriteId = iconCollection.GetSpriteIdByName(userUnit.UnitNum.ToString());
            // When the collection has no sprite named after the unit number, the shared unknown
            // sprite id is used instead.
            if (spriteId != -1)
            {
                icon.Icon.SetSprite(iconCollection, spriteId);
            }
            else
            {
                icon.Icon.SetSprite(iconCollection, _unknownIconSpriteId);
            }

            // Team units are greyed, labelled TEAM and get no overlay. Otherwise the first match
            // among leader, locked and selected picks the overlay. The same states make a click on
            // the icon shake.
            if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsUnitInTeam(userUnit))
            {
                icon.CenterTextMesh.text = "TEAM";
                icon.Icon.color = UnitsInventoryPanel.ColorIconGrey;
                icon.IconOverlay.gameObject.SetActive(false);
            }
            else
            {
                icon.CenterTextMesh.text = string.Empty;
                icon.Icon.color = Color.white;

                if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsLeaderUnit(userUnit))
                {
                    icon.IconOverlay.gameObject.SetActive(true);
                    icon.IconOverlay.SetSprite(_leaderOverlayIconSpriteId);
                }
                else if (userUnit.Lock)
                {
                    icon.IconOverlay.gameObject.SetActive(true);
                    icon.IconOverlay.SetSprite(_lockedOverlayIconSpriteId);
                }
                else if (_selectedUnits.Contains(userUnit))
                {
                    icon.IconOverlay.gameObject.SetActive(true);
                    icon.IconOverlay.spriteId = _selectedOverlayIconSpriteId;
                }
                else
                {
                    icon.IconOverlay.gameObject.SetActive(false);
                }
            }

            icon.LowerTextMesh.text = UnitsInventoryPanel.FilterString(userUnit);
            icon.LowerTextMesh.color = UnitsInventoryPanel.SortColours[(int)SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter];
        }
        else
        {
            // Slots past the list end are hidden and unlinked, so clicks cannot reach a stale
            // unit.
            icon.gameObject.SetActive(false);
            icon.AssociatedPlayerUnitData = null;
        }
    }

    /// <summary>
    /// Toggles a unit in the selection. It shakes instead for locked, leader and team units, for
    /// taps while the grid scrolls faster than velocity 1 (treated as a swipe), and for a pick
    /// beyond 10 units. The cap of 10 does not depend on rarity; a count that differs from rarity
    /// is rejected when Evolve is pressed.
    /// </summary>
    private void HandleSelectionGridOnUnitClicked(int iconIdx, UnitSelectionGridUnitIcon icon)
    {
        bool shake = false;
        UserUnitData userUnit = icon.AssociatedPlayerUnitData;

        if (userUnit.Lock)
        {
            shake = true;
        }
        else if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsLeaderUnit(userUnit))
        {
            shake = true;
        }
        else if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsUnitInTeam(userUnit))
        {
            shake = true;
        }
        else if (Mathf.Abs(_unitsSelectionGrid.QuickScrollArea.ScrollableArea.SwipeScrollingVelocity) > 1f)
        {
            shake = true;
        }
        else if (_selectedUnits.Contains(userUnit))
        {
            _selectedUnits.Remove(userUnit);
            icon.IconOverlay.gameObject.SetActive(false);
        }
        else if (_selectedUnits.Count < 10)
        {
            _selectedUnits.Add(userUnit);
            icon.IconOverlay.gameObject.SetActive(true);
            icon.IconOverlay.spriteId = _selectedOverlayIconSpriteId;
        }
        else
        {
            shake = true;
        }

        if (shake)
        {
            // A running tween on the icon is first completed so it lands at its end; the new
            // offsets are relative, and stacked shakes would otherwise drift.
            List<Tween> runningTweens = Go.tweensWithTarget(icon.transform, false);
            if (runningTweens.Count > 0)
            {
                runningTweens[0].complete();
            }

            TweenChain chain = new TweenChain();
            // Relative steps +7, -14 and +7 add to 0, so the icon ends where it started after 0.2
            // seconds.
            chain.append(Go.to(icon.transform, 0.05f, new TweenConfig().localPosition(new Vector3(7f, 0f, 0f), true).setEaseType(EaseType.QuadOut)));
            chain.append(Go.to(icon.transform, 0.1f, new TweenConfig().localPosition(new Vector3(-14f, 0f, 0f), true).setEaseType(EaseType.QuadInOut)));
            chain.append(Go.to(icon.transform, 0.05f, new TweenConfig().localPosition(new Vector3(7f, 0f, 0f), true).setEaseType(EaseType.QuadIn)));
            chain.play();
        }
        else
        {
            // Only an accepted toggle refreshes the counts and the grid.
            UpdateUI();
        }
    }

    /// <summary>
    /// Material count must equal the base rarity: rarity 3 gives "3 STARS MATERIALS" and "2/3" in
    /// red until exactly 3 are picked. Coins turn green when affordable. The button frame is green
    /// only when both hold, and that only sets the frame; the click handler checks again. The
    /// method ends by rebuilding the grid list so overlays match the selection.
    /// </summary>
    private void UpdateUI()
    {
        bool canEvolve = true;
        int evolveIdx = 0;

        _unitsRequiredTitleTextMesh.text = _gameUnitData.Rarity + (_gameUnitData.Rarity > 1 ? " STARS MATERIALS" : " STAR MATERIALS");
        _unitsRequiredValueTextMesh.text = _selectedUnits.Count + "/" + _gameUnitData.Rarity;
        // "n0" adds group separators and no decimals, so 12500 shows as 12,500 in an English
        // culture.
        _coinsRequiredTextMesh.text = _gameUnitData.EvolvedForms[evolveIdx].CoinCost.ToString("n0");

        if (_selectedUnits.Count != _gameUnitData.Rarity)
        {
            _unitsRequiredValueTextMesh.color = SolvaraColor.Red;
            canEvolve = false;
        }
        else
        {
            _unitsRequiredValueTextMesh.color = SolvaraColor.Green;
        }

        if (_gameUnitData.EvolvedForms[evolveIdx].CoinCost <= SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Coins)
        {
            _coinsRequiredTextMesh.color = SolvaraColor.Green;
        }
        else
        {
            _coinsRequiredTextMesh.color = SolvaraColor.Red;
            canEvolve = false;
        }

        _evolveBtnFrame.SetSprite(canEvolve ? "sliceSpriteButtonGreen" : "sliceSpriteButtonRed");
        FilterSelectedUnitsList();
    }

    /// <summary>
    /// Checks level, coins, too few materials and too many materials, in that order; the first
    /// failure shows a dialog and returns. Only then does it ask for confirmation.
    /// </summary>
    private void HandleEvolveBtnOnClick()
    {
        int evolveIdx = 0;
        EvolveData evolveData = _gameUnitData.EvolvedForms[evolveIdx];

        if (UserBaseUnit.CalculateCurLvl(_gameUnitData.ExpCurve, _gameUnitData.MaxLvl) < _gameUnitData.MaxLvl)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Evolve", "Main unit needs to be at max level to evolve!", "Ok", null, true, false);
            return;
        }

        if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Coins < evolveData.CoinCost)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Evolve", "You have insufficient coins!", "Ok", null, true, false);
            return;
        }

        if (_selectedUnits.Count < _gameUnitData.Rarity)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Evolve", "Insufficient evolve units selected", "Ok", null, true, false);
            return;
        }

        if (_selectedUnits.Count > _gameUnitData.Rarity)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Evolve", "Too many evolve units selected", "Ok", null, true, false);
            return;
        }

        SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Evolve", "Proceed with evolution?", "Ok", "Cancel", true, true);
        // The dialog panel is shared, so these handlers are added for each confirmation and both
        // remove themselves from both buttons. Otherwise a later, unrelated dialog could start an
        // evolution, or handlers would pile up.
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleEvolveConfirmDialogOkBtnOnClick;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleEvolveConfirmDialogCancelBtnOnClick;
    }

    private void HandleEvolveConfirmDialogOkBtnOnClick()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleEvolveConfirmDialogOkBtnOnClick;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleEvolveConfirmDialogCancelBtnOnClick;

        // Material numbers and a clone of the base unit are handed over before evolving, so the
        // fusion animation can show the state before evolution.
        int[] materialUnitNums = new int[_selectedUnits.Count];
        for (int i = 0; i < materialUnitNums.Length; i++)
        {
            materialUnitNums[i] = _selectedUnits[i].UnitNum;
        }

        SolvaraMonoSingletonPanel<FusionAnimationPanel>.Instance.MainUnitInitialClone = UserBaseUnit.Clone();
        SolvaraMonoSingletonPanel<FusionAnimationPanel>.Instance.MaterialUnitsNum = materialUnitNums;

        int evolveIdx = 0;
        EvolveData evolveData = _gameUnitData.EvolvedForms[evolveIdx];
        // The outcome is handled by HandleOnEvolveComplete, which is subscribed to the service's
        // OnEvolveComplete.
        SolvaraMonoSingleton<UserUnitDataService>.Instance.EvolveUnit(UserBaseUnit, evolveData.EvolveToUnitNum, _selectedUnits.ToArray());
    }

    private void HandleEvolveConfirmDialogCancelBtnOnClick()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleEvolveConfirmDialogOkBtnOnClick;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleEvolveConfirmDialogCancelBtnOnClick;
    }

    /// <summary>
    /// Clears the selection and shows the fusion animation with the evolved unit. It broadcasts to
    /// chat when the evolved form's IsToastWhenSummon is above 0. It also records the unit number
    /// as owned before, which makes its stats visible next time, and counts one more unit ever
    /// owned.
    /// </summary>
    private void HandleOnEvolveComplete(UserUnitDataService.EvolveUnitReturnData returnData)
    {
        _selectedUnits.Clear();

        // Tested against the unit before evolution; if it was the leader, the evolved unit
        // replaces it and the top bar is redrawn.
        if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.IsLeaderUnit(UserBaseUnit))
        {
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.LeaderUnit = returnData.EvolvedUnit;
            SolvaraMonoSingleton<MainMenuTopBar>.Instance.UpdateUI();
        }

        SolvaraMonoSingletonPanel<FusionAnimationPanel>.Instance.MainUnitFused = returnData.EvolvedUnit;
        SolvaraMonoSingletonPanel<FusionAnimationPanel>.Instance.AnimateIn(0f);

        UnitData evolvedUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(returnData.EvolvedUnit.UnitNum);
        if (evolvedUnitData.IsToastWhenSummon > 0)
        {
            SolvaraMonoSingleton<ChatService>.Instance.UnitBroadcast(returnData.EvolvedUnit, UserUnitChatBroadcastType.Evolve);
        }

        SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.AddUnitsOwnBeforeIfNotExist(returnData.EvolvedUnit.UnitNum);
        SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.TotalUnitsEverOwned++;
    }
}
