/*
 * Works like the attack boost but for damage reduction: the flat and fractional amounts are added
 * to the unit's shared parameters on first application, swapped by ResetValue and subtracted on
 * clean-up. A reload from save skips the add. Duration advances at turn start rather than at turn
 * end.
 */
using UnityEngine;

public class DefenseBoostStatus : StatusData 
{
	public int AddedDmgReduction;
	public float AddedDmgReductionMult;

	public override string Description
	{
		get
		{
			if (AddedDmgReduction != 0)
			{
				// The text is written from the damage-taken side, so the sign is flipped: a
				// reduction of 5 reads "-5 damage taken per hit" and -5 reads "+5 damage taken per
				// hit".
				return (-AddedDmgReduction > 0? "+" : string.Empty) + -AddedDmgReduction + " damage taken per hit";
			}
			else
			{
				// The multiplier is flipped the same way: 0.2 reads "-20% in damage received".
				return (-AddedDmgReductionMult > 0? "+" : string.Empty) + (-AddedDmgReductionMult).ToString("0.#%") + " in damage received";
			}
		}
	}
	
	public override string ShortForm
	{
		get
		{
			return "DEF";
		}
	}

	public override BuffTypeEnum BuffType
	{
		get
		{
		    // A positive reduction is a buff. Zero or negative in both fields counts as Negative,
		    // which ImmunityStatus acts on when it is active.
		    if (AddedDmgReduction > 0 || AddedDmgReductionMult > 0)
		    {
				return BuffTypeEnum.Positive;
		    }
            return BuffTypeEnum.Negative;
		}
	}
	
	public override void Initialise(UnitEntity affectedUnit, UnitEntity originator, bool reinitFromSave = false)
	{
		base.Initialise(affectedUnit, originator, reinitFromSave);
		
		if (!reinitFromSave)
		{
			AffectedUnit.StatusControl.Parameters.DmgReduction += AddedDmgReduction;
			AffectedUnit.StatusControl.Parameters.DmgReductionMult += AddedDmgReductionMult;
		}
	}
	
	/// <summary>
	/// The stored contribution is removed first, so the parameters never hold both the old and the
	/// new amount. This overload zeroes the multiplier and the float overload zeroes the flat
	/// amount.
	/// </summary>
	public void ResetValue(int amt)
	{
		this.AffectedUnit.StatusControl.Parameters.DmgReduction -= AddedDmgReduction;
		this.AffectedUnit.StatusControl.Parameters.DmgReductionMult -= AddedDmgReductionMult;
		AddedDmgReduction = amt;
		AddedDmgReductionMult = 0;
		AffectedUnit.StatusControl.Parameters.DmgReduction += AddedDmgReduction;
		AffectedUnit.StatusControl.Parameters.DmgReductionMult += AddedDmgReductionMult;
	}
	
	public void ResetValue(float amt)
	{
		this.AffectedUnit.StatusControl.Parameters.DmgReduction -= AddedDmgReduction;
		this.AffectedUnit.StatusControl.Parameters.DmgReductionMult -= AddedDmgReductionMult;
		AddedDmgReduction = 0;
		AddedDmgReductionMult = amt;
		AffectedUnit.StatusControl.Parameters.DmgReduction += AddedDmgReduction;
		AffectedUnit.StatusControl.Parameters.DmgReductionMult += AddedDmgReductionMult;
	}

	public override void CleanUp()
	{
		AffectedUnit.StatusControl.Parameters.DmgReduction -= AddedDmgReduction;
		AffectedUnit.StatusControl.Parameters.DmgReductionMult -= AddedDmgReductionMult;
		base.CleanUp();
	}
	
	public override void UpdateTurnStart()
	{
        base.UpdateDuration();
	}
}
