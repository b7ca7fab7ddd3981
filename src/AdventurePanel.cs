/*
 * Drives a two-page selection screen: a chapter list for event worlds and a stage list for all
 * other worlds. Both pages sit side by side under one transform, which is slid horizontally to
 * show one page at a time. AnimateIn wires the pooled scroll rows once, then filters the data into
 * _chaptersToDisplay or _stagesToDisplay. The scroll areas call back per row to bind that data.
 * Clicking a chapter validates its open window and time limit before loading its stages. Clicking
 * a stage fills in PreBattlePanel and opens the next panel for solo or co-op play.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AdventurePanel : NonStackablePanel<AdventurePanel>
{
    /// <summary>
    /// The numeric value of each member picks the page offset in UpdateSelectionStateScroller:
    /// Chapter is 0 and Stage is 1.
    /// </summary>
    public enum SelectionStateEnum
    {
        Chapter,
        Stage
    }

    [SerializeField]
    private tk2dTextMesh _titleTextMesh;

    [SerializeField]
    private Transform _selectionStateTransform;

    [SerializeField]
    private tk2dUIQuickScrollableArea _chapterQuickScroll;

    [SerializeField]
    private tk2dUIQuickScrollableArea _stageQuickScroll;

    [SerializeField]
    private tk2dUIItem _modeBtn;

    [SerializeField]
    private tk2dTextMesh _modeText;

    [SerializeField]
    private tk2dSlicedSprite _modeBtnFrame;

    /// <summary>
    /// Set on the first AnimateIn so that button and scroll handlers are attached only once,
    /// however often the panel is shown.
    /// </summary>
    private bool _isInitialised;

    private SelectionStateEnum _selectionState;

    [NonSerialized]
    public string CustomTitle;

    /// <summary>
    /// Together with MaxChapterIdsToList this forms an inclusive Id range for
    /// FilterChaptersToDisplay. With both left at -1, only a chapter whose Id is -1 can pass, so
    /// the range has to be set before AnimateIn for any other event chapter to show.
    /// </summary>
    [NonSerialized]
    public int MinChapterIdsToList = -1;

    [NonSerialized]
    public int MaxChapterIdsToList = -1;

    /// <summary>
    /// Indexed by difficulty level alongside _difficultyModeText, so both arrays must keep the same
    /// length and order. Their length also caps _highestDifficulty in SetupDifficulty.
    /// </summary>
    private static string[] _difficultyModeFrames = new string[]
    {
        "buttonBottomBarGreen",
        "buttonBottomBarRed",
        "buttonBottomBarBlue"
    };

    private static string[] _difficultyModeText = new string[]
    {
        "NORMAL",
        "HARD",
        "INSANE"
    };

    /// <summary>
    /// Filtered rows backing the stage scroll; the row index passed to
    /// HandleOnUpdateStageScrollItem indexes this list.
    /// </summary>
    private List<StageData> _stagesToDisplay = new List<StageData>();

    private List<ChapterData> _chaptersToDisplay = new List<ChapterData>();

    /// <summary>
    /// Highest difficulty the player may pick for SelectedChapter; 0 means only the first level is
    /// available.
    /// </summary>
    private int _highestDifficulty;

    private int _selectedDifficulty;

    /// <summary>
    /// Kept so that a running slide can be destroyed before a new one starts.
    /// </summary>
    private Tween _selectionStateTween;

    public WorldData SelectedWorld
    {
        get;
        set;
    }

    public ChapterData SelectedChapter
    {
        get;
        set;
    }

    public StageData SelectedStage
    {
        get;
        private set;
    }

    public tk2dUIQuickScrollableArea ChapterQuickScroll
    {
        get
        {
            return this._chapterQuickScroll;
        }
    }

    public tk2dUIQuickScrollableArea StageQuickScroll
    {
        get
        {
            return this._stageQuickScroll;
        }
    }

    public AdventurePanel.SelectionStateEnum SelectionState
    {
        get
        {
            return this._selectionState;
        }
    }

    public int SelectedDifficulty
    {
        get
        {
            return this._selectedDifficulty;
        }
    }

    private void OnApplicationPause(bool pause)
    {
        // Only the chapter page is refreshed on resume, and only while the panel is visible, so
        // that rows re-run SetUI and rebuild their server-time-based timing text.
        if (!pause && this._selectionState == AdventurePanel.SelectionStateEnum.Chapter && base.IsShowing)
        {
            this._chapterQuickScroll.RefreshContent(true);
        }
    }

    public override void AnimateIn(float offset = 0f)
    {
        base.AnimateIn(0f);
        // Everything inside this block must happen once: += on the same events again would make a
        // single click fire its handler several times.
        if (!this._isInitialised)
        {
            this._isInitialised = true;
            this._backBtn.OnClick += new Action(this.HandleBackBtnOnClick);
            this._modeBtn.OnClick += new Action(this.HandleDifficultyModeOnClick);
            this._chapterQuickScroll.Initialise();
            this._stageQuickScroll.Initialise();
            int i = 0;
            // The scroll areas keep a fixed pool of row instances, so a handler is attached to
            // each instance rather than to each chapter. The instance reports its current data
            // through AssociatedChapterData at click time.
            int chapterItemCount = this._chapterQuickScroll.ScrollListItemInstances.Length;
            while (i < chapterItemCount)
            {
                // scrollItem is declared inside the loop body, so each lambda captures its own row
                // instance rather than a shared variable.
                AdventurePanelChapterScrollItem scrollItem = this._chapterQuickScroll.ScrollListItemInstances[i] as AdventurePanelChapterScrollItem;
                scrollItem.Btn.OnClick += delegate
                {
                    this.HandleChapterScrollItemOnClick(scrollItem);
                };
                i++;
            }
            int j = 0;
            int stageItemCount = this._stageQuickScroll.ScrollListItemInstances.Length;
            while (j < stageItemCount)
            {
                AdventurePanelStageScrollItem scrollItem = this._stageQuickScroll.ScrollListItemInstances[j] as AdventurePanelStageScrollItem;
                scrollItem.StartSPBtn.OnClick += delegate
                {
                    this.HandleScollItemStartSPBtnOnClick(scrollItem);
                };
                scrollItem.StartCoOpBtn.OnClick += delegate
                {
                    this.HandleStageCoOpBtnOnClick(scrollItem);
                };
                j++;
            }
            // On tall screens both lists show more rows. For example, 1920 / 1080 gives about
            // 1.78, which passes the 1.75 test, so 240 units are added to each visible area.
            if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f)
            {
                this._chapterQuickScroll.ScrollableArea.VisibleAreaLength += 240f;
                this._stageQuickScroll.ScrollableArea.VisibleAreaLength += 240f;
            }
            // Row binding is hooked after Initialise and after the visible length is set, so later
            // RefreshContent calls route through these handlers.
            this._chapterQuickScroll.OnUpdateScrollItem += new tk2dUIQuickScrollableArea.OnUpdateScrollItemHandler(this.HandleOnUpdateChapterScrollItem);
            this._stageQuickScroll.OnUpdateScrollItem += new tk2dUIQuickScrollableArea.OnUpdateScrollItemHandler(this.HandleOnUpdateStageScrollItem);
        }
        // Event worlds open on the chapter page with no difficulty button. Other worlds skip
        // straight to the stage page for the preset SelectedChapter, so SelectedChapter must
        // already be set for them.
        if (this.SelectedWorld.Type == WorldTypeEnum.Event)
        {
            this._titleTextMesh.text = ((this.CustomTitle == null) ? "EVENTS" : this.CustomTitle);
            this._modeBtn.gameObject.SetActive(false);
            this.FilterChaptersToDisplay();
            this.UpdateSelectionStateScroller(AdventurePanel.SelectionStateEnum.Chapter, true);
            this._chapterQuickScroll.RefreshContent(true);
        }
        else
        {
            this._titleTextMesh.text = "ADVENTURE";
            this.SetupDifficulty();
            this.FilterStagesToDisplay();
            this.UpdateSelectionStateScroller(AdventurePanel.SelectionStateEnum.Stage, true);
            // Scroll percent 1 puts the stage list at its end before the rows are refreshed. The
            // WithoutEvent setter is used so that the jump itself does not raise scroll events.
            this._stageQuickScroll.ScrollableArea.SetScrollPercentWithoutEvent(1f);
            this._stageQuickScroll.RefreshContent(true);
        }
    }

    private void HandleDifficultyModeOnClick()
    {
        // A highest level of 0 means the first difficulty is not cleared yet, so the button only
        // explains the lock and the selection stays unchanged.
        if (this._highestDifficulty == 0)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Hard Mode", "Hard mode will only be unlocked when you clear this area in Normal mode", "Ok", null, true, false);
            return;
        }
        // Cycles through the unlocked levels and wraps. With _highestDifficulty 1, clicks go 0 → 1
        // → 0.
        this._selectedDifficulty++;
        if (this._selectedDifficulty > this._highestDifficulty)
        {
            this._selectedDifficulty = 0;
        }
        this.UpdateDifficultyBtnDisplay(this._selectedDifficulty);
        this.FilterStagesToDisplay();
        this.UpdateSelectionStateScroller(AdventurePanel.SelectionStateEnum.Stage, true);
        this._stageQuickScroll.ScrollableArea.SetScrollPercentWithoutEvent(1f);
        this._stageQuickScroll.RefreshContent(true);
    }

    /// <summary>
    /// difficultyLvl must be a valid index into both display tables (0 to 2).
    /// </summary>
    private void UpdateDifficultyBtnDisplay(int difficultyLvl)
    {
        this._modeText.text = AdventurePanel._difficultyModeText[difficultyLvl];
        this._modeBtnFrame.SetSprite(AdventurePanel._difficultyModeFrames[difficultyLvl]);
    }

    private void SetupDifficulty()
    {
        // Both values are reset first, so a chapter without difficulty levels always ends on level
        // 0 with the button hidden.
        this._selectedDifficulty = 0;
        this._highestDifficulty = 0;
        // Example: if levels 0 and 1 are cleared but level 2 is not, the loop stops at 2 and the
        // panel opens on "INSANE". If level 0 is not cleared, it opens on "NORMAL" at 0.
        if (this.SelectedChapter != null && this.SelectedChapter.DifficultyLvls > 0)
        {
            this._modeBtn.gameObject.SetActive(true);
            // This counts the consecutive levels already cleared, starting at 0. The next level is
            // unlocked, so the selection defaults to the hardest unlocked one. IsChapterCleared stops
            // it at DifficultyLvls, and the loop at the last entry of the display tables.
            while (this._highestDifficulty < AdventurePanel._difficultyModeText.Length - 1 && StageDataUtility.IsChapterCleared(this.SelectedChapter, this._highestDifficulty))
            {
                this._highestDifficulty++;
            }
            this._selectedDifficulty = this._highestDifficulty;
            this.UpdateDifficultyBtnDisplay(this._selectedDifficulty);
        }
        else
        {
            this._modeBtn.gameObject.SetActive(false);
        }
    }

    private void FilterStagesToDisplay()
    {
        this._stagesToDisplay.Clear();
        StageData[] listToFilter = this.SelectedChapter.Stages;
        // Each difficulty reads its own stage array from the chapter. Level 0 keeps the base
        // Stages array.
        if (this._selectedDifficulty == 1)
        {
            listToFilter = this.SelectedChapter.StagesD2;
        }
        if (this._selectedDifficulty == 2)
        {
            listToFilter = this.SelectedChapter.StagesD3;
        }
        if (this._selectedDifficulty == 3)
        {
            listToFilter = this.SelectedChapter.StagesD4;
        }
        for (int i = 0; i < listToFilter.Length; i++)
        {
            StageData stageData = listToFilter[i];
            // Stages whose prerequisites for the chosen difficulty are not met are left out
            // entirely, not shown locked.
            if (stageData.HasPreReqForStage(this._selectedDifficulty))
            {
                this._stagesToDisplay.Add(stageData);
            }
        }
        // The content length must match the filtered count, or the scroll would request rows past
        // the end of the list.
        this._stageQuickScroll.SetContentLength(this._stagesToDisplay.Count);
    }

    private void FilterChaptersToDisplay()
    {
        this._chaptersToDisplay.Clear();
        for (int i = 0; i < this.SelectedWorld.Chapters.Length; i++)
        {
            // Both ends of the Id range are inclusive.
            if (this.MinChapterIdsToList <= this.SelectedWorld.Chapters[i].Id && this.SelectedWorld.Chapters[i].Id <= this.MaxChapterIdsToList)
            {
                ChapterData chapter = this.SelectedWorld.Chapters[i];
                // A chapter is listed only if it has at least one stage and the requirements of
                // its first stage are cleared at difficulty 0.
                if (chapter.Stages.Length > 0 && StageDataUtility.IsRequirementCleared(chapter.Stages[0].Requirements, 0))
                {
                    // Chapters flagged HideIfClosed drop out once their cycle has ended. Other
                    // ended chapters stay listed and show as closed.
                    if (!chapter.HideIfClosed || !StageDataUtility.IsChapterCycleEnded(chapter))
                    {
                        this._chaptersToDisplay.Add(chapter);
                    }
                }
            }
        }
        // Higher SortPriority comes first because y is compared with x. Ties are broken by the
        // earlier next activation time.
        this._chaptersToDisplay.Sort((ChapterData x, ChapterData y) =>
        {
            int priorityCompare = y.SortPriority.CompareTo(x.SortPriority);
            if (priorityCompare != 0)
            {
                return priorityCompare;
            }
            return x.GetNextActivateTime().CompareTo(y.GetNextActivateTime());
        });
        // Sets the row count after sorting so that the scroll's rows line up with the sorted list.
        this._chapterQuickScroll.SetContentLength(this._chaptersToDisplay.Count);
    }

    /// <summary>
    /// Called by the chapter scroll for each pooled row. Row indexes past the filtered list hide
    /// the row instead of binding data.
    /// </summary>
    private void HandleOnUpdateChapterScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItem)
    {
        ChapterData chapterData = null;
        if (rowIdx < this._chaptersToDisplay.Count)
        {
            chapterData = this._chaptersToDisplay[rowIdx];
        }
        if (chapterData != null)
        {
            AdventurePanelChapterScrollItem item = scrollItem as AdventurePanelChapterScrollItem;
            item.gameObject.SetActive(true);
            item.SetUI(this.SelectedWorld, chapterData);
        }
        else
        {
            scrollItem.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Works like the chapter version, but also passes the chapter and the current difficulty so
    /// that each row can render for that level.
    /// </summary>
    private void HandleOnUpdateStageScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItem)
    {
        if (rowIdx < this._stagesToDisplay.Count)
        {
            AdventurePanelStageScrollItem item = scrollItem as AdventurePanelStageScrollItem;
            item.gameObject.SetActive(true);
            item.SetUI(this._stagesToDisplay[rowIdx], this.SelectedChapter, this._selectedDifficulty);
        }
        else
        {
            scrollItem.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Checks run in a fixed order: not yet open, ended, then time-limited. Each early return
    /// leaves the panel on the chapter page with only a dialog shown.
    /// </summary>
    private void HandleChapterScrollItemOnClick(AdventurePanelChapterScrollItem scrollItem)
    {
        this.SelectedChapter = scrollItem.AssociatedChapterData;
        if (StageDataUtility.IsChapterCycleBeforeOpen(this.SelectedChapter))
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Closed", "This stage is not yet open...", "Ok", null, true, false);
            return;
        }
        else if (StageDataUtility.IsChapterCycleEnded(this.SelectedChapter))
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
            // Daily and weekly chapters reopen on their next cycle, so an ended cycle is reported
            // as not yet open. Other cycle types are reported as closed.
            if (this.SelectedChapter.CycleType == CycleTypeEnum.Daily || this.SelectedChapter.CycleType == CycleTypeEnum.Weekly)
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Closed", "This stage is not yet open...", "Ok", null, true, false);
            }
            else
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Closed", "This stage is closed...", "Ok", null, true, false);
            }
            return;
        }
        else if (this.SelectedChapter.IsLimitedTime)
        {
            bool hasTimerStarted;
            bool isTimerUp;
            int remainingSeconds;
            // Fills in whether the chapter's timer has started, whether it has run out, and the
            // seconds left.
            StageDataUtility.ProcessTimeLimitedEvent(this.SelectedWorld, this.SelectedChapter, out hasTimerStarted, out isTimerUp, out remainingSeconds);
            if (isTimerUp)
            {
                if (this.SelectedChapter.LimitedDurationResetCost > 0 && this.SelectedChapter.CycleType == CycleTypeEnum.Daily || this.SelectedChapter.CycleType == CycleTypeEnum.Weekly)
                {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Closed", string.Concat(new object[]
                    {
                        "This stage is closed. Would you like to unlock it for ",
                        this.SelectedChapter.LimitedDuration / 60,
                        " mins using ",
                        GameGlobals.UnlockChapterGem,
                        " Gems?"
                    }), "Ok", "Cancel", true, true);
                    // DialogPanel is shared, so these handlers are added here and both of them
                    // remove both subscriptions, whichever button is pressed.
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += new Action(this.HandleUnlockChapterUsingGemOkOnClick);
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += new Action(this.HandleUnlockChapterUsingGemCancelOnClick);
                }
                else
                {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Closed", "This stage is closed...", "Ok", null, true, false);
                }
                return;
            }
            // A timer that has not started yet only triggers an informational dialog. The code
            // then falls through and opens the stage page anyway.
            if (!hasTimerStarted)
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Limited Time Event", "This is a limited time event. Once you start a game, the event will close after " + this.SelectedChapter.LimitedDuration / 60 + " mins.", "Ok", null, true, false);
            }
        }
        // Difficulty is re-derived for the newly chosen chapter before filtering, because
        // FilterStagesToDisplay reads _selectedDifficulty.
        this.SetupDifficulty();
        this.FilterStagesToDisplay();
        this._stageQuickScroll.RefreshContent(true);
        // Passing false animates the slide to the stage page instead of jumping there.
        this.UpdateSelectionStateScroller(AdventurePanel.SelectionStateEnum.Stage, false);
        this._stageQuickScroll.SetContentLength(this.SelectedChapter.Stages.Length);
    }

    private void HandleUnlockChapterUsingGemOkOnClick()
    {
        // Both subscriptions are removed before anything else runs, so the shared dialog buttons
        // do not call back into this panel when the dialog is reused.
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= new Action(this.HandleUnlockChapterUsingGemOkOnClick);
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= new Action(this.HandleUnlockChapterUsingGemCancelOnClick);
        // The player's gem balance must at least equal LimitedDurationResetCost. Otherwise a
        // purchase prompt is chained, and its OK button opens the gem shop.
        if (this.SelectedChapter.LimitedDurationResetCost > PersistentDataController.Instance.User.Currencies.Gems)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(null, "You do not have sufficent gems. Would you like to buy some?", "Ok", "Cancel", true, true);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += new Action(this.HandleBuyGemOkOnClick);
            return;
        }
        // The reset is asynchronous. The callback reports success as a bool, and nothing happens
        // here on failure.
        UserDataService.Instance.ResetChapterLimitedDuration(this.SelectedWorld.Id, this.SelectedChapter.Id, delegate (bool obj)
        {
            if (obj)
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Duration reset!", "Event duration has been reset!", "Ok", null, true, false);
                // The chapter list is refreshed so that the row's timer text picks up the reset
                // duration.
                this._chapterQuickScroll.RefreshContent(true);
            }
        });
    }

    private void HandleUnlockChapterUsingGemCancelOnClick()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= new Action(this.HandleUnlockChapterUsingGemOkOnClick);
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= new Action(this.HandleUnlockChapterUsingGemCancelOnClick);
    }

    /// <summary>
    /// Opens the shop directly on its gem page.
    /// </summary>
    private void HandleBuyGemOkOnClick()
    {
        SolvaraMonoSingletonPanel<ShopPanel>.Instance.AnimateIn(0f);
        SolvaraMonoSingletonPanel<ShopPanel>.Instance.UpdateSelectionState(ShopPanel.SelectionStateEnum.Gems);
    }

    private void HandleScollItemStartSPBtnOnClick(AdventurePanelStageScrollItem scrollItem)
    {
        // Checks run in order: co-op-only chapters are refused first, then a full inventory. The
        // strict > lets a player start with units exactly equal to BoxSpace.
        if (this.SelectedChapter.ModeAllowed == MutiplayerModeType.MultiOnly)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Co Op Only", "This area can only be played in Co Op Mode. Team up with a friend and play together!", "Ok", null, true, false);
        }
        else if (PersistentDataController.Instance.User.Units.Count > PersistentDataController.Instance.User.Currencies.BoxSpace)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
            // The dialog's OK button is labelled "Units" and its Cancel button "Expand". The two
            // handlers below follow that mapping.
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Inventory full", "You have too many units. Please free your inventory or increase space.", "Units", "Expand", true, false);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += new Action(this.HandleFreeBoxSpaceOkOnClick);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += new Action(this.HandleFreeBoxSpaceCancelOnClick);
        }
        else
        {
            // The solo path fills in PreBattlePanel, then opens the friend list in
            // battle-selection mode rather than PreBattlePanel itself.
            this.SelectedStage = scrollItem.AssociatedStageData;
            SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.PanelState = PreBattlePanel.State.SelectingSPTeam;
            SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.WorldData = this.SelectedWorld;
            SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.ChapterData = this.SelectedChapter;
            SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.StageData = this.SelectedStage;
            SolvaraMonoSingletonPanel<FriendListPanel>.Instance.Mode = FriendListPanel.DisplayTypeEnum.SelectFriendForBattle;
            SolvaraMonoSingletonPanel<FriendListPanel>.Instance.AnimateIn(0f);
        }
    }

    /// <summary>
    /// Leads to the units panel, where the player can free space. Both dialog subscriptions are
    /// dropped first.
    /// </summary>
    private void HandleFreeBoxSpaceOkOnClick()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= new Action(this.HandleFreeBoxSpaceOkOnClick);
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= new Action(this.HandleFreeBoxSpaceCancelOnClick);
        SolvaraMonoSingletonPanel<UnitsPanel>.Instance.AnimateIn(0f);
    }

    /// <summary>
    /// The "Expand" choice; it opens the shop after dropping both dialog subscriptions.
    /// </summary>
    private void HandleFreeBoxSpaceCancelOnClick()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= new Action(this.HandleFreeBoxSpaceOkOnClick);
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= new Action(this.HandleFreeBoxSpaceCancelOnClick);
        SolvaraMonoSingletonPanel<ShopPanel>.Instance.AnimateIn(0f);
    }

    /// <summary>
    /// The co-op path skips the inventory check and the friend list, and opens PreBattlePanel
    /// directly in host-team selection.
    /// </summary>
    private void HandleStageCoOpBtnOnClick(AdventurePanelStageScrollItem scrollItem)
    {
        if (this.SelectedChapter.ModeAllowed == MutiplayerModeType.SingleOnly)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Solo Only", "This area can only be played in Single Player. You have to enter this challenge yourself!\nBe prepared!", "Ok", null, true, false);
        }
        else
        {
            this.SelectedStage = scrollItem.AssociatedStageData;
            SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.PanelState = PreBattlePanel.State.SelectingHostTeam;
            SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.WorldData = this.SelectedWorld;
            SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.ChapterData = this.SelectedChapter;
            SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.StageData = this.SelectedStage;
            SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.AnimateIn(0f);
        }
    }

    /// <summary>
    /// From the chapter page, Back closes the panel. From the stage page it returns to chapters,
    /// except for a world whose Type equals the enum's default value, which has no chapter page to
    /// return to.
    /// </summary>
    private void HandleBackBtnOnClick()
    {
        if (this._selectionState == AdventurePanel.SelectionStateEnum.Chapter)
        {
            this.AnimateOut(true);
        }
        else if (this._selectionState == AdventurePanel.SelectionStateEnum.Stage)
        {
            if (this.SelectedWorld.Type == default(WorldTypeEnum))
            {
                this.AnimateOut(true);
            }
            else
            {
                this.UpdateSelectionStateScroller(AdventurePanel.SelectionStateEnum.Chapter, false);
            }
        }
    }

    /// <summary>
    /// Stores the new state even when no motion follows, so SelectionState and Back behave
    /// correctly right away.
    /// </summary>
    private void UpdateSelectionStateScroller(AdventurePanel.SelectionStateEnum selectionState, bool immediate = false)
    {
        this._selectionState = selectionState;
        int index = (int)this._selectionState;
        if (immediate)
        {
            // The page offset is index × -1000 on x. Chapter sits at 0 and Stage at -1000, and y
            // and z are kept.
            this._selectionStateTransform.localPosition = new Vector3((float)index * -1000f, this._selectionStateTransform.localPosition.y, this._selectionStateTransform.localPosition.z);
            return;
        }
        // A running slide is destroyed first so that two tweens do not drive the same transform at
        // once.
        if (this._selectionStateTween != null && this._selectionStateTween.state == TweenState.Running)
        {
            this._selectionStateTween.destroy();
        }
        // Animates to the same target over 0.7 seconds with QuintOut easing.
        this._selectionStateTween = Go.to(this._selectionStateTransform, 0.7f, new TweenConfig().localPosition(new Vector3((float)index * -1000f, this._selectionStateTransform.localPosition.y, this._selectionStateTransform.localPosition.z), false).setEaseType(EaseType.QuintOut));
    }
}
