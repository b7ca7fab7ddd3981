/*
 * Helpers for the StatusTypeEnum bitmask: an any-of flag test, a set-bit count, an English list of
 * the statuses present, and a way to apply statuses to a unit. SetStatusOnTarget checks each
 * status type with Contains. It then either adds a new status to the target's StatusControl or
 * resets the one already found under the same name and originator.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Text;

public static class StatusTypeHelper
{
	public static bool Contains(StatusTypeEnum types, params StatusTypeEnum[] orTypes)
    {
        for (int i = 0; i < orTypes.Length; i++)
        {
            // Any overlapping bit counts as a match, and an empty orTypes list gives false.
            if ((types & orTypes[i]) > 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Fast, but ordinal, helper function to count the number of elements in the StatusType bitmask.
    /// </summary>
    /// <param name="type"></param>
    /// <returns> Returns the number of statuses indicated by the flags in 'type' </returns>
    public static int Count(StatusTypeEnum type)
    {
        int left = (int)type;
        int count = 0;

        // Each pass removes the highest set bit, so the count equals the number of set bits. For 5
        // (binary 101), 4 is removed and then 1, giving 2. Zero or a negative value returns 0.
        while (left > 0)
        {
            ++count;

            int largestPowerOf2 = 1;
            while (largestPowerOf2 * 2 <= left)
                largestPowerOf2 *= 2;

            left -= largestPowerOf2;
        }

        return count;
    }

    public static string ToString(StatusTypeEnum types)
    {
        StringBuilder str = new StringBuilder(64);

        // The separator logic needs the flag count. Bleed|Poison|Stun gives "'Bleed', 'Poison' and
        // 'Stun'", and Bleed|Poison gives "'Bleed' and 'Poison'".
        int statuses = Count(types);
        int i = 0;

        if (Contains(types, StatusTypeEnum.Bleed))
        {
            ++i;
            str.Append("'Bleed'");
            if (i < statuses - 1)
                str.Append(", ");
            else if (i < statuses)
                str.Append(" and ");
        }

        if (Contains(types, StatusTypeEnum.Poison))
        {
            ++i;
            str.Append("'Poison'");
            if (i < statuses - 1)
                str.Append(", ");
            else if (i < statuses)
                str.Append(" and ");
        }

        if (Contains(types, StatusTypeEnum.Stun))
        {
            // Stun comes last in the order, so no counter or separator follows it.
            str.Append("'Stun'");
        }

        return str.ToString();
    }

    public static void SetStatusOnTarget(UnitEntity target, StatusTypeEnum modifiers, UnitEntity originator, string name, int TurnDuration)
    {
        if (target == null)
        {
            return;
        }

        // See if we need to create new Status objects for the target, or simply refresh/reset existing objects
        if (StatusTypeHelper.Contains(modifiers, StatusTypeEnum.Bleed))
        {
            // The lookup matches both name and originator, so the same status from a different
            // source or under a different name becomes a separate entry.
            BleedStatus bleedStatus = target.StatusControl.Find<BleedStatus>(name, originator);
            if (bleedStatus == null)
            {
                bleedStatus = new BleedStatus();
                bleedStatus.Name = name;
                bleedStatus.Duration = TurnDuration;
                target.StatusControl.Add(bleedStatus, originator);
            }
            else
            {
                // An existing status is reset to the full duration instead of being added again;
                // Poison and Stun below follow the same pattern.
                bleedStatus.Duration = TurnDuration;
                bleedStatus.Remaining = TurnDuration;
            }
        }

        if (StatusTypeHelper.Contains(modifiers, StatusTypeEnum.Poison))
        {
            PoisonStatus poisonStatus = target.StatusControl.Find<PoisonStatus>(name, originator);
            if (poisonStatus == null)
            {
                poisonStatus = new PoisonStatus();
                poisonStatus.Name = name;
                poisonStatus.Duration = TurnDuration;
                target.StatusControl.Add(poisonStatus, originator);
            }
            else
            {
                poisonStatus.Duration = TurnDuration;
                poisonStatus.Remaining = TurnDuration;
            }
        }

        if (StatusTypeHelper.Contains(modifiers, StatusTypeEnum.Stun))
        {
            StunStatus stunStatus = target.StatusControl.Find<StunStatus>(name, originator);
            if (stunStatus == null)
            {
                stunStatus = new StunStatus();
                stunStatus.Name = name;
                stunStatus.Duration = TurnDuration;
                target.StatusControl.Add(stunStatus, originator);
            }
            else
            {
                stunStatus.Duration = TurnDuration;
                stunStatus.Remaining = TurnDuration;
            }
        }
    }
}
