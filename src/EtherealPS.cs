/*
 * Gives the unit a level-scaled chance to ignore each incoming hit. On every BeforeTakingDamage
 * event it rolls a random number seeded per unit, and on success it zeroes the damage and shows a
 * "MISS" toast.
 */
using UnityEngine;

public class EtherealPS : PassiveSkillBase
{
    public float PercentageChance;
    public float ChanceGain;

    private UnityRandom _random;

    public override string GetDescription(int skillLvl)
    {
        // The chance rises linearly from level 1. For example, a 0.1 base with 0.02 gain at level
        // 3 gives 0.14, which formats as "14%".
        return (PercentageChance + ChanceGain * (skillLvl - 1)).ToString("#0.#%") + " chance to avoid taking damage when hit by any attack.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        // Seeding with UnitIdx plus the setup seed makes the sequence of rolls repeat for the same
        // unit and seed.
        _random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);

        unitEntity.BeforeTakingDamage += (obj) =>
        {
            if (_random.Range(0f, 1f) < PercentageChance + ChanceGain * (skillLvl - 1))
            {
                obj.OriginalDmg = 0;
                obj.AdditionalDmg = 0;

                SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(obj.WorldPos, "MISS", SolvaraColor.GetElementColor1(_unitEntity.AssignedUnitData.Elem), SolvaraColor.GetElementColor2(_unitEntity.AssignedUnitData.Elem), 0.8f);
            }
        };
    }
}
