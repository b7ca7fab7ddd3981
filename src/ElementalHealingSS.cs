/*
 * Heals every ally that shares the caster's element by a share of the caster's total REC, spawning
 * a pooled healing wave on each one, then deactivates.
 */
using UnityEngine;

public class ElementalHealingSS : SpecialSkillBase
{
	public float BasePercentage;
	public HealingWaveEntity HealingWavePrefab;
	public float PercentGainPerLvl = 0.1f;

	public override string GetDescription(int skillLvl)
	{
		return "Heal each teammate of the same element for " + (BasePercentage + PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%") + " of this unit's REC.";
	}

	public override void Activate()
	{
		base.Activate();
		UnitEntity[] unitsFromTeam = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(_unitEntity.TeamIndex);
		ObjectPoolManager.CreatePool(HealingWavePrefab.gameObject, 10);
		for (int i = 0; i < unitsFromTeam.Length; i++)
		{
			if (!(unitsFromTeam[i] == null) && unitsFromTeam[i].AssignedUnitData.Elem == _unitEntity.AssignedUnitData.Elem)
			{
				UnityEngine.GameObject waveGO = ObjectPoolManager.InstantiateGO(HealingWavePrefab.gameObject, unitsFromTeam[i].transform.position, UnityEngine.Quaternion.identity);
				waveGO.transform.parent = unitsFromTeam[i].transform;
				HealingWaveEntity wave = waveGO.GetComponent<HealingWaveEntity>();
				// The amount depends only on the caster, so every matching ally gets the same
				// heal: 800 REC at 50% heals 400 each.
				int healAmount = ((float)_unitEntity.TotalRec * (BasePercentage + PercentGainPerLvl * (float)(_skillLvl - 1))).FloatToInt();
				// Fester on either the caster or the ally sets that ally's heal to 0, and the wave
				// is still spawned with 0.
				if (_unitEntity.StatusControl.Parameters.FesterStack > 0 || unitsFromTeam[i].StatusControl.Parameters.FesterStack > 0)
				{
					healAmount = 0;
				}
				wave.Init(unitsFromTeam[i], healAmount);
				// The wave receives the amount, but the HP change itself happens here, directly on
				// CurHp.
				unitsFromTeam[i].CurHp += healAmount;
			}
		}
		Deactivate();
	}
}
