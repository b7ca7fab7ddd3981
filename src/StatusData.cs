using UnityEngine;

/// <summary>
/// Base of the statuses a StatusController holds on a unit. A status lasts Duration turns, counted
/// by UpdateDuration from when it was added, so raising Duration extends it and setting Remaining
/// restarts the count; a negative Duration never expires (Remaining stays below 0). A status whose
/// turns have run out takes itself off its unit. Only data fields are saved with the battle, so
/// Initialise with reinitFromSave only reattaches the unit.
/// </summary>
[System.Serializable]
public abstract class StatusData
{
	public enum BuffTypeEnum
	{
		Positive,
		Negative
	}

	public int Duration;
	public int TurnsElapsed;
	/// <summary>
	/// The status with the highest priority above 0 shows its animation on the unit.
	/// </summary>
	public int StatusEffectPriority;

	/// <summary>
	/// Null once the status has been taken off its unit.
	/// </summary>
	[System.NonSerialized]
	public UnitEntity AffectedUnit;
	[System.NonSerialized]
	public UnitEntity Originator;
	[System.NonSerialized]
	private tk2dSprite _animatedSprite;

	public virtual string Name { get; set; }

	[Newtonsoft.Json.JsonIgnore]
	public int Remaining
	{
		get { return Duration - TurnsElapsed; }
		set { TurnsElapsed = Duration - value; }
	}

	public abstract string Description { get; }

	/// <summary>
	/// Short label cycled above the unit; null hides the status there.
	/// </summary>
	public abstract string ShortForm { get; }

	public abstract BuffTypeEnum BuffType { get; }

	public virtual void Initialise(UnitEntity affectedUnit, UnitEntity originator, bool reinitFromSave = false)
	{
		AffectedUnit = affectedUnit;
		Originator = originator;
		if (!reinitFromSave)
		{
			TurnsElapsed = 0;
		}
	}

	/// <summary>
	/// Counts one turn; a status whose turns have run out is taken off its unit.
	/// </summary>
	public void UpdateDuration()
	{
		if (Remaining < 0)
		{
			return;
		}
		TurnsElapsed++;
		if (Remaining <= 0)
		{
			RemoveFromTarget(false);
		}
	}

	/// <summary>
	/// Turn hooks run by the StatusController; each status overrides the one at which it acts and
	/// counts down.
	/// </summary>
	public virtual void UpdateTurnStart() { }

	public virtual void UpdateTurnEnd() { }

	/// <summary>
	/// Undoes the status's effect on its unit; subclasses undo their own part, then call this.
	/// </summary>
	public virtual void CleanUp()
	{
		TurnsElapsed = Duration;
	}

	/// <summary>
	/// The unit's StatusController calls this with true as it drops the status from its list; with
	/// false the status asks the controller to do so, which calls back with true.
	/// </summary>
	public void RemoveFromTarget(bool removedByController)
	{
		if (!removedByController)
		{
			AffectedUnit.StatusControl.Remove(this);
			return;
		}
		CleanUp();
		AffectedUnit = null;
	}

	/// <summary>
	/// Tints the unit's sprite green for a buff or red for a debuff while this status is the one
	/// shown.
	/// </summary>
	public virtual void CreateStatusAnimation()
	{
		_animatedSprite = AffectedUnit.Sprite;
		Color tint = Color.Lerp(Color.white, BuffType == BuffTypeEnum.Positive ? SolvaraColor.Green : SolvaraColor.Red, 0.4f);
		Go.to(_animatedSprite, 0.3f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(tint)));
	}

	public virtual void DissolveStatusAnimation()
	{
		if (_animatedSprite == null) return;
		Go.to(_animatedSprite, 0.3f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(Color.white)));
		_animatedSprite = null;
	}
}
