/*
 * Lets Spore Burst heal allies. Init hooks the unit's Spore Burst friendship skills so each
 * spawned projectile reports the units it finds, and every teammate other than the caster is
 * healed for a level-scaled share of the caster's REC. _healedBefore holds the indices of units
 * already healed and is cleared on every turn change, so an ally heals at most once per turn
 * across all projectiles. Death removes the turn and death subscriptions.
 */
using System.Collections.Generic;
using UnityEngine;

public class MendingPollenPS : PassiveSkillBase
{
    [BitMaskAttribute(typeof(PollenAffectedSkill))]
    public PollenAffectedSkill AffectedFS;
    public float PercentToHeal = 0.5f;
    public float PercentGainPerLvl = 0.01f;

    private HashSet<int> _healedBefore = new HashSet<int>();

    public override string GetDescription(int skillLvl)
    {
        return "Allies in the radius of Spore Burst will be healed for " + (PercentToHeal + PercentGainPerLvl * (skillLvl-1)).ToString("#0.#%") + " of this unit's REC.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        UserUnit uu = unitEntity as UserUnit;
        if (uu != null)
        {
            // Needs the SporeBurst flag in AffectedFS and a SporeBurstFS as the user unit's skill;
            // otherwise it logs an error and returns before the turn and death handlers are added.
            if ((((int)AffectedFS) & (int)PollenAffectedSkill.SporeBurst) > 0 && uu.FSSkill as SporeBurstFS != null)
            {
                uu.FSSkill.OnInitialiseFSProjectile += HandleOnInitialiseProjectile;
            }
            else
            {
                Debug.LogError("Assigning PS on non related FS");
                return;
            }
        }
        else
        {
            CreepUnit creep = unitEntity as CreepUnit;
            for (int i = 0; i < creep.FSSkills.Length; i++)
            {
                if ((((int)AffectedFS) & (int)PollenAffectedSkill.SporeBurst) > 0 && creep.FSSkills[i] as SporeBurstFS != null)
                {
                    creep.FSSkills[i].OnInitialiseFSProjectile += HandleOnInitialiseProjectile;
                }
            }
        }

        SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged += HandleOnTurnChanged;
        unitEntity.OnDeath += HandleOnDeath;
    }

    void HandleOnTurnChanged()
    {
        _healedBefore.Clear();
    }

    void HandleOnDeath(UnitEntity unit)
    {
        SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged -= HandleOnTurnChanged;
        _unitEntity.OnDeath -= HandleOnDeath;
    }

    void HandleOnInitialiseProjectile(FriendshipSkillEntity obj)
    {
        obj.FindUnitsInFS += HandleFindTargetsInFSEntity;
        obj.OnCleanUp += HandleFSEntityCleanUp;
    }

    void HandleFSEntityCleanUp(FriendshipSkillEntity obj)
    {
        obj.FindUnitsInFS -= HandleFindTargetsInFSEntity;
        obj.OnCleanUp -= HandleFSEntityCleanUp;
    }

    void HandleFindTargetsInFSEntity(FriendshipSkillEntity fsEntity, UnitEntity unitEntity)
    {
        // HashSet.Add returns false for an index already present, so it tests and records the heal
        // in one step, and as the last condition it records only allies that qualify.
        if(unitEntity != _unitEntity 
            && unitEntity.TeamIndex == _unitEntity.TeamIndex
            && _healedBefore.Add(unitEntity.UnitIdx))
        {
            // Caster REC 200 with 0.5 + 0.01*(3-1) = 0.52 heals 104; a fester stack on either the
            // ally or the caster cuts the heal to 0.
            int healValue = Mathf.RoundToInt(_unitEntity.TotalRec * (PercentToHeal + (PercentGainPerLvl * (_skillLvl - 1))));
            if (unitEntity.StatusControl.Parameters.FesterStack > 0 || _unitEntity.StatusControl.Parameters.FesterStack > 0)
                healValue = 0;

            unitEntity.CurHp += healValue;

            SolvaraMonoSingleton<UIToastController>.Instance.CreateHealTextToast(
                (Vector2)unitEntity.transform.position,
                healValue.ToString()
            );
        }
    }
}
