/*
 * Gives a unit's support-skill projectiles a level-scaled chance to poison each target they
 * damage. The flow matches the stun skill: Init hooks each new projectile's damage and cleanup
 * events, ChanceToPoison rolls per hit, and EntityCleanUp unhooks both. _curEntities backs
 * IsActive. The poison carries the owning unit's element.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Chance to cause target to take DOT attack over X turns, no cooldown as well.
/// </summary>
public class PoisonSmogPS : PassiveSkillBase {
	private UnityRandom _random;
	private Job _removeDelegates;
	private List<FriendshipSkillEntity> _curEntities = new List<FriendshipSkillEntity>();
	public float PercentChance = 0.1f;
	public float PercentGainPerLvl = 0.01f;
	/// <summary>
	/// Duration in turns for a new or refreshed poison. The description uses the singular "turn"
	/// only when this is 1.
	/// </summary>
	public int NumTurns = 3;

	public override string GetDescription(int skillLvl) {
		return "Support skill hits have a " + (PercentChance + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " chance to inflict the 'Poison' status for " + NumTurns + (NumTurns > 1 ? " turns." : " turn.");
	}

	public override bool IsActive {
		get {
			for (int i = 0; i < _curEntities.Count; i++) {
				if (_curEntities[i].gameObject.activeSelf) return true;
			}
			// Cleared once every tracked projectile is inactive, so the list does not grow without
			// bound.
			_curEntities.Clear();
			return false;
		}
	}

	public override void Init(UnitEntity unitEntity, int skillLvl) {
		base.Init(unitEntity, skillLvl);
		// Per-unit seed, so one unit's rolls do not shift another's.
		_random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
		UserUnit userUnit = unitEntity as UserUnit;
		if (userUnit != null) {
			userUnit.FSSkill.OnInitialiseFSProjectile += obj => {
				_curEntities.Add(obj);
				obj.AfterFSDamageTarget += ChanceToPoison;
				obj.OnCleanUp += EntityCleanUp;
			};
			return;
		}
		// Units other than UserUnit are handled as CreepUnit, hooking all of their support skills.
		CreepUnit creepUnit = unitEntity as CreepUnit;
		for (int i = 0; i < creepUnit.FSSkills.Length; i++) {
			creepUnit.FSSkills[i].OnInitialiseFSProjectile += obj => {
				_curEntities.Add(obj);
				obj.AfterFSDamageTarget += ChanceToPoison;
				obj.OnCleanUp += EntityCleanUp;
			};
		}
	}

	private void ChanceToPoison(FriendshipSkillEntity fsEntity, DamageObject dmgObj, bool lastHit) {
		if (dmgObj.Target == null) return;
		// The roll must not exceed the chance. At level 3 with the defaults the chance is 0.12, so
		// a roll of 0.2 returns without poisoning.
		if (PercentChance + PercentGainPerLvl * (_skillLvl - 1) < _random.Range(0f, 1f)) return;
		// The search uses this skill's name and owning unit as keys, so only a poison matching
		// them is refreshed.
		PoisonStatus status = dmgObj.Target.StatusControl.Find<PoisonStatus>(name, _unitEntity);
		if (status == null) {
			status = new PoisonStatus();
			status.Name = name;
			status.Duration = NumTurns;
			// Records the owning unit's element on the status, and the refresh branch overwrites
			// it the same way.
			status.OriginatorElem = _unitEntity.AssignedUnitData.Elem;
			dmgObj.Target.StatusControl.Add(status, _unitEntity);
			SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(dmgObj.WorldPos, "SMOG", SolvaraColor.ElementColor1[(int) _unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int) _unitEntity.AssignedUnitData.Elem], 0.7f);
		} else {
			status.OriginatorElem = _unitEntity.AssignedUnitData.Elem;
			status.Duration = NumTurns;
			// Refreshing restores Remaining to the full duration and shows no toast.
			status.Remaining = status.Duration;
		}
	}

	private void EntityCleanUp(FriendshipSkillEntity fsEntity) {
		fsEntity.AfterFSDamageTarget -= ChanceToPoison;
		fsEntity.OnCleanUp -= EntityCleanUp;
	}
}
