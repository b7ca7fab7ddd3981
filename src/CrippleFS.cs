using System.Collections;
using UnityEngine;

/// <summary>
/// Friendship skill that weakens the nearest enemy (or every enemy with MassCast): its Modifiers
/// stats drop by BasePercentReduction + PercentGainPerLvl per level above 1 for TurnDuration turns.
/// The caster's aura travels to the targets before the status lands. The counterpart of EnchantFS.
/// </summary>
public class CrippleFS : FriendshipSkillBase
{
	[BitMask(typeof(ModifierTypeEnum))]
	public ModifierTypeEnum Modifiers;
	public float BasePercentReduction = 0.1f;
	public float PercentGainPerLvl = 0.1f;
	public int TurnDuration = 1;
	public bool MassCast;
	public UnitEntitySSAuraAnimationEffect CrippleEffect;

	private bool _isActive;

	public override string GetDescription(int skillLvl)
	{
		return "Weaken " + (MassCast ? "all enemies' " : "the nearest enemy's ") + ModifierTypeHelper.ToString(Modifiers) + " by " + (BasePercentReduction + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " for " + TurnDuration + (TurnDuration <= 1 ? " turn." : " turns.");
	}

	public override bool IsActive
	{
		get { return _isActive; }
	}

	public override void Activate()
	{
		_isActive = true;
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateEnumerator());
	}

	private IEnumerator ActivateEnumerator()
	{
		UnitEntity[] enemies = SolvaraMonoSingleton<CoreGameManager>.Instance.GetUnitsFromTeam(SolvaraMonoSingleton<CoreGameManager>.Instance.GetOpposingTeamIdx(_unitEntity.TeamIndex));
		UnitEntity target = null;
		float targetDistSqr = float.PositiveInfinity;
		for (int i = 0; i < enemies.Length; i++)
		{
			if (enemies[i] == null) continue;
			// As in CrippleSS, larger enemies count as nearer.
			float distSqr = (_unitEntity.transform.position - enemies[i].transform.position).sqrMagnitude - enemies[i].Radius * enemies[i].Radius;
			if (distSqr < targetDistSqr)
			{
				target = enemies[i];
				targetDistSqr = distSqr;
			}
		}

		if (target != null)
		{
			if (ActivateSkillSfx != null) tk2dUIAudioManager.Instance.Play(ActivateSkillSfx);
			UnitEntitySSAuraAnimationEffect effect = null;
			if (CrippleEffect != null)
			{
				effect = ObjectPoolManager.InstantiateGO(CrippleEffect.gameObject, _unitEntity.transform.position, Quaternion.identity).GetComponent<UnitEntitySSAuraAnimationEffect>();
				effect.CasterUnit = _unitEntity;
				effect.Activate();
				if (MassCast) effect.TransferToAllEnemiesTween();
				else effect.TransferToUnitTween(target);
			}
			// Waits 1.5x the aura tween so the debuff lands after the aura reaches the target.
			for (float t = 0f; t <= UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f; t += Time.fixedDeltaTime)
			{
				yield return null;
			}
			float reduction = -(BasePercentReduction + PercentGainPerLvl * (_skillLvl - 1));
			for (int i = 0; i < enemies.Length; i++)
			{
				if (enemies[i] != null && (MassCast || enemies[i] == target))
				{
					ModifierTypeHelper.SetStatusOnTarget(enemies[i], Modifiers, _unitEntity, name, reduction, TurnDuration);
				}
			}
			if (effect != null) effect.Deactivate();
		}
		// Cleared on every path, including when there was no enemy, so the turn can move on.
		_isActive = false;
	}
}
