/*
 * Static helpers for ElementEnum arrays: an any-of membership test, and an English list of the
 * elements present.
 */
using UnityEngine;
using System.Text;

public static class ElementEnumHelper
{
    public static bool Contains(ElementEnum[] list, params ElementEnum[] lookFor)
    {
		int lengthListLookFor = lookFor.Length;
		int lengthlist = list.Length;
		// Determine if any of the terms in 'lookFor' are in 'list'
        for (int j = 0; j < lengthListLookFor; j++)
        {
			// The method returns true on the first shared value. An empty array on either side
			// gives false.
			for (int i = 0; i < lengthlist; i++)
			{
				if (lookFor[j] == list[i])
					return true;
			}
		}
        return false;
    }
	
	public static string ToString(ElementEnum[] list)
    {
        StringBuilder str = new StringBuilder(64);

        int elements = list.Length;
        int i = 0;

        // Names are added in a fixed order (Fire, Water, Nature, Light, Dark), and separators
        // depend on the array length. [Water, Dark] has length 2, so after Water i = 1 is not
        // below 1 but is below 2, which gives "Water and Dark".
        if (Contains(list, ElementEnum.Fire))
        {
            i++;
            str.Append("Fire");
            if (i < elements - 1)
                str.Append(", ");
            else if (i < elements)
                str.Append(" and ");
        }

        if (Contains(list, ElementEnum.Water))
        {
            ++i;
            str.Append("Water");
            if (i < elements - 1)
                str.Append(", ");
            else if (i < elements)
                str.Append(" and ");
        }

        if (Contains(list, ElementEnum.Nature))
        {
            ++i;
            str.Append("Nature");
            if (i < elements - 1)
                str.Append(", ");
            else if (i < elements)
                str.Append(" and ");
        }

        if (Contains(list, ElementEnum.Light))
        {
            ++i;
            str.Append("Light");
            if (i < elements - 1)
                str.Append(", ");
            else if (i < elements)
                str.Append(" and ");
        }

        // Dark always comes last in the order, so it needs no counter or separator.
        if (Contains(list, ElementEnum.Dark))
        {
            str.Append("Dark");
        }

        return str.ToString();
    }
}
