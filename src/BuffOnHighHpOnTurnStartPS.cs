/*
 * At the start of each of its unit's turns, checks the unit's HP ratio and, when it is above a
 * level-scaled threshold, applies or renews a one-turn buff on the unit itself. SetStatusOnTarget
 * picks the buff kind from the BuffType flags. Only the first set flag in ATK, DEF, SPD, REC order
 * is used. A SPD buff on a creep also shortens one of its attack cooldowns.
 */
using System;

public class BuffOnHighHpOnTurnStartPS : PassiveSkillBase {
    [BitMask(typeof(BuffTypeEnum))]
	public BuffTypeEnum BuffType;
	public float PercentageToActivate;
	public float PercentToActivateGain;
	/// <summary>
	/// PercentBuffIncrease and PercentBuffIncreaseGain feed only the description text; the applied
	/// amount comes from PercentageBoost and PercentGainPerLvl.
	/// </summary>
	public float PercentBuffIncrease;
	public float PercentBuffIncreaseGain;
    public float PercentageBoost;
    public float PercentGainPerLvl;

    private UnityRandom _random;

    /// <summary>
    /// The values are distinct powers of two, so several kinds can be combined in one BuffType
    /// mask.
    /// </summary>
    public enum BuffTypeEnum {
        ATK = 1,
        DEF = 2,
        SPD = 4,
        REC = 8
    }

    public override string GetDescription(int skillLvl) {
        return (this.PercentBuffIncrease + this.PercentBuffIncreaseGain * (skillLvl - 1)).ToString("0.#%") + " increase in damage when health is above " + (this.PercentageToActivate + this.PercentToActivateGain * (skillLvl - 1)).ToString("#0.#%") + " at the begining of the turn.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl) {
        base.Init(unitEntity, skillLvl);
        this._random = new UnityRandom(unitEntity.UnitIdx + CoreGameManager.Setup.RandomSeed);
        unitEntity.AfterUpdateNewTurn += () => {
            // The casts make this a float division; integer division of 80 by 100 would give 0.
            // With 80 of 100 HP and a threshold of 0.5, 0.8 exceeds it and the buff is applied.
            // Exactly at the threshold it is not.
            if ((float)unitEntity.CurHp / (float)unitEntity.TotalHp > this.PercentageToActivate + this.PercentToActivateGain * (skillLvl - 1))
                this.SetStatusOnTarget(unitEntity);
        };
    }

    private void SetStatusOnTarget(UnitEntity enchantTarget) {
        if (enchantTarget == null)
            return;
        if (ContainsType(this.BuffType, BuffTypeEnum.ATK)) {
            var atkBuffStatus = enchantTarget.StatusControl.Find<AttackBoostStatus>(this.name, this._unitEntity);
            // An existing buff from this skill and unit is reset to the current value and one turn
            // rather than stacked. The DEF, SPD and REC branches follow the same pattern.
            if (atkBuffStatus == null) {
                atkBuffStatus = new AttackBoostStatus {
                    Name = this.name,
                    AddedATKMult = PercentageBoost + PercentGainPerLvl * (_skillLvl - 1),
                    Duration = 1
                };
                enchantTarget.StatusControl.Add(atkBuffStatus, this._unitEntity);
            } else {
                atkBuffStatus.ResetValue(PercentageBoost + PercentGainPerLvl * (_skillLvl - 1));
                atkBuffStatus.Duration = 1;
                atkBuffStatus.Remaining = 1;
            }
        } else if (ContainsType(this.BuffType, BuffTypeEnum.DEF)) {
            var defBuffStatus = enchantTarget.StatusControl.Find<DefenseBoostStatus>(this.name, this._unitEntity);
            if (defBuffStatus == null) {
                defBuffStatus = new DefenseBoostStatus {
                    Name = this.name,
                    AddedDmgReductionMult = PercentageBoost + PercentGainPerLvl * (_skillLvl - 1),
                    Duration = 1
                };
                enchantTarget.StatusControl.Add(defBuffStatus, this._unitEntity);
            } else {
                defBuffStatus.ResetValue(PercentageBoost + PercentGainPerLvl * (_skillLvl - 1));
                defBuffStatus.Duration = 1;
                defBuffStatus.Remaining = 1;
            }
        } else if (ContainsType(this.BuffType, BuffTypeEnum.SPD)) {
            var spdBuffStatus = enchantTarget.StatusControl.Find<SpeedBoostStatus>(this.name, this._unitEntity);
            if (spdBuffStatus == null) {
                spdBuffStatus = new SpeedBoostStatus {
                    Name = this.name,
                    AddedSPDMult = PercentageBoost + PercentGainPerLvl * (_skillLvl - 1),
                    Duration = 1
                };
                enchantTarget.StatusControl.Add(spdBuffStatus, this._unitEntity);
            } else {
                spdBuffStatus.ResetValue(PercentageBoost + PercentGainPerLvl * (_skillLvl - 1));
                spdBuffStatus.Duration = 1;
                spdBuffStatus.Remaining = 1;
            }

            var creep = enchantTarget as CreepUnit;
            // Unity's object truth test is false for non-creep units and for destroyed ones. A
            // creep gets IncreaseAtkCd(-1) on a skill index drawn from _random.
            if (creep)
                creep.IncreaseAtkCd(-1, _random.Range(0, creep.FSSkills.Length));
        } else if (ContainsType(this.BuffType, BuffTypeEnum.REC)) {
            var recBuffStatus = enchantTarget.StatusControl.Find<RecoveryBoostStatus>(this.name, this._unitEntity);
            if (recBuffStatus == null) {
                recBuffStatus = new RecoveryBoostStatus {
                    Name = this.name,
                    AddedRECMult = PercentageBoost + PercentGainPerLvl * (_skillLvl - 1),
                    Duration = 1
                };
                enchantTarget.StatusControl.Add(recBuffStatus, this._unitEntity);
            } else {
                recBuffStatus.ResetValue(PercentageBoost + PercentGainPerLvl * (_skillLvl - 1));
                recBuffStatus.Duration = 1;
                recBuffStatus.Remaining = 1;
            }
        }
    }

    /// <summary>
    /// True if any of the given flags shares a bit with types. With BuffType ATK|SPD (5), testing
    /// DEF gives 5 &amp; 2 = 0, which is false, and testing SPD gives 5 &amp; 4 = 4, which is true.
    /// Because ATK is checked first, only the attack buff is applied.
    /// </summary>
    private bool ContainsType(BuffTypeEnum types, params BuffTypeEnum[] orTypes) {
        for (int i = 0; i < orTypes.Length; i++) {
            if ((types & orTypes[i]) > 0)
                return true;
        }
        return false;
    }
}
