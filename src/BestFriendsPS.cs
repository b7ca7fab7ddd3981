/*
 * Raises FSMultiplier, the support-skill multiplier, of every teammate present at Init by
 * BoostPercentage plus PercentGainPerLvl per level above 1.
 */
using I2.Loc;

public class BestFriendsPS : PassiveSkillBase
{
    public float BoostPercentage;
    public float PercentGainPerLvl;

    public override string GetDescription(int skillLvl)
    {
        return "Support skills activated by this unit have their effectiveness increased to " + (BoostPercentage + (PercentGainPerLvl * (skillLvl - 1))).ToString("#0.#%") + ".";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        UnitEntity[] allUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(unitEntity.TeamIndex);

        for (int i = 0; i < allUnits.Length; i++)
        {
            if (allUnits[i] == null)
            {
                continue;
            }

            // Added once with +=, so several such skills on a team stack additively. No handler
            // removes the bonus.
            allUnits[i].StatusControl.Parameters.FSMultiplier += BoostPercentage + (PercentGainPerLvl * (skillLvl - 1));
        }
    }
}
