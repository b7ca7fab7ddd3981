/*
 * Runs a coroutine on the fixed-update controller that buffs the current active player unit with a
 * share of the caster's stats and plays a power boost effect on it. Input is off for the whole
 * sequence. If the caster is not the active unit, the aura tweens over first and the coroutine
 * waits 1.5 times the tween duration. The skill deactivates as soon as the buff is set, but input
 * returns only after the effect's particle duration.
 */
using UnityEngine;
using System.Collections;

#region TranceSS
public class TranceSS : SpecialSkillBase
{
	public PowerBoostEffect PowerBoostPrefab;
	[BitMask(typeof(ModifierTypeEnum))]
	public ModifierTypeEnum Modifiers;
	/// <summary>
	/// Level 1 uses this value, and each further level adds PercentGainPerLvl, so the defaults at
	/// level 3 give 0.1 + 0.2 = 30%.
	/// </summary>
	public float BasePercentBonus = 0.1f;
	public float PercentGainPerLvl = 0.1f;
	public int Duration = 1;
	
	public override string GetDescription(int skillLvl)
	{
		return "Channels a mystical beam that causes the active unit to gain " + (this.BasePercentBonus + PercentGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " of this unit's " + ModifierTypeHelper.ToString(Modifiers) + " for " + Duration + ((Duration > 1)? " turns." : " turn.");
	}
	
	public override void Activate()
	{
		base.Activate();
		SolvaraMonoSingleton<CoreGameFixedUpdateController>.Instance.AddFixedEnumerator(this.ActivationCoroutine());
	}

    private IEnumerator ActivationCoroutine()
    {
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = false;
        
        if (this._unitEntity != SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit)
    	{
            this._auraEffect.TransferToUnitTween(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit);
            yield return new WaitForSeconds(UnitEntitySSAuraAnimationEffect.TransferTweenDuration * 1.5f);
        }
        
        float effectDuration = 0f;
		// CurActivePlayerUnit is read again after the wait, so the buff goes to whichever unit is
		// active at that point.
		ModifierTypeHelper.SetStatusOnTargetUsingCasterStats(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit, Modifiers, this._unitEntity, this.name, 
	              BasePercentBonus + PercentGainPerLvl * (_skillLvl - 1), 
	              Duration);
        GameObject effectGO = ObjectPoolManager.InstantiateGO(this.PowerBoostPrefab.gameObject, SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit.transform.position, Quaternion.identity);
        PowerBoostEffect effect = effectGO.GetComponent<PowerBoostEffect>();
        // Parenting the effect to the unit makes it follow the unit.
        effectGO.transform.parent = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit.transform;
        effect.Play(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit, (SolvaraColor.ElementColor2[(int)_unitEntity.AssignedUnitData.Elem]));
        // The particle system's duration sets how long input stays off after the skill
        // deactivates.
        effectDuration = effect.AuraParticleSys.duration;
        this.Deactivate();
        
        yield return new WaitForSeconds(effectDuration);
        SolvaraMonoSingleton<CoreGameInputController>.Instance.EnableUserInput = true;
    }
}
#endregion
