/*
 * Stacks damage resistance on a unit for each hit it takes within one turn. On the first hit of a
 * turn, the AfterTakingDamage handler creates a one-turn DefenseBoostStatus and records that turn.
 * On later hits in the same turn it raises that status's reduction instead of adding another
 * status.
 */
using UnityEngine;
using I2.Loc;

public class AdaptationPS : PassiveSkillBase
{
    private DefenseBoostStatus _statusCreated;

    public float PercentDmgDecrease = 2f;
    public float PercentGainPerLvl = 0.2f;
    /// <summary>
    /// Starts at -1 so the first hit always creates a status. After that it holds the turn in which
    /// _statusCreated was made.
    /// </summary>
    private int _turnOfStatusCreated = -1;

    public override string GetDescription(int skillLvl)
    {
        return "During a single turn, every attack on this unit will increase its damage resistance by " + (PercentDmgDecrease + (PercentGainPerLvl * (skillLvl - 1))).ToString("#0.#%") + ".";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        unitEntity.AfterTakingDamage += (DamageObject obj) =>
        {
            if (_turnOfStatusCreated != SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber || _statusCreated == null || _statusCreated.AffectedUnit == null)
            {
                _turnOfStatusCreated = SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber;

                _statusCreated = new DefenseBoostStatus();
                SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(obj.WorldPos,
                                                                              "ADAPTATION", 
                                                                              SolvaraColor.ElementColor1[(int)unitEntity.AssignedUnitData.Elem], 
                                                                              SolvaraColor.ElementColor2[(int)unitEntity.AssignedUnitData.Elem], 
                                                                              0.7f);

                _statusCreated.Name = this.name;
                _statusCreated.Duration = 1;
                _statusCreated.AddedDmgReductionMult = (PercentDmgDecrease + (PercentGainPerLvl * (skillLvl - 1)));

                unitEntity.StatusControl.Add(_statusCreated, unitEntity);
            }
            else if (_statusCreated != null && _statusCreated.AffectedUnit != null)
            {
                // Each further hit in the turn adds one more step. At level 1 with defaults, three
                // hits give 2 + 2 + 2 = 6, applied through ResetValue.
                float newMult = _statusCreated.AddedDmgReductionMult;
                newMult += (PercentDmgDecrease + (PercentGainPerLvl * (skillLvl - 1)));
                _statusCreated.ResetValue(newMult);
            }
        };
    }
}
