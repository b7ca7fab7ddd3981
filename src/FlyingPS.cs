/*
 * Applied once in Init: adds one flying stack and a flat SPD bonus of BaseSpdIncrease plus
 * SpdGainPerLvl for each level above 1, so 10 + 1*(5-1) = 14 at level 5.
 */
using UnityEngine;

public class FlyingPS : PassiveSkillBase
{
    public int BaseSpdIncrease = 10;
    public int SpdGainPerLvl = 1;

    public override string GetDescription(int skillLvl)
    {
        return "Unit passes through enemies when moving. SPD increased by " + (BaseSpdIncrease + (SpdGainPerLvl * (skillLvl - 1))) + ".";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        unitEntity.StatusControl.Parameters.FlyingStack++;
        unitEntity.StatusControl.Parameters.SpdBonus += BaseSpdIncrease + (SpdGainPerLvl * (skillLvl - 1));
    }
}
