/// <summary>
/// A pack of coins sold for gems.
/// </summary>
[System.Serializable]
public class CoinShopItem
{
    public string Title;
    public string Description;
    public string CustomSprite;
    public int Coins;
    public int Price;
}
