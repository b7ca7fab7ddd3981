/// <summary>
/// A chapter of a world and its stages, one list per difficulty level. Times are unix seconds:
/// a Daily or Weekly chapter opens every day or week from CreationTimestamp and closes
/// DeactivateTimeOffset seconds after each opening; a OneOff chapter opens at CreationTimestamp
/// and closes at DeactivateTimeOffset, taken as a time.
/// </summary>
[System.Serializable]
public class ChapterData
{
    public int Id;
    public string Name;
    public string Icon;
    public string DisplayImageUrl;
    public int SortPriority;
    public MutiplayerModeType ModeAllowed;

    public StageData[] Stages;
    // Difficulty levels above normal, played on StagesD2 to StagesD4.
    public int DifficultyLvls;
    public StageData[] StagesD2;
    public StageData[] StagesD3;
    public StageData[] StagesD4;

    public int CreationTimestamp;
    public CycleTypeEnum CycleType;
    public int DeactivateTimeOffset;
    public bool HideIfClosed;

    // Limited-time chapters close LimitedDuration seconds after the player first starts a game in
    // them; LimitedDurationResetCost gems reopen them.
    public bool IsLimitedTime;
    public int LimitedDuration;
    public int LimitedDurationResetCost;

    public int PromotionEndTime;
    public float CoinBonus;
    public float XPBonus;
    public float StaminaDiscount;

    private int CyclePeriod
    {
        get { return CycleType == CycleTypeEnum.Weekly ? 604800 : 86400; }
    }

    private bool IsCyclic
    {
        get { return CycleType == CycleTypeEnum.Daily || CycleType == CycleTypeEnum.Weekly; }
    }

    /// <summary>
    /// The start of the current cycle: the latest opening not after now, or the first opening
    /// while it is still ahead.
    /// </summary>
    public int GetActivateTime()
    {
        int now = SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;
        if (!IsCyclic || now < CreationTimestamp)
            return CreationTimestamp;
        return CreationTimestamp + (now - CreationTimestamp) / CyclePeriod * CyclePeriod;
    }

    /// <summary>
    /// The next opening after now; a chapter that opens only once gives its one opening.
    /// </summary>
    public int GetNextActivateTime()
    {
        int now = SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;
        if (!IsCyclic || now < CreationTimestamp)
            return CreationTimestamp;
        return GetActivateTime() + CyclePeriod;
    }

    /// <summary>
    /// The close of the current cycle; an Always chapter never closes.
    /// </summary>
    public int GetDeactivateTime()
    {
        if (CycleType == CycleTypeEnum.Always)
            return int.MaxValue;
        if (CycleType == CycleTypeEnum.OneOff)
            return DeactivateTimeOffset;
        return GetActivateTime() + DeactivateTimeOffset;
    }
}
