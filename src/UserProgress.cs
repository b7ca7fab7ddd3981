using System;
using System.Collections.Generic;

/// <summary>
/// The player's level and story progress. The level comes from the total Exp: level L needs
/// 20 * L more exp to reach L + 1, so level 2 is at 20 exp, level 3 at 60 and level 6 at 300.
/// </summary>
[Serializable]
public class UserProgress
{
    public int Exp;
    /// <summary>
    /// Stage id (e.g. "1-2-1") to the server time it was last cleared.
    /// </summary>
    public Dictionary<string, int> StagesCleared = new Dictionary<string, int>();
    /// <summary>
    /// Server time the tutorial was finished; 0 while it is not.
    /// </summary>
    public int TutorialClearedTimestamp;

    public int CalculateCurLvl()
    {
        int lvl = 1; int expAtLvl = 0;
        CalculateCurLvlAndExp(Exp, ref lvl, ref expAtLvl);
        return lvl;
    }

    /// <summary>
    /// Exp gained since the current level was reached.
    /// </summary>
    public int CalculateCurLvlExp()
    {
        int lvl = 1; int expAtLvl = 0;
        CalculateCurLvlAndExp(Exp, ref lvl, ref expAtLvl);
        return expAtLvl;
    }

    public float CalculateExpPercentageToReachNxtLvl()
    {
        int lvl = 1; int expAtLvl = 0;
        CalculateCurLvlAndExp(Exp, ref lvl, ref expAtLvl);
        return (float)expAtLvl / ExpRequiredToReachNextLevel(lvl);
    }

    /// <summary>
    /// Splits total exp into a level and the exp into that level; at GameGlobals.MaxUserLevel
    /// the leftover is dropped to 0.
    /// </summary>
    public static void CalculateCurLvlAndExp(int totalExp, ref int lvl, ref int expAtLvl)
    {
        lvl = 1;
        expAtLvl = Math.Max(totalExp, 0);
        int expToReachNxtLvl;
        while (expAtLvl >= (expToReachNxtLvl = ExpRequiredToReachNextLevel(lvl)))
        {
            if (lvl >= GameGlobals.MaxUserLevel)
            {
                expAtLvl = 0;
                break;
            }
            expAtLvl -= expToReachNxtLvl;
            lvl++;
        }
    }

    public static int ExpRequiredToReachNextLevel(int curLvl)
    {
        return 20 * curLvl;
    }
}
