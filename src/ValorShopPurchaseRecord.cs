using System;

/// <summary>
/// How often one valor shop item was bought, counted per arena season.
/// </summary>
[Serializable]
public class ValorShopPurchaseRecord
{
    public int LastPurchaseSeason;
    public int PurchaseCount;
}
