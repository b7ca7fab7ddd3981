/*
 * Hooks the current active player unit's BeforeDamageTarget event and, for a limited number of
 * strikes, adds a percentage of each strike's original damage as additional damage. The number of
 * strikes depends on the caster's blessings of AttributeType. If the caster is not the active
 * unit, the aura moves to the active unit. Once the strikes run out, the next strike deactivates
 * the skill and unhooks the event.
 */
using UnityEngine;

public class StrikingCharmSS : SpecialSkillBase
{
    public AttributeEnum AttributeType;
	public int BaseCriticalHits = 1;
	public float BaseDamageIncrease = 0.25f;
	public float DamageGainPerLvl = 0.01f;
	public int BlessingIncreaseHitCount = 3;
	public int MaxHitCount = 3;
	
	private int _totalCriticalHits;
	/// <summary>
	/// Stores the unit the handler was attached to, so Deactivate detaches from that same unit.
	/// </summary>
	private UserUnit _skillActiveOnUnit;
	
	public override string GetDescription(int skillLvl)
	{
		// The text shows BaseCriticalHits only, not the blessing-adjusted count that Activate
		// uses.
		return "Active unit's first " + BaseCriticalHits + " strikes will deal " + (BaseDamageIncrease + DamageGainPerLvl * (skillLvl - 1)).ToString("#0.#%") + " damage. No. of strikes increase with every " + BlessingIncreaseHitCount + " " + AttributeType.ToString().ToUpper() + " blessings. (Max " + MaxHitCount + ")";
	}
	
	public override void Activate()
	{
	    base.Activate();
	    
	    if (this._unitEntity != SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit)
		{
    	    this._auraEffect.TransferToUnitTween(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit);
        }
		// One more strike for every BlessingIncreaseHitCount blessings of AttributeType, the extra
		// strikes capped by MaxHitCount; e.g. 7 blessings with a count of 3 give 2 more.
		_totalCriticalHits = BaseCriticalHits + Mathf.Min((_unitEntity as UserUnit).AssignedUserUnitData.GetBless(AttributeType) / BlessingIncreaseHitCount, MaxHitCount);
		_skillActiveOnUnit = SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnit;
		_skillActiveOnUnit.BeforeDamageTarget += HandleBeforeDamageTarget;
	}
	
	public override void Deactivate()
	{
		_skillActiveOnUnit.BeforeDamageTarget -= HandleBeforeDamageTarget;
		base.Deactivate();
	}

	private void HandleBeforeDamageTarget(DamageObject dmgObj)
	{
		// The strike that finds no charges left gets no bonus and ends the skill.
		if (_totalCriticalHits > 0)
		{
	        _totalCriticalHits--;
            
	        // The bonus is OriginalDmg times the level's percent, e.g. 200 at level 3 with the
	        // defaults is 200 * (0.25 + 0.02) = 54. It is added on top of any additional damage
	        // already set.
	        dmgObj.AdditionalDmg += Utility.FloatToInt(dmgObj.OriginalDmg * (BaseDamageIncrease + DamageGainPerLvl * (_skillLvl - 1)));
	        SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(dmgObj.WorldPos, "STRIKING CHARM", SolvaraColor.ElementColor1[(int)_unitEntity.AssignedUnitData.Elem], SolvaraColor.ElementColor2[(int)_unitEntity.AssignedUnitData.Elem], 0.5f);
		}
		else
		{
		    this.Deactivate();
		}
	}
}
