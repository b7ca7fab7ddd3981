/*
 * Serializable arena opponent record. Its level is derived from total Exp through UserProgress,
 * and its league is looked up against the ArenaService weekly reward tiers.
 */
using Newtonsoft.Json;

[System.Serializable]
public class ArenaOpponentData
{
    [JsonProperty("_id")]
    public string MongoId;
    public string Name;
    public int Exp;
    public int ArenaWins;

    public int Rank;
    public int Rating;

    public bool Defeated;

    public UserUnitData[] ArenaDefenseTeam;

    /// <summary>
    /// Returns only the level from UserProgress.CalculateCurLvlAndExp and drops the leftover
    /// experience that the call also fills in.
    /// </summary>
    public int CalculateCurLvl()
    {
        int level = 1;
        int leftoverExp = 0;
        UserProgress.CalculateCurLvlAndExp(Exp, ref level, ref leftoverExp);
        return level;
    }

    public int League
    {
        get
        {
            if (SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList == null)
                return 0;
            
            // Tiers are scanned from the last index down, and the first one whose requirements are
            // met is returned, so higher indices win. A ReqRank of 0 means no rank limit. Example:
            // Rank 50, Rating 1200, tiers {ReqRating,ReqRank} [{0,0},{1000,100},{1500,10}]: index
            // 2 fails on rating, index 1 passes, so the result is 1. A null list or no match gives
            // 0.
            for (int i = SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList.Count - 1; i >= 0; i--)
            {
                ArenaWeeklyRewards arenaGroup = SolvaraMonoSingleton<ArenaService>.Instance.ArenaWeeklyRewardsList[i];
                if ((Rank <= arenaGroup.ReqRank || arenaGroup.ReqRank == 0) && Rating >= arenaGroup.ReqRating)
                    return i;
            }
            return 0;
        }
    }
}
