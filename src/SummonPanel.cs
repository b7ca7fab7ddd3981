/*
 * Runs the summon screen: a looping carousel of summon types, single and multi summon buttons, a
 * promotional image, and the dialogs that can block a summon. The carousel position is an index
 * that starts at 50 and is mirrored as a scroll percent equal to index / 100. The index modulo two
 * selects the summon type: 0 for gems, 1 for orbs. AnimateIn wires handlers once, recentres the
 * index and starts MagnetScrollableAreaCoroutine. While the panel is showing, the coroutine tracks
 * drags, eases onto the target index, fades off-centre items and refreshes the multi button each
 * frame. Summon clicks check box space and currency before calling UserUnitDataService, and its
 * completion event opens the summon animation.
 */
using System.Collections;
using UnityEngine;

public class SummonPanel : NonStackablePanel<SummonPanel>
{
    /// <summary>
    /// One sprite name per summon type; the array length is TotalSummonTypes, and the names are
    /// also used, with an optional suffix, for the text sprites.
    /// </summary>
    readonly string[] _summonTypesSpriteNames = new string[] { "iconSummonFriendship", "iconSummonPremium" };
    /// <summary>
    /// Starts in the middle of the 0 to 100 range that the swipe steps clamp to, leaving room to
    /// move either way.
    /// </summary>
    int _curScrollIdxShown = 50;
    float _scrollPercent = 0.5f;
    /// <summary>
    /// Index at the start of the current drag or opening; on release it is compared with the
    /// current index to decide whether a swipe steps one slot.
    /// </summary>
    int _initIdxShown = 50;

    [SerializeField]
    Renderer _adImageRenderer;

    [SerializeField]
    tk2dUIItem _viewOffersBtn;

    public tk2dUIQuickScrollableArea SummonTypesQuickScroll;
    tk2dUIScrollableArea _summonTypesScrollableArea;
    SummonPanelSummonTypeScrollItem _activeSummonScrollItem;
    [SerializeField]
    tk2dUIItem _leftBtn;
    [SerializeField]
    Transform _leftBtnSpriteTransform;
    [SerializeField]
    tk2dUIItem _rightBtn;
    [SerializeField]
    Transform _rightBtnSpriteTransform;

    [SerializeField]
    tk2dUIItem _summon1Btn;
    [SerializeField]
    tk2dTextMesh _summon1CostTextMesh;
    [SerializeField]
    tk2dSprite _summon1CurrencySprite;

    [SerializeField]
    tk2dUIItem _summonXBtn;
    [SerializeField]
    tk2dTextMesh _summonXTextMesh;
    [SerializeField]
    tk2dTextMesh _summonXCostTextMesh;
    [SerializeField]
    tk2dSprite _summonXCurrencySprite;
    [SerializeField]
    GameObject _guarantee4StarGO;

    [SerializeField]
    GameObject _summonCountGO;
    [SerializeField]
    tk2dTextMesh _summonCountTextMesh;

    /// <summary>
    /// Looping arrow tweens, created in every AnimateIn and destroyed in AnimateOut.
    /// </summary>
    Tween _leftBtnTween;
    Tween _rightBtnTween;

    /// <summary>
    /// Sprite ids filled on the first row update, one entry per name in _summonTypesSpriteNames.
    /// </summary>
    int[] _summonTypesIconSpriteIds;
    int[] _summonTypesIconTextSpriteIds;

    /// <summary>
    /// Number of summons the multi button performs, set by UpdateSummonMultiBtn for the selected
    /// type and used in both the cost check and the gacha call.
    /// </summary>
    int _summonMultCount;
    bool _isInitialised = false;

    int TotalSummonTypes
    {
        get
        {
            return _summonTypesSpriteNames.Length;
        }
    }

    /// <summary>
    /// Drag start and latest pointer positions; a start of Vector2.zero means no drag is being
    /// tracked.
    /// </summary>
    Vector2 _touchInitPosition;
    Vector2 _lastTouchPosition;

    public tk2dUIItem SummonBtn
    {
        get
        {
            return _summon1Btn;
        }
    }

