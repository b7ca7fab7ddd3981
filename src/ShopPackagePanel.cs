/*
 * Shows one in-app purchase package in a pooled, non-stacking panel: AnimateIn looks up the store
 * item, fills in the price, the purchase limit and a live countdown to the offer's end, and then
 * shows either the package image or a scrollable list built from its rewards. The buy button
 * starts a purchase through IAPService. The completion handler lowers the package's remaining
 * purchase count and closes the panel when it reaches zero. AnimateOut undoes AnimateIn: it
 * unsubscribes from transaction events, returns pooled reward clones and stops the countdown.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

public class ShopPackagePanel : NonStackablePanel<ShopPackagePanel>
{
	[SerializeField] private tk2dTextMesh _expiryTextMesh;
	[SerializeField] private Renderer _packageImage;
	[SerializeField] private tk2dSlicedSprite _bg;
	[SerializeField] private tk2dUIScrollableArea _packageScrollableArea;
	[SerializeField] private tk2dTextMesh _packageNameTextMesh;
	[SerializeField] private ShopPackageItem _packageItemTemplate;
	[SerializeField] private GameObject _additionalDescriptionNode;
	[SerializeField] private tk2dTextMesh _descriptionTextMesh;
	[SerializeField] private ShopPackageItem _packageUnitTemplate;
	[SerializeField] private Transform _btmMaskTransform;
	[SerializeField] private tk2dUIItem _buyBtn;
	[SerializeField] private tk2dTextMesh _purchasesLeftTextMesh;
	public tk2dTextMesh PurchasesLeftTextMesh
	{
		get
		{
			return _purchasesLeftTextMesh;
		}
	}
	[SerializeField] private tk2dTextMesh _buyBtnTextMesh;

	/// <summary>
	/// Must be assigned before AnimateIn, which reads its PackageId, limits, timestamps, texture
	/// and rewards.
	/// </summary>
	public IAPService.IAPPackage PackageData;
	private PurchasableItem _iapItem;

	/// <summary>
	/// Guards the one-time setup in AnimateIn: pool creation, button hooks and the tall-screen
	/// layout shift, which would otherwise stack up on every opening.
	/// </summary>
	private bool _isInitialised;
	/// <summary>
	/// Holds only pooled clones; the templates themselves are reused for the first entry and never
	/// appear here, so recycling leaves them in the scene.
	/// </summary>
	private List<ShopPackageItem> _activePackageItems = new List<ShopPackageItem>(5);
	private List<ShopPackageItem> _activePackageUnits = new List<ShopPackageItem>(5);
	private Coroutine _countdownCoroutine;

	public override void AnimateIn(float offset = 0.0f)
	{
		base.AnimateIn(offset);

		// Tall screens, more than 1.75 times as high as wide, get 245 units of extra room by
		// moving the bottom mask and buy button down and growing the background and visible scroll
		// area by the same amount.
		if (!_isInitialised)
		{
			_isInitialised = true;

			ObjectPoolManager.CreatePool(_packageItemTemplate.gameObject, 5);
			ObjectPoolManager.CreatePool(_packageUnitTemplate.gameObject, 5);

			_buyBtn.OnClick += HandleBuyIAPItemOnClick;
			_backBtn.OnClick += HandleBackBtnOnClick;

			if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f)
			{
				Vector3 pos = _btmMaskTransform.localPosition;
				pos.y -= 245.0f;
				_btmMaskTransform.localPosition = pos;

				pos = _buyBtn.transform.localPosition;
				pos.y -= 245.0f;
				_buyBtn.transform.localPosition = pos;

				Vector2 dimensions = _bg.dimensions;
				dimensions.y += 245.0f;
				_bg.dimensions = dimensions;

				_packageScrollableArea.VisibleAreaLength += 245.0f;
			}
		}

		// If the store has no item for this package id, the panel closes at once and shows an
		// "Unavailable" dialog instead of opening with no price.
		_iapItem = SolvaraMonoSingleton<IAPService>.Instance.GetIAPItem(PackageData.PackageId);
		if(_iapItem == null){
			this.AnimateOut(true);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Unavailable","This package is no longer available.", "OK", null);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
			return;
		}

		// A positive MaxPurchases means a limited package: the remaining count is shown and the
		// price label moves down to -23 to make room. Zero or less means no limit, and the label
		// returns to 0.
		if (PackageData.MaxPurchases > 0)
		{
			_purchasesLeftTextMesh.text = "Purchases Left: " + PackageData.MaxPurchases;
			_buyBtnTextMesh.transform.localPosition = new Vector3(_buyBtnTextMesh.transform.localPosition.x, -23f, _buyBtnTextMesh.transform.localPosition.z);
		}
		else
		{
			_purchasesLeftTextMesh.text = string.Empty;
			_buyBtnTextMesh.transform.localPosition = new Vector3(_buyBtnTextMesh.transform.localPosition.x, 0.0f, _buyBtnTextMesh.transform.localPosition.z);
		}
		_buyBtnTextMesh.text = _iapItem.isoCurrencySymbol + " " + _iapItem.priceInLocalCurrency.ToString("0.00");

		// Ids starting with "caromsubscription" have no end time, so they show no countdown and
		// start no coroutine.
		if (PackageData.PackageId.StartsWith("caromsubscription") == true)
		{
			_expiryTextMesh.text = string.Empty;
		}
		else
		{
			_expiryTextMesh.text = "Offer ends in: " + Utility.SecondsToString(PackageData.EndTimestamp - SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime);
			// Stops any countdown left from an earlier opening so two coroutines never write the
			// same label.
			if (_countdownCoroutine != null)
			{
				StopCoroutine(_countdownCoroutine);
			}
			_countdownCoroutine = StartCoroutine(CountdownCoroutine());
		}
		_packageImage.material.mainTexture = PackageData.PackageTexture;
		_packageImage.gameObject.SetActive(true);
		_packageScrollableArea.gameObject.SetActive(false);

		// A missing texture, or one of exactly 8 by 8 pixels, is handled as no image: the panel
		// builds a scrollable list of rewards instead.
		if(PackageData.PackageTexture == null || (PackageData.PackageTexture.height == 8 && PackageData.PackageTexture.width == 8)){
			_packageImage.gameObject.SetActive(false);
			_packageScrollableArea.gameObject.SetActive(true);

			_packageNameTextMesh.text = PackageData.PackageName;

			List<RewardData> activePackageUnitRewards = new List<RewardData>();
			ShopPackageItem packageItemClone = _packageItemTemplate;
			// Non-unit rewards are drawn as item icons and unit rewards are set aside for a second
			// grid lower down.
			for (int i = 0; i < PackageData.PackageRewards.Length; ++i)
			{
				if (PackageData.PackageRewards[i].Type == RewardData.RewardTypeEnum.Unit)
				{
					activePackageUnitRewards.Add(PackageData.PackageRewards[i]);
				}
				else
				{
					// i minus the unit count seen so far is this reward's place among item
					// rewards, so the first item reward reuses the template and each later one
					// takes a pooled clone. Clones sit in five columns 160 apart; e.g. the first
					// clone (count 0) goes one column right, and the fifth (count 4) wraps to
					// column 0 and drops 170 below the item placed before it.
					if (i > activePackageUnitRewards.Count)
					{
						GameObject packageItemInstance = ObjectPoolManager.InstantiateGO(_packageItemTemplate.gameObject, new Vector3(_packageItemTemplate.transform.position.x + (_activePackageItems.Count + 1) % 5 * 160.0f, packageItemClone.transform.position.y - (_activePackageItems.Count + 1) / 5 * 170.0f, packageItemClone.transform.position.z));
						packageItemClone = packageItemInstance.GetComponent<ShopPackageItem>();
						packageItemClone.transform.parent = _packageItemTemplate.transform.parent;
						_activePackageItems.Add(packageItemClone);
					}

					packageItemClone.IconSprite.SetSprite(PackageData.PackageRewards[i].ItemIcon);
					packageItemClone.DescriptionTextMesh.text = PackageData.PackageRewards[i].Qty.ToString();
				}
			}

			// Puts the description 200 below the last item placed, which is the template when
			// there are no item rewards.
			_additionalDescriptionNode.transform.position = new Vector3(_additionalDescriptionNode.transform.position.x, packageItemClone.transform.position.y - 200.0f, _additionalDescriptionNode.transform.position.z);
			if (string.IsNullOrEmpty(PackageData.AdditionalDescription))
			{
				_additionalDescriptionNode.SetActive(false);
			}
			else
			{
				_additionalDescriptionNode.SetActive(true);
				
				_descriptionTextMesh.text = PackageData.AdditionalDescription;
			}

				// The unit grid starts 110 below the bottom of the description text, whose height
				// is estimated as twice the mesh extents; a null description counts as empty.
				packageItemClone = _packageUnitTemplate;
				packageItemClone.transform.position = new Vector3(packageItemClone.transform.position.x, _descriptionTextMesh.transform.position.y - _descriptionTextMesh.GetEstimatedMeshBoundsForString(PackageData.AdditionalDescription ?? string.Empty).extents.y * 2 - 110.0f, packageItemClone.transform.position.z);
				for (int i = 0; i < activePackageUnitRewards.Count; ++i)
				{
					if (i > 0)
					{
						GameObject packageItemInstance = ObjectPoolManager.InstantiateGO(_packageUnitTemplate.gameObject, new Vector3(_packageUnitTemplate.transform.position.x + (_activePackageUnits.Count + 1) % 5 * 160.0f, packageItemClone.transform.position.y - (_activePackageUnits.Count + 1) / 5 * 170.0f, packageItemClone.transform.position.z));
						packageItemClone = packageItemInstance.GetComponent<ShopPackageItem>();
						packageItemClone.transform.parent = _packageUnitTemplate.transform.parent;
						_activePackageUnits.Add(packageItemClone);
					}

					// Params[0] of a unit reward is its unit id, which picks both the sprite
					// collection and the sprite name.
					tk2dSpriteCollectionData sprCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit((int)activePackageUnitRewards[i].Params[0]);
					packageItemClone.IconSprite.SetSprite(sprCollection, activePackageUnitRewards[i].Params[0].ToString());

					// A quantity of 1 shows no number.
					packageItemClone.DescriptionTextMesh.text = activePackageUnitRewards[i].Qty > 1 ? activePackageUnitRewards[i].Qty.ToString() : string.Empty;
				}

				
			// The content length is measured in a callback through
			// Utility.WaitForFrameCallBackCoroutine rather than straight away, after every entry
			// has been placed.
			StartCoroutine(Utility.WaitForFrameCallBackCoroutine(delegate {
				_packageScrollableArea.ContentLength = _packageScrollableArea.MeasureContentLength();
			}));
		}


		if (Application.loadedLevelName.Equals("MainMenuScene"))
		{
			SolvaraMonoSingleton<MainMenuBtmBar>.Instance.HighlightBtn(MainMenuBtmBar.Buttons.Shop);
		}

		// Removing before adding keeps exactly one subscription, however many times AnimateIn
		// runs.
		SolvaraMonoSingleton<IAPService>.Instance.OnTransactionComplete -= HandleOnTransactionComplete;
		SolvaraMonoSingleton<IAPService>.Instance.OnTransactionComplete += HandleOnTransactionComplete;
	}

	public override void AnimateOut(bool setInactiveAfterAnimateOut)
	{
		// Unsubscribing here means a purchase finished after the panel closes no longer changes
		// its package's count.
		SolvaraMonoSingleton<IAPService>.Instance.OnTransactionComplete -= HandleOnTransactionComplete;

		for (int i = 0; i < _activePackageItems.Count; ++i)
		{
			ObjectPoolManager.RecycleToPool(_activePackageItems[i].gameObject);
		}
		_activePackageItems.Clear();

		for (int i = 0; i < _activePackageUnits.Count; ++i)
		{
			ObjectPoolManager.RecycleToPool(_activePackageUnits[i].gameObject);
		}
		_activePackageUnits.Clear();

		if (_countdownCoroutine != null)
		{
			StopCoroutine(_countdownCoroutine);
			_countdownCoroutine = null;
		}

		base.AnimateOut(setInactiveAfterAnimateOut);
	}

	private void HandleBackBtnOnClick()
	{
		if(Application.loadedLevelName.Equals("MainMenuScene")){
			SolvaraMonoSingleton<MainMenuBtmBar>.Instance.TriggerHomeBtn();
		} else {
			AnimateOut(true);
		}
	}

	private void HandleBuyIAPItemOnClick (){
		// The package's _id, not its PackageId, is stored so the completion handler can look the
		// package up again.
		SolvaraMonoSingleton<IAPService>.Instance.CurrentPackageId = PackageData._id;
		SolvaraMonoSingleton<IAPService>.Instance.PurchaseIAPItem(_iapItem);
	}

	/// <summary>
	/// The purchased item argument is ignored; the package comes from CurrentPackageId. Unlimited
	/// packages (MaxPurchases 0) are left alone, and e.g. a limit of 1 drops to 0 and closes the
	/// panel.
	/// </summary>
	private void HandleOnTransactionComplete(PurchasableItem item){
		IAPService.IAPPackage iapPackage = SolvaraMonoSingleton<IAPService>.Instance.GetIAPPackage(SolvaraMonoSingleton<IAPService>.Instance.CurrentPackageId);
		if(iapPackage != null && iapPackage.MaxPurchases > 0){
			iapPackage.MaxPurchases--;
			if(iapPackage.MaxPurchases == 0)
				AnimateOut(true);
		}
	}
		
	/// <summary>
	/// The remaining seconds are recomputed from server time every frame. Once they reach zero or
	/// less, including an offer already over on arrival, the panel closes and shows an "expired"
	/// dialog.
	/// </summary>
	private IEnumerator CountdownCoroutine()
	{
		int timeLeft = PackageData.EndTimestamp - SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;

		while(timeLeft > 0)
		{
			timeLeft = PackageData.EndTimestamp - SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;
			_expiryTextMesh.text = "Offer ends in: " + Utility.SecondsToString(timeLeft);
			yield return null;
		}

		AnimateOut(true);
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Unavailable", "The offer has expired.", "OK", null);
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
	}
}
