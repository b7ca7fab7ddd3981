/*
 * Gives a unit's support-skill projectiles a level-scaled chance to stun each target they damage.
 * Init hooks every projectile the unit's support skills create. ChanceToStun rolls the unit's
 * seeded generator on each hit. EntityCleanUp unhooks both handlers when a projectile is cleaned
 * up. The projectiles are also kept in _curEntities so IsActive can report whether any of them is
 * still live.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Chance to cause target to be stunned, no cooldown as well.
/// </summary>
public class PetrifyingSmogPS : PassiveSkillBase {
	private UnityRandom _random;
	private Job _removeDelegates;
	private List<FriendshipSkillEntity> _curEntities = new List<FriendshipSkillEntity>();
	public float PercentChance = 0.1f;
	public float PercentGainPerLvl = 0.01f;
	public int NumTurns = 1;

	public override string GetDescription(int skillLvl) {
		// The chance is PercentChance + PercentGainPerLvl*(lvl-1). With the defaults at level 5
		// that is 0.1 + 0.04 = 0.14, shown as 14%.
		return "Support skill hits have a " + (PercentChance + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " chance to inflict the 'Stun' status for " + NumTurns + (NumTurns > 1 ? " turns." : " turn.");
	}

	public override bool IsActive {
		get {
			for (int i = 0; i < _curEntities.Count; i++) {
				if (_curEntities[i].gameObject.activeSelf) return true;
			}
			// Once no tracked projectile is active, the list is emptied so finished projectiles do
			// not pile up across turns.
			_curEntities.Clear();
			return false;
		}
	}

	public override void Init(UnitEntity unitEntity, int skillLvl) {
		base.Init(unitEntity, skillLvl);
		// Seeding with the unit index plus the match seed gives each unit its own repeatable roll
		// sequence.
		_random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
		UserUnit userUnit = unitEntity as UserUnit;
		if (userUnit != null) {
			userUnit.FSSkill.OnInitialiseFSProjectile += obj => {
				_curEntities.Add(obj);
				obj.AfterFSDamageTarget += ChanceToStun;
				obj.OnCleanUp += EntityCleanUp;
			};
			return;
		}
		// Any unit that is not a UserUnit is treated as a CreepUnit, and each of its support
		// skills is hooked the same way.
		CreepUnit creepUnit = unitEntity as CreepUnit;
		for (int i = 0; i < creepUnit.FSSkills.Length; i++) {
			creepUnit.FSSkills[i].OnInitialiseFSProjectile += obj => {
				_curEntities.Add(obj);
				obj.AfterFSDamageTarget += ChanceToStun;
				obj.OnCleanUp += EntityCleanUp;
			};
		}
	}

	private void ChanceToStun(FriendshipSkillEntity fsEntity, DamageObject dmgObj, bool lastHit) {
		if (dmgObj.Target == null) return;
		// A roll above the chance cancels the stun. At level 1 with the defaults, a roll of 0.25
		// exceeds 0.1, so the method returns.
		if (PercentChance + PercentGainPerLvl * (_skillLvl - 1) < _random.Range(0f, 1f)) return;
		// Null is passed for both the name and the owner, unlike the poison skills, which pass
		// their own. An existing stun found this way is refreshed instead of a second one being
		// added.
		StunStatus status = dmgObj.Target.StatusControl.Find<StunStatus>(null, null);
		if (status == null) {
			status = new StunStatus();
			status.Name = name;
			status.Duration = NumTurns;
			dmgObj.Target.StatusControl.Add(status, _unitEntity);
			SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(dmgObj.WorldPos, "SMOG", SolvaraColor.ElementColor1[(int) _unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int) _unitEntity.AssignedUnitData.Elem], 0.7f);
		} else {
			// Refreshing resets Remaining to the full NumTurns and shows no toast.
			status.Name = name;
			status.Duration = NumTurns;
			status.Remaining = status.Duration;
		}
	}

	private void EntityCleanUp(FriendshipSkillEntity fsEntity) {
		fsEntity.AfterFSDamageTarget -= ChanceToStun;
		fsEntity.OnCleanUp -= EntityCleanUp;
	}
}
