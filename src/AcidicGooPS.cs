/*
 * Raises the damage of repeated strikes by a user unit against the same target within one turn. A
 * dictionary counts hits per target. The BeforeStrikeHit handler added in Init reads and bumps
 * that count, the turn-changed handler clears it, and the death handler unsubscribes from turn
 * changes. Only UserUnit owners get the effect.
 */
using System.Collections.Generic;
using UnityEngine;
using I2.Loc;

public class AcidicGooPS : PassiveSkillBase
{
    public float PercentDmgIncrease = 2f;
    public float PercentGainPerLvl = 0.2f;

    /// <summary>
    /// Counts hits landed on each target since the last turn change. A target's first hit adds the
    /// key with 1 and gets no bonus.
    /// </summary>
    private Dictionary<UnitEntity, int> _creepsHitInTurn = new Dictionary<UnitEntity, int>();

    public override string GetDescription(int skillLvl)
    {
        return "Subsequent strikes on the same enemy during a turn will deal " + (PercentDmgIncrease + (PercentGainPerLvl * (skillLvl - 1))).ToString("#0.#%") + " more damage than the previous strike.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);
        UserUnit user = unitEntity as UserUnit;

        if (user == null)
        {
            Debug.LogError("AcidicGooPS is User unit only skill");
            return;
        }

        user.BeforeStrikeHit += (DamageObject obj) =>
        {
            if (!_creepsHitInTurn.ContainsKey(obj.Target))
            {
                _creepsHitInTurn.Add(obj.Target, 1);
            }
            else
            {
                // The bonus compounds on the damage so far. At level 3 with defaults the step is 2
                // + 0.2*2 = 2.4, so the second hit adds 2.4x and the third adds 4.8x of
                // (OriginalDmg + AdditionalDmg).
                obj.AdditionalDmg += Utility.FloatToInt((obj.OriginalDmg + obj.AdditionalDmg) * (_creepsHitInTurn[obj.Target] * (PercentDmgIncrease + (PercentGainPerLvl * (skillLvl - 1)))));

                SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(obj.WorldPos, 
                                                                             "ACIDIC GOO", 
                                                                             SolvaraColor.ElementColor1[(int)obj.Originator.AssignedUnitData.Elem], 
                                                                             SolvaraColor.ElementColor2[(int)obj.Originator.AssignedUnitData.Elem], 
                                                                             0.7f);

                _creepsHitInTurn[obj.Target]++;
            }
        };

        SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged += HandleOnTurnChanged;
        unitEntity.OnDeath += HandleOnDeath;
    }

    private void HandleOnTurnChanged()
    {
        _creepsHitInTurn.Clear();
    }

    private void HandleOnDeath(UnitEntity unit)
    {
        SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged -= HandleOnTurnChanged;
        _unitEntity.OnDeath -= HandleOnDeath;
    }
}
