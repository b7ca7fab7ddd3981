using System;
using UnityEngine;

/// <summary>
/// Marks a flags-enum field so the inspector edits it as a bit mask of the given enum type.
/// </summary>
public class BitMaskAttribute : PropertyAttribute
{
	public Type PropType;

	public BitMaskAttribute(Type enumType)
	{
		PropType = enumType;
	}
}
