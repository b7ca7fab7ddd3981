/*
 * Gives support-skill projectiles a chance to poison what they hit, with the chance stored as
 * whole percentages. As in the other smog skills, Init hooks each projectile's damage and cleanup
 * events and _curEntities backs IsActive. It differs in three ways: the element comes from the
 * damage's originator, the toast appears on both new and refreshed poison, and the roll happens
 * before the target is checked.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Chance to cause target to take DOT attack over X turns, no cooldown as well.
/// </summary>
public class PoisonousGooPS : PassiveSkillBase {
	private UnityRandom _random;
	private Job _removeDelegates;
	private List<FriendshipSkillEntity> _curEntities = new List<FriendshipSkillEntity>();
	/// <summary>
	/// These values are percentages, not fractions: 10 plus 1 per level above 1, divided by 100
	/// when used. At level 4 that is 13/100 = 0.13.
	/// </summary>
	public float PercentChance = 10f;
	public float PercentGainPerLvl = 1f;
	public int Duration = 2;

	public override string GetDescription(int skillLvl) {
		return "Support skill hits have a " + ((PercentChance + PercentGainPerLvl * (skillLvl - 1)) / 100f).ToString("#0.#%") + " chance to inflict the 'Poison' status for " + Duration + (Duration > 1 ? " turns." : " turn.");
	}

	public override bool IsActive {
		get {
			for (int i = 0; i < _curEntities.Count; i++) {
				if (_curEntities[i].gameObject.activeSelf) return true;
			}
			_curEntities.Clear();
			return false;
		}
	}

	public override void Init(UnitEntity unitEntity, int skillLvl) {
		base.Init(unitEntity, skillLvl);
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
		// The random value is drawn before the null-target test, so a hit with no target still
		// advances the generator.
		if (_random.Range(0f, 1f) < (PercentChance + PercentGainPerLvl * (_skillLvl - 1)) / 100f && dmgObj.Target != null) {
			// Looks up an existing poison by this skill's name and owning unit.
			PoisonStatus status = dmgObj.Target.StatusControl.Find<PoisonStatus>(name, _unitEntity);
			if (status == null) {
				PoisonStatus poisonStatus = new PoisonStatus();
				poisonStatus.Name = name;
				poisonStatus.Duration = Duration;
				// The element is taken from the damage's originator, not from _unitEntity.
				poisonStatus.OriginatorElem = dmgObj.Originator.AssignedUnitData.Elem;
				dmgObj.Target.StatusControl.Add(poisonStatus, _unitEntity);
			} else {
				// Refresh resets both Remaining and Duration to Duration and keeps the element
				// already on the status.
				status.Remaining = Duration;
				status.Duration = Duration;
			}
			// Shown whether the poison was new or refreshed.
			SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(dmgObj.WorldPos, "POISON", SolvaraColor.Dark1, SolvaraColor.Dark2, 0.75f);
		}
	}

	private void EntityCleanUp(FriendshipSkillEntity fsEntity) {
		fsEntity.AfterFSDamageTarget -= ChanceToPoison;
		fsEntity.OnCleanUp -= EntityCleanUp;
	}
}
