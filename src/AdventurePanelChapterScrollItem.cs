/*
 * Binds one pooled chapter row: its bonus label, its opening/closing timing text and its banner
 * image. The owning panel's scroll callback calls SetUI whenever the row is reused for another
 * chapter. The timing text and its two colours are picked from the chapter's cycle type and open
 * state, with a countdown for time-limited chapters built by GenerateTimeString.
 */
using System;
using UnityEngine;

public class AdventurePanelChapterScrollItem : SolvaraMonoBehaviour
{
    [SerializeField]
    private tk2dUIItem _btn;

    [SerializeField]
    private tk2dTextMesh _endingTimeTextMesh;

    [SerializeField]
    private tk2dTextMesh _bonusTestMesh;

    [SerializeField]
    private Renderer _renderer;

    /// <summary>
    /// Records which image this row is currently waiting for, so that a download finishing after
    /// the row has been rebound is ignored.
    /// </summary>
    private string _pendingImageUrl;

    public tk2dUIItem Btn
    {
        get
        {
            return this._btn;
        }
    }

    public ChapterData AssociatedChapterData
    {
        get;
        set;
    }

    /// <summary>
    /// Colour pairs for the timing text: blue-toned for not started, green for open, red for ended.
    /// Each pair feeds color and color2.
    /// </summary>
    private static Color _notStartedColor1 = SolvaraColor.Water1;

    private static Color _notStartedColor2 = SolvaraColor.Water2;

    private static Color _startedColor1 = SolvaraColor.Grass1;

    private static Color _startedColor2 = SolvaraColor.Green;

    private static Color _endedColor1 = SolvaraColor.Fire1;

    private static Color _endedColor2 = SolvaraColor.Red;

    /// <summary>
    /// Stores the chapter first, so the panel's click handler reads the chapter this row last
    /// displayed.
    /// </summary>
    public void SetUI(WorldData worldData, ChapterData chapterData)
    {
        this.AssociatedChapterData = chapterData;
        this.SetOpeningTiming(worldData, chapterData);
        // The bonus text only shows while PromotionEndTime is later than server time. Only the
        // first positive bonus shows, checked in the order coins, XP, stamina.
        if (chapterData.PromotionEndTime > SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp)
        {
            if (chapterData.CoinBonus > 0f)
            {
                // The bonus is shown as a total percentage. A CoinBonus of 0.5 gives (1 + 0.5) ×
                // 100 = 150, so "150% COINS".
                this._bonusTestMesh.text = ((1f + chapterData.CoinBonus) * 100f).ToString("###") + "% COINS";
            }
            else if (chapterData.XPBonus > 0f)
            {
                this._bonusTestMesh.text = ((1f + chapterData.XPBonus) * 100f).ToString("###") + "% EXP";
            }
            else if (chapterData.StaminaDiscount > 0f)
            {
                // A discount shows as the remaining share. A StaminaDiscount of 0.25 gives (1 -
                // 0.25) × 100 = 75, so "75% STAMINA".
                this._bonusTestMesh.text = ((1f - chapterData.StaminaDiscount) * 100f).ToString("###") + "% STAMINA";
            }
            else
            {
                this._bonusTestMesh.text = string.Empty;
            }
        }
        else
        {
            this._bonusTestMesh.text = string.Empty;
        }
        // The renderer stays hidden until a texture for the current URL arrives, so a reused row
        // never shows the previous chapter's image.
        this._renderer.enabled = false;
        this._pendingImageUrl = chapterData.DisplayImageUrl;
        SolvaraMonoSingleton<WorldDataService>.Instance.GetImageFromCacheOrDownload(chapterData.DisplayImageUrl, delegate (string url, Texture2D texture)
        {
            // The callback applies only a non-null texture and only when its URL still equals
            // _pendingImageUrl.
            if (texture != null && url == this._pendingImageUrl)
            {
                this._renderer.enabled = true;
                this._renderer.material.mainTexture = texture;
            }
        });
    }

