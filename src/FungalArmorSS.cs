/*
 * Gives the active player unit two statuses at once: immunity to negative effects and a heal each
 * turn. Activate starts a fixed-update coroutine that holds input off and, when the owner is not
 * the active unit, first tweens the aura over. It then plays a grass effect tinted with the
 * owner's element and adds or refreshes both statuses. Finally it deactivates and restores input.
 */
using System.Collections;
using UnityEngine;

public class FungalArmorSS : SpecialSkillBase
{
    public int TurnsOfImmunity = 2;
    public int TurnsOfHealing = 2;
    public float BasePercentageHeal;
    public float PercentGainPerLvl = 0.1f;
    public PooledAnimationEffect GrassHitEffectPrefab;

    public override string GetDescription(int skillLvl)
    {
        // The percentage is formatted with '%', so the values are fractions; the default gain of
        // 0.1 per level shows as 10%.
        return "Active unit gains Fungal Armor, becoming immune to all negative status effects for " + TurnsOfImmunity +
               " turns and healing for " + (BasePercentageHeal + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of this unit's REC each turn, for " + TurnsOfHealing + " turns.";
    }

	public override void Activate()
	{
        base.Activate();
        CoreGameFixedUpdateController.Instance.AddFixedEnumerator(ActivationCoroutine());
	}

    private IEnumerator ActivationCoroutine()
    {
        CoreGameInputController.Instance.EnableUserInput = false;
        float t = 0f;
        // The wait lasts 1.5 times the tween duration, so the aura has arrived before the statuses
        // appear.
        if (_unitEntity != CoreGameManager.Instance.CurActivePlayerUnit)
        {
            _auraEffect.TransferToUnitTween(CoreGameManager.Instance.CurActivePlayerUnit);
            t = 0f;
            while (t <= UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f)
            {
                yield return null;
                t += Time.fixedDeltaTime;
            }
        }
        GameObject hitFxGO = ObjectPoolManager.InstantiateGO(GrassHitEffectPrefab.gameObject, CoreGameManager.Instance.CurActivePlayerUnit.transform.position, Quaternion.identity);
        PooledAnimationEffect hitFx = hitFxGO.GetComponent<PooledAnimationEffect>();
        hitFx.particleSystem.startColor = SolvaraColor.GetElementColor1(_unitEntity.AssignedUnitData.Elem);
        hitFx.Activate();
        // The lookup uses this skill's name and the owner as originator, so a repeat cast
        // refreshes its own status instead of stacking a second one.
        ImmunityStatus immuneStatus = CoreGameManager.Instance.CurActivePlayerUnit.StatusControl
            .Find<ImmunityStatus>(this.name, _unitEntity);
        if (immuneStatus == null)
        {
            immuneStatus = new ImmunityStatus();
            immuneStatus.Name = this.name;
            immuneStatus.Duration = TurnsOfImmunity;
            CoreGameManager.Instance.CurActivePlayerUnit.StatusControl.Add(immuneStatus, _unitEntity);
        }
        else
        {
            // A refresh restores both the length and the turns left to the full TurnsOfImmunity.
            immuneStatus.Duration = TurnsOfImmunity;
            immuneStatus.Remaining = immuneStatus.Duration;
        }

        RejuvenationStatus status = CoreGameManager.Instance.CurActivePlayerUnit.StatusControl
            .Find<RejuvenationStatus>(this.name, _unitEntity);
        if (status == null)
        {
            status = new RejuvenationStatus();
            status.Name = this.name;
            // For example, BasePercentageHeal 0.2 and a gain of 0.1 at level 3 give 0.4, which is
            // 40% of REC per turn.
            status.RejuvenationPercent = BasePercentageHeal  + PercentGainPerLvl * (this._skillLvl - 1);
            status.Duration = TurnsOfHealing;
            CoreGameManager.Instance.CurActivePlayerUnit.StatusControl.Add(status, _unitEntity);
        }
        else
        {
            // The percent is rewritten as well, so a recast at a higher level raises an existing
            // heal.
            status.RejuvenationPercent = BasePercentageHeal + PercentGainPerLvl * (this._skillLvl - 1);
            status.Duration = TurnsOfHealing;
            status.Remaining = status.Duration;
        }
        // The skill ends here, before input returns; the statuses carry on by themselves.
        Deactivate();
        CoreGameInputController.Instance.EnableUserInput = true;
    }
}
