/// <summary>
/// Fixed unit numbers that the tutorial's fusion and evolve steps use.
/// </summary>
public static class TutorialUnits
{
    // IDs for unit to fuse on fusion tab.
    public static readonly int FUSION_UNIT = 170;

    // IDs for unit to evolve on evolve tab in tutorial.
    public static readonly int EVOLVE_MAT_1 = 56;
    /// <summary>
    /// Evolving EVOLVE_UNIT gives UNIT_AFTER_EVOLVE.
    /// </summary>
    public static readonly int EVOLVE_UNIT = 64;
    public static readonly int UNIT_AFTER_EVOLVE = 65;
}
