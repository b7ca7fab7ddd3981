/*
 * Gives support-skill projectiles a chance to put or renew a Bleed status on the targets they
 * damage. Init subscribes to the projectile-creation event of the unit's support skills. Each new
 * projectile entity is recorded in _curEntities and gets ChanceToBleed on its damage event and
 * EntityCleanUp on its cleanup event. EntityCleanUp detaches both handlers, and IsActive reports
 * whether any recorded projectile is still live.
 */
using System.Collections.Generic;
using UnityEngine;

public class BleedingStrikePS : PassiveSkillBase {
	public float PercentChance = 0.1f;
	public float PercentGainPerLvl = 0.01f;
	public int Duration = 2;

    private UnityRandom _random;
    private Job _removeDelegates;
    private List<FriendshipSkillEntity> _curEntities = new List<FriendshipSkillEntity>();

    public override string GetDescription(int skillLvl) {
		return "Support skill hits have a " + (this.PercentChance + this.PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " chance to inflict 'Bleed' status on enemies for " + this.Duration + " turns.";
	}

    /// <summary>
    /// True while any recorded projectile's GameObject is active. The list is cleared only once
    /// none are, so it keeps growing until every entity has gone inactive.
    /// </summary>
    public override bool IsActive {
        get {
            for (int i = 0; i < this._curEntities.Count; i++) {
                if (this._curEntities[i].gameObject.activeSelf)
                    return true;
            }
            this._curEntities.Clear();
            return false;
        }
    }

    public override void Init(UnitEntity unitEntity, int skillLvl) {
        base.Init(unitEntity, skillLvl);
        this._random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
        var userUnit = unitEntity as UserUnit;
        // A UserUnit has a single FSSkill. Any other unit is treated as a CreepUnit, and every
        // entry of its FSSkills array is hooked.
        if (userUnit != null) {
            userUnit.FSSkill.OnInitialiseFSProjectile += obj => {
                this._curEntities.Add(obj);
                obj.AfterFSDamageTarget += this.ChanceToBleed;
                obj.OnCleanUp += this.EntityCleanUp;
            };
        } else {
            var creepUnit = unitEntity as CreepUnit;
            for (int i = 0; i < creepUnit.FSSkills.Length; i++) {
                creepUnit.FSSkills[i].OnInitialiseFSProjectile += obj => {
                    this._curEntities.Add(obj);
                    obj.AfterFSDamageTarget += this.ChanceToBleed;
                    obj.OnCleanUp += this.EntityCleanUp;
                };
            }
        }
    }

    private void ChanceToBleed(FriendshipSkillEntity fsEntity, DamageObject dmgObj, bool lastHit) {
        // The chance grows linearly with level: PercentChance 0.1 and PercentGainPerLvl 0.01 give
        // 0.1 + 0.04 = 0.14 at level 5, so rolls below 0.14 succeed.
        if (this._random.Range(0f, 1f) < (this.PercentChance + this.PercentGainPerLvl * (this._skillLvl - 1))) {
            if( dmgObj.Target != null ) {
                var bleedStat = dmgObj.Target.StatusControl.Find<BleedStatus>(this.name, this._unitEntity);
                // A Bleed from this skill and this unit that is already on the target is renewed
                // to the full Duration rather than added a second time. The toast shows in both
                // cases.
                if (bleedStat == null) {
                    var bs = new BleedStatus {
                        Name = this.name,
                        Duration = Duration,
                        OriginatorElem = this._unitEntity.AssignedUnitData.Elem
                    };
                    dmgObj.Target.StatusControl.Add(bs, this._unitEntity);
                } else {
                    bleedStat.Remaining = this.Duration;
                    bleedStat.Duration = this.Duration;
                }
                SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(dmgObj.WorldPos, "BLEED", SolvaraColor.Red, SolvaraColor.Red, 0.75f);
            }
        }
    }

    /// <summary>
    /// Detaches both handlers so the entity stops triggering this skill after cleanup. The entity
    /// is not removed from _curEntities; IsActive prunes that list.
    /// </summary>
    private void EntityCleanUp(FriendshipSkillEntity fsEntity) {
        fsEntity.AfterFSDamageTarget -= this.ChanceToBleed;
        fsEntity.OnCleanUp -= this.EntityCleanUp;
    }
}