    public SummonPanelSummonTypeScrollItem ActiveSummonScrollItem
    {
        get
        {
            // Picks the pool item one past the current index, wrapping by pool size; for example,
            // index 50 with a pool of 4 gives item 3.
            return SummonTypesQuickScroll.ScrollListItemInstances[(_curScrollIdxShown + 1) % SummonTypesQuickScroll.ScrollListItemInstances.Length] as
                SummonPanelSummonTypeScrollItem;
        }
    }

    public override void AnimateIn(float offset = 0)
    {
        base.AnimateIn(offset);
        if (!_isInitialised)
        {
            _isInitialised = true;
            // Cached first because the coroutine, the tutorial methods and both percent setters
            // below read it.
            _summonTypesScrollableArea = SummonTypesQuickScroll.ScrollableArea;
            SummonTypesQuickScroll.Initialise();
            // Shifts the carousel left by one element spacing; the alpha fade in the coroutine
            // adds that spacing back when it measures each item's distance from the centre.
            SummonTypesQuickScroll.transform.Translate(-SummonTypesQuickScroll.SpacingBetwElements, 0, 0);
            SummonTypesQuickScroll.OnUpdateScrollItem += HandleOnUpdateQuickScrollItem;

            // For Arabic, every pooled text sprite switches to the sprite named after its current
            // one plus _Arabic.
            if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage == Language.Arabic)
            {
                for (int i = 0; i < SummonTypesQuickScroll.ScrollListItemInstances.Length; i++)
                {
                    SummonPanelSummonTypeScrollItem summonScrollItem =
                        SummonTypesQuickScroll.ScrollListItemInstances[i] as SummonPanelSummonTypeScrollItem;
                    tk2dSprite textSprite = summonScrollItem.IconTextSprite;
                    textSprite.SetSprite(textSprite.CurrentSprite.name + "_Arabic");
                }
            }

            _viewOffersBtn.OnClick += () =>
            {
                SolvaraMonoSingletonPanel<SummonHighlightsPanel>.Instance.AnimateIn(0);
            };

            _summon1Btn.OnClick += HandleSummon1OnClick;
            _summonXBtn.OnClick += HandleSummonMultiOnClick;

            // Back goes home through the bottom bar, not to a previous panel.
            _backBtn.OnClick += () =>
            {
                    SolvaraMonoSingleton<MainMenuBtmBar>.Instance.TriggerHomeBtn();
            };

            // Each arrow press moves the index and target percent by one and refreshes. The
            // coroutine then eases the scroll area toward the new percent.
            _leftBtn.OnDown += () =>
            {
                _curScrollIdxShown--;
                _scrollPercent = _curScrollIdxShown / 100f;
                SummonTypesQuickScroll.RefreshContent(true);
            };
            _rightBtn.OnDown += () =>
            {
                _curScrollIdxShown++;
                _scrollPercent = _curScrollIdxShown / 100f;
                SummonTypesQuickScroll.RefreshContent(true);
            };


            // Subscribed once here and removed in OnDestroy, so gacha results reach this panel
            // even when it was opened before the result arrives.
            SolvaraMonoSingleton<UserUnitDataService>.Instance.OnGachaComplete += HandleOnGachaComplete;

            _curScrollIdxShown = 50;
            _initIdxShown = _curScrollIdxShown;
            _summonTypesScrollableArea.SetScrollPercentWithoutEvent(0.5f);
        }


        // Recentres the index near 50 while keeping the selected type, so repeated openings do not
        // drift toward the 0 or 100 limits. For example, 53 with two types gives 50 + 1 = 51.
        _curScrollIdxShown = 50 + _curScrollIdxShown % TotalSummonTypes;
        _initIdxShown = _curScrollIdxShown;
        _scrollPercent = _curScrollIdxShown / 100f;
        _summonTypesScrollableArea.SetScrollPercentWithoutEvent(_scrollPercent);
        SummonTypesQuickScroll.RefreshContent(true);

        SolvaraMonoSingleton<MainMenuBtmBar>.Instance.HighlightBtn(MainMenuBtmBar.Buttons.Summon);

