/*
 * Grants the currently active player unit a share of the caster's stats, following the same steps
 * as the plain boost skill but calling SetStatusOnTargetUsingCasterStats. Its waits differ: it
 * yields WaitForSeconds objects to the fixed-update controller instead of counting fixed steps.
 * Input stays disabled from the start of the coroutine until the effect's particle duration has
 * passed, after Deactivate.
 */
using System.Collections;
using UnityEngine;

public class BoostWCasterStatsSS : SpecialSkillBase
{
	[BitMask(typeof(ModifierTypeEnum))]
	public ModifierTypeEnum Modifiers;
	public PowerBoostEffect PowerBoostPrefab;
	public float BasePercentBonus = 0.1f;
	public float PercentGainPerLvl = 0.1f;
	public int Duration = 1;

	public override string GetDescription(int skillLvl)
	{
		// For example, a base of 0.1, a gain of 0.1 and level 2 read as 20% of this unit's stats
		// for 1 turn.
		return "Active unit gains " + (BasePercentBonus + PercentGainPerLvl * (float)(skillLvl - 1)).ToString("#0.#%") + " of this unit's " + ModifierTypeHelper.ToString(Modifiers) + " for " + Duration + ((Duration <= 1) ? " turn." : " turns.");
	}

	public override void Activate()
	{
		base.Activate();
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivationCoroutine());
	}

	private IEnumerator ActivationCoroutine()
	{
		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
		if (_unitEntity != SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit)
		{
			_auraEffect.TransferToUnitTween(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit);
			yield return new WaitForSeconds(UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f);
		}
		float effectDuration = 0f;
		// The target is read from the manager again here, after the wait, so it is whichever unit
		// is active at that moment.
		ModifierTypeHelper.SetStatusOnTargetUsingCasterStats(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit, Modifiers, _unitEntity, base.name, BasePercentBonus + PercentGainPerLvl * (float)(_skillLvl - 1), Duration);
		UnityEngine.GameObject effectGO = ObjectPoolManager.InstantiateGO(PowerBoostPrefab.gameObject, SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit.transform.position, UnityEngine.Quaternion.identity);
		PowerBoostEffect effect = effectGO.GetComponent<PowerBoostEffect>();
		effectGO.transform.parent = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit.transform;
		effect.Play(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit, SolvaraColor.ElementColor2[(int)_unitEntity.AssignedUnitData.Elem]);
		effectDuration = effect.AuraParticleSys.duration;
		// Deactivate runs before the wait, so the skill is already finished while the effect still
		// plays and input stays locked.
		Deactivate();
		yield return new WaitForSeconds(effectDuration);
		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
	}
}
