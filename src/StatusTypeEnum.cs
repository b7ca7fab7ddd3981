/// <summary>
/// Status flags that skills put on units; StatusTypeHelper tests and counts the bits.
/// </summary>
[System.Flags]
public enum StatusTypeEnum
{
    Bleed = 1,
    Poison = 2,
    Stun = 4
}
