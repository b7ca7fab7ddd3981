/*
 * For user units only, each strike that hits a non-boss creep rolls a level-scaled chance to
 * finish it. On success the damage object's base damage is set to the creep's current HP, the
 * object is dealt through DealDamageToTargetInDmgObj, and a "FATAL" toast appears. Other unit
 * types log an error and get no handler.
 */
using UnityEngine;

public class KillOnHitPS : PassiveSkillBase
{
    public float PercentageChance;
    public float ChanceGain;

    private UnityRandom _random;

    public override string GetDescription(int skillLvl)
    {
        return string.Empty + (PercentageChance + ChanceGain * (skillLvl - 1)).ToString("#0.#%") + " chance to kill non-boss enemies upon striking.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        _random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);

        UserUnit uu = unitEntity as UserUnit;
        if(uu == null)
        {
            Debug.LogError("KillOnHitPS is User unit only skill");
            return;
        }

        uu.AfterStrikeHit += (dmgObj) =>
        {
            if(dmgObj.Target == null)
            {
                return;
            }

            CreepUnit creep = dmgObj.Target as CreepUnit;
            // Bosses and targets that are not creeps are never affected.
            if(creep != null && !creep.IsBoss)
            {
                if (_random.Range(0f, 1f) < PercentageChance + ChanceGain * (skillLvl - 1))
                {
                    // Only OriginalDmg is replaced; any AdditionalDmg already on the same object
                    // is left as it was.
                    dmgObj.OriginalDmg = creep.CurHp;

                    unitEntity.DealDamageToTargetInDmgObj(dmgObj);

                    SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(dmgObj.WorldPos, "FATAL",
                        SolvaraColor.ElementColor1[(int)unitEntity.AssignedUnitData.Elem],
                        SolvaraColor.ElementColor2[(int)unitEntity.AssignedUnitData.Elem],
                        0.7f);
                }
            }
        };
    }
}
