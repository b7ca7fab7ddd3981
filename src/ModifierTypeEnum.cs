/// <summary>
/// Stat flags; ModifierTypeHelper tests and counts the bits, so each value is its own power of two.
/// </summary>
[System.Flags]
public enum ModifierTypeEnum
{
    ATK = 1,
    DEF = 2,
    SPD = 4,
    REC = 8,
    HP = 16
}
