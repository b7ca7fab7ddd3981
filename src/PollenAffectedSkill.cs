/// <summary>
/// Friendship skills that pollen passives boost, as flags tested by bit.
/// </summary>
[System.Flags]
public enum PollenAffectedSkill
{
    SporeBurst = 1
}
