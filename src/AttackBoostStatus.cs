/*
 * Holds a flat or fractional attack change for one unit and adds it into the unit's shared status
 * parameters when the status is first applied. ResetValue and CleanUp subtract the same stored
 * amounts, so the parameters stay the sum of the boosts that are active. A reload from save skips
 * the add, because the restored parameters already contain it. Duration advances at turn end.
 */
using UnityEngine;

public class AttackBoostStatus : StatusData 
{
	/// <summary>
	/// Description shows this flat value whenever it is non-zero and otherwise shows the
	/// multiplier, e.g. AddedATKMult 0.15 reads "+15% ATK".
	/// </summary>
	public int AddedATK;
	public float AddedATKMult;

	public override string Description
	{
		get
		{
			if (AddedATK != 0)
			{
				// Negative values already carry their own minus sign, so a plus is added only for
				// positive ones.
				return (AddedATK > 0? "+" : string.Empty) + AddedATK + " ATK";
			}
			else
			{
				return (AddedATKMult > 0? "+" : string.Empty) + AddedATKMult.ToString("0.#%") + " ATK";
			}
		}
	}
	
	public override string ShortForm
	{
		get
		{
			return "ATK";
		}
	}

	public override BuffTypeEnum BuffType
	{
		get
		{
		    // Zero in both fields counts as Negative.
		    if (AddedATK > 0 || AddedATKMult > 0)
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
			AffectedUnit.StatusControl.Parameters.AtkBonus += AddedATK;
			AffectedUnit.StatusControl.Parameters.AtkMult += AddedATKMult;
		}
	}
	
	/// <summary>
	/// The old contribution is subtracted before the swap, so repeated calls leave only the latest
	/// amount applied. This overload clears the multiplier and the float overload clears the flat
	/// amount.
	/// </summary>
	public void ResetValue(int amt)
	{
		this.AffectedUnit.StatusControl.Parameters.AtkBonus -= AddedATK;
		this.AffectedUnit.StatusControl.Parameters.AtkMult -= AddedATKMult;
		AddedATK = amt;
		AddedATKMult = 0;
		AffectedUnit.StatusControl.Parameters.AtkBonus += AddedATK;
		AffectedUnit.StatusControl.Parameters.AtkMult += AddedATKMult;
	}
	
	public void ResetValue(float amt)
	{
		this.AffectedUnit.StatusControl.Parameters.AtkBonus -= AddedATK;
		this.AffectedUnit.StatusControl.Parameters.AtkMult -= AddedATKMult;
		AddedATK = 0;
		AddedATKMult = amt;
		AffectedUnit.StatusControl.Parameters.AtkBonus += AddedATK;
		AffectedUnit.StatusControl.Parameters.AtkMult += AddedATKMult;
	}

	public override void CleanUp()
	{
		AffectedUnit.StatusControl.Parameters.AtkBonus -= AddedATK;
		AffectedUnit.StatusControl.Parameters.AtkMult -= AddedATKMult;
		base.CleanUp();
	}
	
	public override void UpdateTurnEnd()
	{
        base.UpdateDuration();
	}
}
