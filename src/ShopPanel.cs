/*
 * Runs a tabbed shop screen with a main page and four sub-pages: gems, subscriptions, valor items
 * and coins. AnimateIn wires the main-page buttons once and adapts the panel to the current scene
 * on every show. Each button handler either switches page through UpdateSelectionState or runs a
 * confirm-then-purchase flow through the shared DialogPanel and a service callback.
 * UpdateSelectionState activates exactly one page node and, on a page's first visit, sets up its
 * recycling scroll list with a fill method and a click handler for each row. Row buttons act on
 * the item that the fill method last stored on that row.
 */
using UnityEngine;
using SimpleJSON;
using System;

/// <summary>
/// Shop panel.
/// </summary>
public class ShopPanel : NonStackablePanel<ShopPanel>
{
	#region enums
	/// <summary>
	/// Page the shop is showing; the back button steps from any sub-page to Main or leaves the
	/// shop, depending on this value.
	/// </summary>
	public enum SelectionStateEnum
	{
		Main = 0,
		Gems,
		Subscription,
		Valor,
		Coins
	}
	#endregion

	#region serialized unity fields
	/// <summary>
	/// Root objects of the five pages; UpdateSelectionState keeps each active only while its enum
	/// value is the selection.
	/// </summary>
	[SerializeField] private GameObject _mainNode;
	[SerializeField] private GameObject _gemNode;
	[SerializeField] private GameObject _subscriptionNode;
	[SerializeField] private GameObject _valorNode;
	[SerializeField] private GameObject _coinsNode;
	[SerializeField] private tk2dUIItem _buyGemsBtn;
	[SerializeField] private tk2dUIItem _buySubscriptionBtn;
	[SerializeField] private tk2dUIItem _buyStaminaBtn;
	[SerializeField] private tk2dUIItem _buyBoxBtn;
	[SerializeField] private tk2dUIItem _buyValorItemsBtn;
	[SerializeField] private tk2dUIItem _buyArenaTixBtn;
	[SerializeField] private tk2dUIItem _buyCoinsBtn;
	/// <summary>
	/// Recycling lists: a fixed set of row instances is refilled by index through
	/// OnUpdateScrollItem as the list scrolls.
	/// </summary>
	[SerializeField] private tk2dUIQuickScrollableArea _buyGemsQuickScroll;
	[SerializeField] private tk2dUIQuickScrollableArea _buySubscriptionQuickScroll;
	[SerializeField] private tk2dUIQuickScrollableArea _buyCoinsQuickScroll;
	[SerializeField] private tk2dUIQuickScrollableArea _valorShopQuickScroll;
	/// <summary>
	/// Shows the current valor points; set when the valor page is first set up and again after each
	/// successful valor purchase.
	/// </summary>
	[SerializeField] private tk2dTextMesh _valorOwnedTextmesh;
	/// <summary>
	/// Searched by name for coin icons and non-unit valor icons; an id of -1 from the lookup hides
	/// the icon.
	/// </summary>
	[SerializeField] private tk2dSpriteCollectionData _shopSpriteCollectionData;
	/// <summary>
	/// Button label sprites that get an Arabic-named variant swapped in on the first show.
	/// </summary>
	[SerializeField] private tk2dSprite[] _panelBtnTexts;
	#endregion

	#region private member fields
	// Flag for init
	private bool _isInitialised;

	/// <summary>
	/// Starts as Main (0) until a handler changes it.
	/// </summary>
	private SelectionStateEnum _selectionState;
	/// <summary>
	/// Set only when the valor page is opened with the main page's button, so back returns to Main
	/// instead of opening the arena panel.
	/// </summary>
	private bool _fromMain;
	/// <summary>
	/// Coin item awaiting confirmation; the dialog's OK handler takes no arguments, so it reads the
	/// item from here, including inside the purchase callback.
	/// </summary>
	private CoinShopItem _curSelectedCoinShopItem;

	/// <summary>
	/// One flag per page so its list is initialised and its row handlers are attached once; without
	/// them each revisit would attach the handlers again and one tap would run them several times.
	/// </summary>
	private bool _buyGemsTabInitialised;
	private bool _buySubscriptionTabInitialised;
	private bool _buyCoinsTabInitialised;
	private bool _buyValorItemsTabInitialised;
	#endregion

