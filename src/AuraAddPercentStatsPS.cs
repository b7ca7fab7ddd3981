/*
 * Percent-based counterpart of the fixed aura: adds a fraction to chosen stat multipliers of
 * teammates, optionally only those of listed elements. Init applies it to the current team through
 * ProcessUnits. For creep owners, creeps instantiated mid-game get it too. When a creep owner
 * dies, the fraction is subtracted from every matching unit then on the team and the spawn
 * subscription is dropped. User-unit owners have no removal path.
 */
using System;
using I2.Loc;

public class AuraAddPercentStatsPS : PassiveSkillBase
{
    /// <summary>
    /// Flag set: every contained stat gets the same fraction, so ATK|SPD raises both AtkMult and
    /// SpdMult.
    /// </summary>
    [BitMask(typeof(ModifierTypeEnum))]
    public ModifierTypeEnum Modifiers;
    /// <summary>
    /// When null or empty, the element check is skipped and every teammate is affected.
    /// </summary>
    public ElementEnum[] AffectedElements;

    public float BasePercentBonus = 0.1f;
    public float PercentGainPerLvl = 0.1f;

    public override string GetDescription(int skillLvl)
    {
        if(AffectedElements != null && AffectedElements.Length > 0)
        {
            // The percent format multiplies by 100. Defaults at level 3 give 0.1 + 2*0.1 = 0.3,
            // shown as 30%.
            return "All " + ElementEnumHelper.ToString(AffectedElements) + " type teammates gain " + (BasePercentBonus + ((skillLvl - 1) * PercentGainPerLvl)).ToString("#0.#%") + " " + ModifierTypeHelper.ToString(Modifiers) + ".";
        }
        else
        {
            return "All teammates gain " + (BasePercentBonus + ((skillLvl - 1) * PercentGainPerLvl)).ToString("#0.#%") + " " + ModifierTypeHelper.ToString(Modifiers) + ".";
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

    /// <summary>
    /// Gives spawned creeps the bonus too. It runs only while the owner is alive, since
    /// HandleOnDeath unsubscribes it.
    /// </summary>
    private void HandleNewCreepsInstantiated(CreepUnit[] creepUnits)
    {
        ProcessUnits(creepUnits);
    }

    private void HandleOnDeath(UnitEntity unit)
    {
        // Uses the same formula as ProcessUnits, read from _skillLvl, so removal takes back the
        // same fraction that was added.
        float percent = BasePercentBonus + (PercentGainPerLvl * (_skillLvl - 1));

        UnitEntity[] allUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(_unitEntity.TeamIndex);

        for (int i = 0; i < allUnits.Length; i++)
        {
            if (allUnits[i] == null)
            {
                continue;
            }

            if (AffectedElements != null && AffectedElements.Length > 0)
            {
                if (!ElementEnumHelper.Contains(AffectedElements, allUnits[i].AssignedUnitData.Elem))
                {
                    continue;
                }
            }

            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.ATK))
            {
                allUnits[i].StatusControl.Parameters.AtkMult -= percent;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.DEF))
            {
                // DEF adjusts DmgReductionMult here, while the fixed aura changes the flat
                // DmgReduction.
                allUnits[i].StatusControl.Parameters.DmgReductionMult -= percent;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.SPD))
            {
                allUnits[i].StatusControl.Parameters.SpdMult -= percent;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.REC))
            {
                allUnits[i].StatusControl.Parameters.RecMult -= percent;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.HP))
            {
                allUnits[i].StatusControl.Parameters.HpMult -= percent;
            }
        }

        SolvaraMonoSingleton<CoreGameManager>.Instance.InstantiateCreepWhileGameInProgress -= HandleNewCreepsInstantiated;
    }

    /// <summary>
    /// Additive, not multiplicative: two auras of 0.3 on AtkMult add 0.6 in total.
    /// </summary>
    private void ProcessUnits(UnitEntity[] units)
    {
        // Computed once per call, so every unit in the batch gets the same fraction.
        float percent = BasePercentBonus + (PercentGainPerLvl * (_skillLvl - 1));

        for(int i = 0; i < units.Length; i++)
        {
            if(units[i] == null)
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

            if(ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.ATK))
            {
                units[i].StatusControl.Parameters.AtkMult += percent;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.DEF))
            {
                units[i].StatusControl.Parameters.DmgReductionMult += percent;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.SPD))
            {
                units[i].StatusControl.Parameters.SpdMult += percent;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.REC))
            {
                units[i].StatusControl.Parameters.RecMult += percent;
            }
            if (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.HP))
            {
                units[i].StatusControl.Parameters.HpMult += percent;
            }
        }
    }
}
