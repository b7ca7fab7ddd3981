/*
 * At the start of the affected unit's turn, builds a damage object with no originator and the
 * stored element, deals it to that same unit, then advances the duration.
 */
using UnityEngine;

public class BleedStatus : StatusData 
{
	public ElementEnum OriginatorElem;
	public int DamagePercent = 8;
	
	public override string Description
	{
		get
		{
			return DamagePercent + "% of this unit's current Health will be lost each turn.";
		}
	}
	
	public override string ShortForm
	{
		get
		{
			return "BLEED";
		}
	}

	public override BuffTypeEnum BuffType
	{
		get
		{
			return BuffTypeEnum.Negative;
		}
	}

	public override void CleanUp()
	{
		base.CleanUp();
	}

	public override void UpdateTurnStart()
	{
		// A missing or destroyed unit skips both the damage and the duration update.
		if (!this.AffectedUnit)
		{
		    return;
		}
		
		DamageObject dmgObj = new DamageObject();
		dmgObj.WorldPos = this.AffectedUnit.transform.position;
		dmgObj.Originator = null;
		dmgObj.Target = AffectedUnit;
		dmgObj.Element = OriginatorElem;
		
		UserUnit user = this.AffectedUnit as UserUnit;
		if (user != null)
		{
			// For player units the loss is DamagePercent of the unit's UnitHp, scaled by its
			// current share of team health, e.g. 500 of 1000 at 8% with UnitHp 200 gives 0.5 *
			// 0.08 * 200 = 8.
			dmgObj.OriginalDmg = Utility.FloatToInt(((float)user.CurHp / user.TotalTeamHp) * (this.DamagePercent / 100f) * this.AffectedUnit.UnitHp);
		}
		else
		{
    		// Other units lose DamagePercent of their current HP, e.g. 8% of 250 is 20.
    		dmgObj.OriginalDmg = Utility.FloatToInt(this.AffectedUnit.CurHp * (this.DamagePercent / 100f));
		}
		dmgObj.AdditionalDmg = 0;
		
		this.AffectedUnit.DealDamageToTargetInDmgObj(dmgObj);
		base.UpdateDuration();
	}
}
