/*
 * Gives a unit a level-scaled chance to answer incoming damage by firing a homing projectile back
 * at the attacker. BeforeTakingDamage rolls the unit's seeded generator. On success, it spawns a
 * pooled projectile carrying the incoming damage and aims it from this unit toward the originator.
 * Spawned projectiles are tracked so IsActive stays true while any is still active.
 */
using UnityEngine;
using System.Collections.Generic;

public class ReflectDamagePS : PassiveSkillBase {
	public float PercentageChance;
	public float ChanceGain;
	private UnityRandom _random;
	/// <summary>
	/// Projectiles fired so far, used by IsActive and emptied once none is active.
	/// </summary>
	private List<HomingProjectileEntity> _activeProjectiles = new List<HomingProjectileEntity>(8);
	public HomingProjectileEntity HomingProjectilePrefab;
	private int _reflectDmg;

	public override string GetDescription(int skillLvl) {
		return (PercentageChance + ChanceGain * (skillLvl - 1)).ToString("#0.#%") + " chance to reflect enemy attacks.";
	}

	public override bool IsActive {
		get {
			for (int i = 0; i < _activeProjectiles.Count; i++) {
				if (_activeProjectiles[i].gameObject.activeSelf) return true;
			}
			_activeProjectiles.Clear();
			return false;
		}
	}

	public override void Init(UnitEntity unitEntity, int skillLvl) {
		base.Init(unitEntity, skillLvl);
		_random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
		unitEntity.BeforeTakingDamage += obj => {
			// The roll is drawn first, so an attack without an originator still uses up a random
			// value before returning.
			if (_random.Range(0f, 1f) < PercentageChance + ChanceGain * (skillLvl - 1)) {
				// The reflected amount is the full incoming damage: original plus additional.
				float damageToReflect = obj.OriginalDmg + obj.AdditionalDmg;
				if (obj.Originator == null) {
					return;
				}
				// A rotation of 0 degrees leaves the vector unchanged, so this is the unit
				// direction from this unit toward the attacker.
				Vector2 directionVec = (Quaternion.AngleAxis(0, Vector3.forward) * (obj.Originator.transform.position - _unitEntity.transform.position).normalized);
				GameObject projGo = ObjectPoolManager.InstantiateGO(HomingProjectilePrefab.gameObject, _unitEntity.transform.position, Quaternion.identity);
				HomingProjectileEntity script = projGo.GetComponent<HomingProjectileEntity>();
				// Damage is handed over as a multiple of this unit's TotalAtk. Reflecting 300
				// damage with 150 ATK passes 2.
				script.Init(_unitEntity, obj.Originator, directionVec, 650f, damageToReflect / _unitEntity.TotalAtk, 30f, 60f, true, 0f);
				// Stops the reflected shot from triggering other units' support skills.
				script.ActivateOthersFS = false;
				_activeProjectiles.Add(script);
				SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(obj.WorldPos, "REFLECT", SolvaraColor.Reflect1, SolvaraColor.Reflect2, 0.75f);
			}
		};
	}
}
