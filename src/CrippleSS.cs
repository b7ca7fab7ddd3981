/*
 * Lowers the stats of the enemy nearest the caster, using a fixed-step coroutine queued by
 * Activate. It picks the target first and exits with no effect if every enemy slot is null. Only
 * then does it block input, tween the aura to the target and wait 1.5 tween durations. It then
 * applies a negative percentage status, optionally attaches a pooled nerf effect, calls Deactivate
 * and re-enables input in the same step.
 */
using System.Collections;
using UnityEngine;

public class CrippleSS : SpecialSkillBase
{
	[BitMask(typeof(ModifierTypeEnum))]
	public ModifierTypeEnum Modifiers;
	public ParticleAnimationEffect PowerNerfEffect;
	public float BasePercentBonus = 0.1f;
	public float PercentGainPerLvl = 0.1f;
	public int Duration = 1;

	public override string GetDescription(int skillLvl)
	{
		return "Reduce nearest enemy's " + ModifierTypeHelper.ToString(Modifiers) + " by " + (BasePercentBonus + PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%") + " for " + Duration + ((Duration <= 1) ? " turn." : " turns.");
	}

	public override void Activate()
	{
		base.Activate();
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivationCoroutine());
	}

	private IEnumerator ActivationCoroutine()
	{
		UnitEntity enemyTarget = null;
		float enemyTargetDistSqr = float.PositiveInfinity;
		UnitEntity[] enemyUnits = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(_unitEntity.TeamIndex));
		for (int i = 0; i < enemyUnits.Length; i++)
		{
			if (!(enemyUnits[i] == null))
			{
				float sqrMagnitude = (_unitEntity.transform.position - enemyUnits[i].transform.position).sqrMagnitude;
				// Subtracting the squared radius favours larger enemies. At a centre distance of
				// 100, an enemy with radius 30 scores 10000 - 900 = 9100 and beats an enemy at
				// distance 98 with radius 0, which scores 9604.
				float distSqr = sqrMagnitude - enemyUnits[i].Radius * enemyUnits[i].Radius;
				if (distSqr < enemyTargetDistSqr)
				{
					enemyTarget = enemyUnits[i];
					enemyTargetDistSqr = distSqr;
				}
			}
		}
		if (enemyTarget == null)
		{
			yield break;
		}
		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
		_auraEffect.TransferToUnitTween(enemyTarget);
		for (float t = 0f; t <= UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f; t += UnityEngine.Time.fixedDeltaTime)
		{
			yield return null;
		}
		// The value is negated so the same helper that boosts allies reduces the stat here; at
		// level 1 with a base of 0.1, it passes -0.1.
		ModifierTypeHelper.SetStatusOnTarget(enemyTarget, Modifiers, _unitEntity, base.name, 0f - (BasePercentBonus + PercentGainPerLvl * (float)(_skillLvl - 1)), Duration);
		if (PowerNerfEffect != null)
		{
			UnityEngine.GameObject effectGO = ObjectPoolManager.InstantiateGO(PowerNerfEffect.gameObject);
			ParticleAnimationEffect psEffect = effectGO.GetComponent<ParticleAnimationEffect>();
			psEffect.transform.parent = enemyTarget.transform;
			// Parenting keeps the effect on the target as it moves, and the z offset is relative
			// to the target.
			psEffect.transform.localPosition = new UnityEngine.Vector3(0f, 0f, -1f);
			psEffect.Activate();
		}
		Deactivate();
		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
	}
}
