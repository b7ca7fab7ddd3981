/*
 * Records one owned unit: its id, unit number, total experience, blessings, skill experience,
 * attribute type and lock flag. Levels are derived from these totals. The character level comes
 * from subtracting a growing per-level requirement from total experience, up to a cap. Skill
 * levels are experience plus one, clamped. A static table scales stats by attribute type, and the
 * id's leading hex digits give a cached timestamp.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;

[Serializable]
public class UserUnitData
{
    [JsonProperty(PropertyName = "_id")]
    public string MongoId;
    public int UnitNum;
    public int Exp;
    public int HpBless;
    public int AtkBless;
    public int SpdBless;
    public int RecBless;
    public int SSExp;
    public int FSExp;
    public int PS1Exp;
    public int PS2Exp;
    public int PS3Exp;
    public AttributeTypeEnum AttrType;
    public bool Lock;

    /// <summary>
    /// -1 means not yet computed. The TimeStamp getter fills it on first read.
    /// </summary>
    private int _timestampCache = -1;
    [JsonIgnore]
    public int TimeStamp
    {
        get
        {
            if (_timestampCache < 0)
            {
                // Reads the first eight characters of the id as hexadecimal, and a null id yields
                // 0. Once a non-negative value is cached, later changes to MongoId are not
                // reflected.
                _timestampCache = (MongoId == null) ? 0 : Convert.ToInt32(MongoId.Substring(0, 8), 16);
            }
            return _timestampCache;
        }
    }

    public UserUnitData()
    {
    }

    /// <summary>
    /// Indexed as [attribute type, attribute] by casting both enums to int. There are nine rows and
    /// four columns, so a value outside that range throws.
    /// </summary>
    private static float[,] multipliers = new float[,] 
	{
        { 1f, 1f, 1f, 1f }, 
        { 1.15f, 0.95f, 0.95f, 0.975f }, 
        { 0.95f, 1.15f, 0.95f, 0.975f }, 
        { 0.95f, 0.95f, 1.2f, 0.975f }, 
        { 0.95f, 0.95f, 0.95f, 1.075f }, 
        
        { 1.3f, 0.9f, 0.9f, 0.95f }, 
        { 0.9f, 1.3f, 0.9f, 0.95f }, 
        { 0.9f, 0.9f, 1.3f, 0.95f }, 
        { 0.9f, 0.9f, 0.9f, 1.125f }, 
    };

    [JsonIgnore]
    public int SSLvl { get { return CalculateCurSkillLvl(SSExp, GameGlobals.MaxSkillLvl); } }
    [JsonIgnore]
    public int FSLvl { get { return CalculateCurSkillLvl(FSExp, GameGlobals.MaxSkillLvl); } }
    [JsonIgnore]
    public int PS1Lvl { get { return CalculateCurSkillLvl(PS1Exp, GameGlobals.MaxSkillLvl); } }
    [JsonIgnore]
    public int PS2Lvl { get { return CalculateCurSkillLvl(PS2Exp, GameGlobals.MaxSkillLvl); } }
    [JsonIgnore]
    public int PS3Lvl { get { return CalculateCurSkillLvl(PS3Exp, GameGlobals.MaxSkillLvl); } }

    public int GetPSLvl(int idx)
    {
        // Indices 0 to 2 map to PS1 to PS3, and any other index reports level 1.
        if (idx == 0) return PS1Lvl;
        else if (idx == 1) return PS2Lvl;
        else if (idx == 2) return PS3Lvl;
        else return 1;
    }
    
    //------------------------------
    // Clone
    //------------------------------
    public UserUnitData Clone()
    {
        // Every field is a value type, enum or string, so this field-by-field copy shares nothing
        // mutable with the original, including the cached timestamp.
        UserUnitData clone = MemberwiseClone() as UserUnitData;
        return clone;
    }

    //------------------------------
    // Helpers
    //------------------------------
    public float CalculateExpPercentageToReachNxtLvl(int expCurve, int maxLvl)
    {
        int curLvl = 1;
        int expAtLvl = 0;
        CalculateCurLvlAndExp(Exp, expCurve, maxLvl, ref curLvl, ref expAtLvl);
        // Fraction of the current level's requirement already earned. With curve 100 and 450 total
        // experience this is 350 / 392, about 0.89; at the cap the numerator is 0.
        return (float)expAtLvl / ExpRequiredToReachNextLevel(curLvl, expCurve);
    }
    
    public int CalculateCurLvl(int expCurve, int maxLvl)
    {
        int curLvl = 1; int expAtLvl = 0;
        CalculateCurLvlAndExp(Exp, expCurve, maxLvl, ref curLvl, ref expAtLvl);
        return curLvl;
    }

    public int CalculateCurLvlExp(int expCurve, int maxLvl)
    {
        int curLvl = 1; int expAtLvl = 0;
        CalculateCurLvlAndExp(Exp, expCurve, maxLvl, ref curLvl, ref expAtLvl);
        return expAtLvl;
    }

    public int CalculateCurExpRequiredToReachNextLevel(int expCurve, int maxLvl)
    {
        int curLvl = 1; int expAtLvl = 0;
        CalculateCurLvlAndExp(Exp, expCurve, maxLvl, ref curLvl, ref expAtLvl);
        return ExpRequiredToReachNextLevel(curLvl, expCurve) - expAtLvl;
    }

    public void SetExpToLvl(int lvl, int expCurve, int maxLvl)
    {
        for (int i = 1; i < lvl; i++)
        {
            // Each pass adds what the current level still needs, so lvl - 1 passes from zero
            // experience land exactly at the start of level lvl.
            Exp += CalculateCurExpRequiredToReachNextLevel(expCurve, maxLvl);
        }
    }

    //------------------------------
    // Utl func
    //------------------------------
    public static void CalculateCurLvlAndExp(int totalExp, int expCurve, int maxLvl, ref int lvl, ref int expAtLvl)
    {
        // A curve of zero or below would make every requirement zero or below, so any experience
        // would pass every level; such a curve is forced to 1.
        if (expCurve <= 0)
        {
            expCurve = 1;
        }
        lvl = 1;
        expAtLvl = totalExp;
        int expToReachNxtLvl = 0;
        // With curve 100, level 1 needs 100 and level 2 needs 392, so 450 total gives level 2 with
        // 350 left over. Reaching maxLvl with enough to pass it zeroes the remainder, so a capped
        // unit shows no progress.
        while (expAtLvl >= (expToReachNxtLvl = ExpRequiredToReachNextLevel(lvl, expCurve)))
        {
            if (lvl == maxLvl)
            {
                expAtLvl = 0;
                break;
            }
            expAtLvl -= expToReachNxtLvl;
            lvl++;
        }
    }

    public static int ExpRequiredToReachNextLevel(int curLvl, int expCurve)
    {
        // At level 1 the power term is 0 and the requirement equals expCurve. Level 2 needs
        // floor(3.929 × expCurve).
        return Mathf.FloorToInt(2.929f * Mathf.Pow(curLvl - 1, 1.478f) * expCurve + expCurve);
    }

    public static int CalculateCurSkillLvl(int totalExp, int maxLvl)
    {
        return Mathf.Clamp(totalExp + 1, 1, maxLvl);
    }

    /// <summary>
    /// The blessings of the given stat; any other attribute has none.
    /// </summary>
    public int GetBless(AttributeEnum attribute)
    {
        switch (attribute)
        {
            case AttributeEnum.ATK:
                return AtkBless;
            case AttributeEnum.HP:
                return HpBless;
            case AttributeEnum.REC:
                return RecBless;
            case AttributeEnum.SPD:
                return SpdBless;
        }
        return 0;
    }

    public static float GetAttrTypeMultiplier(AttributeEnum attribute, AttributeTypeEnum unitType)
    {
        int unitTypeInt = (int)unitType;
        int attributeInt = (int)attribute;
        return multipliers[unitTypeInt, attributeInt];
    }
}
