/*
 * Increments the unit's FesterStack counter on every Initialise, including a reload from save, and
 * decrements it on clean-up, so overlapping applications add up as a count. Duration advances at
 * turn end.
 */
using UnityEngine;

public class FesterStatus : StatusData 
{
	private int _originalTotalRec;
	
	public override string Description
	{
		get
		{
			return "Unit will not be able to heal others or be healed.";
		}
	}
	
	public override string ShortForm
	{
		get
		{
			return "FES";
		}
	}

	public override BuffTypeEnum BuffType
	{
		get
		{
			return BuffTypeEnum.Negative;
		}
	}
	
	public override void Initialise(UnitEntity affectedUnit, UnitEntity originator, bool reinitFromSave = false)
	{
		base.Initialise(affectedUnit, originator, reinitFromSave);
		affectedUnit.StatusControl.Parameters.FesterStack++;
	}

	public override void CleanUp()
	{
		AffectedUnit.StatusControl.Parameters.FesterStack--;
		base.CleanUp();
	}
	
	public override void UpdateTurnEnd()
	{
        base.UpdateDuration();
	}
}