    public void SetOpeningTiming(WorldData worldData, ChapterData chapterData)
    {
        CycleTypeEnum cycleType = chapterData.CycleType;
        // Always-open chapters show no timing text at all. Every other handled cycle type turns
        // the text on before filling it.
        if (cycleType == CycleTypeEnum.Always)
        {
            this._endingTimeTextMesh.gameObject.SetActive(false);
        }
        else if (cycleType == CycleTypeEnum.OneOff)
        {
            this._endingTimeTextMesh.gameObject.SetActive(true);
            // One-off chapters are checked in order: not yet open, ended, time-limited, then open
            // with a fixed end time.
            if (StageDataUtility.IsChapterCycleBeforeOpen(chapterData))
            {
                // Unix timestamps are converted to the device's local time before formatting.
                DateTime localTime = Utility.UnixTimestampToDateTime(chapterData.GetActivateTime()).ToLocalTime();
                this._endingTimeTextMesh.color = AdventurePanelChapterScrollItem._notStartedColor1;
                this._endingTimeTextMesh.color2 = AdventurePanelChapterScrollItem._notStartedColor2;
                this._endingTimeTextMesh.text = "Starts: " + localTime.ToString("ddd d MMM HH:mm");
            }
            else if (StageDataUtility.IsChapterCycleEnded(chapterData))
            {
                this._endingTimeTextMesh.color = AdventurePanelChapterScrollItem._endedColor1;
                this._endingTimeTextMesh.color2 = AdventurePanelChapterScrollItem._endedColor2;
                this._endingTimeTextMesh.text = "Closed...";
            }
            else if (chapterData.IsLimitedTime)
            {
                this.SetTimeLimitedTimingString(worldData, chapterData);
            }
            else
            {
                this._endingTimeTextMesh.color = AdventurePanelChapterScrollItem._startedColor1;
                this._endingTimeTextMesh.color2 = AdventurePanelChapterScrollItem._startedColor2;
                // The open one-off case shows its end from DeactivateTimeOffset. The daily and
                // weekly branch uses GetDeactivateTime.
                DateTime localTime2 = Utility.UnixTimestampToDateTime(chapterData.DeactivateTimeOffset).ToLocalTime();
                this._endingTimeTextMesh.text = "Ends: " + localTime2.ToString("ddd d MMM HH:mm");
            }
        }
        else if (cycleType == CycleTypeEnum.Weekly || cycleType == CycleTypeEnum.Daily)
        {
            this._endingTimeTextMesh.gameObject.SetActive(true);
            // Repeating chapters that are closed show the next time they open rather than a closed
            // state.
            if (!StageDataUtility.IsChapterCycleOpen(chapterData))
            {
                DateTime localTime3 = Utility.UnixTimestampToDateTime(chapterData.GetNextActivateTime()).ToLocalTime();
                this._endingTimeTextMesh.color = AdventurePanelChapterScrollItem._notStartedColor1;
                this._endingTimeTextMesh.color2 = AdventurePanelChapterScrollItem._notStartedColor2;
                this._endingTimeTextMesh.text = "Starts: " + localTime3.ToString("ddd d MMM HH:mm");
            }
            else if (chapterData.IsLimitedTime)
            {
                this.SetTimeLimitedTimingString(worldData, chapterData);
            }
            else
            {
                this._endingTimeTextMesh.color = AdventurePanelChapterScrollItem._startedColor1;
                this._endingTimeTextMesh.color2 = AdventurePanelChapterScrollItem._startedColor2;
                DateTime localTime4 = Utility.UnixTimestampToDateTime(chapterData.GetDeactivateTime()).ToLocalTime();
                this._endingTimeTextMesh.text = "Ends: " + localTime4.ToString("ddd d MMM HH:mm");
            }
        }
    }

    /// <summary>
    /// Three states: running with time left, timer up, or not yet started. The last shows the time
    /// limit instead of time remaining.
    /// </summary>
    private void SetTimeLimitedTimingString(WorldData worldData, ChapterData chapterData)
    {
        bool hasTimerStarted;
        bool isTimerUp;
        int remainingSeconds;
        StageDataUtility.ProcessTimeLimitedEvent(worldData, chapterData, out hasTimerStarted, out isTimerUp, out remainingSeconds);
        if (hasTimerStarted && !isTimerUp)
        {
            this._endingTimeTextMesh.color = AdventurePanelChapterScrollItem._startedColor1;
            this._endingTimeTextMesh.color2 = AdventurePanelChapterScrollItem._startedColor2;
            this._endingTimeTextMesh.text = this.GenerateTimeString(remainingSeconds) + " left!";
        }
        else if (isTimerUp)
        {
            this._endingTimeTextMesh.color = AdventurePanelChapterScrollItem._endedColor1;
            this._endingTimeTextMesh.color2 = AdventurePanelChapterScrollItem._endedColor2;
            this._endingTimeTextMesh.text = "Time Over!";
        }
        else
        {
            this._endingTimeTextMesh.color = AdventurePanelChapterScrollItem._startedColor1;
            this._endingTimeTextMesh.color2 = AdventurePanelChapterScrollItem._startedColor2;
            this._endingTimeTextMesh.text = "Time Limit: " + this.GenerateTimeString(remainingSeconds);
        }
    }

    /// <summary>
    /// Returns only the largest whole unit, rounded down. 90000 gives "1 day", 7200 gives "2
    /// hours", and 59 gives "0 min". Negative input returns an empty string.
    /// </summary>
    private string GenerateTimeString(int secs)
    {
        if (secs >= 0)
        {
            int days = secs / 86400;
            if (days > 0)
            {
                return string.Concat(new object[]
                {
                    days,
                    (days <= 1) ? " day" : " days"
                });
            }
            // This line is reached only when days is 0, so secs is below 86400 and hours falls
            // between 0 and 23.
            int hours = secs / 3600;
            if (hours > 0)
            {
                return string.Concat(new object[]
                {
                    hours,
                    (hours <= 1) ? " hour" : " hours"
                });
            }
            // mins is never negative here, so any input from 0 to 3599 ends in this branch.
            int mins = secs / 60;
            if (mins >= 0)
            {
                return string.Concat(new object[]
                {
                    mins,
                    (mins <= 1) ? " min" : " mins"
                });
            }
        }
        return string.Empty;
    }
}