	#region public methods
	/// <summary>
	/// Animates the panel in.
	/// </summary>
	/// <param name="offset">Offset.</param>
	public override void AnimateIn(float offset = 0f)
	{
		base.AnimateIn(offset);
		// Setup runs once per panel instance; the guard also stops the Arabic suffix from being
		// appended to already-suffixed names on later shows.
		if (!_isInitialised)
		{
			// Do init here
			_isInitialised = true;
			if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage == Language.Arabic)
			{
				for (int i = 0; i < _panelBtnTexts.Length; ++i)
				{
					// Builds the new name from the current sprite name, so the collection is
					// expected to hold a matching sprite with the _Arabic suffix for each label.
					_panelBtnTexts[i].SetSprite(_panelBtnTexts[i].CurrentSprite.name + "_Arabic");
				}
			}
			// These handlers are added only here and never removed in this class, which is why the
			// block is guarded.
			_buyGemsBtn.OnClick += HandleBuyGemOnClick;
			_buySubscriptionBtn.OnClick += HandleBuySubscriptionOnClick;
			_buyStaminaBtn.OnClick += HandleBuyStaminaOnClick;
			_buyBoxBtn.OnClick += HandleBuyBoxOnClick;
			_buyValorItemsBtn.OnClick += HandleBuyValorItemsOnClick;
			_buyArenaTixBtn.OnClick += HandleBuyArenaTixOnClick;
			_buyCoinsBtn.OnClick += HandleBuyCoinsOnClick;
			_backBtn.OnClick += HandleBackBtnOnClick;
            // For example, extents of 1080 by 2160 give 2.0 and take the branch, while 1200 by
            // 1800 give 1.5 and do not; only the gem, valor and coin lists grow by 255, not the
            // subscription list.
            if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f) // This is a device with a taller aspect ratio, shops need to support more items per page view
            {
                _buyGemsQuickScroll.ScrollableArea.VisibleAreaLength = _buyGemsQuickScroll.ScrollableArea.VisibleAreaLength + 255;
                _valorShopQuickScroll.ScrollableArea.VisibleAreaLength = _valorShopQuickScroll.ScrollableArea.VisibleAreaLength + 255;
                _buyCoinsQuickScroll.ScrollableArea.VisibleAreaLength = _buyCoinsQuickScroll.ScrollableArea.VisibleAreaLength + 255;
            }
		}

        // Runs on every show: in the main menu the bottom bar highlights Shop; in any other scene
        // the valor, arena ticket and coin buttons are hidden, leaving gems, subscription, stamina
        // and box.
        if (Application.loadedLevelName.Equals("MainMenuScene", StringComparison.Ordinal))
        {
            SolvaraMonoSingleton<MainMenuBtmBar>.Instance.HighlightBtn(MainMenuBtmBar.Buttons.Shop);
        }
        else
        {
            _buyValorItemsBtn.gameObject.SetActive(false);
            _buyArenaTixBtn.gameObject.SetActive(false);
            _buyCoinsBtn.gameObject.SetActive(false);
        }
	}
	#endregion

	#region private functions
	/// <summary>
	/// Outside the main menu back just closes the panel. Inside it, Gems, Subscription and Coins
	/// return to Main, Valor goes to Main or to the arena panel depending on _fromMain, and Main
	/// triggers the bottom bar's home button.
	/// </summary>
	private void HandleBackBtnOnClick()
	{
		if (Application.loadedLevelName.Equals("MainMenuScene", StringComparison.Ordinal))
        {
            if (_selectionState == SelectionStateEnum.Gems || _selectionState == SelectionStateEnum.Subscription)
            {
                UpdateSelectionState(SelectionStateEnum.Main);
            }
			else if (_selectionState == SelectionStateEnum.Valor)
			{
				if (_fromMain)
				{
					UpdateSelectionState(SelectionStateEnum.Main);
					// Cleared so a later entry to Valor by another route does not inherit the
					// main-page return.
					_fromMain = false;
				}
				else
				{
                    // Valor reached without the main-page button opens the arena panel and moves
                    // the bottom bar highlight to Home.
                    SolvaraMonoSingleton<MainMenuBtmBar>.Instance.HighlightBtn(MainMenuBtmBar.Buttons.Home);
                    SolvaraMonoSingletonPanel<ArenaPanel>.Instance.AnimateIn();
				}
			}
            else if (_selectionState == SelectionStateEnum.Coins)
            {
                UpdateSelectionState(SelectionStateEnum.Main);
            }
            else if (_selectionState == SelectionStateEnum.Main)
            {
                SolvaraMonoSingleton<MainMenuBtmBar>.Instance.TriggerHomeBtn();
            }
		}
        else
        {
            AnimateOut(true);
		}
	}

	private void HandleBuyCoinsOnClick()
	{
		UpdateSelectionState(SelectionStateEnum.Coins);
	}

	private void HandleBuyGemOnClick()
	{
		UpdateSelectionState(SelectionStateEnum.Gems);
	}

	private void HandleBuySubscriptionOnClick()
	{
		UpdateSelectionState(SelectionStateEnum.Subscription);
	}

	private void HandleBuyValorItemsOnClick()
	{
		UpdateSelectionState(SelectionStateEnum.Valor);
		// Set after the switch because UpdateSelectionState never touches _fromMain; the back
		// handler reads and clears it.
		_fromMain = true;
	}

	/// <summary>
	/// Checks the gem balance locally before offering the expansion; when it is short, the dialog's
	/// OK opens the Gems page instead of buying.
	/// </summary>
	private void HandleBuyBoxOnClick()
	{
		if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Gems < GameGlobals.BoxExpandCost)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Insufficient Gems", "Not enough Gems!\nDo you wish to buy some?", "Ok", "Cancel");
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += () => { UpdateSelectionState(SelectionStateEnum.Gems); };
            return;
		}
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Expand Inventory", "It cost 10 gems to expand 5 slots of your inventory. Continue?", "Ok", "Cancel");
		// Nothing is bought until the player confirms; the service result then arrives in the
		// callback inside HandleExpandInventoryOkOnClick.
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleExpandInventoryOkOnClick;
	}

	private void HandleExpandInventoryOkOnClick()
	{
		// Both outcomes reuse DialogPanel: success shows a fixed message, and failure shows the
		// errorCode string as the message body.
		SolvaraMonoSingleton<ShopService>.Instance.PurchaseBoxSpace((bool success, string errorCode) =>
			{
				if (success)
				{
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Success!", "Unit Inventory Expanded!\nYou can now hold 5 more units in your inventory.", "Ok");
				}
				else
				{
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", errorCode, "Ok");
				}
			});
	}

	/// <summary>
	/// The full-stamina check comes first, so a player with full stamina is told so rather than
	/// being sent to buy gems; the gem check then comes before the confirmation.
	/// </summary>
	private void HandleBuyStaminaOnClick()
	{
		// Full means current stamina at or above the cap for the level from CalculateCurLvl; for
		// example, 50 stamina against a cap of 50 stops here.
		if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Stamina >=
		    UserCurrencies.GetMaxStaminaAtLvl(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.CalculateCurLvl()))
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Stamina Maxed", "Your stamina is already full!", "Ok");
			return;
		}

		if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Gems < GameGlobals.StaminaRefillCost)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Insufficient Gems", "Not enough Gems!\nDo you wish to buy some?", "Ok", "Cancel");
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += () => { UpdateSelectionState(SelectionStateEnum.Gems); };
            return;
		}
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Restore Stamina", "It cost 10 gems to refill your stamina to full. Continue?", "Ok", "Cancel");
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleBuyStaminaOkBtnOnClick;
	}

	private void HandleBuyStaminaOkBtnOnClick()
	{
		SolvaraMonoSingleton<ShopService>.Instance.PurchaseStaminaRestore(delegate(bool success, string errorCode)
		                                                              {
			if (success)
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Success!", "Stamina restored!", "Ok");
				// Only the success path calls the lives notification helper; a failure shows the
				// error text and nothing more.
				SolvaraLocalNotification.EmptyLivesFullLocalNotification();

			}
			else
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", errorCode, "Ok");
			}
		});
	}

	/// <summary>
	/// Before deciding, catches the locally stored ticket count up with regeneration earned since
	/// LastArenaTicketsRefresh, measured in server time. It then applies the same order of checks
	/// as stamina: cap first, then gems, then confirmation.
	/// </summary>
	public void HandleBuyArenaTixOnClick()
	{
		var userData = SolvaraMonoSingleton<PersistentDataController>.Instance.User;
		var tickets = userData.Currencies.ArenaTickets;
		var timestamp = userData.Currencies.LastArenaTicketsRefresh;
		var curServerTimestamp = SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp;
		var leftSec = (GameGlobals.ArenaStaminaGainInterval - (curServerTimestamp - timestamp));
		
		tickets = userData.Currencies.ArenaTickets;
		// Regeneration is applied only below the cap; at or above it the stored count and
		// timestamp are left unchanged.
		if (tickets < GameGlobals.ArenaStaminaCap)
		{
			// Check if we qualify for an additional stam pool already
			
			timestamp = userData.Currencies.LastArenaTicketsRefresh;
			curServerTimestamp = SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp;
			leftSec = (GameGlobals.ArenaStaminaGainInterval - (curServerTimestamp - timestamp));
			// A negative leftSec means at least one full interval has passed since the last
			// refresh; zero or positive means none has, so nothing changes.
			if (leftSec < 0)
			{
				// Restore arena tix count
				var secsPast = (curServerTimestamp - timestamp);
				var intervalDuration = secsPast / GameGlobals.ArenaStaminaGainInterval; // just get the whole interval
				// For example, with an interval of 100, last refresh 1000, server time 1250, 1
				// ticket and a cap of 5: secsPast is 250, intervalDuration is 2, and 2 + 1 is
				// below 5, so the else branch gives 3 tickets.
				if (intervalDuration + tickets >= GameGlobals.ArenaStaminaCap)
				{
					// Already capped now, set it and so on
					userData.Currencies.ArenaTickets = GameGlobals.ArenaStaminaCap;
					tickets = GameGlobals.ArenaStaminaCap;
					userData.Currencies.LastArenaTicketsRefresh = curServerTimestamp;
					timestamp = curServerTimestamp;
					
					SolvaraLocalNotification.EmptyArenaLivesFullLocalNotification();
				}
				else
				{
					// Advances the refresh time by whole intervals only, keeping the remainder: in
					// the example 1000 + 2 × 100 = 1200, so the 50 seconds already elapsed count
					// toward the next ticket.
					timestamp = userData.Currencies.LastArenaTicketsRefresh = (intervalDuration * GameGlobals.ArenaStaminaGainInterval + timestamp);
					userData.Currencies.ArenaTickets += intervalDuration;
					tickets = userData.Currencies.ArenaTickets;
				}
			}
		}
		
		// Reads the stored count again, so this check sees any tickets just regenerated above.
		if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.ArenaTickets >= GameGlobals.ArenaStaminaCap)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Arena Tickets", "You already have the maximum amount of Arena Tickets!", "Ok");
			return;
		}
		
        if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.Gems < GameGlobals.ArenaStaminaRefillCost)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Insufficient Gems", "Not enough Gems!\nDo you wish to buy some?", "Ok", "Cancel");
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += () => { UpdateSelectionState(SelectionStateEnum.Gems); };
            return;
		}
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
		// The cost in the message is GameGlobals.ArenaStaminaRefillCost, the same value checked
		// against the gem balance.
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Arena Tickets", "It costs " + GameGlobals.ArenaStaminaRefillCost + " gems to refill your stack of Arena Tickets.\n\nContinue?", "Ok", "Cancel");
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleBuyArenaTixOkBtnOnClick;
	}

	private void HandleBuyArenaTixOkBtnOnClick()
	{
		// Success and failure both reuse the dialog; success also calls the arena lives
		// notification helper.
		SolvaraMonoSingleton<ShopService>.Instance.PurchaseArenaTicketRestore(delegate(bool success, string errorCode)
		{
			if (success)
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Success", "You've received a new stack of Arena Tickets!", "Ok");
				SolvaraLocalNotification.EmptyArenaLivesFullLocalNotification();
			}
			else
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", errorCode, "Ok");
			}
		});
	}

	/// <summary>
	/// Fills the recycled row for index rowIdx from IAPShopItems; rows past the end of the list, or
	/// every row when the list is null, are hidden so no stale entries show.
	/// </summary>
	private void HandleOnUpdateGemScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItem)
	{
		if (SolvaraMonoSingleton<IAPService>.Instance.IAPShopItems != null && rowIdx < SolvaraMonoSingleton<IAPService>.Instance.IAPShopItems.Length)
		{
			scrollItem.gameObject.SetActive(true);
			PurchasableItem _purchasableItem = SolvaraMonoSingleton<IAPService>.Instance.IAPShopItems[rowIdx];
            ShopPanelScrollItem _shopPanelScrollItem = scrollItem as ShopPanelScrollItem;
            _shopPanelScrollItem.DescriptionTextMesh.text = _purchasableItem.description == null ? string.Empty : _purchasableItem.description;
            // The icon is picked by row position, so gem sprites named shopGem0, shopGem1 and so
            // on line up with the order of IAPShopItems.
            _shopPanelScrollItem.IconSprite.SetSprite("shopGem" + rowIdx.ToString());
            // Symbol, a space, then a two-decimal amount; a price of 4.5 shows as 4.50 after the
            // symbol.
            _shopPanelScrollItem.PriceTextMesh.text = _purchasableItem.isoCurrencySymbol + " " + _purchasableItem.priceInLocalCurrency.ToString("0.00");
            _shopPanelScrollItem.TitleTextMesh.text = _purchasableItem.name == null ? string.Empty : _purchasableItem.name;
            // Stored on the row so the click handler added in UpdateSelectionState buys the item
            // now shown, even after the row is recycled for another index.
            _shopPanelScrollItem.AssociatedPurchasableItem = _purchasableItem;
		}
		else
		{
			scrollItem.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Same row rules as the gem list, but the title and icon come from the IAP package looked up
	/// by the item's id.
	/// </summary>
	private void HandleOnUpdateSubscriptionScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItem)
	{
		if (SolvaraMonoSingleton<IAPService>.Instance.IAPSubscriptionItems != null && rowIdx < SolvaraMonoSingleton<IAPService>.Instance.IAPSubscriptionItems.Length)
		{
			scrollItem.gameObject.SetActive(true);
			PurchasableItem iapItem = SolvaraMonoSingleton<IAPService>.Instance.IAPSubscriptionItems[rowIdx];
			IAPService.IAPPackage iapDescriptor = SolvaraMonoSingleton<IAPService>.Instance.GetIAPPackage(iapItem.Id);
			ShopPanelScrollItem _shopPanelScrollItem = scrollItem as ShopPanelScrollItem;
			_shopPanelScrollItem.TitleTextMesh.text = iapDescriptor.PackageName;
			_shopPanelScrollItem.IconSprite.SetSprite(iapDescriptor.PackageIngameSpriteName);
			// While the server time is before the stored subscription end, the description shows
			// the remaining time as converted by Utility.UnixTimeToDay; otherwise it shows the
			// package's additional description.
			if (SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime < SolvaraMonoSingleton<PersistentDataController>.Instance.User.IAPRecords.EndSubscriptionTimestamp)
			{
                var nDuration = (SolvaraMonoSingleton<PersistentDataController>.Instance.User.IAPRecords.EndSubscriptionTimestamp - SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime);
				_shopPanelScrollItem.DescriptionTextMesh.text = "Active: " + Utility.UnixTimeToDay(nDuration) + " more days left.\nClaim your subscription rewards from the Mailbox.";
			}
			else
			{
				_shopPanelScrollItem.DescriptionTextMesh.text = iapDescriptor.AdditionalDescription;
			}
            _shopPanelScrollItem.PriceTextMesh.text = iapItem.isoCurrencySymbol + " " + iapItem.priceInLocalCurrency.ToString("0.00");
            _shopPanelScrollItem.AssociatedPurchasableItem = iapItem;
		}
		else
		{
			scrollItem.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Subscription ids with this prefix get an extra confirmation while the server time is more
	/// than 259200 before the stored end; every other item, and a subscription closer to or past
	/// its end, goes straight to PurchaseIAPItem.
	/// </summary>
	private void HandleBuyIAPItemOnClick(ShopPanelScrollItem scrollItem)
	{
		if (scrollItem.AssociatedPurchasableItem.Id.StartsWith("caromsubscription"))
		{
			IAPService.IAPPackage packageDetails = SolvaraMonoSingleton<IAPService>.Instance.GetIAPPackage(scrollItem.AssociatedPurchasableItem.Id);
			// Set before the branch, so the service holds the package id on both purchase paths.
			SolvaraMonoSingleton<IAPService>.Instance.CurrentPackageId = packageDetails._id;
			if (SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime < SolvaraMonoSingleton<PersistentDataController>.Instance.User.IAPRecords.EndSubscriptionTimestamp - 259200)
			{
                // Duration divided by 86400 gives whole days for the message; for example, 2592000
                // shows as 30 days.
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Extend Duration", "Extend the duration of your subscription by another " + (packageDetails.Duration / 86400) + " days.", "OK");
				// The lambda captures the row, so it buys whatever item the row holds at the
				// moment OK is pressed.
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += () => { SolvaraMonoSingleton<IAPService>.Instance.PurchaseIAPItem(scrollItem.AssociatedPurchasableItem); };
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
				return;
			}
		}
		SolvaraMonoSingleton<IAPService>.Instance.PurchaseIAPItem(scrollItem.AssociatedPurchasableItem);
	}

	/// <summary>
	/// Remembers the chosen coin item and opens a confirmation with OK and Cancel handlers;
	/// whichever fires removes both, so the next coin click starts with a dialog free of these
	/// handlers.
	/// </summary>
	private void HandleBuyCoinItemOnClick(ShopPanelScrollItem scrollItem)
	{
		_curSelectedCoinShopItem = scrollItem.AssociatedCoinShopItem;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
		// No title is passed; the message reads, for example, Purchase 1000 coins for 20 gems?
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(null, "Purchase " + scrollItem.AssociatedCoinShopItem.Coins + " coins for " + scrollItem.AssociatedCoinShopItem.Price +
		" gems?", "Ok", "Cancel");
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleBuyCoinItemOkOnClick;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleBuyCoinItemCancelOnClick;
	}

	//use the coinShop items
	private void HandleOnUpdateCoinsScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItem)
	{
		// Coin rows come from ShopService.CoinShopItems, a counted collection; rows past its end,
		// or every row when it is null, are hidden.
		if (SolvaraMonoSingleton<ShopService>.Instance.CoinShopItems != null && rowIdx < SolvaraMonoSingleton<ShopService>.Instance.CoinShopItems.Count)
		{
			scrollItem.gameObject.SetActive(true);
			CoinShopItem _coinShopItem = SolvaraMonoSingleton<ShopService>.Instance.CoinShopItems[rowIdx];
			ShopPanelScrollItem _shopPanelScrollItem = scrollItem as ShopPanelScrollItem;
			_shopPanelScrollItem.AssociatedCoinShopItem = _coinShopItem;
			_shopPanelScrollItem.DescriptionTextMesh.text = _coinShopItem.Description == null ? string.Empty : _coinShopItem.Description;
			_shopPanelScrollItem.PriceTextMesh.text = _coinShopItem.Price.ToString();
			_shopPanelScrollItem.TitleTextMesh.text = _coinShopItem.Title == null ? string.Empty : _coinShopItem.Title;
			
			// A null sprite name becomes an empty string before the lookup; a result of -1 hides
			// the icon.
			var customSpriteName = (_coinShopItem.CustomSprite == null ? string.Empty : _coinShopItem.CustomSprite);
			
			var spriteId = _shopSpriteCollectionData.GetSpriteIdByName(customSpriteName);
			if (spriteId != -1)
			{
				_shopPanelScrollItem.IconSprite.gameObject.SetActive(true);
				_shopPanelScrollItem.IconSprite.SetSprite(_shopSpriteCollectionData, spriteId);
				_shopPanelScrollItem.IconSprite.scale = new Vector3(1, 1);
				var iconScale = _shopPanelScrollItem.IconSprite.transform.localPosition;
				iconScale.y = 0;
				_shopPanelScrollItem.IconSprite.transform.localPosition = iconScale;
			}
			else
			{
				_shopPanelScrollItem.IconSprite.gameObject.SetActive(false);
			}
		}
		else
		{
			scrollItem.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Detaches both dialog handlers before purchasing so they cannot fire on a later dialog. The
	/// reward panel opens only when the callback reports true, and shows one reward whose quantity
	/// is the item's coin count.
	/// </summary>
	private void HandleBuyCoinItemOkOnClick()
	{
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleBuyCoinItemOkOnClick;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleBuyCoinItemCancelOnClick;
		SolvaraMonoSingleton<ShopService>.Instance.PurchaseCoinShopItem(_curSelectedCoinShopItem, delegate (bool obj)
		{
			if (obj)
			{
				SolvaraMonoSingletonPanel<PanelRewardCollection>.Instance.AnimateIn();
				SolvaraMonoSingletonPanel<PanelRewardCollection>.Instance.Rewards = new RewardData[] { new RewardData { Qty = _curSelectedCoinShopItem.Coins}};
			}
		});
	}

	/// <summary>
	/// Cancel only detaches the handlers; no purchase is made, and the next coin click overwrites
	/// _curSelectedCoinShopItem.
	/// </summary>
	private void HandleBuyCoinItemCancelOnClick()
	{
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleBuyCoinItemOkOnClick;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleBuyCoinItemCancelOnClick;
	}

	/// <summary>
	/// Fills a valor row: the text fields, a weekly purchase counter and an icon that is either a
	/// unit portrait or a shop sprite.
	/// </summary>
	private void HandleOnUpdateValorScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItem)
	{
		if (SolvaraMonoSingleton<ShopService>.Instance.ValorShopItems != null && rowIdx < SolvaraMonoSingleton<ShopService>.Instance.ValorShopItems.Count)
		{
			scrollItem.gameObject.SetActive(true);
			ValorShopItem _currentSelectedValorShopItem = SolvaraMonoSingleton<ShopService>.Instance.ValorShopItems[rowIdx];

			ShopPanelScrollItem _shopPanelScrollItem = scrollItem as ShopPanelScrollItem;
			_shopPanelScrollItem.AssociatedValorShopItem = _currentSelectedValorShopItem;
		    _shopPanelScrollItem.DescriptionTextMesh.text = _currentSelectedValorShopItem.Description == null
		        ? string.Empty
		        : _currentSelectedValorShopItem.Description;
		    _shopPanelScrollItem.PriceTextMesh.text = _currentSelectedValorShopItem.Price.ToString();
		    _shopPanelScrollItem.TitleTextMesh.text = _currentSelectedValorShopItem.Title == null
		        ? string.Empty
		        : _currentSelectedValorShopItem.Title;
		    // A MaxPurchaseCount of zero or less means no limit, so the counter text is cleared.
		    if (_currentSelectedValorShopItem.MaxPurchaseCount > 0)
			{
				ValorShopPurchaseRecord _purchaseRecord = null;
				SolvaraMonoSingleton<PersistentDataController>.Instance.User.ValorShopPurchases.TryGetValue(_currentSelectedValorShopItem.ItemId, out _purchaseRecord);
				int currentPurchaseCount = 0;
				// Only purchases recorded in the current ArenaService.Period count; an older
				// record counts as zero. With a limit of 3 and 1 purchase this period the row
				// shows 2/3 (Weekly), an old record shows 3/3, and Mathf.Max keeps it at 0/3 if
				// the count exceeds the limit.
				if (_purchaseRecord != null && SolvaraMonoSingleton<ArenaService>.Instance.Period == _purchaseRecord.LastPurchaseSeason)
				{
					currentPurchaseCount = _purchaseRecord.PurchaseCount;
				}
				_shopPanelScrollItem.PurchaseCountTextMesh.text = Mathf.Max(_currentSelectedValorShopItem.MaxPurchaseCount - currentPurchaseCount, 0) + "/"
					+ _currentSelectedValorShopItem.MaxPurchaseCount + " (Weekly)";
			}
			else
			{
				_shopPanelScrollItem.PurchaseCountTextMesh.text = string.Empty;
			}


            var rewardData = _currentSelectedValorShopItem.Reward;
            // Unit rewards use the first reward parameter both to pick the portrait collection
            // and, as text, as the sprite name inside it.
            if (rewardData.Type == RewardData.RewardTypeEnum.Unit)
			{
                var _unitSpriteCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(rewardData.Params[0]);
                var _unitSpriteId = _unitSpriteCollection.GetSpriteIdByName(rewardData.Params[0].ToString());
                _shopPanelScrollItem.IconSprite.gameObject.SetActive(true);
                _shopPanelScrollItem.IconSprite.SetSprite(_unitSpriteCollection, _unitSpriteId);
                var _targetDesiredHeight = 210.0f; // Box height is 256, pics not too tall
                var _unitSpriteDefinition = _unitSpriteCollection.GetSpriteDefinition(rewardData.Params[0].ToString());
                // Scales the portrait so its height becomes 210; a sprite 420 high gets a scale of
                // 0.5.
                var _scale = _targetDesiredHeight / _unitSpriteDefinition.boundsData[1].y;
                _shopPanelScrollItem.IconSprite.scale = new Vector2(_scale, _scale);
				var _iconScale = _shopPanelScrollItem.IconSprite.transform.localPosition;
                // Lowers the icon by half its scaled height; in that example y becomes -420 × 0.5
                // × 0.5 = -105.
                _iconScale.y = -_unitSpriteDefinition.boundsData[1].y * _scale * 0.5f;
                _shopPanelScrollItem.IconSprite.transform.localPosition = _iconScale;
			}
            else
			{
                var customSpriteName = (_currentSelectedValorShopItem.CustomSprite == null ? string.Empty : _currentSelectedValorShopItem.CustomSprite);

                var spriteId = _shopSpriteCollectionData.GetSpriteIdByName(customSpriteName);
				if (spriteId != -1)
				{
					_shopPanelScrollItem.IconSprite.gameObject.SetActive(true);
					_shopPanelScrollItem.IconSprite.SetSprite(_shopSpriteCollectionData, spriteId);
					// Undoes any scale and offset that the unit branch left on this recycled row,
					// so shop sprites show at scale 1 with y at 0.
					_shopPanelScrollItem.IconSprite.scale = new Vector3(1, 1);
					var iconScale = _shopPanelScrollItem.IconSprite.transform.localPosition;
					iconScale.y = 0;
					_shopPanelScrollItem.IconSprite.transform.localPosition = iconScale;
				}
				else
				{
					_shopPanelScrollItem.IconSprite.gameObject.SetActive(false);
				}
			}
		}
		else
		{
			scrollItem.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Runs local checks before any request: first the valor balance, then the weekly limit for the
	/// current period, and only then PurchaseValorItem.
	/// </summary>
	private void HandleBuyValorItemOnClick(ShopPanelScrollItem scrollItem)
	{
		// A price equal to the balance is allowed; only a price above it is refused.
		if (scrollItem.AssociatedValorShopItem.Price > SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.ValorPoints)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Insufficient Valor", "You have insufficient Valor Points. Win Arena matches to earn Valor Points.", "Ok");
			return;
		}
		if (scrollItem.AssociatedValorShopItem.MaxPurchaseCount > 0)
		{
			ValorShopPurchaseRecord _purchaseRecord = null;
			SolvaraMonoSingleton<PersistentDataController>.Instance.User.ValorShopPurchases.TryGetValue(scrollItem.AssociatedValorShopItem.ItemId, out _purchaseRecord);
			// Uses the same rule as the row counter: a record from an earlier period never blocks,
			// and the limit blocks once PurchaseCount reaches MaxPurchaseCount.
			if (_purchaseRecord != null && _purchaseRecord.LastPurchaseSeason == SolvaraMonoSingleton<ArenaService>.Instance.Period && _purchaseRecord.PurchaseCount >= scrollItem.AssociatedValorShopItem.MaxPurchaseCount)
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Purchase Limit", "This item is only limited to " + scrollItem.AssociatedValorShopItem.MaxPurchaseCount + " purchase(s) per week.", "Ok");
				return;
			}
		}
		SolvaraMonoSingleton<ShopService>.Instance.PurchaseValorItem(scrollItem.AssociatedValorShopItem, delegate (bool success, ShopService.ValorItemPurchaseReturnData valorPurchaseReturnData)
		{
			if (success)
			{
				// On success the return data picks the follow-up in priority order: a dialog with
				// its title and message, then a summon animation for new units, then a generic
				// success message.
				if (valorPurchaseReturnData != null && valorPurchaseReturnData.DialogTitle != null && valorPurchaseReturnData.DialogMessage != null)
				{
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(valorPurchaseReturnData.DialogTitle, valorPurchaseReturnData.DialogMessage, "Ok");
				}
				else if (valorPurchaseReturnData != null && valorPurchaseReturnData.NewUnits != null && valorPurchaseReturnData.NewUnits.Length > 0)
				{
					SolvaraMonoSingletonPanel<SummonAnimationPanel>.Instance.SummonedUnits = valorPurchaseReturnData.NewUnits;
                    SolvaraMonoSingletonPanel<SummonAnimationPanel>.Instance.AnimateIn();
					SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.BackBtnPanelToCall = this;
				}
				else
				{
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Success!", "Purchase Successful", "Ok");
				}
				// Refreshed after every success branch from the balance held in the user data when
				// the callback runs.
				_valorOwnedTextmesh.text = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.ValorPoints.ToString();
			}
			else
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
				// A failure that comes with return data shows its title and message; without
				// return data a fixed error text is shown.
				if (valorPurchaseReturnData != null)
				{
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(valorPurchaseReturnData.DialogTitle, valorPurchaseReturnData.DialogMessage, "Ok");
				}
				else
				{
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", "There is an error in attempting to purchase this item.", "Ok");
				}
				
			}
		});
	}

	/// <summary>
	/// Updates the state of the selection.
	/// </summary>
	/// <param name="selectionState">Selection state.</param>
	public void UpdateSelectionState(SelectionStateEnum selectionState)
	{
		// All five nodes are toggled on each call, so exactly one page is active; the dialog OK
		// lambdas also call this method to jump to the Gems page.
		_gemNode.SetActive(selectionState == SelectionStateEnum.Gems);
		_subscriptionNode.SetActive(selectionState == SelectionStateEnum.Subscription);
		_valorNode.SetActive(selectionState == SelectionStateEnum.Valor);
		_coinsNode.SetActive(selectionState == SelectionStateEnum.Coins);
		_mainNode.SetActive(selectionState == SelectionStateEnum.Main);
		_selectionState = selectionState;
		// Each page is set up only on its first entry: hook the fill method, create the rows,
		// attach one click handler per row instance, then set the content length from the data
		// count at that moment. Later entries only refresh the rows.
		if (selectionState == SelectionStateEnum.Gems)
		{
			if (!_buyGemsTabInitialised)
			{
				_buyGemsTabInitialised = true;
				_buyGemsQuickScroll.OnUpdateScrollItem += HandleOnUpdateGemScrollItem;
				_buyGemsQuickScroll.Initialise();
				for (int i = 0; i < _buyGemsQuickScroll.ScrollListItemInstances.Length; i++)
				{
					// _scrollItem is declared inside the loop, so each lambda captures its own row
					// rather than the last one.
					ShopPanelScrollItem _scrollItem = _buyGemsQuickScroll.ScrollListItemInstances[i] as ShopPanelScrollItem;
					_scrollItem.Btn.OnClick += () => { HandleBuyIAPItemOnClick(_scrollItem); };
				}
				if (SolvaraMonoSingleton<IAPService>.Instance.IAPShopItems != null)
				{
					// If the list is still null on this first entry, no content length is set
					// here, and later entries do not set it either.
					_buyGemsQuickScroll.SetContentLength(SolvaraMonoSingleton<IAPService>.Instance.IAPShopItems.Length);
				}
			}
			_buyGemsQuickScroll.RefreshContent(true);
		}
		else if (selectionState == SelectionStateEnum.Subscription)
		{
			if (!_buySubscriptionTabInitialised)
			{
				_buySubscriptionTabInitialised = true;
				_buySubscriptionQuickScroll.OnUpdateScrollItem += HandleOnUpdateSubscriptionScrollItem;
				_buySubscriptionQuickScroll.Initialise();
				for (int i = 0; i < _buySubscriptionQuickScroll.ScrollListItemInstances.Length; i++)
				{
					ShopPanelScrollItem _scrollItem = _buySubscriptionQuickScroll.ScrollListItemInstances[i] as ShopPanelScrollItem;
					_scrollItem.Btn.OnClick += () => { HandleBuyIAPItemOnClick(_scrollItem); };
				}
				if (SolvaraMonoSingleton<IAPService>.Instance.IAPSubscriptionItems != null)
				{
					_buySubscriptionQuickScroll.SetContentLength(SolvaraMonoSingleton<IAPService>.Instance.IAPSubscriptionItems.Length);
				}
			}
			_buySubscriptionQuickScroll.RefreshContent(true);
		}
        else if (selectionState == SelectionStateEnum.Coins)
        {
			if (!_buyCoinsTabInitialised)
			{
				_buyCoinsTabInitialised = true;
				_buyCoinsQuickScroll.OnUpdateScrollItem += HandleOnUpdateCoinsScrollItem;
				_buyCoinsQuickScroll.Initialise();
				for (int i = 0; i < _buyCoinsQuickScroll.ScrollListItemInstances.Length; i++)
				{
					ShopPanelScrollItem _scrollItem = _buyCoinsQuickScroll.ScrollListItemInstances[i] as ShopPanelScrollItem;
					_scrollItem.Btn.OnClick += () => { HandleBuyCoinItemOnClick(_scrollItem); };
				}
				if (SolvaraMonoSingleton<ShopService>.Instance.CoinShopItems != null)
				{
					_buyCoinsQuickScroll.SetContentLength(SolvaraMonoSingleton<ShopService>.Instance.CoinShopItems.Count);
				}
			}
			_buyCoinsQuickScroll.RefreshContent(true);
        }
        else if (selectionState == SelectionStateEnum.Valor)
		{
            if (!_buyValorItemsTabInitialised)
			{
				_buyValorItemsTabInitialised = true;
				_valorShopQuickScroll.OnUpdateScrollItem += HandleOnUpdateValorScrollItem;
				_valorShopQuickScroll.Initialise();
				for (int i = 0; i < _valorShopQuickScroll.ScrollListItemInstances.Length; i++)
				{
					ShopPanelScrollItem _scrollItem = _valorShopQuickScroll.ScrollListItemInstances[i] as ShopPanelScrollItem;
					_scrollItem.Btn.OnClick += () => { HandleBuyValorItemOnClick(_scrollItem); };
				}
				// The balance text is set on the first entry only; after that it changes only
				// after a successful valor purchase.
				_valorOwnedTextmesh.text = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.ValorPoints.ToString();
				if (SolvaraMonoSingleton<ShopService>.Instance.ValorShopItems != null)
				{
					_valorShopQuickScroll.SetContentLength(SolvaraMonoSingleton<ShopService>.Instance.ValorShopItems.Count);
				}
			}
			_valorShopQuickScroll.RefreshContent(true);
        }
        
	}
	#endregion
}
