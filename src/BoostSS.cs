/*
 * Applies a percentage stat boost to the currently active player unit, using a fixed-step
 * coroutine queued by Activate. If the caster is not the active unit, its aura is tweened over
 * first and the coroutine waits 1.5 times the tween duration. It then sets the status through
 * ModifierTypeHelper, parents a pooled boost effect to the target and calls Deactivate. Input
 * stays disabled until the effect's particle duration has passed.
 */
using System.Collections;
using UnityEngine;

public class BoostSS : SpecialSkillBase
{
	[BitMask(typeof(ModifierTypeEnum))]
	public ModifierTypeEnum Modifiers;
	public PowerBoostEffect PowerBoostPrefab;
	public float BasePercentBonus = 0.1f;
	public float PercentGainPerLvl = 0.1f;
	public int Duration = 1;

	public override string GetDescription(int skillLvl)
	{
		return "Active unit's " + ModifierTypeHelper.ToString(Modifiers) + " is increased by " + (BasePercentBonus + PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%") + " for " + Duration + ((Duration <= 1) ? " turn." : " turns.");
	}

	public override void Activate()
	{
		base.Activate();
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivationCoroutine());
	}

	private IEnumerator ActivationCoroutine()
	{
		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
		// The aura transfer and its wait are skipped when the caster boosts itself.
		if (_unitEntity != SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit)
		{
			_auraEffect.TransferToUnitTween(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit);
			for (float t2 = 0f; t2 <= UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f; t2 += UnityEngine.Time.fixedDeltaTime)
			{
				yield return null;
			}
		}
		// The bonus grows linearly: a base of 0.1 and a gain of 0.1 give 0.1 + 0.1 * 2 = 0.3 at
		// level 3, applied for Duration turns.
		ModifierTypeHelper.SetStatusOnTarget(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit, Modifiers, _unitEntity, base.name, BasePercentBonus + PercentGainPerLvl * (float)(_skillLvl - 1), Duration);
		UnityEngine.GameObject effectGO = ObjectPoolManager.InstantiateGO(PowerBoostPrefab.gameObject, SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit.transform.position, UnityEngine.Quaternion.identity);
		PowerBoostEffect effect = effectGO.GetComponent<PowerBoostEffect>();
		effectGO.transform.parent = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit.transform;
		effect.Play(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit, SolvaraColor.ElementColor2[(int)_unitEntity.AssignedUnitData.Elem]);
		// The wait length is read from the particle system after Play, so input unlocks once that
		// system's duration has elapsed.
		float effectDuration = effect.AuraParticleSys.duration;
		Deactivate();
		for (float t = 0f; t <= effectDuration; t += UnityEngine.Time.fixedDeltaTime)
		{
			yield return null;
		}
		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
	}
}
