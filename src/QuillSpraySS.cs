/*
 * Triggers the caster's support skill several times in a row and adds bonus damage to every
 * projectile those triggers spawn, based on the caster's blessing count for one attribute. The
 * coroutine subscribes to the support skill's projectile event, activates it the level's number of
 * times at even intervals, and waits until this skill and the support skill are both inactive.
 * Each captured projectile is hooked so its hits get the bonus, and it is unhooked when it cleans
 * up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class QuillSpraySS : SpecialSkillBase
{
    public AttributeEnum AttributeType;
    /// <summary>
    /// Indexed by skill level minus one, so it must have an entry for every level the skill can
    /// reach.
    /// </summary>
    public int[] ActivateTotalNumOfTimes;
    public float ActivationInterval = 0.5f;
    public int DamagePerBlessing = 10;

    List<FriendshipSkillEntity> _curEntities = new List<FriendshipSkillEntity>();

    public override string GetDescription(int skillLvl)
    {
        return "Triggers this unit's support skill " + ActivateTotalNumOfTimes[skillLvl - 1] + " times. +" + DamagePerBlessing + " damage per " + AttributeType.ToString().ToUpper() + " blessing.";
    }

    /// <summary>
    /// Reading this has a side effect: once no tracked projectile is active, the list is emptied.
    /// </summary>
    public override bool IsActive
    {
        get
        {
            for (int i = 0; i < _curEntities.Count; ++i)
            {
                if (_curEntities[i].gameObject.activeSelf)
                {
                    return true;
                }
            }
            _curEntities.Clear();
            return false;
        }
    }

    public override void Activate()
    {
        base.Activate();
        SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(ActivateBumpSkillCoroutine());
    }

    IEnumerator ActivateBumpSkillCoroutine()
    {
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
        UserUnit unit = _unitEntity as UserUnit;
        // Spreads the triggers over ActivationInterval: 0.5 with 3 triggers gives 0.25 between
        // each. With a single trigger the value is never waited on.
        float skillInterval = ActivationInterval / (ActivateTotalNumOfTimes[_skillLvl - 1] - 1);
        // Hooked before the first trigger, so projectiles from every trigger in this activation
        // are captured.
        unit.FSSkill.OnInitialiseFSProjectile += HandleOnInitialiseFSProjectile;

        int _timesActivated = 0;
        while (_timesActivated < ActivateTotalNumOfTimes[_skillLvl - 1])
        {
            // The first trigger fires at once, and only later triggers wait out the interval.
            if (_timesActivated > 0)
            {
                float t = 0f;
                while (t <= skillInterval)
                {
                    yield return null;
                    t += Time.fixedDeltaTime;
                }
            }
            unit.FSSkill.Activate();
            _timesActivated++;
        }
        // Waits for all spawned projectiles to finish before unhooking and restoring input.
        // The support skill stays active until its delayed shots have spawned.
        while (IsActive || unit.FSSkill.IsActive)
        {
            yield return null;
        }
        unit.FSSkill.OnInitialiseFSProjectile -= HandleOnInitialiseFSProjectile;
        Deactivate();
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
    }

    void HandleOnInitialiseFSProjectile(FriendshipSkillEntity fsEntity)
    {
        _curEntities.Add(fsEntity);
        fsEntity.BeforeFSDamageTarget += HandleBeforeFSDamageTarget;
        fsEntity.OnCleanUp += HandleEntityCleanUp;
    }

    void HandleBeforeFSDamageTarget(FriendshipSkillEntity fsEntity, DamageObject dmgObj, bool lastHit)
    {
        // Blessing is read on each hit, so the bonus uses the caster's current count: 4 blessings
        // with 10 per blessing adds 40.
        dmgObj.AdditionalDmg += CalculateNumOfBlessing() * DamagePerBlessing;
    }

    void HandleEntityCleanUp(FriendshipSkillEntity fsEntity)
    {
        fsEntity.BeforeFSDamageTarget -= HandleBeforeFSDamageTarget;
        // Unhooking here stops a pooled projectile that is used again from keeping this skill's
        // bonus.
        fsEntity.OnCleanUp -= HandleEntityCleanUp;
    }

    int CalculateNumOfBlessing()
    {
        return (_unitEntity as UserUnit).AssignedUserUnitData.GetBless(AttributeType);
    }
}
