/// <summary>
/// A unit featured in the premium summon, and whether its rate is raised.
/// </summary>
public class SummonHighlightsData
{
    public int UnitNum;
    public bool IncreasedRates;
}
