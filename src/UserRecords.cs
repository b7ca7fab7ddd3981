/*
 * Holds two groups of lifetime counters as plain serializable fields, each group created with its
 * owner so neither is null on a new object. The only logic keeps UnitsOwnedBefore sorted and free
 * of duplicates, which holds only while every addition goes through AddUnitsOwnBeforeIfNotExist.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The player's lifetime statistics: ServerUpdated is counted by the server and sent down,
/// ClientUpdated is counted by the game during battles.
/// </summary>
[Serializable]
public class UserRecords
{
    public ServerUpdatedRecords ServerUpdated = new ServerUpdatedRecords();
    public ClientUpdatedRecords ClientUpdated = new ClientUpdatedRecords();

    [Serializable]
    public class ServerUpdatedRecords
    {
        /// <summary>
        /// Unit numbers the player has ever owned, kept sorted for BinarySearch.
        /// </summary>
        public List<int> UnitsOwnedBefore = new List<int>();
        public int TotalUnitsEverOwned;
        public int UniqueDaysLoggedIn;
        public int LargestConsecLoginStreak;
        public int TotalCoinsGained;
        public int TotalCoinsUsed;
        public int CoinsFromSellingUnits;
        public int CoinsFromStages;
        public int TotalOrbsGained;
        public int TotalOrbsUsed;
        public int GemsFromStages;
        public int GemsUsedToSummonUnits;
        public int FireUnitsSummoned;
        public int FireUnitsCaptured;
        public int WaterUnitsSummoned;
        public int WaterUnitsCaptured;
        public int GrassUnitsSummoned;
        public int GrassUnitsCaptured;
        public int LightUnitsSummoned;
        public int LightUnitsCaptured;
        public int DarkUnitsSummoned;
        public int DarkUnitsCaptured;
        public int LevelUpFusions;
        public int UnitsFusedForLeveling;
        public int EvolveFusions;
        public int UnitsFusedForEvolution;
        public int AchievementsClaimed;
        public int ArenaStagesAttempted;
        public int CoopModeAttempted;

        /// <summary>
        /// Records the unit number as owned; false when it already was.
        /// </summary>
        public bool AddUnitsOwnBeforeIfNotExist(int unitNum)
        {
            // BinarySearch gives the match's index, or the bitwise complement of where the number
            // belongs. With [3, 7, 9] and 5 it returns ~1 = -2, so the insertion point is 1.
            int idx = UnitsOwnedBefore.BinarySearch(unitNum);
            // A non-negative index means the number is already recorded, so a duplicate leaves the
            // list unchanged.
            if (idx >= 0)
                return false;
            // Inserting at ~idx keeps the order, e.g. [3, 7, 9] plus 5 becomes [3, 5, 7, 9]. The
            // next search relies on that order.
            UnitsOwnedBefore.Insert(~idx, unitNum);
            return true;
        }
    }

    [Serializable]
    public class ClientUpdatedRecords
    {
        public int TotalUnitsDefeated;
        public int FireUnitsDefeated;
        public int WaterUnitsDefeated;
        public int GrassUnitsDefeated;
        public int LightUnitsDefeated;
        public int DarkUnitsDefeated;
        public int ActiveSkillActivations;
        public int OneTurnMostHits;
        public int OneTurnMostDamage;
        public int OneTurnMostRicochets;
        public int OneTurnMostUnitsCaptured;
        public int OneStageMostUnitsCaptured;
        public int OneStageMostFriendsActivated;
        public int OneStageMostGemRetries;
    }
}
