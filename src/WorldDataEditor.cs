using UnityEngine;

/// <summary>
/// Editor-side asset for authoring world data, referred to by ChapterDataEditor; nothing in the
/// game reads its contents.
/// </summary>
public class WorldDataEditor : ScriptableObject
{
}
