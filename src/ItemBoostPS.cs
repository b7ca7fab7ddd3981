/*
 * Raises item deposit effects for the whole team. Init adds a handler to every non-null teammate,
 * including this unit, that adds a level-scaled amount to the deposit's Boost; the team list is
 * read only once, at that time.
 */
using UnityEngine;

public class ItemBoostPS : PassiveSkillBase
{
    public float BoostPercentage;
    public float PercentGainPerLvl;

    public override string GetDescription(int skillLvl)
    {
        return "Item effects boosted to " + (BoostPercentage + (PercentGainPerLvl * (skillLvl - 1))).ToString("#0.#%") + ".";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        UnitEntity[] targets = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(unitEntity.TeamIndex);
        for (int i = 0; i < targets.Length; i++)
        {
            if (targets[i] == null)
                continue;

            targets[i].BeforeActivateDeposit += (obj) =>
            {
                // The amount is added, so copies of this skill on one team stack: 0.2 + 0.05*(2-1)
                // adds 0.25 for each copy.
                obj.Boost += BoostPercentage + (PercentGainPerLvl * (skillLvl - 1));
            };
        }
    }
}
