/*
 * Shows a 28-day login reward calendar as a 7-by-4 grid and claims at most one day's reward each
 * time the panel opens. AnimateIn builds the grid once from a template cell. It refills icons,
 * quantities and claimed marks when the user's calendar data object changes, and then calls
 * AutoClaimCalendarItem. The claim count in the user's CalendarRecords is shared state: it is
 * zeroed on a new month, decides which cells show as claimed, and after a claim picks the cell
 * that is animated and the number in the days label.
 */
using UnityEngine;

public class CalendarPanel : NonStackablePanel<CalendarPanel> {

    [SerializeField]tk2dTextMesh _monthTextMesh;
    [SerializeField]tk2dTextMesh _daysLoggedInTextMesh;
    [SerializeField]CalendarItem _itemTemplate;

    /// <summary>
    /// Set by the first pass through the setup block. While it is true, a changed calendar only
    /// refreshes the cells; the grid is not rebuilt and the back button is not hooked again.
    /// </summary>
    bool _isInitialised = false;


    /// <summary>
    /// Cached reference used to detect a new calendar object by reference, not by contents.
    /// </summary>
    CalendarData _calendarData = null;
    /// <summary>
    /// Cell 0 is the template itself. Cells 1 to 27 are clones made during the first setup.
    /// </summary>
    CalendarItem[] _calendarItems = new CalendarItem[28];



