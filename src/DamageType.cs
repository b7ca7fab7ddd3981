/// <summary>
/// Source of a hit: a unit's own strike, a friendship skill, a passive skill or a special skill.
/// </summary>
public enum DamageType
{
    Strike,
    FS,
    PS,
    SS
}
