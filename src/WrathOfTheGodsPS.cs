/// <summary>
/// Subscribes once, at Init, to the unit's AfterTurnEnds event. Each time the event fires, it deals
/// damage equal to a level-scaled share of current HP to every non-null enemy that is not a boss
/// creep. Enemies that are not CreepUnit are always hit.
/// </summary>
public class WrathOfTheGodsPS : PassiveSkillBase
{
	public float PercentToReduceHealth;
	public float PercentGain;
	public override string GetDescription(int skillLvl)
	{
		return "Reduce the health of all non-boss enemies by " + (PercentToReduceHealth + PercentGain * (float)(skillLvl - 1)).ToString("#0.#%") + " of their current health each turn.";
	}

	public override void Init(UnitEntity unitEntity, int skillLvl)
	{
		base.Init(unitEntity, skillLvl);
		// The handler captures unitEntity and skillLvl from this call, so the level used is the
		// one given at Init.
		unitEntity.AfterTurnEnds += delegate
		{
			UnitEntity[] unitsFromTeam = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(unitEntity.TeamIndex));
			for (int i = 0; i < unitsFromTeam.Length; i++)
			{
				CreepUnit creepUnit = unitsFromTeam[i] as CreepUnit;
				// A failed cast leaves creepUnit null, and a null creepUnit counts as not a boss.
				if (!(unitsFromTeam[i] == null) && (!(creepUnit != null) || !creepUnit.IsBoss))
				{
					DamageObject damageObject = new DamageObject();
					damageObject.WorldPos = unitsFromTeam[i].transform.position;
					// No originator is set, and the element is the target's own.
					damageObject.Originator = null;
					damageObject.Target = unitsFromTeam[i];
					damageObject.Element = unitsFromTeam[i].AssignedUnitData.Elem;
					damageObject.OriginalDmg = ((float)unitsFromTeam[i].CurHp * (PercentToReduceHealth + PercentGain * (float)(skillLvl - 1))).FloatToInt();
					damageObject.AdditionalDmg = 0;
					unitsFromTeam[i].DealDamageToTargetInDmgObj(damageObject);
				}
			}
		};
	}
}
