/// <summary>
/// A reward sold for valor points, at most MaxPurchaseCount times an arena season (0: no limit).
/// </summary>
[System.Serializable]
public class ValorShopItem
{
    public string ItemId;
    public string Title;
    public string Description;
    public string CustomSprite;
    public int Price;
    public int MaxPurchaseCount;
    public RewardData Reward;
}
