/*
 * Gives the currently active player unit a chance to fire its support skill on each enemy
 * collision, until the turn changes. When the caster is not the active unit, Activate blocks input
 * only while the aura tween plays. It also computes the chance and the activation cap from the
 * level, subscribes to collisions and turn changes, and adds a damage bonus to the unit's
 * FSMultiplier. Deactivate, hooked to OnTurnChanged, undoes each of these on the unit stored at
 * activation. Activate does not call base.Activate.
 */
using UnityEngine;

public class DragonRageSS : SpecialSkillBase
{
	public float BasePercentChance;
	public float PercentChanceGrowth;
	public float DmgPercentBonusBase;
	public float DmgPercentBonusGain;
	public int BaseNumOfActivations;
	public float ActivationIncreasePerLvl;
	private UnityRandom _random;
	private float _chanceToActivate;
	private UserUnit _skillActiveOnUnit;
	private int _maxNumOfActivations;
	private int _curNumOfActivations;

	public override string GetDescription(int skillLvl)
	{
		// The chance is capped at 100% only for the text; the value rolled against in
		// HandleCollisionWithEnemy is not capped.
		float chance = Mathf.Min(BasePercentChance + PercentChanceGrowth * (float)(skillLvl - 1), 1f);
		// FloorToInt drops the fraction: a base of 2 with 0.5 per level gives 2 at level 2 (2.5)
		// and 3 at level 3.
		float maxActivations = Mathf.FloorToInt((float)BaseNumOfActivations + ActivationIncreasePerLvl * (float)(skillLvl - 1));
		string bonusText = string.Empty;
		if (DmgPercentBonusBase > 0f)
		{
			bonusText = " +" + (DmgPercentBonusBase + DmgPercentBonusGain * (float)(skillLvl - 1)).ToString("#0.#%") + " additional damage to support skill.";
		}
		return "Active unit gains a " + chance.ToString("#0.#%") + " chance to activate it's support skill when attacking enemies (Max. " + maxActivations + " times)." + bonusText;
	}

	public override void Activate()
	{
		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
		if (_unitEntity != SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit)
		{
			_auraEffect.TransferToUnitTween(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit);
			SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(WaitForAuraCompleteFixedEnum());
		}
		else
		{
			SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
		}
		// The generator is re-seeded from the unit index and match seed on every activation, so
		// each activation replays the same roll sequence.
		_random = new UnityRandom(_unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
		_chanceToActivate = BasePercentChance + PercentChanceGrowth * (float)(_skillLvl - 1);
		_maxNumOfActivations = Mathf.FloorToInt((float)BaseNumOfActivations + ActivationIncreasePerLvl * (float)(_skillLvl - 1));
		_curNumOfActivations = 0;
		// The unit is stored so that Deactivate unsubscribes from, and removes the bonus from, the
		// same unit even if the active unit has changed by then.
		_skillActiveOnUnit = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit;
		_skillActiveOnUnit.CollidedWithEnemyUnit += HandleCollisionWithEnemy;
		_skillActiveOnUnit.StatusControl.Parameters.FSMultiplier += DmgPercentBonusBase + DmgPercentBonusGain * (float)(_skillLvl - 1);
		SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged += Deactivate;
	}

	private System.Collections.IEnumerator WaitForAuraCompleteFixedEnum()
	{
		for (float t = 0f; t <= UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f; t += UnityEngine.Time.fixedDeltaTime)
		{
			yield return null;
		}
		SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
	}

	public override void Deactivate()
	{
		_curNumOfActivations = 0;
		_skillActiveOnUnit.CollidedWithEnemyUnit -= HandleCollisionWithEnemy;
		_skillActiveOnUnit.StatusControl.Parameters.FSMultiplier -= DmgPercentBonusBase + DmgPercentBonusGain * (float)(_skillLvl - 1);
		SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged -= Deactivate;
		base.Deactivate();
	}

	private void HandleCollisionWithEnemy(UnitEntity enemy)
	{
		// Both the roll and the cap must pass; once the count reaches the maximum, later
		// collisions do nothing until the next activation resets the count.
		if (_random.Range(0f, 1f) < _chanceToActivate && _curNumOfActivations < _maxNumOfActivations)
		{
			SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit.IsFriendshipSkillActivated = false;
			SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit.ActivateFriendSkill();
			_curNumOfActivations++;
			UnityEngine.Debug.Log(_curNumOfActivations);
		}
	}
}
