/*
 * Boosts and poisons the first strikes the active player unit lands after activation. When the
 * owner is not the active unit, Activate first tweens the aura over. It then resets the strike
 * counter and hooks the active unit's BeforeDamageTarget and the turn change. The handler changes
 * up to NumOfEnemyRicochets damage events. The next event after those, or the turn change, calls
 * Deactivate, which unhooks both.
 */
using UnityEngine;

/// <summary>
/// Special skill that boosts and poisons the active unit's first strikes this turn.
/// </summary>
public class PoisonDaggerSS : SpecialSkillBase
{
    public int PoisonDuration = 1;
    public float BaseAtkPercentBonus;
    public float PercentGainPerLvl = 0.1f;
    public int NumOfEnemyRicochets = 1;

    int _count;
    UserUnit _skillActiveOnUnit;

    public override string GetDescription(int skillLvl)
    {
        string description = "Active unit's first " + NumOfEnemyRicochets + " strike(s) will have a damage increase of " + (BaseAtkPercentBonus + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " and also cause your target to become poisoned.";
        return description;
    }

    public override void Activate()
    {
        // transfer aura to unit that will activate skill
        if (_unitEntity != CoreGameManager.Instance.CurActivePlayerUnit)
        {
            // Input is off only for the aura tween, lasting 1.5 times its duration; the strike
            // hook below is set at once.
            CoreGameInputController.Instance.EnableUserInput = false;
            _auraEffect.TransferToUnitTween(CoreGameManager.Instance.CurActivePlayerUnit);

            CoreGameFixedUpdateController.Instance.AddFixedEnumerator(Utility.WaitForSecondsCallBackCoroutine(UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f,
                () =>
                {
                    CoreGameInputController.Instance.EnableUserInput = true;
                }));
        }

        _count = 0;
        _skillActiveOnUnit = CoreGameManager.Instance.CurActivePlayerUnit;
        _skillActiveOnUnit.BeforeDamageTarget += HandleBeforeDamageTarget;
        CoreGameManager.Instance.OnTurnChanged += this.Deactivate;
    }

    public override void Deactivate()
    {
        _skillActiveOnUnit.BeforeDamageTarget -= HandleBeforeDamageTarget;
        CoreGameManager.Instance.OnTurnChanged -= this.Deactivate;
        base.Deactivate();
    }

    void HandleBeforeDamageTarget(DamageObject dmgObj)
    {
        if (_count < NumOfEnemyRicochets)
        {
            this._count++;
            // The bonus is based on the unmodified damage. For example, OriginalDmg 200 with base
            // 0.2 and a gain of 0.1 at level 2 adds 60.
            dmgObj.AdditionalDmg += Utility.FloatToInt(dmgObj.OriginalDmg * (BaseAtkPercentBonus + PercentGainPerLvl * (_skillLvl - 1)));
            // The lookup uses the skill name and the owner, so repeated strikes refresh one poison
            // instead of stacking several.
            PoisonStatus pStatus = dmgObj.Target.StatusControl.Find<PoisonStatus>(this.name, _unitEntity);
            if (pStatus == null)
            {
                pStatus = new PoisonStatus();
                pStatus.Name = this.name;
                pStatus.Duration = PoisonDuration;
                // The element is taken from the target, not from the owner.
                pStatus.OriginatorElem = dmgObj.Target.AssignedUnitData.Elem;
                dmgObj.Target.StatusControl.Add(pStatus, _unitEntity);
            }
            else
            {
                pStatus.Name = this.name;
                pStatus.Duration = this.PoisonDuration;
                pStatus.Remaining = this.PoisonDuration;
            }

            SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(
                dmgObj.WorldPos,
                "POISON DAGGER",
                SolvaraColor.ElementColor1[(int)_unitEntity.AssignedUnitData.Elem],
                SolvaraColor.ElementColor2[(int)_unitEntity.AssignedUnitData.Elem],
                0.7f);
        }
        else
        {
            // The strike after the limit is left unchanged and only ends the skill.
            Deactivate();
        }
    }
}
