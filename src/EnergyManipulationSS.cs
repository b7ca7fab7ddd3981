/*
 * Extends the positive statuses on every non-null ally and heals the caster by a share of the
 * team's summed REC, then deactivates in the same call.
 */
using UnityEngine;

public class EnergyManipulationSS : SpecialSkillBase
{
	/// <summary>
	/// 0.1f formats as 10% under the percent format, so the fields are expected to be set as
	/// fractions.
	/// </summary>
	public float BasePercentage = 0.1f;
	public float PercentGainPerLvl = 0.01f;
	public int IncreasedDuration = 1;

	public override string GetDescription(int skillLvl)
	{
		return (BasePercentage + PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%") + " of the team's REC will be restored as Health and the duration of positive buffs on all allies will be increased by " + IncreasedDuration + ((IncreasedDuration <= 1) ? " turn." : " turns.");
	}

	public override void Activate()
	{
		base.Activate();
		int healAmount = 0;
		UnitEntity[] unitsFromTeam = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(_unitEntity.TeamIndex);
		for (int i = 0; i < unitsFromTeam.Length; i++)
		{
			if (!(unitsFromTeam[i] == null))
			{
				// Null entries and statuses with a null name are skipped, and only Positive buffs
				// gain IncreasedDuration.
				for (int j = 0; j < unitsFromTeam[i].StatusControl.Statuses.Count; j++)
				{
					if (unitsFromTeam[i].StatusControl.Statuses[j] != null && unitsFromTeam[i].StatusControl.Statuses[j].Name != null && unitsFromTeam[i].StatusControl.Statuses[j].BuffType == StatusData.BuffTypeEnum.Positive)
					{
						unitsFromTeam[i].StatusControl.Statuses[j].Duration += IncreasedDuration;
					}
				}
				// An ally with fester adds no REC to the pool but still has its buffs extended.
				if (unitsFromTeam[i].StatusControl.Parameters.FesterStack <= 0)
				{
					healAmount += unitsFromTeam[i].TotalRec;
				}
			}
		}
		// Example: REC values of 300, 400 and 500 sum to 1200, and at 10% that restores 120.
		healAmount = ((float)healAmount * (BasePercentage + PercentGainPerLvl * (float)(_skillLvl - 1))).FloatToInt();
		if (_unitEntity.StatusControl.Parameters.FesterStack > 0)
		{
			healAmount = 0;
		}
		// Only the caster's HP is raised, and the heal toast is shown even when the amount is 0.
		_unitEntity.CurHp += healAmount;
		SolvaraMonoSingleton<UIToastController>.Instance.CreateHealTextToast(_unitEntity.transform.position, healAmount.ToString());
		Deactivate();
	}
}
