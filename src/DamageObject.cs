using UnityEngine;

/// <summary>
/// One hit on its way from Originator to Target. OriginalDmg is the base amount (element bonus
/// included); AdditionalDmg collects every later modifier, so listeners can change either part.
/// Originator is null for damage over time (poison, bleed).
/// </summary>
public class DamageObject
{
    /// <summary>
    /// Share of the damage added when the target is weak to the attacking element, and taken off
    /// when the attacker's element is weak to the target's.
    /// </summary>
    public static readonly float ELEMENT_ADVANTAGE_MULT = 0.5f;
    public static readonly float ELEMENT_DISADVANTAGE_MULT = 0.5f;

    public UnitEntity Originator;
    public UnitEntity Target;
    public Vector2 WorldPos;
    public DamageType DamageType;
    /// <summary>
    /// Element shown for the hit when it differs from the originator's (set by damage over time).
    /// </summary>
    public ElementEnum? Element;
    public int OriginalDmg;
    public int AdditionalDmg;

    /// <summary>
    /// Extra damage from element to element, using the weaknesses of UnitEntity.IsWeakToElement:
    /// Light and Dark are weak to each other, Fire to Water, Nature to Fire and Water to Nature.
    /// Example: 100 Water damage on a Fire unit gives +50, 100 Fire damage on a Water unit -50, and
    /// Light on Dark +50 both ways.
    /// </summary>
    public static int CalculateAdditionalDamageFromElemToElem(int dmg, ElementEnum fromElem, ElementEnum toElem)
    {
        if (IsWeakTo(toElem, fromElem)) return Mathf.FloorToInt(dmg * ELEMENT_ADVANTAGE_MULT);
        if (IsWeakTo(fromElem, toElem)) return -Mathf.FloorToInt(dmg * ELEMENT_DISADVANTAGE_MULT);
        return 0;
    }

    static bool IsWeakTo(ElementEnum elem, ElementEnum attackElem)
    {
        switch (elem)
        {
            case ElementEnum.Dark: return attackElem == ElementEnum.Light;
            case ElementEnum.Light: return attackElem == ElementEnum.Dark;
            case ElementEnum.Fire: return attackElem == ElementEnum.Water;
            case ElementEnum.Nature: return attackElem == ElementEnum.Fire;
            case ElementEnum.Water: return attackElem == ElementEnum.Nature;
        }
        return false;
    }
}
