/*
 * On user units, gives each strike hit a level-scaled chance to make the struck enemy take more
 * damage for NumTurns turns, by giving it a negative damage-reduction status; other units only log
 * an error.
 */
using UnityEngine;

public class EnfeeblingTouchPS : PassiveSkillBase {
    public float PercentageChance;
    public float ChanceGain;
    public float DamageReductionPercent = 0.5f;
    public int NumTurns = 3;

    private UnityRandom _random;

    public override string GetDescription(int skillLvl) {
        return (this.PercentageChance + this.ChanceGain * (skillLvl - 1)).ToString("#0.#%") + " chance to increase damage inflicted on struck enemies by " + DamageReductionPercent.ToString("#0.#%") + " for " + NumTurns + (this.NumTurns > 1 ? " turns." : " turn.");
    }

    public override void Init(UnitEntity unitEntity, int skillLvl) {
        base.Init(unitEntity, skillLvl);
        this._random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
        var userUnit = unitEntity as UserUnit;
        if (userUnit == null) {
            Debug.LogError("EnfeeblingTouchPS is User unit only skill");
            return;
        }

        userUnit.AfterStrikeHit += dmgObj => {
            if (dmgObj.Target == null) return;
            // Rolls below PercentageChance plus ChanceGain per level above 1 succeed: values of
            // 0.2 and 0.05 give 0.3 at level 3.
            if (this._random.Range(0f, 1f) < this.PercentageChance + this.ChanceGain * (skillLvl - 1)) {
                var defStat = dmgObj.Target.StatusControl.Find<DefenseBoostStatus>(this.name, this._unitEntity);
                if (defStat == null) {
                    defStat = new DefenseBoostStatus {
                        Name = this.name,
                        AddedDmgReductionMult = -DamageReductionPercent,
                        Duration = this.NumTurns
                    };
                    dmgObj.Target.StatusControl.Add(defStat, this._unitEntity);
                } else {
                    // An existing status from this skill and unit is reset to the same value and a
                    // full NumTurns rather than stacked.
                    defStat.ResetValue(-DamageReductionPercent);
                    defStat.Duration = this.NumTurns;
                    defStat.Remaining = defStat.Duration;
                }
                // The toast shows for both new and renewed statuses.
                SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(dmgObj.WorldPos, "TOUCH", SolvaraColor.ElementColor1[(int)unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int)unitEntity.AssignedUnitData.Elem], 0.7f);
            }
        };
    }
}
