/*
 * Shows the end-of-stage result panel and drives what happens after it. On defeat it lists the
 * earnings, shows rarity disks for captured units and offers revive or leave. On victory it starts
 * a coroutine chain that counts up gems and coins, fills the experience bar through any level-ups
 * and reveals captured units one at a time, while fireworks loop until the ok button is clicked.
 * AnimateIn seeds the level and experience fields from stored progression, and
 * ExpAnimationCoroutine then advances them. A small abstract base for title animations, which
 * hides its activation node on Start, closes the file.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Ixos;

public class StageEndPanel : StackablePanel<StageEndPanel>
{
    [SerializeField] GameObject _askForReviewPrefab;
    [SerializeField] GameObject _userLevelUpDialogPanelPrefab;
    [SerializeField] ShopPanel _shopPanelPrefab;

    [SerializeField] ParticleSystem _fireworksParticleSystem;
    [SerializeField] ParticleSystem _newUnitParticleSystem;
    [SerializeField] GameObject _victoryTitleGO;
    [SerializeField] Transform _victoryFlareTransform;
    [SerializeField] Transform _victoryFlare2Transform;
    [SerializeField] tk2dSprite _victoryTitleSprite;
    [SerializeField] GameObject _defeatTitleGO;
    [SerializeField] tk2dSprite _defeatTitleSprite;
    [SerializeField] tk2dTextMesh _stageAndChapterTextmesh;
    [SerializeField] tk2dTextMesh _coinsTextmesh;
    [SerializeField] tk2dTextMesh _gemsTextmesh;
    [SerializeField] tk2dTextMesh _expGainedTextmesh;
    [SerializeField] SolvaraProgressBar _playerExpProgressBar;
    [SerializeField] tk2dTextMesh _playerLvlTextmesh;
    [SerializeField] tk2dTextMesh _playerExpPercentTextmesh;
    [SerializeField] tk2dUIItem _bgBtn;
    [SerializeField] tk2dUIItem _okBtn;
    [SerializeField] tk2dTextMesh _reviveCostTextmesh;
    [SerializeField] tk2dUIItem _reviveBtn;
    [SerializeField] GameObject _waitForHostTextGO;
    [SerializeField] GameObject _forfeitTextGO;
    [SerializeField] Transform _capturedUnitsScrollTransform;
    [SerializeField] UIStageClearPanelUnitIcon _unitIconTemplate;

    [SerializeField] AudioClip _expIncreaseSfx;
    [SerializeField] AudioClip[] _fireworkSfxs;
    [SerializeField] AudioClip _captureNewUnitSfx;
    bool _isInitialised = false;
    /// <summary>
    /// Holds the icons built on the defeat path; AnimateIn destroys and clears them before building
    /// a new set, so repeated shows do not stack old icons.
    /// </summary>
    List<UIStageClearPanelUnitIcon> _unitIcons = new List<UIStageClearPanelUnitIcon>(8);
    /// <summary>
    /// Counts the successful revives made through this panel instance. The stored one-stage record
    /// is raised whenever this count passes it.
    /// </summary>
    int _oneStageMostGemRetries;
    
    /// <summary>
    /// The next three fields start from persisted progression in AnimateIn and are then advanced in
    /// place by ExpAnimationCoroutine. The experience value is a float so that small per-frame
    /// increments can add up.
    /// </summary>
    int _curLvl;
    int _expToLvl;
    float _curLvlExp;
    /// <summary>
    /// Set by the ok click; FireworksCoroutine checks it between bursts and ends its loop once it
    /// is true.
    /// </summary>
    bool _stopFireworks;


    #region Properties

    public bool IsGameWon { get; set; }

    #endregion


    #region Class Methods - START - END

    /// <summary>
    /// Prepares and shows the panel, picking the defeat or victory layout from team 1's current HP.
    /// </summary>
    public override void AnimateIn(float offset = 0)
    {
        // Calling this again while the panel is already showing does nothing, so the setup below
        // never runs twice for one display.
        if (_isShowing) return;
        // Hides every showing stacked panel and the current non-stacked panel, so the result panel
        // is the only one on screen.
        for (int i = 0; i < StackablePanelStacks.Stacks.Length; i++) if (StackablePanelStacks.Stacks[i] != null && StackablePanelStacks.Stacks[i].IsShowing) StackablePanelStacks.Stacks[i].AnimateOut(true);
        if (NonStackablePanelCurrentDisplay.CurrentDisplayedPanel) NonStackablePanelCurrentDisplay.CurrentDisplayedPanel.AnimateOut(true);

        base.AnimateIn(offset);

        // One-time setup. Running it again would add the "_Arabic" suffix to the title sprite
        // names a second time and subscribe each button handler twice.
        if (_isInitialised == false)
        {
            _isInitialised = true;
            

            if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage == Language.Arabic)
            {
                _victoryTitleSprite.SetSprite(_victoryTitleSprite.CurrentSprite.name + "_Arabic");
                _defeatTitleSprite.SetSprite(_defeatTitleSprite.CurrentSprite.name + "_Arabic");
            }

            _bgBtn.OnDown += HandleBgOnDown;
            _okBtn.OnClick += HandleOkBtnClicked;
            _reviveBtn.OnClick += HandleReviveOnClick;
            // The template stays hidden. Clones are made from it and activated one by one.
            _unitIconTemplate.gameObject.SetActive(false);
        }

        _curLvl = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.CalculateCurLvl();
        _expToLvl = UserProgress.ExpRequiredToReachNextLevel(_curLvl);
        _curLvlExp = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.CalculateCurLvlExp();
        _playerLvlTextmesh.text = "LV " + _curLvl;
        // At the level cap the bar is shown as full with a "MAX" label instead of a fraction.
        if (_curLvl >= GameGlobals.MaxUserLevel)
        {
            _playerExpProgressBar.Value = 1;
            _playerExpPercentTextmesh.text = "MAX";
        }
        else
        {
            // Fraction of the current level already earned. For example, 30 of 120 gives 0.25,
            // shown as "25.00%".
            _playerExpProgressBar.Value = _curLvlExp / (float)_expToLvl;
            _playerExpPercentTextmesh.text = _playerExpProgressBar.Value.ToString("0.00%");
        }

        if (CoreGameManager.Setup.StageData != null)
        {
            // The chapter name can hold a literal backslash-n sequence. It is replaced with a
            // space so that the only line break falls between chapter and stage.
            _stageAndChapterTextmesh.text = CoreGameManager.Setup.ChapterName.Replace("\\n", " ") + "\n" + CoreGameManager.Setup.StageData.Name;
        }

        for (int i = 0; i < _unitIcons.Count; i++) Destroy(_unitIcons[i].gameObject);
        _unitIcons.Clear();

        // HP at or below zero counts as defeat. HandleBgOnDown, HandleOkBtnClicked and the review
        // check all use the same test.
        if (SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP <= 0)
        {
            _defeatTitleGO.SetActive(true);
            _victoryTitleGO.SetActive(false);

            _coinsTextmesh.text = CoreGameManager.Earnings.CoinsEarned.ToString();
            _gemsTextmesh.text = CoreGameManager.Earnings.GemsEarned.ToString();

            for (int i = 0; i < CoreGameManager.Earnings.CapturedUnits.Count; i++)
            {
                UserUnitData userUnitData = CoreGameManager.Earnings.CapturedUnits[i];
                UnitData unitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(userUnitData.UnitNum);
                UIStageClearPanelUnitIcon icon = Instantiate(_unitIconTemplate) as UIStageClearPanelUnitIcon;
                // Lays icons out four to a row, 180 units apart. For i = 5: x = 1*180 - 270 = -90
                // and y = 1*180 - 80 = 100, so on this path later rows sit higher.
                Vector3 pos = new Vector3(i % 4 * 180f - 270, i / 4 * 180f - 80, -1);
                icon.transform.parent = _unitIconTemplate.transform.parent;
                icon.transform.localPosition = pos;
                icon.Disk.SetSprite("discSmall" + GameGlobals.UnitRarityToDiskSpriteNumber(unitData.Rarity));
                // Only the rarity disk is shown here; the unit picture stays hidden.
                icon.Icon.gameObject.SetActive(false);
                icon.gameObject.SetActive(true);
                _unitIcons.Add(icon);
            }

            _forfeitTextGO.gameObject.SetActive(true);
            // A player with an index above zero gets neither revive nor ok. Only the wait-for-host
            // text is shown.
            if (CoreGameManager.Setup.PlayerIdx > 0)
            {
                _waitForHostTextGO.gameObject.SetActive(true);
                _reviveBtn.gameObject.SetActive(false);
                _okBtn.gameObject.SetActive(false);
            }
            else
            {
                _waitForHostTextGO.gameObject.SetActive(false);
                // The cost depends on how many revives this game has already used, read from
                // ReviveCount.
                _reviveCostTextmesh.text = GameGlobals.ReviveCost(CoreGameManager.Setup.ReviveCount.Value).ToString();
                _reviveBtn.gameObject.SetActive(true);
                _okBtn.gameObject.SetActive(true);
            }
        }
        else
        {
            _defeatTitleGO.SetActive(false);
            _victoryTitleGO.SetActive(true);
            // Both flares spin forever in opposite directions, taking 20 seconds per turn; -1
            // iterations means endless repeats.
            Go.to(_victoryFlareTransform, 20, new TweenConfig().localRotation(new Vector3(0, 0, -360), false).setIterations(-1));
            Go.to(_victoryFlare2Transform, 20, new TweenConfig().localRotation(new Vector3(0, 0, 360), false).setIterations(-1));

            // With the revive button hidden, the ok button is moved to the horizontal centre.
            Vector3 pos = _okBtn.transform.localPosition;
            pos.x = 0;
            _okBtn.transform.localPosition = pos;
            _reviveBtn.gameObject.SetActive(false);
            _forfeitTextGO.gameObject.SetActive(false);
            _waitForHostTextGO.gameObject.SetActive(false);
            StartCoroutine(StartVictoryAnimationCoroutine());
        }
    }


    /// <summary>
    /// Tapping the background doubles game speed so the victory animation plays faster. It is
    /// ignored on defeat, once the ok button is visible, and while the panel is hidden.
    /// </summary>
    void HandleBgOnDown()
    {
        if (SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP <= 0) return;
        if (_okBtn.gameObject.activeSelf) return;
        if (!_isShowing) return;

        Time.timeScale = 2f;
    }


    void HandleOkBtnClicked()
    {
        _okBtn.enabled = false; // to prevent double click
        
        // Puts speed back to normal in case a background tap doubled it, and ends the fireworks
        // loop.
        Time.timeScale = 1f;
        _stopFireworks = true;

        if (SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP > 0)
        {
            // After a tutorial demo game, the saved game is cleared and Earnings and Setup are
            // replaced with fresh objects before leaving, so nothing from the demo carries over.
            if (CoreGameTutorialManager.RunDemoGame == false)
            {
                // When the brought friend is a stranger, their detail panel opens with add-friend
                // enabled. The coroutine below waits for that panel to close before going on.
                if (CoreGameManager.Setup.FriendBrought != null && CoreGameManager.Setup.IsFriendBroughtStranger)
                {
                    SolvaraMonoSingletonPanel<FriendDetailPanel>.Instance.AllowAddFriend = true;
                    SolvaraMonoSingletonPanel<FriendDetailPanel>.Instance.FriendDataToDisplay = CoreGameManager.Setup.FriendBrought;
                    SolvaraMonoSingletonPanel<FriendDetailPanel>.Instance.AnimateIn(0f);
                }
                StartCoroutine(WaitForFriendDetailPanelAndSubmitGameBeforeLeavingGameCoroutine());
            }
            else
            {
                SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame = null;
                SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
                CoreGameManager.Earnings = new CoreGameEarnings();
                CoreGameManager.Setup = new CoreGameSetup();
                SolvaraMonoSingleton<CoreGameManager>.Instance.LeaveGame();
            }
        }
        else
        {
            // On defeat, a coop game first reports game over to the network with true. The game is
            // then recorded as incomplete before leaving.
            if (CoreGameManager.Setup.GameMode == GameModeEnum.Coop) SolvaraMonoSingleton<CoreGameNetworkController>.Instance.HandleGameOver(true);
            SolvaraMonoSingleton<UserDataService>.Instance.IncompleteGame(CoreGameManager.Setup, CoreGameManager.Earnings); // invalidate use of stamina etc
            SolvaraMonoSingleton<CoreGameManager>.Instance.LeaveGame();
        }
    }


    /// <summary>
    /// Drops the revive subscription, but only when a ShopService reference exists.
    /// </summary>
    protected override void OnDestroy()
    {
        if (SolvaraMonoSingleton<ShopService>.Reference) SolvaraMonoSingleton<ShopService>.Instance.OnReviveTeamComplete -= HandleOnReviveTeamComplete;
        base.OnDestroy();
    }
    
    
    void HandleReviveOnClick()
    {
        // Compares current gems against the cost of the next revive. When gems fall short, a
        // purchase prompt opens instead.
        if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Gems >= GameGlobals.ReviveCost(CoreGameManager.Setup.ReviveCount.Value))
        {
            // Removing before adding keeps exactly one subscription, even after several taps on
            // revive.
            SolvaraMonoSingleton<ShopService>.Instance.OnReviveTeamComplete -= HandleOnReviveTeamComplete;
            SolvaraMonoSingleton<ShopService>.Instance.OnReviveTeamComplete += HandleOnReviveTeamComplete;
            SolvaraMonoSingleton<ShopService>.Instance.ReviveTeam(CoreGameManager.Setup);
        }
        else
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(null, "You have insufficent gems. Do you wish to purchase some?", "Ok", "Cancel", true, true);
            // Removing before adding keeps one subscription if the dialog is shown again before it
            // closes; closing it drops every handler.
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleOpenGemShopOkOnClick;
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleOpenGemShopOkOnClick;
        }
    }
    
    /// <summary>
    /// Creates the shop panel on first use and hooks its back button only at creation, then opens
    /// it on the gems section.
    /// </summary>
    void HandleOpenGemShopOkOnClick()
    {
        if (!SolvaraMonoSingletonPanel<ShopPanel>.Reference)
        {
            Instantiate(_shopPanelPrefab);
            SolvaraMonoSingletonPanel<ShopPanel>.Instance.BackBtn.OnClick += HandleShopPanelBackBtnOnClick;
        }
        SolvaraMonoSingletonPanel<ShopPanel>.Instance.AnimateIn(-700);
        SolvaraMonoSingletonPanel<ShopPanel>.Instance.UpdateSelectionState(ShopPanel.SelectionStateEnum.Gems);
    }

    void HandleShopPanelBackBtnOnClick()
    {
        SolvaraMonoSingletonPanel<ShopPanel>.Instance.AnimateOut(true);
    }


    /// <summary>
    /// Result callback from ShopService.ReviveTeam.
    /// </summary>
    void HandleOnReviveTeamComplete(bool success, string msg)
    {
        if (success)
        {
            // Increasing the count here raises the cost that the next revive will show.
            CoreGameManager.Setup.ReviveCount.Value++;
            // Team HP is restored to its maximum only after a 0.35-second delay, and the revive
            // title is shown then. Meanwhile the panel animates out.
            ContinuationManager.Add(0.35f, () =>
            {
                SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP = SolvaraMonoSingleton<CoreGameManager>.Instance.Team1MaxHP;
                SolvaraMonoSingleton<UITurnTitleController>.Instance.ShowGameRevive();

            });

            // A coop game reports game over to the network with false, the opposite of the defeat
            // path in HandleOkBtnClicked.
            if (CoreGameManager.Setup.GameMode == GameModeEnum.Coop) SolvaraMonoSingleton<CoreGameNetworkController>.Instance.HandleGameOver(false);
            AnimateOut(true);

            _oneStageMostGemRetries++;
            if (_oneStageMostGemRetries > SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.OneStageMostGemRetries)
            {
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ClientUpdated.OneStageMostGemRetries = _oneStageMostGemRetries;
            }
        }
        else
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", "Sorry we have encountered an error. Please try again or contact customer support!", "Ok", null, true, false);
        }
    }
    
    /// <summary>
    /// Runs the steps that come before leaving a won game. It waits for any stranger-friend panel
    /// to close. It then shows the review prompt when the team survived, the player's level is
    /// above 8 and the prompt's hibernate timestamp is earlier than the server time, and waits for
    /// that prompt too. Only then does it leave.
    /// </summary>
    IEnumerator WaitForFriendDetailPanelAndSubmitGameBeforeLeavingGameCoroutine()
    {
        if (CoreGameManager.Setup.FriendBrought != null && CoreGameManager.Setup.IsFriendBroughtStranger)
        {
            while (SolvaraMonoSingletonPanel<FriendDetailPanel>.Instance.IsShowing) yield return null;
        }

        if (SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP > 0 && SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.CalculateCurLvl() > 8 &&
            SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.AskForReviewHibernateTimestamp < SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp)
        {
            Instantiate(_askForReviewPrefab);
            SolvaraMonoSingletonPanel<AskForReviewPanel>.Instance.AnimateIn(0f);
            while (SolvaraMonoSingletonPanel<AskForReviewPanel>.Instance.IsShowing) yield return null;
        }

        SolvaraMonoSingleton<CoreGameManager>.Instance.LeaveGame();
    }

    
    
    

    

    /// <summary>
    /// Victory sequence. The ok button stays hidden until every step has finished, and each step
    /// waits about 0.5 seconds after the one before.
    /// </summary>
    IEnumerator StartVictoryAnimationCoroutine()
    {
        _okBtn.gameObject.SetActive(false);

        StartCoroutine(FireworksCoroutine());

        if (CoreGameManager.Setup.StageData != null)
        {
            _stageAndChapterTextmesh.text = CoreGameManager.Setup.ChapterName.Replace("\\n", " ") + "\n" + CoreGameManager.Setup.StageData.Name;
        }
        else
        {
            // Replaces any chapter text left over from AnimateIn when there is no stage data.
            _stageAndChapterTextmesh.text = "Congratulations!";
        }
        
        yield return new WaitForSeconds(0.5f);

        if (CoreGameManager.Earnings.GemsEarned > 0)
        {
            // Gems and coins count up only when above zero. Those count-ups run alongside the
            // sequence instead of blocking it.
            StartCoroutine(AnimateTextmeshToValueCoroutine(_gemsTextmesh, CoreGameManager.Earnings.GemsEarned, 1));
            yield return new WaitForSeconds(0.5f);
        }

        if (CoreGameManager.Earnings.CoinsEarned > 0)
        {
            StartCoroutine(AnimateTextmeshToValueCoroutine(_coinsTextmesh, CoreGameManager.Earnings.CoinsEarned, 1));
            yield return new WaitForSeconds(0.5f);
        }

        // Waiting on this nested coroutine pauses the sequence for the whole experience fill,
        // including any level-up dialogs.
        if (CoreGameManager.Earnings.PlayerExpEarned > 0) yield return StartCoroutine(ExpAnimationCoroutine());

        for (int i = 0; i < CoreGameManager.Earnings.CapturedUnits.Count; i++)
        {
            // The first two rows of four fit in view. From the ninth unit on, each new row (i = 8,
            // 12, ...) waits half a second, then scrolls the container up by 180 units relative to
            // where it is.
            if (i >= 8 && i % 4 == 0)
            {
                yield return new WaitForSeconds(0.5f);
                Go.to(_capturedUnitsScrollTransform, 0.5f, new TweenConfig().localPosition(new Vector3(0, 180f, 0), true).setEaseType(EaseType.QuintOut));
            }

            UserUnitData userUnitData = CoreGameManager.Earnings.CapturedUnits[i];
            UnitData gameUnitData = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(userUnitData.UnitNum);
            UIStageClearPanelUnitIcon icon = Instantiate(_unitIconTemplate) as UIStageClearPanelUnitIcon;
            // For i = 5, C# integer division gives -5/4 = -1, so y = -180 - 80 = -260. On this
            // path later rows go downward, which the upward scroll above brings into view.
            Vector3 pos = new Vector3(i % 4 * 180f - 270, -i / 4 * 180f - 80, -1);
            icon.transform.parent = _unitIconTemplate.transform.parent;
            icon.transform.localPosition = pos;
            icon.Disk.SetSprite("discSmall" + GameGlobals.UnitRarityToDiskSpriteNumber(gameUnitData.Rarity));

            tk2dSpriteCollectionData spriteCol = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(userUnitData.UnitNum);
            icon.Icon.SetSprite(spriteCol, userUnitData.UnitNum.ToString());

            // The total-owned count goes up for every captured unit. The Add call reports whether
            // this unit number was never owned before, and that decides the new-unit effects and
            // the description panel.
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.TotalUnitsEverOwned++;
            bool isNewUnit = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.AddUnitsOwnBeforeIfNotExist(userUnitData.UnitNum);
            yield return StartCoroutine(AnimateIconCoroutine(icon, isNewUnit));
            if (isNewUnit)
            {
                yield return new WaitForSeconds(0.5f);
                SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.BackBtnPanelToCall = null;
                SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.DisplayMode = UnitDescriptionPanel.DisplayModeEnum.ShowUserUnit;
                SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.UserUnitToShow = userUnitData;
                // For a new unit, its description panel opens, with sharing enabled only after the
                // demo game. The sequence waits until the panel closes.
                SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.AnimateIn(-700f);

                if (SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.WentThroughDemoGame)
                {
                    SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.ShowShareBtn = true;
                }

                while (SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.IsShowing) yield return null;
                yield return new WaitForSeconds(0.5f);
            }
        }

        // Normal speed is restored and one frame passes before the ok button appears, which also
        // ends the background speed-up.
        Time.timeScale = 1f;
        yield return null;
        _okBtn.gameObject.SetActive(true);
    }


    /// <summary>
    /// Fires volleys until _stopFireworks is set. Each volley has 3 to 5 bursts, because Unity's
    /// integer Random.Range excludes the upper bound. Bursts land at random spots 0.5 to 0.7
    /// seconds apart, with a 1 to 1.5 second pause between volleys.
    /// </summary>
    IEnumerator FireworksCoroutine()
    {
        Vector3 pos = _fireworksParticleSystem.transform.localPosition;
        int audioClipCurIdx = 0;
        while (!_stopFireworks)
        {
            int bursts = UnityEngine.Random.Range(3, 6);
            for (int i = 0; i < bursts && !_stopFireworks; i++)
            {
                pos.x = UnityEngine.Random.Range(-400f, 400f);
                pos.y = UnityEngine.Random.Range(-550f, 550f);
                _fireworksParticleSystem.transform.localPosition = pos;
                _fireworksParticleSystem.Play();

                // Goes through the firework sounds in turn, starting again at the first clip after
                // the last.
                if (audioClipCurIdx >= _fireworkSfxs.Length) audioClipCurIdx = 0;
                tk2dUIAudioManager.Instance.Play(_fireworkSfxs[audioClipCurIdx]);
                audioClipCurIdx++;

                yield return new WaitForSeconds(UnityEngine.Random.Range(0.5f, 0.7f));
            }
            yield return new WaitForSeconds(UnityEngine.Random.Range(1f, 1.5f));
        }
    }


    /// <summary>
    /// Counts a text mesh up to value over duration seconds. Each frame moves val toward value by
    /// t/duration of the remaining gap, which starts fast and slows down. With duration 1 and
    /// 0.1-second frames, val goes 0.1v, then 0.28v, and so on. On the final frame t/duration is at
    /// least 1, so Lerp lands exactly on value.
    /// </summary>
    IEnumerator AnimateTextmeshToValueCoroutine(tk2dTextMesh textmesh, int value, float duration)
    {
        float t = 0;
        float val = 0;
        float lastTimePlayedExpUpSound = 0;
        while (t < duration)
        {
            // The tick sound restarts only after the previous one has had time to finish.
            if (Time.time - lastTimePlayedExpUpSound > _expIncreaseSfx.length)
            {
                tk2dUIAudioManager.Instance.Play(_expIncreaseSfx);
                lastTimePlayedExpUpSound = Time.time;
            }
            t += Time.deltaTime;
            val = Mathf.Lerp(val, value, t / duration);
            textmesh.text = Mathf.RoundToInt(val).ToString();
            yield return null;
        }
    }


    /// <summary>
    /// Reveals one captured unit. The disk fades in over 0.7 seconds, scales up and bounces down
    /// from 40 units above. Smoke plays next. After another 0.1 seconds the optional "new" label
    /// and effects appear, and the unit picture grows to 1.5 times its size while fading in.
    /// </summary>
    IEnumerator AnimateIconCoroutine(UIStageClearPanelUnitIcon icon, bool showNewText)
    {
        icon.gameObject.SetActive(true);
        icon.Icon.color = new Color(1, 1, 1, 0);
        icon.Icon.scale = Vector3.zero;

        icon.Disk.color = new Color(1, 1, 1, 0);
        icon.LowerTextMesh.gameObject.SetActive(false);
        icon.Disk.gameObject.SetActive(true);
        Go.to(icon.Disk, 0.7f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(Color.white)));
        Go.to(icon.Disk, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteScaleTweenProperty(Vector3.one, false)).setEaseType(EaseType.QuintOut));
        Go.from(icon.Disk.transform, 0.5f, new TweenConfig().localPosition(new Vector3(0, 40f, 0), true).setEaseType(EaseType.BounceOut));

        yield return new WaitForSeconds(0.7f);
        icon.ParticleSmoke.Play();

        yield return new WaitForSeconds(0.1f);
        if (showNewText)
        {
            icon.LowerTextMesh.gameObject.SetActive(true);

            Vector3 pos = icon.Disk.transform.position;
            // Moves the shared new-unit particle system onto this disk but keeps its own depth.
            pos.z = _newUnitParticleSystem.transform.position.z;
            _newUnitParticleSystem.transform.position = pos;
            _newUnitParticleSystem.Play();
            tk2dUIAudioManager.Instance.Play(_captureNewUnitSfx);
        }
        icon.Icon.gameObject.SetActive(true);
        Go.to(icon.Icon, 0.3f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteScaleTweenProperty(new Vector3(1.5f, 1.5f, 1), false)).setEaseType(EaseType.QuintIn));
        Go.to(icon.Icon, 0.3f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(Color.white)));
    }


    /// <summary>
    /// Fills the experience bar with the experience earned this game. It takes 1.5 seconds
    /// normally, 0.5 seconds for 10 or less, and 0 at the level cap.
    /// </summary>
    IEnumerator ExpAnimationCoroutine()
    {
        float t = 0;

        float totalT = 1.5f;
        
        if (CoreGameManager.Earnings.PlayerExpEarned <= 10) totalT = 0.5f;
        if (_curLvl >= GameGlobals.MaxUserLevel) totalT = 0;

        _playerLvlTextmesh.text = "LV " + _curLvl;

        float lerpedValue = 0;
        float prevLerpedValue = 0;
        float lastTimePlayedExpUpSound = 0;
        
        // With totalT at 0, the first pass makes t positive, so t/totalT is infinite and Lerp
        // clamps to the full amount. The body therefore runs once and then the loop ends.
        while (t <= totalT)
        {
            t += Time.deltaTime;

            // lerpedValue is the total shown so far. Only the difference from the last frame is
            // added, so _curLvlExp grows by exactly the experience earned over the whole loop.
            lerpedValue = Mathf.Lerp(0, CoreGameManager.Earnings.PlayerExpEarned, t / totalT);
            _curLvlExp += lerpedValue - prevLerpedValue;
            prevLerpedValue = lerpedValue;

            if (_curLvl < GameGlobals.MaxUserLevel)
            {
                float progressBarPercent = _curLvlExp / (float)_expToLvl;
                _playerExpProgressBar.Value = progressBarPercent;
                // The text is clamped because the fraction can go past 1 until the level-up step
                // below subtracts the requirement.
                _playerExpPercentTextmesh.text = Mathf.Clamp01(progressBarPercent).ToString("0.00%");
            }
            else
            {
                _playerExpProgressBar.Value = 1;
                _playerExpPercentTextmesh.text = "MAX";
            }

            _expGainedTextmesh.text = lerpedValue.ToString("n0");
            
            if (CoreGameManager.Earnings.PlayerExpEarned > 0 && Time.time - lastTimePlayedExpUpSound > _expIncreaseSfx.length)
            {
                tk2dUIAudioManager.Instance.Play(_expIncreaseSfx);
                lastTimePlayedExpUpSound = Time.time;
            }

            // Handles one level per frame and carries the excess over. With 100 required and 130
            // held, the level goes up and 30 remains against the new requirement. A bigger surplus
            // produces more level-ups on the frames that follow.
            if (_expToLvl <= _curLvlExp && _curLvl < GameGlobals.MaxUserLevel)
            {
                _curLvl++;
                _curLvlExp -= _expToLvl;
                _expToLvl = UserProgress.ExpRequiredToReachNextLevel(_curLvl);
                _playerLvlTextmesh.text = "LV " + _curLvl;

                StringBuilder sb = new StringBuilder(128);
                sb.Append("You are now level " + _curLvl + "!");
                sb.Append("\n\nStamina is refreshed!");

                var costGain = UserData.CalculateTeamCost(_curLvl) - UserData.CalculateTeamCost(_curLvl - 1);
                if (costGain > 0)
                {
                    sb.Append("\nTeam cost +" + costGain + "!");
                }

                var staminaGain = UserCurrencies.GetMaxStaminaAtLvl(_curLvl) - SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Stamina;
                if (staminaGain > 0)
                {
                    sb.Append("\nStamina +" + staminaGain + "!");
                }

                // Creates the level-up dialog if it is absent and resets speed to normal so the
                // dialog does not run doubled. While the dialog is open, t stops advancing, so the
                // fill pauses and then resumes half a second after it closes.
                if (SolvaraMonoSingletonPanel<UserLevelUpDialogPanel>.Reference == null) Instantiate(_userLevelUpDialogPanelPrefab);
                Time.timeScale = 1f;
                SolvaraMonoSingletonPanel<UserLevelUpDialogPanel>.Instance.NewLevel = _curLvl;
                SolvaraMonoSingletonPanel<UserLevelUpDialogPanel>.Instance.AnimateIn(0f);
                
                while (SolvaraMonoSingletonPanel<UserLevelUpDialogPanel>.Instance.IsShowing) yield return null;
                yield return new WaitForSeconds(0.5f);
            }

            yield return null;
        }
    }

    #endregion
}

/// <summary>
/// Base for title animations. Start hides the activation node, and subclasses provide Activate.
/// </summary>
public abstract class BaseTitleAnimation : SolvaraMonoBehaviour
{
    [SerializeField]
    protected GameObject _activationNodeGO = null;

    void Start()
    {
        _activationNodeGO.SetActive(false);
    }

    /// <summary>
    /// Returns the running coroutine so callers can wait on it; onComplete is optional.
    /// </summary>
    public abstract Coroutine Activate(Action onComplete = null);
}
