using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Purchases with gems and valor points: coins, a stamina refill, inventory space, arena tickets,
/// the valor shop's items and a revive in battle. The coin and valor shops' items are pulled once
/// the persistent data is loaded, and again on Reset.
/// </summary>
public class ShopService : SolvaraMonoSingleton<ShopService>
{
	/// <summary>
	/// A valor item's result: a dialog to show, or the units it gave.
	/// </summary>
	public class ValorItemPurchaseReturnData : ServerCall.Reply
	{
		public string DialogTitle;
		public string DialogMessage;
	}

	class ShopItemsReturnData : ServerCall.Reply
	{
		public List<CoinShopItem> CoinShopItems;
		public List<ValorShopItem> ValorShopItems;
	}

	/// <summary>
	/// Inventory slots added by one box-space purchase.
	/// </summary>
	const int BoxSpacePerPurchase = 5;

	public List<CoinShopItem> CoinShopItems { get; private set; }
	public List<ValorShopItem> ValorShopItems { get; private set; }

	public event Action<bool, string> OnReviveTeamComplete;

	UserData User
	{
		get { return SolvaraMonoSingleton<PersistentDataController>.Instance.User; }
	}

	protected override void Awake()
	{
		base.Awake();
		DontDestroyOnLoad(this);
	}

	public void Reset()
	{
		CoinShopItems = null;
		ValorShopItems = null;
		StartCoroutine(Start());
	}

	IEnumerator Start()
	{
		while (!SolvaraMonoSingleton<PersistentDataController>.Instance.IsInitialised)
		{
			yield return null;
		}

		ServerCall.Send<ShopItemsReturnData>("/shopGetItems.php", null, (reply, error) =>
		{
			if (reply != null)
			{
				CoinShopItems = reply.CoinShopItems;
				ValorShopItems = reply.ValorShopItems;
			}
		});
	}

	public void PurchaseCoinShopItem(CoinShopItem item, Action<bool> onComplete)
	{
		Hashtable data = new Hashtable();
		data["item"] = CoinShopItems.IndexOf(item);
		data["price"] = item.Price;
		data["coins"] = item.Coins;
		Purchase("/shopPurchaseCoins.php", data, (success, error) => { if (onComplete != null) onComplete(success); });
	}

	/// <summary>
	/// Fills the stamina up to the maximum of the player's level.
	/// </summary>
	public void PurchaseStaminaRestore(Action<bool, string> onComplete)
	{
		Hashtable data = new Hashtable();
		data["price"] = GameGlobals.StaminaRefillCost;
		data["stamina"] = UserCurrencies.GetMaxStaminaAtLvl(User.Progression.CalculateCurLvl());
		Purchase("/shopRestoreStamina.php", data, onComplete);
	}

	public void PurchaseBoxSpace(Action<bool, string> onComplete)
	{
		Hashtable data = new Hashtable();
		data["price"] = GameGlobals.BoxExpandCost;
		data["slots"] = BoxSpacePerPurchase;
		Purchase("/shopPurchaseBoxSpace.php", data, onComplete);
	}

	/// <summary>
	/// Fills the arena tickets up to their cap; the refill time restarts now.
	/// </summary>
	public void PurchaseArenaTicketRestore(Action<bool, string> onComplete)
	{
		Hashtable data = new Hashtable();
		data["price"] = GameGlobals.ArenaStaminaRefillCost;
		data["tickets"] = GameGlobals.ArenaStaminaCap;
		data["time"] = SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;
		Purchase("/shopRestoreArenaTickets.php", data, onComplete);
	}

	void Purchase(string php, Hashtable data, Action<bool, string> onComplete)
	{
		ServerCall.Send<ServerCall.Reply>(php, data, (reply, error) =>
		{
			if (onComplete != null) { onComplete(reply != null, error); }
		}, true);
	}

	/// <summary>
	/// Buys a valor item; its purchases are counted per arena season (ArenaService.Period).
	/// </summary>
	public void PurchaseValorItem(ValorShopItem item, Action<bool, ValorItemPurchaseReturnData> onComplete)
	{
		int period = SolvaraMonoSingleton<ArenaService>.Instance.Period;

		Hashtable data = new Hashtable();
		data["itemId"] = item.ItemId;
		data["price"] = item.Price;
		data["period"] = period;
		ServerCall.Send<ValorItemPurchaseReturnData>("/shopPurchaseValorItem.php", data, (reply, error) =>
		{
			if (reply == null)
			{
				if (onComplete != null) { onComplete(false, new ValorItemPurchaseReturnData() { DialogTitle = "Error", DialogMessage = error }); }
				return;
			}

			ValorShopPurchaseRecord record;
			if (!User.ValorShopPurchases.TryGetValue(item.ItemId, out record) || record.LastPurchaseSeason != period)
			{
				record = new ValorShopPurchaseRecord() { LastPurchaseSeason = period };
				User.ValorShopPurchases[item.ItemId] = record;
			}
			record.PurchaseCount++;
			SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
			if (onComplete != null) { onComplete(true, reply); }
		}, true);
	}

	/// <summary>
	/// Revives the team in battle for the gems of the game's next revive.
	/// </summary>
	public void ReviveTeam(CoreGameSetup setup)
	{
		Hashtable data = new Hashtable();
		data["gameInstanceId"] = setup.GameInstanceId;
		data["price"] = GameGlobals.ReviveCost(setup.ReviveCount.Value);
		ServerCall.Send<ServerCall.Reply>("/shopReviveTeam.php", data, (reply, error) =>
		{
			if (OnReviveTeamComplete != null) { OnReviveTeamComplete(reply != null, error); }
		}, true);
	}
}
