/*
 * Holds one player's account state as serialised with Newtonsoft.Json and answers questions about
 * it: which calendar reward set applies this month, which units sit in which of three four-slot
 * teams, the team cost cap for a level, and a promo code from the referral id. Team lookups
 * resolve the unit id strings in TeamData against the Units list. Several helpers read TeamData,
 * Units and UserPref through PersistentDataController's User rather than this object's own fields,
 * so they answer for that user whatever instance they are called on. Sorting writes the chosen
 * filter to preferences and reorders that user's Units in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
public class UserData
{
    /// <summary>
    /// Mapped to the JSON key "_id". This id string is what TeamData stores and what the by-time
    /// sort orders on.
    /// </summary>
    [JsonProperty(PropertyName = "_id")]
    public string MongoId;
    public string Name;
    public string FacebookId;
    public int GoPlayId;
    public Language PreferredLanguage;
    
    public UserCurrencies Currencies = new UserCurrencies();
    public UserProgress Progression = new UserProgress();
    public UserRecords Records = new UserRecords();
    public UserUnitData LeaderUnit = null;
    public int ActiveTeamIndex;
    public int FriendLimit;
    /// <summary>
    /// Three teams of four slots, each slot holding a unit id, with null marking an empty slot. The
    /// loops below hard-code these counts of 3 and 4.
    /// </summary>
    public string[][] TeamData = new string[][] { new string[4], new string[4], new string[4] };
    public int ConsecDaysLoggedIn = 0;
    public int LastLoginTime = 0;
    public int ReferralCount = 0;
    
    public List<UserUnitData> Units = new List<UserUnitData>();
    public UserFriends Friends = new UserFriends();
    public List<FriendData> Strangers = new List<FriendData>();
    public List<string> LockedUnits = new List<string>();
    public List<MailData> Mail = new List<MailData>();
    public List<MissionData> DailyMissions = new List<MissionData>();
    public List<MissionData> LifetimeMissions = new List<MissionData>();
    public List<EventMissionData> EventMissions = new List<EventMissionData>();
    
    public int LastPlayedWorld = 1;
    public int LastPlayedChapter = 1;
    public string ReferralId = "0";
    public bool UsedPromoCode = true;
    public bool DisplayPromoCodeNode = true;
    public bool DisableDuel = false;

	public int MaxChatChannel = 10;
	public Dictionary<string,int> ChatBlockDict = new Dictionary<string, int>();

    public Dictionary<string, int> FbFriendInviteTimestamp = new Dictionary<string, int>();
    public IAPRecords IAPRecords = new IAPRecords();
    public Dictionary<string, int> LimitedDurationChapterStartTime = new Dictionary<string, int>();
    public Dictionary<string, ValorShopPurchaseRecord> ValorShopPurchases = new Dictionary<string, ValorShopPurchaseRecord>();

    public int RestartVersion;
    public int CreationTime = 0;
    public int ArenaVictoryAura;
    public int ArenaVictoryAuraExpiry;

    public CalendarRecords CalendarRecords = new CalendarRecords();
    /// <summary>
    /// Looks for the reward set whose Id is the server date's year and month joined by a dash, with
    /// no zero padding of the month. An exact match ends the search. Otherwise the last "0-0" entry
    /// seen is the fallback, and null comes back when neither exists.
    /// </summary>
    public CalendarData FindCalendarRewards()
    {
        CalendarData calendarRewards = null;

        DateTime now = Utility.UnixTimestampToDateTime(SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime);
        string monthString = now.Year + "-" + now.Month;

        for (int i = 0; i < CalendarRecords.CalendarRewards.Length; i++)
        {
            if (CalendarRecords.CalendarRewards[i].Id.Equals(monthString))
            {
                calendarRewards = CalendarRecords.CalendarRewards[i];
                break;
            }
            else if (CalendarRecords.CalendarRewards[i].Id.Equals("0-0"))
            {
                calendarRewards = CalendarRecords.CalendarRewards[i];
            }
        }
        return calendarRewards;
    }

    //------------------------------
    // Equipment
    //------------------------------
    public bool IsUnitInTeam(UserUnitData unit)
    {
        // Checks teams 0, 1 and 2 in turn and stops at the first one holding the unit.
        for (int team = 0; team < 3; team++)
        {
            if (IsUnitInTeam(unit, team))
                return true;
        }
        return false;
    }

    public bool IsLeaderUnit(UserUnitData unit)
    {
        if (LeaderUnit == null)
            return false;
        // Ordinal comparison of the id strings. When there is no leader, no unit counts as the
        // leader.
        return string.Compare(LeaderUnit.MongoId, unit.MongoId, StringComparison.Ordinal) == 0;
    }

    public bool IsUnitInTeam(UserUnitData unit, int teamIdx)
    {
        for (int i = 0; i < 4; i++)
        {
            // Null slots are skipped, so an empty slot never matches. A teamIdx outside 0 to 2
            // throws from the array index.
            if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.TeamData[teamIdx][i] != null && string.Compare(SolvaraMonoSingleton<PersistentDataController>.Instance.User.TeamData[teamIdx][i], unit.MongoId, StringComparison.Ordinal) == 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Scans teams and then slots and reports the first slot whose resolved unit is the same object
    /// as the argument. When none matches it returns false with both outputs left at 0, so callers
    /// must check the result before using them.
    /// </summary>
    public bool GetUnitTeamSlot(UserUnitData unit, out int teamIdx, out int slotIdx)
    {
        teamIdx = 0;
        slotIdx = 0;
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 4; j++)
            {
                if (GetTeamSlot(i, j) == unit)
                {
                    teamIdx = i;
                    slotIdx = j;
                    return true;
                }
            }
        }
        return false;
    }

    public UserUnitData[] GetTeam(int team)
    {
        // Always returns four entries, with null where a slot is empty or its id matches no owned
        // unit.
        UserUnitData[] teamData = new UserUnitData[4];
        for (int i = 0; i < teamData.Length; i++)
            teamData[i] = GetTeamSlot(team, i);
        return teamData;
    }

    public UserUnitData GetTeamSlot(int team, int slot)
    {
        string unitId = SolvaraMonoSingleton<PersistentDataController>.Instance.User.TeamData[team][slot];
        if (unitId == null)
            return null;

        // Linear search of Units, returning null when no owned unit has that id.
        return GetUnitById(unitId);
    }

    public UserUnitData GetUnitById(string unitId)
    {
        for (int i = 0; i < Units.Count; i++)
        {
            if (string.Compare(Units[i].MongoId, unitId, StringComparison.Ordinal) == 0)
                return Units[i];
        }
        return null;
    }

    public UserUnitData[] GetUnitsByUnitNum(int unitNum)
    {
        // The capacity of 5 is only an initial size. The array is empty when the player owns no
        // unit of that number.
        List<UserUnitData> retVal = new List<UserUnitData>(5);
        for (int i = 0; i < Units.Count; i++)
        {
            if (Units[i].UnitNum == unitNum)
            {
                retVal.Add(Units[i]);
            }
        }
        return retVal.ToArray();
    }

    public int GetTeamMaxCost()
    {
        // The cap grows with player level through CalculateTeamCost.
        return CalculateTeamCost(Progression.CalculateCurLvl());
    }

    public static int CalculateTeamCost(int lvl)
    {
        // Lerp clamps its fraction to 0..1, so the cap runs linearly from 30 to 100 and stays at
        // 100 from level 100 upward. Level 50 gives 65; level 1 gives 30.7, truncated to 30.
        return (int)Mathf.Lerp(30f, 100f, lvl / 100f);
    }

    public void SortUnits(InventoryFilterEnum filter)
    {
        // Stored first so the choice is kept in preferences and the parameterless overload sorts
        // by it.
        SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter = filter;
        SortUnits();
    }

    public void SortUnits()
    {
        
        // Sorts the Units list of PersistentDataController's user in place. A filter with no case
        // leaves the order unchanged.
        switch (SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.InventoryFilter)
        {
            case InventoryFilterEnum.ATK:
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Sort(SortUnitsByAtk);
                break;
            case InventoryFilterEnum.COST:
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Sort(SortUnitsByCost);
                break;
            case InventoryFilterEnum.ELEM:
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Sort(SortUnitsByElement);
                break;
            case InventoryFilterEnum.HP:
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Sort(SortUnitsByHp);
                break;
            case InventoryFilterEnum.LVL:
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Sort(SortUnitsByLvl);
                break;
            case InventoryFilterEnum.RARE:
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Sort(SortUnitsByRarity);
                break;
            case InventoryFilterEnum.REC:
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Sort(SortUnitsByRec);
                break;
            case InventoryFilterEnum.SPD:
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Sort(SortUnitsBySpd);
                break;
            case InventoryFilterEnum.TIME:
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.Units.Sort(SortUnitsByTime);
                break;
        }
    }

    private int SortUnitsByTime(UserUnitData x, UserUnitData y)
    {
        // Tie-breaker for every other comparer: orders by id string ascending, so units that tie
        // on a stat still come out in a repeatable order.
        return x.MongoId.CompareTo(y.MongoId);
    }

    private int SortUnitsByLvl(UserUnitData x, UserUnitData y)
    {
        // Each unit's level comes from its experience, using that unit's own curve and cap from
        // UnitDataService. Comparing y to x puts higher levels first.
        UnitData xUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(x.UnitNum);
        int xLvl = x.CalculateCurLvl(xUnit.ExpCurve, xUnit.MaxLvl);
        UnitData yUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(y.UnitNum);
        int yLvl = y.CalculateCurLvl(yUnit.ExpCurve, yUnit.MaxLvl);
        int retVal = yLvl.CompareTo(xLvl);
        if (retVal == 0)
            return SortUnitsByTime(x, y);
        return retVal;
    }

    private int SortUnitsByHp(UserUnitData x, UserUnitData y)
    {
        UnitData xUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(x.UnitNum);
        int xLvl = x.CalculateCurLvl(xUnit.ExpCurve, xUnit.MaxLvl);
        // A stat at a level is the base plus the gain for each level above 1, times the
        // attribute-type multiplier, floored; blessings are not counted. With HPBase 100, HPGain
        // 10, level 4 and multiplier 1.15 this is floor(130 × 1.15) = floor(149.5) = 149.
        int xHp = Mathf.FloorToInt((xUnit.HPBase + xUnit.HPGain * (xLvl - 1)) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.HP, x.AttrType));
        UnitData yUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(y.UnitNum);
        int yLvl = y.CalculateCurLvl(yUnit.ExpCurve, yUnit.MaxLvl);
        int yHp = Mathf.FloorToInt((yUnit.HPBase + yUnit.HPGain * (yLvl - 1)) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.HP, y.AttrType));
        int retVal = yHp.CompareTo(xHp);
        if (retVal == 0)
            return SortUnitsByTime(x, y);
        return retVal;
    }

    private int SortUnitsByAtk(UserUnitData x, UserUnitData y)
    {
        UnitData xUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(x.UnitNum);
        int xLvl = x.CalculateCurLvl(xUnit.ExpCurve, xUnit.MaxLvl);
        int xAtk = Mathf.FloorToInt((xUnit.AtkBase + xUnit.AtkGain * (xLvl - 1)) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.ATK, x.AttrType));
        UnitData yUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(y.UnitNum);
        int yLvl = y.CalculateCurLvl(yUnit.ExpCurve, yUnit.MaxLvl);
        int yAtk = Mathf.FloorToInt((yUnit.AtkBase + yUnit.AtkGain * (yLvl - 1)) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.ATK, y.AttrType));
        // Same shape as the HP comparer, using attack stats, with the highest first.
        int retVal = yAtk.CompareTo(xAtk);
        if (retVal == 0)
            return SortUnitsByTime(x, y);
        return retVal;
    }

    private int SortUnitsBySpd(UserUnitData x, UserUnitData y)
    {
        UnitData xUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(x.UnitNum);
        int xLvl = x.CalculateCurLvl(xUnit.ExpCurve, xUnit.MaxLvl);
        int xSpd = Mathf.FloorToInt((xUnit.SpdBase + xUnit.SpdGain * (xLvl - 1)) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.SPD, x.AttrType));
        UnitData yUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(y.UnitNum);
        int yLvl = y.CalculateCurLvl(yUnit.ExpCurve, yUnit.MaxLvl);
        int ySpd = Mathf.FloorToInt((yUnit.SpdBase + yUnit.SpdGain * (yLvl - 1)) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.SPD, y.AttrType));
        int retVal = ySpd.CompareTo(xSpd);
        if (retVal == 0)
            return SortUnitsByTime(x, y);
        return retVal;
    }

    private int SortUnitsByRec(UserUnitData x, UserUnitData y)
    {
        UnitData xUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(x.UnitNum);
        int xLvl = x.CalculateCurLvl(xUnit.ExpCurve, xUnit.MaxLvl);
        int xRec = Mathf.FloorToInt((xUnit.RecBase + xUnit.RecGain * (xLvl - 1)) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.REC, x.AttrType));
        UnitData yUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(y.UnitNum);
        int yLvl = y.CalculateCurLvl(yUnit.ExpCurve, yUnit.MaxLvl);
        int yRec = Mathf.FloorToInt((yUnit.RecBase + yUnit.RecGain * (yLvl - 1)) * UserUnitData.GetAttrTypeMultiplier(AttributeEnum.REC, y.AttrType));
        int retVal = yRec.CompareTo(xRec);
        if (retVal == 0)
            return SortUnitsByTime(x, y);
        return retVal;
    }
    
    private int SortUnitsByCost(UserUnitData x, UserUnitData y)
    {
        UnitData xUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(x.UnitNum);
        UnitData yUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(y.UnitNum);
        // Highest cost first, taken from the unit's game data in UnitDataService rather than from
        // this player's copy.
        int retVal = yUnit.Cost.CompareTo(xUnit.Cost);
        if (retVal == 0)
            return SortUnitsByTime(x, y);
        return retVal;
    }

    private int SortUnitsByRarity(UserUnitData x, UserUnitData y)
    {
        UnitData xUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(x.UnitNum);
        UnitData yUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(y.UnitNum);
        // Rarity is also compared high to low.
        int retVal = yUnit.Rarity.CompareTo(xUnit.Rarity);
        if (retVal == 0)
            return SortUnitsByTime(x, y);
        return retVal;
    }

    private int SortUnitsByElement(UserUnitData x, UserUnitData y)
    {
        UnitData xUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(x.UnitNum);
        UnitData yUnit = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(y.UnitNum);
        // Unlike the other comparers this one compares x against y, so the lowest element value
        // comes first.
        int retVal = xUnit.Elem.CompareTo(yUnit.Elem);
        if (retVal == 0)
            return SortUnitsByTime(x, y);
        return retVal;
    }

    public string GeneratePromoCode()
    {
        // ulong.Parse throws on a referral id that is not a plain number, while the default "0"
        // parses to 0. The code is "A" followed by the base-36 form of the id and the encoder's
        // hash of it.
        ulong id = ulong.Parse(SolvaraMonoSingleton<PersistentDataController>.Instance.User.ReferralId);
        return "A" + Base36Encoder.Base36Encode(id) + Base36Encoder.Hash(id);
    }
}
