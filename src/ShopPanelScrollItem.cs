using UnityEngine;

/// <summary>
/// One row of a shop list; the Associated* field names the item the row currently sells.
/// </summary>
public class ShopPanelScrollItem : SolvaraMonoBehaviour
{
	public tk2dUIItem Btn;
	public tk2dSprite IconSprite;
	public tk2dTextMesh TitleTextMesh;
	public tk2dTextMesh DescriptionTextMesh;
	public tk2dTextMesh PriceTextMesh;
	public tk2dTextMesh PurchaseCountTextMesh;

	public PurchasableItem AssociatedPurchasableItem { get; set; }
	public CoinShopItem AssociatedCoinShopItem { get; set; }
	public ValorShopItem AssociatedValorShopItem { get; set; }
}
