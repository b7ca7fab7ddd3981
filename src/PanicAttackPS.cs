/*
 * Raises this unit's outgoing damage while its own team's HP ratio is below a level-scaled
 * threshold. Before each damage it deals, it compares the team's current HP to its max HP and, if
 * below, adds a fixed percentage of the hit's base damage as AdditionalDmg and shows a toast. Only
 * team indices 1 and 2 get a handler, and the two branches differ only in which team's HP totals
 * they read.
 */
using UnityEngine;

public class PanicAttackPS : PassiveSkillBase
{
    public float PercentageToActivate;
    public float PercentGain;
    public float PercentAtkIncrease;

    public override string GetDescription(int skillLvl)
    {
        // Only the threshold scales with level; the damage increase stays fixed.
        return "When the team's health is under " + (PercentageToActivate + PercentGain * (skillLvl - 1)).ToString("#0.#%") 
            + ", this unit's damage is increased by " + PercentAtkIncrease.ToString("#0.#%") + ".";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        if (unitEntity.TeamIndex == 1)
        {
            unitEntity.BeforeDamageTarget += (obj) =>
            {
                // Multiplying by 1f makes the division floating-point: 300 of 1000 HP gives 0.3,
                // which is below a 0.35 threshold.
                if ((1f * SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP / SolvaraMonoSingleton<CoreGameManager>.Instance.Team1MaxHP) < PercentageToActivate + PercentGain * (skillLvl - 1))
                {
                    // OriginalDmg 200 at 0.25 adds 50 to AdditionalDmg, converted to an integer by
                    // Utility.FloatToInt.
                    obj.AdditionalDmg += Utility.FloatToInt(obj.OriginalDmg * PercentAtkIncrease);
                    SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(obj.WorldPos, "PANIC ATTACK",
                                SolvaraColor.ElementColor1[(int)unitEntity.AssignedUnitData.Elem],
                                SolvaraColor.ElementColor2[(int)unitEntity.AssignedUnitData.Elem],
                                0.7f);
                }
            };
        }
        else if (unitEntity.TeamIndex == 2)
        {
            unitEntity.BeforeDamageTarget += (obj) =>
            {
                if ((1f * SolvaraMonoSingleton<CoreGameManager>.Instance.Team2CurHP / SolvaraMonoSingleton<CoreGameManager>.Instance.Team2MaxHP) < PercentageToActivate + PercentGain * (skillLvl - 1))
                {
                    obj.AdditionalDmg += Utility.FloatToInt(obj.OriginalDmg * PercentAtkIncrease);
                    SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(obj.WorldPos, "PANIC ATTACK",
                                SolvaraColor.ElementColor1[(int)unitEntity.AssignedUnitData.Elem],
                                SolvaraColor.ElementColor2[(int)unitEntity.AssignedUnitData.Elem],
                                0.7f);
                }
            };
        }
    }
}
