/*
 * Keeps a unit's list of statuses and its combined StatusParameters, both marked for data-contract
 * serialization, and picks which status shows its animation. Add runs the BeforeAddingStatus hook,
 * drops statuses with zero duration, initialises the rest against the parent unit and re-picks the
 * animated status. Remove undoes an entry and re-picks only when the removed status was the
 * animated one. The turn-start and turn-end updates walk a copy of the list, so the list can
 * change during the updates without breaking the loop.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;

[Serializable]
[DataContract]
public class StatusController : Controller
{
    public StatusController(UnitEntity parent)
    {
        Parent = parent;
    }

    /// <summary>
    /// The status whose animation is on screen now; null when none is shown.
    /// </summary>
    private StatusData _statusGivingAnimation;

    public UnitEntity Parent { get; private set; }

    [DataMember]
    public List<StatusData> Statuses = new List<StatusData>();

    [DataMember]
    public StatusParameters Parameters = new StatusParameters();

    public bool CanAttackMove
    {
        get { return true; }
    }

    public bool CanActivateSS
    {
        get { return true; }
    }

    public bool CanActivateFS
    {
        get { return true; }
    }

    public bool CanActivatePassive
    {
        get { return true; }
    }

    public void Add(StatusData status, UnitEntity originator)
    {
        // The hook runs before the zero-duration check, so it sees every status offered, even ones
        // then dropped.
        if (BeforeAddingStatus != null) BeforeAddingStatus(status);
        if (status.Duration == 0) return;

        Statuses.Add(status);
        // The status is in the list before it is initialised, so initialisation can already find
        // it through this controller.
        status.Initialise(Parent, originator, false);

        SelectAndPlayStatusEffect();
    }

    public bool Remove(StatusData status)
    {
        // A duration of -1 marks a status this method will not remove; false is returned for it,
        // for null and for a status not in the list.
        if (status == null || status.Duration == -1) return false;

        for (int i = 0; i < Statuses.Count; i++)
        {
            if (Statuses[i] == status)
            {
                // Only the first matching entry is removed, and the target is told before the
                // entry leaves the list.
                Statuses[i].RemoveFromTarget(true);
                Statuses.RemoveAt(i);

                if (status == _statusGivingAnimation)
                {
                    _statusGivingAnimation.DissolveStatusAnimation();

                    _statusGivingAnimation = null;

                    // The animation slot is cleared first, so the re-pick always starts a fresh
                    // animation if any status qualifies.
                    SelectAndPlayStatusEffect();
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first status of type T that matches the originator and the exact, case-sensitive
    /// name, each only when given; returns null if none match.
    /// </summary>
    public T Find<T>(string name = null, UnitEntity originator = null) where T : StatusData
    {
        for (int i = 0; i < Statuses.Count; i++)
        {
            if (originator != null && Statuses[i].Originator != originator) continue;

            T status = Statuses[i] as T;
            if (status == null) continue;
            if (name != null && !status.Name.Equals(name, StringComparison.Ordinal)) continue;

            return status;
        }

        return null;
    }

    public void ReInitialiseStatuses()
    {
        for (int i = 0; i < Statuses.Count; i++)
        {
            // Rebuilds each status against the parent with no originator and the flag set true,
            // unlike the path Add takes.
            Statuses[i].Initialise(Parent, null, true);
        }
    }

    internal void UpdateDurationsAtStartTurn()
    {
        var statuses = Statuses.ToArray();

        for (int i = 0; i < statuses.Length; i++)
        {
            if (statuses[i] != null)
                statuses[i].UpdateTurnStart();
        }
    }

    internal void UpdateDurationsAtEndTurn()
    {
        var statuses = Statuses.ToArray();

        for (int i = 0; i < statuses.Length; i++)
        {
            if (statuses[i] != null)
                statuses[i].UpdateTurnEnd();
        }
    }

    private void SelectAndPlayStatusEffect()
    {
        //Find the status with the highest EffectPriority
        StatusData statusWithHighestEffPriority = null;
        for (int i = 0; i < Statuses.Count; i++)
        {
            if (Statuses[i].StatusEffectPriority > 0)
            {
                // Because the test is >=, the latest status in the list wins among equal
                // priorities; a priority of zero or below never animates.
                if (statusWithHighestEffPriority == null || Statuses[i].StatusEffectPriority >= statusWithHighestEffPriority.StatusEffectPriority)
                {
                    statusWithHighestEffPriority = Statuses[i];
                }
            }
        }

        // When no status has a positive priority, the current animation, if any, is left playing.
        if (statusWithHighestEffPriority != null)
        {
            if (_statusGivingAnimation == statusWithHighestEffPriority)
            {
                return;
            }

            if (_statusGivingAnimation != null)
                _statusGivingAnimation.DissolveStatusAnimation();

            statusWithHighestEffPriority.CreateStatusAnimation();
            _statusGivingAnimation = statusWithHighestEffPriority;
        }
    }

    /// <summary>
    /// Called from Add with each status before it is checked or stored; null when unset.
    /// </summary>
    public System.Action<StatusData> BeforeAddingStatus;
}
