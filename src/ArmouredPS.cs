/*
 * Gives the owner a damage-reduction status and shows an ARMOURED toast the first time the owner
 * is hit in each turn. Init adds the status once. A flag set by the BeforeTakingDamage handler
 * limits the toast to once per turn, the turn-changed handler resets the flag, and the death
 * handler unsubscribes.
 */
using UnityEngine;
using I2.Loc;

public class ArmouredPS : PassiveSkillBase
{
    public float BasePercentBonus;
    /// <summary>
    /// True once the toast has shown this turn; cleared on each turn change.
    /// </summary>
    private bool _activatedOnTurn;

    public float PercentGainPerLvl = 0.1f;
    
    public override string GetDescription(int skillLvl)
    {
        // PercentGainPerLvl defaults to 0.1, which is displayed as 10% per level when formatted
        // as a percent.
        return "This unit receives " + (BasePercentBonus + (PercentGainPerLvl * (skillLvl - 1))).ToString("#0.#%") + " less damage.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);
        _activatedOnTurn = false;

        DefenseBoostStatus newDefenseBoost = new DefenseBoostStatus();
        newDefenseBoost.Name = this.name;
        // At level 3 with BasePercentBonus 0.2 this is 0.2 + 0.1*2 = 0.4, shown as 40% in the
        // description.
        newDefenseBoost.AddedDmgReductionMult = (BasePercentBonus + (PercentGainPerLvl * (skillLvl - 1)));
        // Uses a Duration of -1 instead of a turn count like the one-turn status AdaptationPS
        // creates.
        newDefenseBoost.Duration = -1;
        unitEntity.StatusControl.Add(newDefenseBoost, _unitEntity);

        unitEntity.BeforeTakingDamage += (DamageObject obj) =>
        {
            if (!_activatedOnTurn)
            {
                SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(unitEntity.transform.position,
                                                                             "ARMOURED",
                                                                             SolvaraColor.ElementColor1[(int)unitEntity.AssignedUnitData.Elem],
                                                                             SolvaraColor.ElementColor2[(int)unitEntity.AssignedUnitData.Elem],
                                                                             0.8f);

                _activatedOnTurn = true;
            }
        };

        SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged += HandleOnTurnChanged;
        unitEntity.OnDeath += HandleOnDeath;
    }

    private void HandleOnTurnChanged()
    {
        _activatedOnTurn = false;
    }

    private void HandleOnDeath(UnitEntity unit)
    {
        SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged -= HandleOnTurnChanged;
        _unitEntity.OnDeath -= HandleOnDeath;
    }
}
