using UnityEngine;

/// <summary>
/// Editor-side asset for authoring unit data, referred to by ChapterDataEditor and
/// CreepUnitsTemplateEditor2; nothing in the game reads its contents.
/// </summary>
public class UnitDataEditor : ScriptableObject
{
}
