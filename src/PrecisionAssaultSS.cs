/*
 * Lends part of the caster's ATK to the current active player unit for one turn and removes that
 * unit's per-enemy-hit speed multiplier until the turn changes. Activate creates or tops up an
 * AttackBoostStatus keyed by this skill's name and caster, saves and zeroes the multiplier, and
 * hooks a one-shot collision handler that plays a slash effect on the first enemy contact.
 * Deactivate is subscribed to OnTurnChanged, and at the next turn change it restores the saved
 * multiplier and unhooks both handlers.
 */
using UnityEngine;

public class PrecisionAssaultSS
    : SpecialSkillBase
{
    public float BasePercentBonus;
    public float PercentGainPerLvl = 0.1f;
    public PrecisionAssaultEffect PrecisionAssaultPrefab;

    /// <summary>
    /// Declared but never read or written in this class; the boost amount lives on the
    /// AttackBoostStatus instead.
    /// </summary>
    int _addedAtk;
    /// <summary>
    /// Holds the target's SpeedMultPerEnemyHit from before activation, so Deactivate can write it
    /// back.
    /// </summary>
    float _speedMultPerEnemyHit;
    /// <summary>
    /// The unit that received the boost, kept so Deactivate and the collision handler act on it
    /// even after the active unit changes.
    /// </summary>
    UserUnit _affectedUnit;

    public override string GetDescription(int skillLvl)
    {
        // The percentage grows linearly from level 1, so BasePercentBonus 0.5 and
        // PercentGainPerLvl 0.1 at level 3 give 0.7, shown as "70%".
        return "Active unit gains " + (BasePercentBonus + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of this unit's ATK for 1 turn, but loses all momentum after 1st attack.";
    }

    public override void Activate()
    {
        // When the caster is not the unit about to move, the aura tweens over to it, and input
        // stays off for 1.5 times the tween duration so the player cannot act mid-transfer.
        if (_unitEntity != SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit)
        {
            SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
            _auraEffect.TransferToUnitTween(SolvaraMonoSingleton < CoreGameManager >.Instance.CurActivePlayerUnit);
            SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(
                    Utility.WaitForSecondsCallBackCoroutine(UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f, () =>
            {
                SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
            }));
        }

        _affectedUnit = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit;

        // Searches by skill name and caster, so a repeat cast by the same caster on the same
        // target adds to one status rather than stacking a second one.
        AttackBoostStatus atkBoost = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit.StatusControl.Find<AttackBoostStatus>(name, _unitEntity);

        if (atkBoost == null)
        {
            // Saved before it is zeroed below so Deactivate can restore it; a second activation
            // on the same target finds it zeroed already and keeps the first saved value.
            _speedMultPerEnemyHit = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit.StatusControl.Parameters.SpeedMultPerEnemyHit;
            atkBoost = new AttackBoostStatus();
            atkBoost.Name = name;
            // For example, UnitAtk 200 at 0.7 gives 140 added ATK after Utility.FloatToInt,
            // lasting 1 turn.
            atkBoost.AddedATK = Utility.FloatToInt(_unitEntity.UnitAtk * (BasePercentBonus + PercentGainPerLvl * (_skillLvl - 1)));
            atkBoost.Duration = 1;
            _affectedUnit.StatusControl.Add(atkBoost, _unitEntity);
        }
        else
        {
            // The existing status keeps its remaining duration; only the ATK amount grows.
            atkBoost.AddedATK += Utility.FloatToInt(_unitEntity.UnitAtk * (BasePercentBonus + PercentGainPerLvl * (_skillLvl - 1)));
        }

        _affectedUnit.StatusControl.Parameters.SpeedMultPerEnemyHit = 0f;
        // Registered after the boost is applied, and the handler unhooks itself on first contact,
        // so only the first enemy hit plays the effect.
        _affectedUnit.CollidedWithEnemyUnit += HandleCollisionWithEnemyUnit;

        // Deactivate runs on the next turn change rather than when the attack ends.
        SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged += Deactivate;
    }
	
    public override void Deactivate()
    {
        // Unsubscribing first means the cleanup runs once per activation.
        SolvaraMonoSingleton<CoreGameManager>.Instance.OnTurnChanged -= Deactivate;

        _affectedUnit.StatusControl.Parameters.SpeedMultPerEnemyHit = _speedMultPerEnemyHit;
        _affectedUnit.CollidedWithEnemyUnit -= HandleCollisionWithEnemyUnit;

        base.Deactivate();
    }

    void HandleCollisionWithEnemyUnit(UnitEntity enemy)
    {
        // Unhooks itself before anything else, so later collisions in the same turn do nothing
        // here.
        _affectedUnit.CollidedWithEnemyUnit -= HandleCollisionWithEnemyUnit;
        Vector3 diff = enemy.transform.position - SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit.transform.position;
        // Puts the effect on the affected unit's rim, one Radius away from its centre, on the side
        // facing the enemy; the direction is measured from the current active unit.
        Vector3 pos = diff.normalized * _affectedUnit.Radius + _affectedUnit.transform.position;

        GameObject go = ObjectPoolManager.InstantiateGO(PrecisionAssaultPrefab.gameObject, pos, Quaternion.identity);
        PrecisionAssaultEffect precisionAtkBombEffect = go.GetComponent<PrecisionAssaultEffect>();

        Color color = SolvaraMonoSingleton<UIToastController>.Instance.GetElementColor(_affectedUnit.AssignedUnitData.Elem);
        // Takes the element colour but keeps the prefab's own alpha, so the sprite's transparency
        // is not changed.
        color.a = precisionAtkBombEffect.SlashBtnSpriteLeft.color.a;

        precisionAtkBombEffect.SlashBtnSpriteLeft.color = color;
        precisionAtkBombEffect.SlashBtmSpriteRight.color = color;

        precisionAtkBombEffect.Play();
    }
}
