/// <summary>
/// Skill kinds, named as their downloaded bundles are: special (active), friendship (support) and
/// passive.
/// </summary>
public enum SkillType
{
    ss,
    fs,
    ps
}
