/*
 * While active, hooks the unit's BeforeAddingStatus event and sets Duration to 0 on every incoming
 * status whose BuffType is Negative. The hook is removed on clean-up, and duration advances at
 * turn start.
 */
using UnityEngine;

public class ImmunityStatus : StatusData 
{
	public override string Description
	{
		get
		{
			return "Immune to all incoming negative status effects.";
		}
	}
	
	public override string ShortForm
	{
		get
		{
			return "IMMU";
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
		// Unsubscribing first keeps a single handler if Initialise runs again. Removing a handler
		// that is not attached does nothing in C#.
		AffectedUnit.StatusControl.BeforeAddingStatus -= HandleBeforeAddingStatus;
		AffectedUnit.StatusControl.BeforeAddingStatus += HandleBeforeAddingStatus;
	}

	public override void CleanUp()
	{
		AffectedUnit.StatusControl.BeforeAddingStatus -= HandleBeforeAddingStatus;
		base.CleanUp();
	}
	
	private void HandleBeforeAddingStatus(StatusData status)
	{
		// Boost statuses report Negative when both of their amounts are zero or below, so those
		// are zeroed here as well.
		if (status.BuffType == BuffTypeEnum.Negative)
		{
			status.Duration = 0;
		}
	}

	public override void UpdateTurnStart()
	{
        base.UpdateDuration();
	}
}
