/*
 * Deals skill damage to every non-null enemy at once when activated. For each enemy it builds the
 * damage object up front with the level-scaled percentage and hands it to a pooled bomb parented
 * to that enemy. Activate does not call Deactivate.
 */
using UnityEngine;

public class ElementalBombSS : SpecialSkillBase
{
	public float BasePercentage;
	public ElementalBombEntity ElementalBombPrefab;
	public float PercentGainPerLvl = 0.1f;
	public float AnimationRadius = 200f;

	public override string GetDescription(int skillLvl)
	{
		return "Deal " + (BasePercentage + PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%") + " elemental attack damage to all enemies.";
	}

	public override void Activate()
	{
		base.Activate();
		int opposingTeamIdx = SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(_unitEntity.TeamIndex);
		UnitEntity[] unitsFromTeam = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(opposingTeamIdx);
		// The pool is created with 5 instances on each activation, while the loop spawns one bomb
		// for each non-null enemy slot.
		ObjectPoolManager.CreatePool(ElementalBombPrefab.gameObject, 5);
		for (int i = 0; i < unitsFromTeam.Length; i++)
		{
			if (unitsFromTeam[i] != null)
			{
				// The damage object is only built here; the bomb receives it through Init,
				// together with AnimationRadius.
				DamageObject damageObject = _unitEntity.CreateDamageObj(unitsFromTeam[i], unitsFromTeam[i].transform.position, BasePercentage + PercentGainPerLvl * (float)(_skillLvl - 1), DamageType.SS);
				UnityEngine.GameObject bombGO = ObjectPoolManager.InstantiateGO(ElementalBombPrefab.gameObject, unitsFromTeam[i].transform.position, UnityEngine.Quaternion.identity);
				bombGO.transform.parent = unitsFromTeam[i].transform;
				ElementalBombEntity bomb = bombGO.GetComponent<ElementalBombEntity>();
				bomb.Init(_unitEntity, AnimationRadius, damageObject);
			}
		}
	}
}
