using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Rules of chapters and stages: when a chapter is open, how long a limited-time chapter lasts,
/// and what the player has cleared. Clears live in UserProgress.StagesCleared, stage key to
/// clear time (see StageClearKey).
/// </summary>
public static class StageDataUtility
{
    /// <summary>
    /// The StagesCleared key of a stage at a difficulty: the stage id at normal, else the id with
    /// "_D" and the level's list number, e.g. "1-2-3_D2" for hard.
    /// </summary>
    public static string StageClearKey(string stageId, int difficulty)
    {
        return difficulty == 0 ? stageId : stageId + "_D" + (difficulty + 1);
    }

    /// <summary>
    /// The timer of a limited-time chapter starts with the player's first game in the current
    /// cycle (UserData.LimitedDurationChapterStartTime, keyed "worldId-chapterId"). Until then the
    /// remaining time is the whole LimitedDuration; once it runs out it is 0.
    /// </summary>
    public static void ProcessTimeLimitedEvent(WorldData world, ChapterData chapter, out bool hasTimerStarted, out bool isTimerUp, out int remainingSeconds)
    {
        int startTime;
        Dictionary<string, int> startTimes = SolvaraMonoSingleton<PersistentDataController>.Instance.User.LimitedDurationChapterStartTime;
        hasTimerStarted = startTimes.TryGetValue(world.Id + "-" + chapter.Id, out startTime) && startTime >= chapter.GetActivateTime();
        if (!hasTimerStarted)
        {
            isTimerUp = false;
            remainingSeconds = chapter.LimitedDuration;
            return;
        }
        remainingSeconds = Mathf.Max(0, startTime + chapter.LimitedDuration - SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime);
        isTimerUp = remainingSeconds <= 0;
    }

    /// <summary>
    /// True before the chapter first opens; an Always chapter is never before its opening.
    /// </summary>
    public static bool IsChapterCycleBeforeOpen(ChapterData chapter)
    {
        return chapter.CycleType != CycleTypeEnum.Always && SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime < chapter.CreationTimestamp;
    }

    /// <summary>
    /// True once the current cycle has closed: for good for a OneOff chapter, until the next
    /// opening for a Daily or Weekly one.
    /// </summary>
    public static bool IsChapterCycleEnded(ChapterData chapter)
    {
        return !IsChapterCycleBeforeOpen(chapter) && SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime >= chapter.GetDeactivateTime();
    }

    public static bool IsChapterCycleOpen(ChapterData chapter)
    {
        return !IsChapterCycleBeforeOpen(chapter) && !IsChapterCycleEnded(chapter);
    }

    /// <summary>
    /// True when every stage of that difficulty's list is cleared. Only the levels below the
    /// hardest count (normal plus DifficultyLvls levels), since clearing one unlocks the next.
    /// </summary>
    public static bool IsChapterCleared(ChapterData chapter, int difficulty)
    {
        if (difficulty >= chapter.DifficultyLvls)
            return false;
        StageData[] stages = difficulty == 1 ? chapter.StagesD2 : difficulty == 2 ? chapter.StagesD3 : difficulty == 3 ? chapter.StagesD4 : chapter.Stages;
        if (stages == null || stages.Length == 0)
            return false;
        for (int i = 0; i < stages.Length; i++)
        {
            if (!IsStageCleared(stages[i], chapter.CreationTimestamp, difficulty))
                return false;
        }
        return true;
    }

    /// <summary>
    /// True when every listed stage has been cleared at the difficulty; no requirements means
    /// open.
    /// </summary>
    public static bool IsRequirementCleared(string[] requirements, int difficulty)
    {
        if (requirements == null)
            return true;
        Dictionary<string, int> cleared = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.StagesCleared;
        for (int i = 0; i < requirements.Length; i++)
        {
            if (!cleared.ContainsKey(StageClearKey(requirements[i], difficulty)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// A clear counts only if made since the chapter was (re)created.
    /// </summary>
    public static bool IsStageCleared(StageData stage, int chapterCreationTimestamp, int difficulty)
    {
        int clearTime;
        return SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.StagesCleared.TryGetValue(StageClearKey(stage.Id, difficulty), out clearTime)
            && clearTime >= chapterCreationTimestamp;
    }
}
