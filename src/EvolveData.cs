/// <summary>
/// One form a unit can evolve into, and the coins it costs.
/// </summary>
[System.Serializable]
public class EvolveData
{
    public int EvolveToUnitNum;
    public int CoinCost;
}
