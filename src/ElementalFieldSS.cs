/*
 * Removes a percentage of each non-null enemy's current health at once on activation, then
 * deactivates in the same call.
 */
using UnityEngine;

public class ElementalFieldSS : SpecialSkillBase
{
	public float BasePercentage;
	public float PercentGainPerLvl = 0.1f;

	public override string GetDescription(int skillLvl)
	{
		return "All enemies lose " + (BasePercentage + PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%") + " of their current Health.";
	}

	public override void Activate()
	{
		base.Activate();
		int opposingTeamIdx = SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(_unitEntity.TeamIndex);
		UnitEntity[] unitsFromTeam = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(opposingTeamIdx);
		for (int i = 0; i < unitsFromTeam.Length; i++)
		{
			if (!(unitsFromTeam[i] == null))
			{
				DamageObject damageObject = new DamageObject();
				damageObject.WorldPos = unitsFromTeam[i].transform.position;
				damageObject.Originator = _unitEntity;
				damageObject.Target = unitsFromTeam[i];
				// The element comes from the caster, unlike the passive health drain, which uses
				// the target's own element.
				damageObject.Element = _unitEntity.AssignedUnitData.Elem;
				// Damage is based on the target's current HP, not on the caster's attack: 2000 HP
				// at 15% gives 300, so repeated uses take less each time.
				damageObject.OriginalDmg = ((float)unitsFromTeam[i].CurHp * (BasePercentage + PercentGainPerLvl * (float)(_skillLvl - 1))).FloatToInt();
				damageObject.AdditionalDmg = 0;
				_unitEntity.DealDamageToTargetInDmgObj(damageObject);
			}
		}
		Deactivate();
	}
}
