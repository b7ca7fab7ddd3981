/*
 * Absorbs damage up to ShieldAmt by hooking BeforeTakingDamage. Each hit is reduced inside the
 * DamageObject before it lands, and the shield shrinks by the amount it absorbed. An emptied
 * shield cleans itself up and removes itself from the unit's status list.
 */
using UnityEngine;

public class ManaShieldStatus : StatusData 
{
	public int ShieldAmt;
	public ElementEnum OriginatorElement;
	
	/// <summary>
	/// Turn number of the last SHIELD toast. The starting value of -1 lets the first hit show a
	/// toast, and later hits in the same turn do not.
	/// </summary>
	private int _turnToastLastCreated = -1;
	
	public override string Description
	{
		get
		{
			return "You are shielded for " + ShieldAmt + " damage.";
		}
	}
	
	public override string ShortForm
	{
		get
		{
			return "SHIELD";
		}
	}

	public override BuffTypeEnum BuffType
	{
		get
		{
			return BuffTypeEnum.Positive;
		}
	}
	
	public override void Initialise(UnitEntity affectedUnit, UnitEntity originator, bool reinitFromSave = false)
	{
		base.Initialise(affectedUnit, originator, reinitFromSave);
		AffectedUnit.BeforeTakingDamage -= HandleBeforeTakingDamage;
		AffectedUnit.BeforeTakingDamage += HandleBeforeTakingDamage;
	}
	
	/// <summary>
	/// Replaces the remaining shield without hooking the event again.
	/// </summary>
	public void ResetAmt(int amt)
	{
	    ShieldAmt = amt;
	}

	public override void CleanUp()
	{
		AffectedUnit.BeforeTakingDamage -= HandleBeforeTakingDamage;
		base.CleanUp();
	}
	
	private void HandleBeforeTakingDamage(DamageObject dmgObj)
	{     
        // Additional damage is absorbed before original damage. For example, a shield of 30
        // against 10 additional and 50 original damage leaves 0 additional, 30 original and a
        // shield of 0.
        if (dmgObj.AdditionalDmg >= ShieldAmt) 
		{
            dmgObj.AdditionalDmg -= ShieldAmt;
            ShieldAmt = 0;
		}
		else 
		{
            ShieldAmt -= dmgObj.AdditionalDmg;
            dmgObj.AdditionalDmg = 0;
            if (dmgObj.OriginalDmg >= ShieldAmt) 
			{
                dmgObj.OriginalDmg -= ShieldAmt;
                ShieldAmt = 0;
            }
			else
			{
                ShieldAmt -= dmgObj.OriginalDmg;
                dmgObj.OriginalDmg = 0;
            }
        }
        
		if (_turnToastLastCreated != SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber)
		{
			_turnToastLastCreated = SolvaraMonoSingleton<CoreGameManager>.Instance.TurnNumber;
			SolvaraMonoSingleton<UIToastController>.Instance.CreateTextToast(dmgObj.WorldPos, "SHIELD", SolvaraColor.ElementColor1[(int)OriginatorElement], SolvaraColor.ElementColor2[(int)OriginatorElement], 0.7f);
		}
		
        // CleanUp runs before the removal so the handler is detached first.
        if (ShieldAmt <= 0) 
		{
            this.CleanUp();
            this.AffectedUnit.StatusControl.Statuses.Remove(this);
        }
	}

	public override void UpdateTurnStart()
	{
        base.UpdateDuration();
	}
}
