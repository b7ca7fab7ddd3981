/*
 * Turns a flag set of stat modifiers into readable text and into timed boost statuses on units.
 * Contains and Count are the bit tests the rest builds on: ToString uses Count to place
 * separators, and each SetStatusOnTarget variant walks the ATK, DEF, SPD, REC and HP flags in that
 * order. For every selected flag it looks up a status of that kind by name and originator,
 * creating it when absent or refreshing value and countdown when found. A speed change on a creep
 * also calls the creep's IncreaseAtkCd.
 */
using UnityEngine;
using System.Text;

public static class ModifierTypeHelper {

    /// <summary>
    /// True when any entry of orTypes shares at least one bit with types; with no orTypes it
    /// returns false. Example: types ATK|HP checked against DEF, HP is false on DEF and true on HP.
    /// </summary>
    public static bool Contains(ModifierTypeEnum types, params ModifierTypeEnum[] orTypes) {
        for (int i = 0; i < orTypes.Length; ++i) {
            if ((types & orTypes[i]) > 0) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Counts set bits by repeatedly removing the highest power of two not above n. Example: 13
    /// (binary 1101) loses 8, then 4, then 1, giving 3. Zero or a negative value skips the loop and
    /// gives 0.
    /// </summary>
    public static int Count(ModifierTypeEnum type) {
        int n = (int)type;
        int count = 0;
        while (n > 0) {
            count++;
            int x = 1;
            while (x * 2 <= n) {
                x *= 2;
            }
            n -= x;
        }
        return count;
    }

    /// <summary>
    /// Joins the names of set flags in the fixed order ATK, DEF, SPD, REC, HP, with ", " between
    /// items and " and " before the last. k counts names written so far and numTypes how many there
    /// are. Example: ATK|SPD|HP gives numTypes 3; after ATK k is 1, below 2, so ", "; after SPD k
    /// is 2, below 3 only, so " and "; the result is "ATK, SPD and HP". An empty set gives an empty
    /// string.
    /// </summary>
    public static string ToString(ModifierTypeEnum types) {
        StringBuilder builder = new StringBuilder(64);
        int numTypes = Count(types);
        int k = 0;
        if (Contains(types, ModifierTypeEnum.ATK)) {
            ++k;
            builder.Append("ATK");
            // Two or more names still to come take a comma; exactly one left takes " and "; none
            // left adds nothing.
            if (k < numTypes - 1) {
                builder.Append(", ");
            } else if (k < numTypes) {
                builder.Append(" and ");
            }
        }
        if (Contains(types, ModifierTypeEnum.DEF)) {
            ++k;
            builder.Append("DEF");
            if (k < numTypes - 1) {
                builder.Append(", ");
            } else if (k < numTypes) {
                builder.Append(" and ");
            }
        }
        if (Contains(types, ModifierTypeEnum.SPD)) {
            ++k;
            builder.Append("SPD");
            if (k < numTypes - 1) {
                builder.Append(", ");
            } else if (k < numTypes) {
                builder.Append(" and ");
            }
        }
        if (Contains(types, ModifierTypeEnum.REC)) {
            ++k;
            builder.Append("REC");
            if (k < numTypes - 1) {
                builder.Append(", ");
            } else if (k < numTypes) {
                builder.Append(" and ");
            }
        }
        // HP is always last in the order, so it never needs a separator after it and does not
        // advance k.
        if (Contains(types, ModifierTypeEnum.HP)) {
            builder.Append("HP");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Percentage overload: each selected flag writes percentage into a multiplier field
    /// (AddedATKMult, AddedDmgReductionMult and so on). A null target does nothing. The int
    /// overload has the same shape, so an int argument binds there and a float argument binds here,
    /// and the argument's type decides between multiplier and flat bonus.
    /// </summary>
    public static void SetStatusOnTarget(UnitEntity target, ModifierTypeEnum modifiers, UnitEntity originator, string name, float percentage, int TurnDuration) {
        if (target == null) return;
        if (Contains(modifiers, ModifierTypeEnum.ATK)) {
            AttackBoostStatus attackStat = target.StatusControl.Find<AttackBoostStatus>(name, originator);
            // No status of this kind from this originator under this name yet: create one, setting
            // its bonus and Duration before adding it to the target's StatusControl.
            if (attackStat == null) {
                attackStat = new AttackBoostStatus();
                attackStat.Name = name;
                attackStat.AddedATKMult = percentage;
                attackStat.Duration = TurnDuration;
                target.StatusControl.Add(attackStat, originator);
            } else {
                attackStat.ResetValue(percentage);
                attackStat.Duration = TurnDuration;
                attackStat.Remaining = TurnDuration;
            }
        }

        if (Contains(modifiers, ModifierTypeEnum.DEF)) {
            DefenseBoostStatus defStat = target.StatusControl.Find<DefenseBoostStatus>(name, originator);
            if (defStat == null) {
                defStat = new DefenseBoostStatus();
                defStat.Name = name;
                defStat.AddedDmgReductionMult = percentage;
                defStat.Duration = TurnDuration;
                target.StatusControl.Add(defStat, originator);
            } else {
                defStat.ResetValue(percentage);
                defStat.Duration = TurnDuration;
                defStat.Remaining = TurnDuration;
            }
        }

        if (Contains(modifiers, ModifierTypeEnum.SPD)) {
            SpeedBoostStatus speedStat = target.StatusControl.Find<SpeedBoostStatus>(name, originator);
            if (speedStat == null) {
                speedStat = new SpeedBoostStatus();
                speedStat.Name = name;
                speedStat.AddedSPDMult = percentage;
                speedStat.Duration = TurnDuration;
                target.StatusControl.Add(speedStat, originator);
            } else {
                speedStat.ResetValue(percentage);
                speedStat.Duration = TurnDuration;
                speedStat.Remaining = TurnDuration;
            }
            // A speed change on a creep also calls IncreaseAtkCd with -1 for a positive percentage
            // and +1 for zero or negative. The if (c) test uses Unity's object truth check, so
            // non-creeps and destroyed creeps are skipped.
            CreepUnit c = target as CreepUnit;
            if (c) {
                // The index depends only on seed, both unit indices and turn number, wrapped by
                // the creep's FSSkills count. Example: seed 7, originator 2, creep 5, turn 3 and 4
                // skills give 17 % 4 = 1. originator is dereferenced here, so it must be non-null
                // on this path.
                c.IncreaseAtkCd(percentage > 0 ? -1 : 1, (CoreGameManager.Setup.RandomSeed + originator.UnitIdx + c.UnitIdx + CoreGameManager.Instance.TurnNumber) % c.FSSkills.Length);
            }
        }

        if (Contains(modifiers, ModifierTypeEnum.REC)) {
            RecoveryBoostStatus recoverStat = target.StatusControl.Find<RecoveryBoostStatus>(name, originator);
            if (recoverStat == null) {
                recoverStat = new RecoveryBoostStatus();
                recoverStat.Name = name;
                recoverStat.AddedRECMult = percentage;
                recoverStat.Duration = TurnDuration;
                target.StatusControl.Add(recoverStat, originator);
            } else {
                recoverStat.ResetValue(percentage);
                recoverStat.Duration = TurnDuration;
                recoverStat.Remaining = TurnDuration;
            }
        }

        if (Contains(modifiers, ModifierTypeEnum.HP)) {
            HPBoostStatus hpStat = target.StatusControl.Find<HPBoostStatus>(name, originator);
            if (hpStat == null) {
                hpStat = new HPBoostStatus();
                hpStat.Name = name;
                hpStat.AddedHPMult = percentage;
                hpStat.Duration = TurnDuration;
                target.StatusControl.Add(hpStat, originator);
            } else {
                hpStat.ResetValue(percentage);
                hpStat.Duration = TurnDuration;
                hpStat.Remaining = TurnDuration;
            }
        }
    }

    /// <summary>
    /// Flat-amount overload: same flow as the percentage version, but amount goes into the additive
    /// fields AddedATK, AddedDmgReduction, AddedSPD, AddedREC and AddedHP.
    /// </summary>
    public static void SetStatusOnTarget(UnitEntity target, ModifierTypeEnum modifiers, UnitEntity originator, string name, int amount, int TurnDuration) {
        if (target == null) return;
        if (Contains(modifiers, ModifierTypeEnum.ATK)) {
            AttackBoostStatus attackStat = target.StatusControl.Find<AttackBoostStatus>(name, originator);
            if (attackStat == null) {
                attackStat = new AttackBoostStatus();
                attackStat.Name = name;
                attackStat.AddedATK = amount;
                attackStat.Duration = TurnDuration;
                target.StatusControl.Add(attackStat, originator);
            } else {
                // Refresh path: the value is replaced and the countdown restarted, as in the
                // percentage overload.
                attackStat.ResetValue(amount);
                attackStat.Duration = TurnDuration;
                attackStat.Remaining = TurnDuration;
            }
        }

        if (Contains(modifiers, ModifierTypeEnum.DEF)) {
            DefenseBoostStatus defStat = target.StatusControl.Find<DefenseBoostStatus>(name, originator);
            if (defStat == null) {
                defStat = new DefenseBoostStatus();
                defStat.Name = name;
                defStat.AddedDmgReduction = amount;
                defStat.Duration = TurnDuration;
                target.StatusControl.Add(defStat, originator);
            } else {
                defStat.ResetValue(amount);
                defStat.Duration = TurnDuration;
                defStat.Remaining = TurnDuration;
            }
        }

        if (Contains(modifiers, ModifierTypeEnum.SPD)) {
            SpeedBoostStatus speedStat = target.StatusControl.Find<SpeedBoostStatus>(name, originator);
            if (speedStat == null) {
                speedStat = new SpeedBoostStatus();
                speedStat.Name = name;
                speedStat.AddedSPD = amount;
                speedStat.Duration = TurnDuration;
                target.StatusControl.Add(speedStat, originator);
            } else {
                speedStat.ResetValue(amount);
                speedStat.Duration = TurnDuration;
                speedStat.Remaining = TurnDuration;
            }
            // The IncreaseAtkCd direction follows the sign of amount; an amount of 0 takes the +1
            // branch.
            CreepUnit c = target as CreepUnit;
            if (c) {
                c.IncreaseAtkCd(amount > 0 ? -1 : 1, (CoreGameManager.Setup.RandomSeed + originator.UnitIdx + c.UnitIdx + CoreGameManager.Instance.TurnNumber) % c.FSSkills.Length);
            }
        }

        if (Contains(modifiers, ModifierTypeEnum.REC)) {
            RecoveryBoostStatus recoverStat = target.StatusControl.Find<RecoveryBoostStatus>(name, originator);
            if (recoverStat == null) {
                recoverStat = new RecoveryBoostStatus();
                recoverStat.Name = name;
                recoverStat.AddedREC = amount;
                recoverStat.Duration = TurnDuration;
                target.StatusControl.Add(recoverStat, originator);
            } else {
                recoverStat.ResetValue(amount);
                recoverStat.Duration = TurnDuration;
                recoverStat.Remaining = TurnDuration;
            }
        }

        if (Contains(modifiers, ModifierTypeEnum.HP)) {
            HPBoostStatus hpStat = target.StatusControl.Find<HPBoostStatus>(name, originator);
            if (hpStat == null) {
                hpStat = new HPBoostStatus();
                hpStat.Name = name;
                hpStat.AddedHP = amount;
                hpStat.Duration = TurnDuration;
                target.StatusControl.Add(hpStat, originator);
            } else {
                hpStat.ResetValue(amount);
                hpStat.Duration = TurnDuration;
                hpStat.Remaining = TurnDuration;
            }
        }
    }

    /// <summary>
    /// Caster-scaled overload: for ATK, SPD, REC and HP, percent is multiplied by the originator's
    /// matching total stat and floored to a flat bonus; DEF instead uses percent directly as a
    /// damage-reduction multiplier. originator's stats are read for every selected flag except DEF,
    /// so it must be non-null then.
    /// </summary>
    public static void SetStatusOnTargetUsingCasterStats(UnitEntity target, ModifierTypeEnum modifiers, UnitEntity originator, string name, float percent, int TurnDuration) {
        if (target == null) return;
        if (Contains(modifiers, ModifierTypeEnum.ATK)) {
            AttackBoostStatus attackStat = target.StatusControl.Find<AttackBoostStatus>(name, originator);
            // Example: percent 0.15 with TotalAtk 1234 gives 185.1, floored to 185. FloorToInt
            // rounds toward negative infinity, so -0.15 gives -186.
            int amount = Mathf.FloorToInt(percent * originator.TotalAtk);
            if (attackStat == null) {
                attackStat = new AttackBoostStatus();
                attackStat.Name = name;
                attackStat.AddedATK = amount;
                attackStat.Duration = TurnDuration;
                target.StatusControl.Add(attackStat, originator);
            } else {
                attackStat.ResetValue(amount);
                attackStat.Duration = TurnDuration;
                attackStat.Remaining = TurnDuration;
            }
        }

        // DEF is the one flag kept as a multiplier here instead of being converted through a
        // caster stat.
        if (Contains(modifiers, ModifierTypeEnum.DEF)) {
            DefenseBoostStatus defStat = target.StatusControl.Find<DefenseBoostStatus>(name, originator);
            if (defStat == null) {
                defStat = new DefenseBoostStatus();
                defStat.Name = name;
                defStat.AddedDmgReductionMult = percent;
                defStat.Duration = TurnDuration;
                target.StatusControl.Add(defStat, originator);
            } else {
                defStat.ResetValue(percent);
                defStat.Duration = TurnDuration;
                defStat.Remaining = TurnDuration;
            }
        }

        if (Contains(modifiers, ModifierTypeEnum.SPD)) {
            SpeedBoostStatus speedStat = target.StatusControl.Find<SpeedBoostStatus>(name, originator);
            // The SPD bonus comes from the caster's TotalSpd, and the IncreaseAtkCd direction
            // below tests this floored amount, so a small positive percent that floors to 0 takes
            // the +1 branch.
            int amount = Mathf.FloorToInt(percent * originator.TotalSpd);
            if (speedStat == null) {
                speedStat = new SpeedBoostStatus();
                speedStat.Name = name;
                speedStat.AddedSPD = amount;
                speedStat.Duration = TurnDuration;
                target.StatusControl.Add(speedStat, originator);
            } else {
                speedStat.ResetValue(amount);
                speedStat.Duration = TurnDuration;
                speedStat.Remaining = TurnDuration;
            }
            CreepUnit c = target as CreepUnit;
            if (c) {
                c.IncreaseAtkCd(amount > 0 ? -1 : 1, (CoreGameManager.Setup.RandomSeed + originator.UnitIdx + c.UnitIdx + CoreGameManager.Instance.TurnNumber) % c.FSSkills.Length);
            }
        }

        if (Contains(modifiers, ModifierTypeEnum.REC)) {
            RecoveryBoostStatus recoverStat = target.StatusControl.Find<RecoveryBoostStatus>(name, originator);
            int amount = Mathf.FloorToInt(percent * originator.TotalRec);
            if (recoverStat == null) {
                recoverStat = new RecoveryBoostStatus();
                recoverStat.Name = name;
                recoverStat.AddedREC = amount;
                recoverStat.Duration = TurnDuration;
                target.StatusControl.Add(recoverStat, originator);
            } else {
                recoverStat.ResetValue(amount);
                recoverStat.Duration = TurnDuration;
                recoverStat.Remaining = TurnDuration;
            }
        }

        if (Contains(modifiers, ModifierTypeEnum.HP)) {
            HPBoostStatus hpStat = target.StatusControl.Find<HPBoostStatus>(name, originator);
            // The HP bonus is sized from the caster's TotalHp, not the target's.
            int amount = Mathf.FloorToInt(percent * originator.TotalHp);
            if (hpStat == null) {
                hpStat = new HPBoostStatus();
                hpStat.Name = name;
                hpStat.AddedHP = amount;
                hpStat.Duration = TurnDuration;
                target.StatusControl.Add(hpStat, originator);
            } else {
                hpStat.ResetValue(amount);
                hpStat.Duration = TurnDuration;
                hpStat.Remaining = TurnDuration;
            }
        }
    }

}
