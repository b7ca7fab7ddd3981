using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Real-money purchases. The store's products and the packages on sale are pulled from the server
/// once the persistent data is loaded; the products are handed to the billing plug-in, and a paid
/// purchase is booked on the server (gems, subscription time, a package's rewards) before
/// OnTransactionComplete is raised.
/// </summary>
public class IAPService : SolvaraMonoSingleton<IAPService>
{
	/// <summary>
	/// A package on sale: a store product with its rewards, shown for a limited time.
	/// </summary>
	public class IAPPackage
	{
		public string _id;
		public string PackageId;
		public string PackageName;
		public string PackageIngameSpriteName;
		public string AdditionalDescription;
		public int StartTimestamp;
		public int EndTimestamp;
		/// <summary>
		/// Purchases left for this player; zero or less means no limit.
		/// </summary>
		public int MaxPurchases;
		/// <summary>
		/// Seconds a subscription lasts.
		/// </summary>
		public int Duration;
		public RewardData[] PackageRewards;

		[JsonIgnore]
		public Texture2D PackageTexture;
	}

	class StoreProduct
	{
		public string Id;
		public string Name;
		public string Description;
		public decimal Price;
		public string Currency;
	}

	class PackagesReturnData : ServerCall.Reply
	{
		public List<StoreProduct> Products;
		public List<IAPPackage> Packages;
		public IAPRecords IAPRecords;
	}

	public event Action<PurchasableItem> OnTransactionComplete;
	public event Action OnIAPPackagesPulled;

	List<IAPPackage> _allPackages;
	bool _isPackageDataPulled;

	public bool IsPackageDataPulled
	{
		get { return _isPackageDataPulled; }
	}

	/// <summary>
	/// The packages on sale now (subscriptions are sold from the shop's own tab); see FilterIAPPackages.
	/// </summary>
	public List<IAPPackage> IAPPackages { get; private set; }

	/// <summary>
	/// The package being bought, by its _id.
	/// </summary>
	public string CurrentPackageId { get; set; }

	public PurchasableItem[] IAPShopItems { get; private set; }
	public PurchasableItem[] IAPSubscriptionItems { get; private set; }

	protected override void Awake()
	{
		base.Awake();
		DontDestroyOnLoad(this);
		Unibiller.onPurchaseComplete += HandleOnPurchaseComplete;
		Unibiller.onPurchaseFailed += HandleOnPurchaseFailed;
		Unibiller.onPurchaseCancelled += HandleOnPurchaseCancelled;
	}

	protected override void OnDestroy()
	{
		Unibiller.onPurchaseComplete -= HandleOnPurchaseComplete;
		Unibiller.onPurchaseFailed -= HandleOnPurchaseFailed;
		Unibiller.onPurchaseCancelled -= HandleOnPurchaseCancelled;
		base.OnDestroy();
	}

	public void Reset()
	{
		_isPackageDataPulled = false;
		StartCoroutine(Start());
	}

	IEnumerator Start()
	{
		while (!SolvaraMonoSingleton<PersistentDataController>.Instance.IsInitialised)
		{
			yield return null;
		}
		GetIAPPackageData(null);
	}

	public void GetIAPPackageData(Action onComplete)
	{
		ServerCall.Send<PackagesReturnData>("/iapGetPackages.php", null, (reply, error) =>
		{
			if (reply == null)
			{
				return;
			}
			List<PurchasableItem> products = new List<PurchasableItem>();
			for (int i = 0; i < reply.Products.Count; i++)
			{
				StoreProduct p = reply.Products[i];
				products.Add(new PurchasableItem(p.Id, p.Name, p.Description, p.Price, p.Currency));
			}
			Unibiller.Initialise(products);
			IAPShopItems = products.FindAll((p) => p.Id.StartsWith("caromgem")).ToArray();
			IAPSubscriptionItems = products.FindAll((p) => p.Id.StartsWith("caromsubscription")).ToArray();

			if (reply.IAPRecords != null)
			{
				SolvaraMonoSingleton<PersistentDataController>.Instance.User.IAPRecords = reply.IAPRecords;
			}
			_allPackages = reply.Packages;
			FilterIAPPackages();
			_isPackageDataPulled = true;

			if (onComplete != null) { onComplete(); }
			if (OnIAPPackagesPulled != null) { OnIAPPackagesPulled(); }
		});
	}

	/// <summary>
	/// Keeps in IAPPackages the packages whose sale is running now and which the store sells, leaving
	/// out the subscriptions.
	/// </summary>
	public void FilterIAPPackages()
	{
		if (_allPackages == null)
		{
			return;
		}
		int now = SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;
		IAPPackages = _allPackages.FindAll((p) => p.StartTimestamp <= now && now < p.EndTimestamp
			&& !p.PackageId.StartsWith("caromsubscription") && GetIAPItem(p.PackageId) != null);
	}

	/// <summary>
	/// A package by its _id or by its store product's id.
	/// </summary>
	public IAPPackage GetIAPPackage(string id)
	{
		if (_allPackages == null || id == null)
		{
			return null;
		}
		return _allPackages.Find((p) => id.Equals(p._id) || id.Equals(p.PackageId));
	}

	public PurchasableItem GetIAPItem(string productId)
	{
		return Array.Find(Unibiller.AllPurchasableItems, (p) => p.Id == productId);
	}

	public void PurchaseIAPItem(PurchasableItem item)
	{
		Unibiller.initiatePurchase(item);
	}

	void HandleOnPurchaseComplete(PurchasableItem item, string receipt)
	{
		Hashtable data = new Hashtable();
		data["productId"] = item.Id;
		data["packageId"] = CurrentPackageId;
		data["receipt"] = receipt;
		ServerCall.Send<PackagesReturnData>("/iapPurchase.php", data, (reply, error) =>
		{
			if (reply == null)
			{
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
				SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Purchase", error, "Ok", null, true, false);
				return;
			}
			if (reply.IAPRecords != null)
			{
				SolvaraMonoSingleton<PersistentDataController>.Instance.User.IAPRecords = reply.IAPRecords;
				SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
			}
			if (OnTransactionComplete != null) { OnTransactionComplete(item); }
		}, true);
	}

	void HandleOnPurchaseFailed(PurchasableItem item, string error)
	{
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Purchase", "The purchase failed: " + error, "Ok", null, true, false);
	}

	void HandleOnPurchaseCancelled(PurchasableItem item)
	{
		Debug.Log("Purchase of " + (item == null ? "?" : item.Id) + " was cancelled");
	}
}
