/*
 * Adds a flat bonus to chosen stats of teammates, optionally only those of listed elements. Init
 * applies it to the current team through ProcessUnits. For creep owners, creeps instantiated
 * mid-game also get the bonus. When a creep owner dies, the bonus is subtracted from every
 * matching unit then on the team and the skill stops listening for new creeps. User-unit owners
 * keep the bonus on their team with no removal.
 */
using System;
using I2.Loc;

public class AuraAddFixedStatsPS : PassiveSkillBase
{
    /// <summary>
    /// Modifiers is a flag set. ATK, DEF, SPD, REC and HP each have their own check, so one skill
    /// can boost several stats.
    /// </summary>
    [BitMask(typeof(ModifierTypeEnum))]
    public ModifierTypeEnum Modifiers;
    /// <summary>
    /// Null or empty means every element qualifies.
    /// </summary>
    public ElementEnum[] AffectedElements;

    public int BaseBonus = 5;
    public int GainPerLvl = 1;

    public override string GetDescription(int skillLvl)
    {
        if (AffectedElements != null && AffectedElements.Length > 0)
        {
            // n0 formats the integer bonus with no decimals. For example, with defaults at level 3
            // the bonus is 5 + 1*2 = 7.
            return "All " + ElementEnumHelper.ToString(AffectedElements) + " type teammates gain " + (BaseBonus + GainPerLvl * (skillLvl - 1)).ToString("n0") + " " + ModifierTypeHelper.ToString(Modifiers) + ".";
        }
        else
        {
            return "All teammates gain " + (BaseBonus + GainPerLvl * (skillLvl - 1)).ToString("n0") + " " + ModifierTypeHelper.ToString(Modifiers) + ".";
        }
    }

    public override void Init(UnitEntity unitEntity, Int32 skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        UnitEntity[] teamUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(unitEntity.TeamIndex);

        ProcessUnits(teamUnits);

        CreepUnit creepUnit = unitEntity as CreepUnit;
        if (creepUnit != null)
        {
            creepUnit.OnDeath += HandleOnDeath;
            SolvaraMonoSingleton<CoreGameManager>.Instance.InstantiateCreepWhileGameInProgress += HandleNewCreepsInstantiated;
        }
    }

    private void HandleNewCreepsInstantiated(CreepUnit[] creepUnits)
    {
        ProcessUnits(creepUnits);
    }

    private void HandleOnDeath(UnitEntity unit)
    {
        // Mirrors ProcessUnits with the same filter and stat flags, but subtracts. Keep both
        // methods in step when changing either one.
        UnitEntity[] allUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(_unitEntity.TeamIndex);

        // Recomputed from _skillLvl with the same formula ProcessUnits uses.
        int numBonus = BaseBonus + GainPerLvl * (_skillLvl - 1);

        for (int i = 0; i < allUnits.Length; i++)
        {
            if (allUnits[i] == null)
            {
                continue;
            }

            if (AffectedElements != null && AffectedElements.Length > 0)
            {
                if(!ElementEnumHelper.Contains(AffectedElements, allUnits[i].AssignedUnitData.Elem))
                {
                    continue;
                }
            }

            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.ATK))
            {
                allUnits[i].StatusControl.Parameters.AtkBonus -= numBonus;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.DEF))
            {
                // DEF maps to the flat DmgReduction field, not to a multiplier.
                allUnits[i].StatusControl.Parameters.DmgReduction -= numBonus;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.SPD))
            {
                allUnits[i].StatusControl.Parameters.SpdBonus -= numBonus;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.REC))
            {
                allUnits[i].StatusControl.Parameters.RecBonus -= numBonus;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.HP))
            {
                allUnits[i].StatusControl.Parameters.HpBonus -= numBonus;
            }
        }

        SolvaraMonoSingleton<CoreGameManager>.Instance.InstantiateCreepWhileGameInProgress -= HandleNewCreepsInstantiated;
    }

    /// <summary>
    /// Applies the bonus to each non-null unit in the array that passes the element filter. Used
    /// both for the team at Init and for each batch of creeps spawned later.
    /// </summary>
    private void ProcessUnits(UnitEntity[] units)
    {
        int numBonus = BaseBonus + GainPerLvl * (_skillLvl - 1);

        for (int i = 0; i < units.Length; i++)
        {
            if (units[i] == null)
            {
                continue;
            }

            if (AffectedElements != null && AffectedElements.Length > 0)
            {
                if (!ElementEnumHelper.Contains(AffectedElements, units[i].AssignedUnitData.Elem))
                {
                    continue;
                }
            }

            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.ATK))
            {
                units[i].StatusControl.Parameters.AtkBonus += numBonus;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.DEF))
            {
                units[i].StatusControl.Parameters.DmgReduction += numBonus;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.SPD))
            {
                units[i].StatusControl.Parameters.SpdBonus += numBonus;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.REC))
            {
                units[i].StatusControl.Parameters.RecBonus += numBonus;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.HP))
            {
                units[i].StatusControl.Parameters.HpBonus += numBonus;
            }
        }
    }
}
