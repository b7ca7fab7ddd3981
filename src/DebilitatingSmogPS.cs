/*
 * Gives support-skill projectiles a chance to lower the attack of the targets they hit, using a
 * negative attack-boost status for NumTurns turns. Init subscribes to projectile creation and
 * records each entity. ChanceToWeakenAtk runs on each hit, EntityCleanUp detaches the handlers,
 * and IsActive reports whether any recorded projectile is still live.
 */
using System.Collections.Generic;
using UnityEngine;

public class DebilitatingSmogPS : PassiveSkillBase {
    /// <summary>
    /// Chances are on a 0–100 scale; the description divides them by 100 to format them as a
    /// percentage.
    /// </summary>
    public float PercentChance = 10f;
    public float PercentGainPerLvl = 1f;
    public float DamageReduction = 0.1f;
    public int NumTurns = 2;

    private UnityRandom _random;
    private Job _removeDelegates;
    private List<FriendshipSkillEntity> _curEntities = new List<FriendshipSkillEntity>();

    public override string GetDescription(int skillLvl) {
        return "Support skill hits have a " + ((this.PercentChance + this.PercentGainPerLvl * (skillLvl - 1)) / 100f).ToString("#0.#%") + " chance to reduce the damage of struck enemies' by " + this.DamageReduction.ToString("0.0#%") + "% for " + this.NumTurns + (this.NumTurns > 1 ? " turns." : " turn.");
    }

    public override bool IsActive {
        get {
            // Stays true while any tracked projectile is active; the list is cleared only once
            // none are.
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
        if (userUnit != null) {
            userUnit.FSSkill.OnInitialiseFSProjectile += obj => {
                this._curEntities.Add(obj);
                obj.AfterFSDamageTarget += this.ChanceToWeakenAtk;
                obj.OnCleanUp += this.EntityCleanUp;
            };
        } else {
            // Any unit that is not a UserUnit is treated as a CreepUnit, and every one of its
            // support skills is hooked.
            var creepUnit = unitEntity as CreepUnit;
            for (int i = 0; i < creepUnit.FSSkills.Length; i++) {
                creepUnit.FSSkills[i].OnInitialiseFSProjectile += obj => {
                    this._curEntities.Add(obj);
                    obj.AfterFSDamageTarget += this.ChanceToWeakenAtk;
                    obj.OnCleanUp += this.EntityCleanUp;
                };
            }
        }
    }

    private void ChanceToWeakenAtk(FriendshipSkillEntity fsEntity, DamageObject dmgObj, bool lastHit) {
        // At level 3, values of 10 and 1 give 12, so a roll in 0–100 at or below 12 weakens the
        // target.
        if (dmgObj.Target != null && this.PercentChance + this.PercentGainPerLvl * (this._skillLvl - 1) >= this._random.Range(0f, 100f)) {
            var atkBuffStatus = dmgObj.Target.StatusControl.Find<AttackBoostStatus>(this.name, this._unitEntity);
            if (atkBuffStatus == null) {
                // DamageReduction is stored negated as an attack multiplier, so 0.1 becomes -0.1.
                atkBuffStatus = new AttackBoostStatus {
                    Name = this.name,
                    AddedATKMult = -this.DamageReduction,
                    Duration = this.NumTurns
                };
                dmgObj.Target.StatusControl.Add(atkBuffStatus, this._unitEntity);
                SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(dmgObj.WorldPos, "SMOG", SolvaraColor.ElementColor1[(int)this._unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int)this._unitEntity.AssignedUnitData.Elem], 0.7f);
            } else {
                // An existing smog from this skill and unit is renewed, resetting its value and
                // turns, without a new toast.
                atkBuffStatus.ResetValue(-this.DamageReduction);
                atkBuffStatus.Duration = this.NumTurns;
                atkBuffStatus.Remaining = atkBuffStatus.Duration;
            }
        }
    }

    private void EntityCleanUp(FriendshipSkillEntity fsEntity) {
        fsEntity.AfterFSDamageTarget -= this.ChanceToWeakenAtk;
        fsEntity.OnCleanUp -= this.EntityCleanUp;
    }
}
