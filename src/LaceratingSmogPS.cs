/*
 * Lets this unit's support-skill projectiles inflict Bleed. Every projectile spawned by its
 * friendship skill, or by each of a creep's friendship skills, is tracked and gets a hit handler
 * that rolls a level-scaled chance to add a BleedStatus or refresh an existing one. The handlers
 * come off when a projectile cleans up, and IsActive reports whether any tracked projectile is
 * still active.
 */
using System.Collections.Generic;
using UnityEngine;

public class LaceratingSmogPS : PassiveSkillBase
{
    public float PercentChance = 0.1f;
    public float PercentGainPerLvl = 0.01f;
    public int NumTurns = 3;

    private UnityRandom _random;
    private List<FriendshipSkillEntity> _curEntities = new List<FriendshipSkillEntity>();
    private Job _removeDelegates;

    public override string GetDescription(int skillLvl)
    {
        return "Support skill hits have a " + (PercentChance + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%")
            + " chance to inflict 'Bleed' status on enemies for " + NumTurns + (NumTurns > 1 ? " turns." : " turn.");
    }

    public override bool IsActive
    {
        // Returns true while the GameObject of any tracked projectile is active. Once none are,
        // the list is emptied so entries from finished casts do not pile up.
        get
        {
            for (int i = 0; i < _curEntities.Count; i++)
            {
                if (_curEntities[i].gameObject.activeSelf)
                    return true;
            }

            _curEntities.Clear();
            return false;
        }
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);
        _random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);

        UserUnit uu = unitEntity as UserUnit;
        if(uu != null)
        {
            uu.FSSkill.OnInitialiseFSProjectile += (obj) =>
            {
                _curEntities.Add(obj);

                obj.AfterFSDamageTarget += ChanceToBleed;
                obj.OnCleanUp += EntityCleanUp;
            };
        }
        else
        {
            // Any unit that is not a UserUnit is treated as a CreepUnit here, and every one of its
            // friendship skills is hooked.
            CreepUnit creep = unitEntity as CreepUnit;
            for (int i = 0; i < creep.FSSkills.Length; i++)
            {
                creep.FSSkills[i].OnInitialiseFSProjectile += (obj) =>
                {
                    _curEntities.Add(obj);

                    obj.AfterFSDamageTarget += ChanceToBleed;
                    obj.OnCleanUp += EntityCleanUp;
                };
            }
        }
    }

    void ChanceToBleed(FriendshipSkillEntity fsEntity, DamageObject dmgObj, bool lastHit)
    {
        if(dmgObj.Target == null)
        {
            return;
        }

        // Here a hit rolls successfully when the chance is greater than or equal to the roll.
        // Defaults of 0.1 and 0.01 are fractions, as scene values are expected to be.
        if(PercentChance + PercentGainPerLvl * (_skillLvl - 1) >= _random.Range(0f, 1f))
        {
            // Looks for a bleed this unit already placed under this skill's name, so repeated hits
            // from this source refresh one bleed instead of stacking new ones.
            BleedStatus bleedStatus = dmgObj.Target.StatusControl.Find<BleedStatus>(this.name, _unitEntity);
            if(bleedStatus == null)
            {
                bleedStatus = new BleedStatus();
                bleedStatus.Name = this.name;
                bleedStatus.Duration = NumTurns;
                bleedStatus.OriginatorElem = _unitEntity.AssignedUnitData.Elem;
                dmgObj.Target.StatusControl.Add(bleedStatus, _unitEntity);

                SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(dmgObj.WorldPos, "SMOG",
                                SolvaraColor.ElementColor1[(int)_unitEntity.AssignedUnitData.Elem],
                                SolvaraColor.ElementColor2[(int)_unitEntity.AssignedUnitData.Elem],
                                0.7f);
            }
            else
            {
                // A refresh resets both Duration and Remaining to NumTurns, so a bleed with 1 turn
                // left goes back to 3; a refresh shows no toast.
                bleedStatus.Duration = NumTurns;
                bleedStatus.Remaining = bleedStatus.Duration;
            }
        }
    }

    void EntityCleanUp(FriendshipSkillEntity fsEntity)
    {
        // Removes both handlers so the projectile stops calling this skill after cleanup; the
        // entry itself stays in _curEntities until IsActive clears the list.
        fsEntity.AfterFSDamageTarget -= ChanceToBleed;
        fsEntity.OnCleanUp -= EntityCleanUp;
    }
}
