/*
 * After each of this unit's turns it heals a level-scaled percentage of either its max HP or its
 * REC, chosen by the Modifiers mask, and shows the amount as a heal toast.
 */
using UnityEngine;

public class HealAfterTurnPS : PassiveSkillBase
{
    [BitMaskAttribute(typeof(ModifierTypeEnum))]
    public ModifierTypeEnum Modifiers;
    public float PercentToHeal;
    public float PercentGain;

    public override string GetDescription(int skillLvl)
    {
        return "Regenerates HP equivalent to " + (PercentToHeal + PercentGain * (skillLvl - 1)).ToString("#0.#%")
            + " of this unit's " + (ModifierTypeHelper.Contains(Modifiers, ModifierTypeEnum.HP) ? "Max HP" : ModifierTypeHelper.ToString(Modifiers)) + " every turn.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        unitEntity.AfterTurnEnds += (a) =>
        {
            // A unit at 0 HP or below does not regenerate.
            if (_unitEntity.CurHp <= 0)
                return;

            int healValue = 0;
            // This is an exact equality, not a flag test: only a mask of just HP or just REC
            // yields a heal, and any other combination leaves healValue at 0, so the toast shows
            // "0". For example, TotalHp 1000 at 0.05 heals 50.
            if (Modifiers == ModifierTypeEnum.HP)
            {
                healValue = Mathf.RoundToInt(unitEntity.TotalHp * (PercentToHeal + (PercentGain * (skillLvl - 1))));
            }
            else if (Modifiers == ModifierTypeEnum.REC)
            {
                healValue = Mathf.RoundToInt(unitEntity.TotalRec * (PercentToHeal + (PercentGain * (skillLvl - 1))));
            }

            if (unitEntity.StatusControl.Parameters.FesterStack > 0)
                healValue = 0;

            _unitEntity.CurHp += healValue;

            SolvaraMonoSingleton<UIToastController>.Instance.CreateHealTextToast(
                (Vector2)unitEntity.transform.position,
                healValue.ToString()
            );
        };
    }
}
