// Plain stand-in for the Unibill billing plug-in (PurchasableItem, Unibiller): a billing service is not rebuilt, and
// this one answers unpaid. The game configures its product list with Initialise; initiatePurchase answers in the
// next frame (inside a frame) with onPurchaseCancelled, as no payment can be taken here (onPurchaseFailed for an
// unknown product or before Initialise). Only a test's own call to the internal, test-only
// Unibiller.TestApproveNextPurchase() makes the next purchase raise onPurchaseComplete. RedeemReceipt is the store's
// receipt check the server stand-in makes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PurchasableItem
{
	public string Id { get; private set; }
	public string name { get; private set; }
	public string description { get; private set; }
	public decimal priceInLocalCurrency { get; private set; }
	public string isoCurrencySymbol { get; private set; }

	public PurchasableItem(string id, string name, string description, decimal priceInLocalCurrency, string isoCurrencySymbol)
	{
		Id = id;
		this.name = name;
		this.description = description;
		this.priceInLocalCurrency = priceInLocalCurrency;
		this.isoCurrencySymbol = isoCurrencySymbol;
	}
}

public static class Unibiller
{
	static PurchasableItem[] items = new PurchasableItem[0];
	static bool approveNext;
	static int receipts;
	static readonly Dictionary<string, string> issued = new Dictionary<string, string>();

	// (item, receipt) once paid; (item, error) when it failed.
	public static event Action<PurchasableItem, string> onPurchaseComplete;
	public static event Action<PurchasableItem, string> onPurchaseFailed;
	public static event Action<PurchasableItem> onPurchaseCancelled;

	public static bool Initialised { get; private set; }
	public static PurchasableItem[] AllPurchasableItems { get { return items.ToArray(); } }

	public static void Initialise(IEnumerable<PurchasableItem> products)
	{
		items = products.ToArray();
		Initialised = true;
	}

	public static void initiatePurchase(PurchasableItem item)
	{
		bool paid = approveNext;
		approveNext = false;
		string error = !Initialised ? "Billing is not initialised" : item == null || !items.Contains(item) ? "Unknown product" : null;
		string receipt = error == null && paid ? "test-receipt-" + (++receipts) : null;
		if (receipt != null) lock (issued) issued[receipt] = item.Id;
		BillingDriver.Later(() =>
		{
			if (error != null) { if (onPurchaseFailed != null) onPurchaseFailed(item, error); }
			else if (receipt != null) { if (onPurchaseComplete != null) onPurchaseComplete(item, receipt); }
			else if (onPurchaseCancelled != null) onPurchaseCancelled(item);
		});
	}

	// The store's check of a receipt, for the game's server stand-in: true once for a receipt this billing issued for
	// that product.
	internal static bool RedeemReceipt(string receipt, string productId)
	{
		string id;
		lock (issued) return receipt != null && issued.TryGetValue(receipt, out id) && id == productId && issued.Remove(receipt);
	}

	// Test-only: the next purchase succeeds. Nothing but a test's own call sets it (no setting, date or variable).
	internal static void TestApproveNextPurchase()
	{
		approveNext = true;
	}
}

// Runs the billing answers in the next frame; created on demand, kept across scene loads.
internal class BillingDriver : MonoBehaviour
{
	static BillingDriver instance;
	static readonly List<Action> queue = new List<Action>();

	internal static void Later(Action action)
	{
		queue.Add(action);
		if (instance != null) return;
		var go = new GameObject("BillingStandIn");
		DontDestroyOnLoad(go);
		instance = go.AddComponent<BillingDriver>();
	}

	void Update()
	{
		var now = queue.ToList();
		queue.Clear();
		foreach (var action in now) action();
	}
}
