/// <summary>
/// A unit's element. Cast to int it indexes the per-element colour arrays, trail prefabs and
/// template unit numbers, so the order Fire, Water, Nature, Light, Dark must stay.
/// </summary>
public enum ElementEnum
{
    Fire,
    Water,
    Nature,
    Light,
    Dark
}