        // Resetting the last-seen index forces UpdateSummonMultiBtn to redraw on the coroutine's
        // first frame, so it picks up currency that changed while the panel was hidden.
        _prevScrollIdxShown = -1;
        StartCoroutine(MagnetScrollableAreaCoroutine());
        _leftBtnSpriteTransform.localPosition = Vector3.zero;
        // Each arrow sprite moves 20 units outward from its start and back, over 0.5 seconds each
        // way, with no iteration limit, until AnimateOut destroys the tween.
        _leftBtnTween = Go.to(_leftBtnSpriteTransform, 0.5f,
            new TweenConfig().localPosition(new Vector3(-20, 0, 0), true).setEaseType(EaseType.SineInOut).setIterations(-1, LoopType.PingPong));

        _rightBtnSpriteTransform.localPosition = Vector3.zero;
        _rightBtnTween = Go.to(_rightBtnSpriteTransform, 0.5f,
            new TweenConfig().localPosition(new Vector3(20, 0, 0), true).setEaseType(EaseType.SineInOut).setIterations(-1, LoopType.PingPong));

        // The ad image is shown only when it exists and neither its height nor its width is 8;
        // otherwise the renderer is disabled.
        if(SolvaraMonoSingleton<UnitDataService>.Instance.SummonShopAdImage != null && SolvaraMonoSingleton<UnitDataService>.Instance.SummonShopAdImage.height != 8 && SolvaraMonoSingleton<UnitDataService>.Instance.SummonShopAdImage.width != 8)
        {
            _adImageRenderer.enabled = true;
            _adImageRenderer.material.mainTexture = SolvaraMonoSingleton<UnitDataService>.Instance.SummonShopAdImage;
        }
        else
        {
            _adImageRenderer.enabled = false;
        }
    }

    public override void AnimateOut(bool setInactiveAfterAnimateOut)
    {
        // Tweens are destroyed before the base animation runs. destroy is called without a null
        // check, so this relies on AnimateIn having created both tweens.
        _leftBtnTween.destroy();
        _leftBtnTween = null;

        _rightBtnTween.destroy();
        _rightBtnTween = null;

        base.AnimateOut(setInactiveAfterAnimateOut);
    }

    protected override void OnDestroy()
    {
        // Guarded by Reference so the unsubscribe runs only when the service object still exists.
        if(SolvaraMonoSingleton<UserUnitDataService>.Reference)
        {
            SolvaraMonoSingleton<UserUnitDataService>.Reference.OnGachaComplete -= HandleOnGachaComplete;
        }
        base.OnDestroy();
    }

    void HandleSummon1OnClick()
    {
        // The test is strictly greater than BoxSpace, so a user exactly at capacity can still
        // summon: 100 units with space 100 passes, and 101 does not.
        if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count >
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.BoxSpace)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Too many units",
                "You have too many units (" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count + "/" +
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.BoxSpace +
                "). Please free your inventory or increase space.", "Units", "Expand", true, false);
            // Each of these handlers removes both handlers when it fires, so the shared
            // DialogPanel buttons do not keep them after one click.
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleFreeBoxSpaceOkOnClick;
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleFreeBoxSpaceCancelOnClick;
            return;
        }
        // An even index selects gems and an odd index selects orbs; the single summon needs one
        // unit of the matching cost.
        var curSummonType = _curScrollIdxShown % TotalSummonTypes;
        if (curSummonType == 0 && SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Gems <
            GameGlobals.GemGachaCost)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Insufficient Gems",
                "Not enough Gems!\nDo you wish to buy some?", "Ok", "Cancel", true, true);
            // As with box space, each buy-gems handler unsubscribes both handlers, so only the
            // first click acts.
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleBuyGemsDialogOkBtn;
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleBuyGemsDialogCancelBtn;

            return;
        }

        if (curSummonType == 1 && SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Orbs <
            GameGlobals.OrbGachaCost)
        {
            //show popup
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0);
            // The orb dialog has only an OK label and subscribes no handler, so closing it does
            // nothing further here.
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Insufficient Orbs",
                "Not enough Orbs!\nGet them from friends or daily rewards", "Ok", null, true, false);
            return;
        }

        if (curSummonType == 0)
        {
            // The results are handled through the OnGachaComplete subscription in
            // HandleOnGachaComplete.
            SolvaraMonoSingleton<UserUnitDataService>.Instance.GachaUnit(UserUnitDataService.GachaType.Gem, 1);
        }
        else
        {
            SolvaraMonoSingleton<UserUnitDataService>.Instance.GachaUnit(UserUnitDataService.GachaType.Orb, 1);
        }
    }

    /// <summary>
    /// Same checks as the single summon, but the currency test is scaled by _summonMultCount; for
    /// example, 10 summons at a gem cost of 5 need 50 gems.
    /// </summary>
    void HandleSummonMultiOnClick()
    {
        if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count >
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.BoxSpace)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Too many units",
                "You have too many units (" + SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Count + "/" +
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.BoxSpace +
                "). Please free your inventory or increase space.", "Units", "Expand", true, false);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleFreeBoxSpaceOkOnClick;
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleFreeBoxSpaceCancelOnClick;
            return;
        }
        var curSummonType = _curScrollIdxShown % TotalSummonTypes;
        if (curSummonType == 0 && SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Gems <
            GameGlobals.GemGachaCost * _summonMultCount)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Insufficient Gems",
                "Not enough Gems!\nDo you wish to buy some?", "Ok", "Cancel", true, true);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleBuyGemsDialogOkBtn;
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleBuyGemsDialogCancelBtn;

            return;
        }

        if (curSummonType == 1 && SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Orbs <
            GameGlobals.OrbGachaCost * _summonMultCount)
        {
            //show popup
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Insufficient Orbs",
                "Not enough Orbs!\nGet them from friends or daily rewards", "Ok", null, true, false);
            return;
        }

        if (curSummonType == 0)
        {
            SolvaraMonoSingleton<UserUnitDataService>.Instance.GachaUnit(UserUnitDataService.GachaType.Gem, _summonMultCount);
        }
        else
        {
            SolvaraMonoSingleton<UserUnitDataService>.Instance.GachaUnit(UserUnitDataService.GachaType.Orb, _summonMultCount);
        }
    }

    void HandleOnGachaComplete(UserUnitDataService.GachaReturnData returnData)
    {
        // The units are set before AnimateIn, so the animation panel already has them when it
        // opens.
        SolvaraMonoSingletonPanel<SummonAnimationPanel>.Instance.SummonedUnits = returnData.Units;
        SolvaraMonoSingletonPanel<SummonAnimationPanel>.Instance.AnimateIn(0);

        for (var i = 0; i < returnData.Units.Length; i++)
        {
            var unitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(returnData.Units[i].UnitNum);
            // Units with a positive IsToastWhenSummon are also broadcast to chat, once for each
            // summoned copy.
            if (unitData.IsToastWhenSummon > 0)
            {
                SolvaraMonoSingleton<ChatService>.Instance.UnitBroadcast(returnData.Units[i], UserUnitChatBroadcastType.Summon);
            }
        }
    }

    void HandleBuyGemsDialogOkBtn()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleBuyGemsDialogOkBtn;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleBuyGemsDialogCancelBtn;
        SolvaraMonoSingletonPanel<ShopPanel>.Instance.AnimateIn(0);
        SolvaraMonoSingletonPanel<ShopPanel>.Instance.UpdateSelectionState(ShopPanel.SelectionStateEnum.Gems);
    }

    void HandleBuyGemsDialogCancelBtn()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleBuyGemsDialogOkBtn;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleBuyGemsDialogCancelBtn;
    }

    void HandleOnUpdateQuickScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItem)
    {
        SummonPanelSummonTypeScrollItem summonScrollItem = scrollItem as SummonPanelSummonTypeScrollItem;
        tk2dSprite iconSprite = summonScrollItem.IconSprite;
        tk2dSprite iconTextSprite = summonScrollItem.IconTextSprite;

        // The ids are looked up by name once, through the first updated row's sprites, and reused
        // for every later row. The Arabic suffix depends on the language at that moment.
        if (_summonTypesIconSpriteIds == null)
        {
            _summonTypesIconSpriteIds = new int[_summonTypesSpriteNames.Length];
            _summonTypesIconTextSpriteIds = new int[_summonTypesSpriteNames.Length];
            for (int i = 0; i < _summonTypesSpriteNames.Length; i++)
            {
                _summonTypesIconSpriteIds[i] = iconSprite.GetSpriteIdByName(_summonTypesSpriteNames[i]);
                _summonTypesIconTextSpriteIds[i] = iconTextSprite.GetSpriteIdByName(_summonTypesSpriteNames[i] +
                    (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage == Language.Arabic ? "_Arabic" : ""));
            }
        }
        // Rows cycle through the types by index; for example, row 51 with two names uses entry 1.
        int spriteIdx = rowIdx % _summonTypesSpriteNames.Length;
        iconSprite.spriteId = _summonTypesIconSpriteIds[spriteIdx];
        iconTextSprite.spriteId = _summonTypesIconTextSpriteIds[spriteIdx];
    }

    IEnumerator MagnetScrollableAreaCoroutine()
    {
        while (IsShowing)
        {
            // While the carousel is held, the index follows the drag, rounded from the scroll
            // value; for example, a value of 0.514 gives 51.
            if (_summonTypesScrollableArea.backgroundUIItem.IsPressed)
            {
                _curScrollIdxShown = Mathf.RoundToInt(_summonTypesScrollableArea.Value * 100);
                _scrollPercent = _curScrollIdxShown / 100f;

                // On the first pressed frame of a drag, the starting index and pointer position
                // are recorded.
                if (_touchInitPosition == Vector2.zero)
                {
                    _initIdxShown = _curScrollIdxShown;
                    _touchInitPosition = Input.mousePosition;
                    _lastTouchPosition = Input.mousePosition;
                }
                _lastTouchPosition = Input.mousePosition;
            }
            else
            {
                // On release, a drag that stayed on its starting index but moved more than 15% of
                // the screen width steps one slot, clamped to 0 to 100. A left swipe moves forward
                // and a right swipe moves back; a 1080-pixel-wide screen needs more than 162
                // pixels.
                if (_initIdxShown == _curScrollIdxShown)
                {
                    if (_lastTouchPosition.x - _touchInitPosition.x < -Screen.width * 0.15f)
                    {
                        _curScrollIdxShown = Mathf.Min(_curScrollIdxShown + 1, 100);
                        _scrollPercent = _curScrollIdxShown / 100f;
                    }
                    else if (_lastTouchPosition.x - _touchInitPosition.x > Screen.width * 0.15f)
                    {
                        _curScrollIdxShown = Mathf.Max(_curScrollIdxShown - 1, 0);
                        _scrollPercent = _curScrollIdxShown / 100f;
                    }
                }

                // Clearing the positions on every idle frame ends the drag, so the next press
                // starts a new one and an old swipe is not counted twice.
                _touchInitPosition = Vector3.zero;
                _lastTouchPosition = Vector3.zero;

                // Swipe momentum is cancelled, and each frame the area covers 7 * deltaTime of the
                // remaining gap. At 60 fps that is about 12%, which settles the carousel on the
                // target index.
                _summonTypesScrollableArea.SwipeScrollingVelocity = 0;
                _summonTypesScrollableArea.SetScrollPercentWithoutEvent(Mathf.Lerp(_summonTypesScrollableArea.Value, _scrollPercent,
                    Time.deltaTime * 7f));
                SummonTypesQuickScroll.RefreshContent();
            }

            for (int i = 0; i < SummonTypesQuickScroll.ScrollListItemInstances.Length; i++)
            {
                SummonPanelSummonTypeScrollItem scrollItem = SummonTypesQuickScroll.ScrollListItemInstances[i] as SummonPanelSummonTypeScrollItem;
                // Alpha is 1 for an item at the carousel centre and falls to 0.5 at one spacing
                // away. Lerp clamps its factor, so items farther out stay at 0.5.
                scrollItem.Alpha = Mathf.Lerp(1f, 0.5f,
                    Mathf.Abs(SummonTypesQuickScroll.transform.position.x + SummonTypesQuickScroll.SpacingBetwElements -
                              scrollItem.transform.position.x) / SummonTypesQuickScroll.SpacingBetwElements);
            }

            // Called every frame, but it only redraws when the index has changed.
            UpdateSummonMultiBtn();
            yield return null;
        }
    }

    int _prevScrollIdxShown = -1;

    /// <summary>
    /// Sets the multi-summon count, cost and currency icons for the selected type. Gems always use
    /// 10 summons. Orbs use as many as the user can afford, up to 10, or 10 when none are
    /// affordable. The badge shows affordable single summons, capped at 99; for example, 250 orbs
    /// at a cost of 20 gives 12, so the button offers 10 and the badge shows 12.
    /// </summary>
    void UpdateSummonMultiBtn()
    {
        if (_curScrollIdxShown != _prevScrollIdxShown)
        {
            _prevScrollIdxShown = _curScrollIdxShown;
            var curSummonType = _curScrollIdxShown % TotalSummonTypes;

            int possibleSummonMultCount = 0;
            _summonMultCount = 0;
            int summonCost = 0;
            if (curSummonType == 0) //Gems selected
            {
                possibleSummonMultCount = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Gems / GameGlobals.GemGachaCost;
                _summonMultCount = 10;
                summonCost = GameGlobals.GemGachaCost * _summonMultCount;
                _summon1CurrencySprite.SetSprite("iconCurrencyGems");
                // The multi button copies the single button's sprite id, so both show the same
                // currency icon.
                _summonXCurrencySprite.SetSprite(_summon1CurrencySprite.spriteId);
                _guarantee4StarGO.SetActive(true);
            }
            else
            {
                possibleSummonMultCount = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Orbs / GameGlobals.OrbGachaCost;

                if (possibleSummonMultCount <= 0)
                {
                    _summonMultCount = 10;
                }
                else
                {
                    _summonMultCount = Mathf.Clamp(possibleSummonMultCount, 0, 10);
                }

                summonCost = GameGlobals.OrbGachaCost * _summonMultCount;
                _summon1CurrencySprite.SetSprite("iconCurrencyOrbs");
                _summonXCurrencySprite.SetSprite(_summon1CurrencySprite.spriteId);

                _guarantee4StarGO.SetActive(false);
            }
            _summonXTextMesh.text = _summonMultCount.ToString();
            // The badge is hidden when not even one summon is affordable; for gems, the count
            // still stays 10.
            if (possibleSummonMultCount > 0)
            {
                _summonCountGO.SetActive(true);
                _summonCountTextMesh.text = Mathf.Min(possibleSummonMultCount, 99).ToString();
            }
            else
            {
                _summonCountGO.SetActive(false);
            }

            _summonXCostTextMesh.text = summonCost.ToString();
        }
    }

    /// <summary>
    /// Locks the carousel on its current type by hiding both arrows and disabling drag input;
    /// GachaTutorialCompleted restores all three.
    /// </summary>
    public void GachaTutorialSetup()
    {
        _leftBtn.gameObject.SetActive(false);
        _rightBtn.gameObject.SetActive(false);
        _summonTypesScrollableArea.backgroundUIItem.enabled = false;
    }

    public void GachaTutorialCompleted()
    {
        _leftBtn.gameObject.SetActive(true);
        _rightBtn.gameObject.SetActive(true);
        _summonTypesScrollableArea.backgroundUIItem.enabled = true;
    }

    /// <summary>
    /// OK on the box-space dialog, labelled Units, opens the units panel, while cancel, labelled
    /// Expand, opens the shop.
    /// </summary>
    void HandleFreeBoxSpaceOkOnClick()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleFreeBoxSpaceOkOnClick;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleFreeBoxSpaceCancelOnClick;
        SolvaraMonoSingletonPanel<UnitsPanel>.Instance.AnimateIn(0);
    }

    void HandleFreeBoxSpaceCancelOnClick()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleFreeBoxSpaceOkOnClick;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleFreeBoxSpaceCancelOnClick;
        SolvaraMonoSingletonPanel<ShopPanel>.Instance.AnimateIn(0);
    }
}