    public override void AnimateIn (float offset = 0)
    {
        base.AnimateIn (offset);

        bool isAutoClaimCalendar = false;

        if (_calendarData != SolvaraMonoSingleton<PersistentDataController>.Instance.User.FindCalendarRewards ())
        {
            _calendarData = SolvaraMonoSingleton<PersistentDataController>.Instance.User.FindCalendarRewards ();
            // A changed calendar on a panel that is already set up counts as a refresh. It skips
            // grid creation but reruns the cell fill below.
            isAutoClaimCalendar = (_isInitialised == false) ? false : true;

            //  onSwitchMonth
            if (Utility.UnixTimestampToDateTime (SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime).Year > 
                Utility.UnixTimestampToDateTime (SolvaraMonoSingleton<PersistentDataController>.Instance.User.CalendarRecords.LastCalendarCollectionTimestamp).Year
                || Utility.UnixTimestampToDateTime (SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime).Month > 
                Utility.UnixTimestampToDateTime (SolvaraMonoSingleton<PersistentDataController>.Instance.User.CalendarRecords.LastCalendarCollectionTimestamp).Month)
            {
                // The count is reset when the server year is later, or the server month number is
                // larger, than that of the last collection. For example, a March server date after
                // a February collection gives 3 > 2 and resets it.
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.CalendarRecords.NumOfCalendarCollectionThisMonth = 0;
            }
        }

        if (!_isInitialised || isAutoClaimCalendar)
        {
            _isInitialised = true;

            // With no calendar the panel animates out and stops here, so the label and grid code
            // below never read a null _calendarData.
            if (_calendarData == null)
            {
                AnimateOut(true);
                // On a first open this stays false, so the next open runs setup again.
                _isInitialised = isAutoClaimCalendar;
                return;
            }

            if (!isAutoClaimCalendar)
            {
                _backBtn.OnClick += HandleBackBtnOnClick;

                if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage == Language.Arabic)
                {
                    // For Arabic the days label is shifted 245 units left, once, during first
                    // setup.
                    _daysLoggedInTextMesh.transform.position = new Vector3 (_daysLoggedInTextMesh.transform.position.x - 245f, 
                                                                                  _daysLoggedInTextMesh.transform.position.y, 
                                                                                  _daysLoggedInTextMesh.transform.position.z);
                }

                _calendarItems [0] = _itemTemplate;

                for (int i = 1; i < 28; i++)
                {
                    // The column is i % 7 and the row is i / 7. For example, i = 9 gives column 2
                    // and row 1, so the clone sits 220 right of and 160 below the template.
                    GameObject itemObj = Instantiate (_itemTemplate.gameObject, new Vector3 (_itemTemplate.transform.position.x + ( i % 7 ) * 110, _itemTemplate.transform.position.y - ( i / 7 ) * 160, _itemTemplate.transform.position.z), Quaternion.identity) as GameObject;

                    _calendarItems [i] = itemObj.GetComponent<CalendarItem> ();
                    // Parenting clones under the template's parent keeps the whole grid moving
                    // together.
                    _calendarItems [i].transform.parent = _itemTemplate.transform.parent;

                }
            }

            _daysLoggedInTextMesh.text = SolvaraMonoSingleton<PersistentDataController>.Instance.User.CalendarRecords.NumOfCalendarCollectionThisMonth.ToString ();
            _monthTextMesh.text = Utility.MonthToString (_calendarData.Month);

            for (int i = 0; i < 28; i++)
            {
                // Unit rewards take their sprite from a per-unit collection, using Params[0] as
                // the sprite name. Other rewards use ItemIcon.
                if (_calendarData.CalendarReward [i].Reward.Type != RewardData.RewardTypeEnum.Unit)
                {
                    _calendarItems [i].IconSprite.SetSprite (_calendarData.CalendarReward [i].Reward.ItemIcon);
                }
                else
                {
                    tk2dSpriteCollectionData currentSprite = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit (_calendarData.CalendarReward [i].Reward.Params [0]);
                    _calendarItems [i].IconSprite.SetSprite (currentSprite, _calendarData.CalendarReward [i].Reward.Params [0].ToString ());
                }
                // A quantity of 1 is shown as an empty label.
                _calendarItems [i].QtyTextMesh.text = (_calendarData.CalendarReward [i].Reward.Qty > 1) ? _calendarData.CalendarReward [i].Reward.Qty.ToString () : string.Empty;

                //  overlay
                if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.CalendarRecords.NumOfCalendarCollectionThisMonth > i)
                {
                    // With a count of 3, cells 0 to 2 show the overlay and claimed label, and
                    // cells 3 to 27 hide both.
                    _calendarItems [i].Overlay.gameObject.SetActive (true);
                    _calendarItems [i].ClaimedTextMesh.gameObject.SetActive(true);
                }
                else
                {
                    _calendarItems [i].Overlay.gameObject.SetActive (false);
                    _calendarItems [i].ClaimedTextMesh.gameObject.SetActive(false);
                }
            }
        }

        // Runs on every open, even when the setup block was skipped.
        AutoClaimCalendarItem ();
    }

    /// <summary>
    /// Toggles only the overlays by claim count and leaves the claimed labels as they are.
    /// </summary>
    void UpdateOverlay ()
    {
        for (int i = 0; i < 28; i++)
        {
            //  overlay
            if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.CalendarRecords.NumOfCalendarCollectionThisMonth > i)
            {
                _calendarItems [i].Overlay.gameObject.SetActive (true);
            }
            else
            {
                _calendarItems [i].Overlay.gameObject.SetActive (false);
            }
        }
    }

    void HandleBackBtnOnClick ()
    {
        // Inside the main menu scene, closing goes through the bottom bar's home button instead of
        // animating this panel out directly.
        if (Application.loadedLevelName.Equals ("MainMenuScene", System.StringComparison.Ordinal))
        {
            SolvaraMonoSingleton<MainMenuBtmBar>.Instance.TriggerHomeBtn ();
        }
        else
        {
            AnimateOut (true);
        }
    }




    void AutoClaimCalendarItem ()
    {
        int serverTime = SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;

        // Claims only when fewer than 28 days are claimed and the server day is later than the day
        // of the last collection. Two opens on the same day therefore claim once.
        if(SolvaraMonoSingleton<PersistentDataController>.Instance.User.CalendarRecords.NumOfCalendarCollectionThisMonth < 28
        && Utility.UnixTimeToDay(serverTime) > Utility.UnixTimeToDay(SolvaraMonoSingleton<PersistentDataController>.Instance.User.CalendarRecords.LastCalendarCollectionTimestamp))
        {

            SolvaraMonoSingleton<UserDataService>.Instance.CollectCalendarReward(_calendarData.Id, Utility.UnixTimestampToDateTime(serverTime), 
               delegate {
                    // Animates the cell at count minus one, which is the day just claimed when the
                    // count has already been raised before this callback runs.
                    CalendarItem item = _calendarItems[SolvaraMonoSingleton<PersistentDataController>.Instance.User.CalendarRecords.NumOfCalendarCollectionThisMonth -1];

                    SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(item.Overlay.gameObject, 1.5f, 0, 0.4f);
                    item.Overlay.gameObject.SetActive(true);

                    // The claimed label appears at 0.5 s, scales to full size over 0.5 s, then
                    // shrinks to 0.4 after a further 0.3 s.
                    Go.to(item.ClaimedTextMesh, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dTextMeshScaleTweenProperty(new Vector3(1f, 1f, 1f))).setDelay(0.5f).setEaseType(EaseType.QuadIn)
                          .onComplete(delegate (AbstractTween a) { //  shrink
                            Go.to(item.ClaimedTextMesh, 0.7f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dTextMeshScaleTweenProperty(new Vector3(0.4f, 0.4f, 1f))).setDelay(0.3f).setEaseType(EaseType.QuadIn));
                          }).onStart(delegate (AbstractTween a) { 
                            SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(item.ClaimedTextMesh.gameObject, 0.3f, 0, 1f);
                            ((Component)item.ClaimedTextMesh).gameObject.SetActive(true); 
                          })
                   );


                    // Color is a struct captured by the closures. The first tween fades the label
                    // to alpha 0 after 0.7 s. The same variable, set back to alpha 1, then drives
                    // the fade back in.
                    Color color = _daysLoggedInTextMesh.color;
                    color.a = 0;
                    Go.to(_daysLoggedInTextMesh, 0.3f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dTextMeshColorTweenProperty(color)).setDelay(0.7f).setEaseType(EaseType.QuadIn)
                          .onComplete(delegate(AbstractTween a) {
                             // The new count is written while the label is invisible, so the
                             // number changes between the fade out and the fade in.
                             _daysLoggedInTextMesh.text = SolvaraMonoSingleton<PersistentDataController>.Instance.User.CalendarRecords.NumOfCalendarCollectionThisMonth.ToString();
                             color.a = 1f;
                             Go.to(_daysLoggedInTextMesh, 0.3f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dTextMeshColorTweenProperty(color)).setEaseType(EaseType.QuadOut));
                    }));
               });
        }
    }
}
