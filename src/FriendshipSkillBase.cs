/*
 * Activated skill whose Activate does nothing by default, adding a projectile-init callback, an
 * activation clip and an overridable 0.67 creep delay.
 */
using UnityEngine;
using System;

[System.Serializable]
public abstract class FriendshipSkillBase : ActivatedSkillBase {

    public virtual float CreepNextAttackInSameTurnTimeDelay {
        get {
            return 0.67f;
        }
    }

    public Action<FriendshipSkillEntity> OnInitialiseFSProjectile;

    public AudioClip ActivateSkillSfx;

    public override void Activate() { }

}
