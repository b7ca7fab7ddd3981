/*
 * For creep units, once more than Duration turns have passed since Init, each turn change plays an
 * aura effect, shows a toast and applies a status whose bonus grows with the turns beyond
 * Duration. Init records the starting turn and creates an object pool for the aura prefab; other
 * unit types get the pool but no turn handler. The death handler removes both subscriptions.
 */
using UnityEngine;

public class LatentPotentialPS : PassiveSkillBase
{
    [BitMaskAttribute(typeof(ModifierTypeEnum))]
    public ModifierTypeEnum Modifiers;
    public float PercentGainPerLvl = 0.1f;
    public int Duration;
    public float BasePercentBonus;
    public UnitEntitySSAuraAnimationEffect AuraPrefab;

    private int _turnOfActivation;
    private UnitEntitySSAuraAnimationEffect _auraEffect;

    public override string GetDescription(int skillLvl)
    {
        return "After " + Duration + " turns, this unit gains " + (BasePercentBonus + PercentGainPerLvl * (skillLvl-1)).ToString("#0.#%") + " additional " + ModifierTypeHelper.ToString(Modifiers) + " per turn.";
    }

    public override void Init(UnitEntity unitEntity, int skillLvl)
    {
        base.Init(unitEntity, skillLvl);

        _turnOfActivation = SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber;
        ObjectPoolManager.CreatePool(AuraPrefab.gameObject, 5, false);

        CreepUnit creepUnit = unitEntity as CreepUnit;
        if (creepUnit != null)
        {
            SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged += HandleOnTurnChanged;
            unitEntity.OnDeath += HandleOnDeath;
        }
    }

    void HandleOnTurnChanged()
    {
        if (_unitEntity != null)
        {
            // The test is strictly greater: with activation on turn 1 and Duration 3, nothing
            // happens until turn 5.
            if (SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber - _turnOfActivation > Duration)
            {
                // Counts turns past the waiting period: turn 5 gives 5 - 1 - 3 = 1, and turn 6
                // gives 2.
                int turnsUsed = SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber - _turnOfActivation - Duration;
                GameObject auraGo = ObjectPoolManager.InstantiateGO(AuraPrefab.gameObject);
                _auraEffect = auraGo.GetComponent<UnitEntitySSAuraAnimationEffect>();
                _auraEffect.CasterUnit = _unitEntity;
                _auraEffect.Activate();

                // Schedules the aura to turn off after the transfer tween duration, through the
                // fixed-update controller.
                SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(
                    Utility.WaitForSecondsCallBackCoroutine(UnitEntitySSAuraAnimationEffect.TransferTweenDuration, () =>
                    {
                        _auraEffect.Deactivate();
                    })
                );

                SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(
                    _unitEntity.transform.position, "LATENT\nPOTENTIAL",
                    SolvaraColor.ElementColor1[(int)_unitEntity.AssignedUnitData.Elem],
                    SolvaraColor.ElementColor2[(int)_unitEntity.AssignedUnitData.Elem], 1.0f);

                // The bonus is turnsUsed times the per-level rate, for example 2 * (0.1 +
                // 0.1*(2-1)) = 0.4, applied under this skill's name.
                ModifierTypeHelper.SetStatusOnTarget(_unitEntity, Modifiers, _unitEntity, this.name, turnsUsed * (BasePercentBonus + PercentGainPerLvl * (_skillLvl - 1)), 1);
            }
        }
    }

    void HandleOnDeath(UnitEntity unit)
    {
        SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged -= HandleOnTurnChanged;
        _unitEntity.OnDeath -= HandleOnDeath;
    }
}
