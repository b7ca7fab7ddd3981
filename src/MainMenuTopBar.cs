/*
 * Drives the main menu's top bar: level, name and experience, stamina with a regeneration
 * countdown, coins, gems and orbs, the leader unit icon, and a scrolling list of sale packages.
 * Start waits for several services to report readiness, then wires the buttons and service events,
 * fills the bar, builds the package list and starts the stamina loop. The stamina loop polls every
 * half second, credits regenerated stamina into the user's currencies from server time and
 * reschedules the full-stamina local notification. UpdateLeftBarUI fills the package list by
 * reusing or cloning its first item, and PackageItemPromptCoroutine can later open one of those
 * items on its own. OnDestroy removes the service event subscriptions made in Start.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class MainMenuTopBar : SolvaraMonoSingleton<MainMenuTopBar> {

	/// <summary>
	/// Element 0 must be assigned in the inspector: Start indexes it directly and UpdateLeftBarUI
	/// clones it for every package beyond the current count. The list grows at runtime and is never
	/// shrunk; unused entries are only deactivated.
	/// </summary>
	[SerializeField] private List<LeftBarScrollItem> _instantiatedScrollItems = new List<LeftBarScrollItem>();
	
	public tk2dTextMesh LevelTextMesh;
	public tk2dTextMesh NameTextMesh;
	public tk2dTextMesh ExpPercentTextMesh;
	public tk2dUIProgressBar ExpProgressBar;
	public tk2dTextMesh StaminaTextMesh;
	public tk2dUIProgressBar StaminaProgressBar;
	public tk2dTextMesh StaminaCooldownTextMesh;
	public tk2dTextMesh CoinsTextMesh;
	public tk2dTextMesh GemsTextMesh;
	public tk2dTextMesh OrbsTextMesh;
	public tk2dUIItem LeaderUnitBtn;
	public tk2dSprite LeaderUnitIcon;
	public tk2dUIItem ShopBtn;
	public tk2dUIScrollableArea PackagesSaleScrollArea;
	public GameObject PackageArrowIndicatorGO;
	
	/// <summary>
	/// Starts at -1 so the first loop pass differs from any non-negative stamina, which forces the
	/// first draw of the stamina text and the first notification update.
	/// </summary>
	private int _displayedStaminaValue = -1;
	private Job _updateLivesJob;
	/// <summary>
	/// True from press-down until release on any package item.
	/// </summary>
	private bool _isLeftBarActive;

	/// <summary>
	/// Each wait yields one frame and the checks run in this order; no handler is attached and
	/// nothing is drawn until all five report ready.
	/// </summary>
	IEnumerator Start() {
		while(!SolvaraMonoSingleton<PersistentDataController>.Instance.IsInitialised) {
			yield return null;
		}
		while(!SolvaraMonoSingleton<GeneralService>.Instance.IsServerClockLoaded) {
			yield return null;
		}
		while(!SolvaraMonoSingleton<UserDataService>.Instance.IsUserDataPulled) {
			yield return null;
		}
		while(!SolvaraMonoSingleton<IAPService>.Instance.IsPackageDataPulled) {
			yield return null;
		}
		while(!SolvaraMonoSingleton<DynamicAssetsManager>.Instance.IsLoadingComplete) {
			yield return null;
		}
		
		// The dialog's OK and Cancel are subscribed on every click, and each of the two handlers
		// removes both, so one answer leaves neither attached.
		LeaderUnitBtn.OnClick += delegate {
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Change Leader Unit", "Change the unit your friends can bring into battle?", "Yes", "No", true, true);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleChangeLeaderOkOnClick;
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleChangeLeaderCancelOnClick;
		};
		ShopBtn.OnClick += delegate {
			SolvaraMonoSingletonPanel<ShopPanel>.Instance.UpdateSelectionState(ShopPanel.SelectionStateEnum.Gems);
			SolvaraMonoSingletonPanel<ShopPanel>.Instance.AnimateIn();
		};
		SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.OnCurrenciesUpdated += HandleOnCurrenciesUpdateEvent;
		UpdateUI();
		
		SolvaraMonoSingleton<IAPService>.Instance.OnTransactionComplete += HandleOnTransactionComplete;
		SolvaraMonoSingleton<IAPService>.Instance.OnIAPPackagesPulled += UpdateLeftBarUI;
		// The template item is wired here; clones get their own subscriptions in UpdateLeftBarUI
		// when created, so each item is wired once.
		_instantiatedScrollItems[0].Btn.OnClickUIItem += HandleClickOnScrollItem;
		_instantiatedScrollItems[0].Btn.OnDown += HandleScrollItemOnDown;
		_instantiatedScrollItems[0].Btn.OnRelease += HandleScrollItemOnRelease;
		
		UpdateLeftBarUI();
		
		Job.Make(UpdateLivesCoroutine());
	}
	
	/// <summary>
	/// Unsubscribes first so later uses of the shared dialog do not reach this handler. If the
	/// inventory panel is already showing, it is animated out and the switch to leader-selection
	/// mode and the re-entry are queued with a 0.7 delay; otherwise both happen at once.
	/// </summary>
	void HandleChangeLeaderOkOnClick() {
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleChangeLeaderOkOnClick;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleChangeLeaderCancelOnClick;
		
		if(SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.IsShowing) {
			SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.AnimateOut(true);
			ContinuationManager.Add(0.7f, delegate {
				SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.Mode = UnitsInventoryPanel.ModeEnum.SelectLeader;
				SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.AnimateIn();
			});
		}
		else {
			SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.Mode = UnitsInventoryPanel.ModeEnum.SelectLeader;
			SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.AnimateIn();
		}
	}
	
	void HandleChangeLeaderCancelOnClick() {
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleChangeLeaderOkOnClick;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleChangeLeaderCancelOnClick;
	}
	
	/// <summary>
	/// The Reference checks skip unsubscribing from a singleton that no longer exists.
	/// </summary>
	protected override void OnDestroy() {
		if(SolvaraMonoSingleton<PersistentDataController>.Reference) {
			SolvaraMonoSingleton<PersistentDataController>.Instance.User.Currencies.OnCurrenciesUpdated -= HandleOnCurrenciesUpdateEvent;
		}
		if(SolvaraMonoSingleton<IAPService>.Reference) {
			SolvaraMonoSingleton<IAPService>.Instance.OnTransactionComplete -= HandleOnTransactionComplete;
			SolvaraMonoSingleton<IAPService>.Instance.OnIAPPackagesPulled -= UpdateLeftBarUI;
		}
		
		base.OnDestroy();
	}
	
	void HandleOnCurrenciesUpdateEvent () {
		UpdateUI();
	}
	
	/// <summary>
	/// Re-reads the user on every call and is also run on each currency update. Below the max
	/// level, progress is formatted with "0.0%", so 0.256 shows as "25.6%"; at the max level the
	/// text is "MAX" and the bar is full. Currencies use "n0": whole numbers with group separators,
	/// such as 12,345 under a culture that uses commas.
	/// </summary>
	public void UpdateUI() {
		UserData playerData = SolvaraMonoSingleton<PersistentDataController>.Instance.User;
		
		int curLevel = playerData.Progression.CalculateCurLvl();
		LevelTextMesh.text = "Lv"+curLevel;
		
		NameTextMesh.text = playerData.Name;
		
		if(curLevel < GameGlobals.MaxUserLevel) {
			float expPercent = playerData.Progression.CalculateExpPercentageToReachNxtLvl();
			ExpPercentTextMesh.text = expPercent.ToString("0.0%");
			ExpProgressBar.Value = expPercent;
		}
		else {
			ExpPercentTextMesh.text = "MAX";
			ExpProgressBar.Value = 1f;
		}
		
		CoinsTextMesh.text = playerData.Currencies.Coins.ToString("n0");
		GemsTextMesh.text = playerData.Currencies.Gems.ToString("n0");
		OrbsTextMesh.text = playerData.Currencies.Orbs.ToString("n0");
		
		if(playerData.LeaderUnit != null) {
			tk2dSpriteCollectionData iconDataLeaderUnit = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(playerData.LeaderUnit.UnitNum);
			LeaderUnitIcon.SetSprite(iconDataLeaderUnit, playerData.LeaderUnit.UnitNum.ToString());
		}
		else {
			tk2dSpriteCollectionData iconDataLeaderUnit = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(1);
			LeaderUnitIcon.SetSprite(iconDataLeaderUnit, "blank");
		}
	}
	
	/// <summary>
	/// Waits until the server timestamp is positive, since every countdown is measured from it. The
	/// cap is computed once, from the level when the loop begins.
	/// </summary>
	IEnumerator UpdateLivesCoroutine() {
		while(SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp <= 0) {
			yield return null;
		}
		
		UserData userData = SolvaraMonoSingleton<PersistentDataController>.Instance.User;
		
		int playerLevel = userData.Progression.CalculateCurLvl();
		int staminaCap = UserCurrencies.GetMaxStaminaAtLvl(playerLevel);
		
		int curStamina = userData.Currencies.Stamina;
		int lastTimeLifeWasGained = userData.Currencies.LastStamRegen;
		int curTime = SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp;
		int timeToNextLifeGain = GameGlobals.LifeGainInterval - (curTime - lastTimeLifeWasGained);
		
		// Unity's overloaded null comparison makes a destroyed component equal null, so the loop
		// ends after this object is destroyed.
		while(this != null) {
			curStamina = userData.Currencies.Stamina;
			
			if(curStamina < staminaCap) {
				lastTimeLifeWasGained = userData.Currencies.LastStamRegen;
				curTime = SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp;
				// This is the seconds left until the next point. For example, with a 300 s
				// interval, last regen at 1000 and now 1120, it is 180, shown as "3:00".
				timeToNextLifeGain = GameGlobals.LifeGainInterval - (curTime - lastTimeLifeWasGained);
				
				if(timeToNextLifeGain >= 0) {
					int min = timeToNextLifeGain/60;
					int secs = timeToNextLifeGain%60;
					StaminaCooldownTextMesh.text = min.ToString() +":"+ secs.ToString("00");
				}
				
				// Credits whole intervals only. With a 300 s interval and 650 s elapsed, 2 points
				// are gained and the regen time moves forward by 600, so the remaining 50 s count
				// toward the next point. If the gain would reach the cap, stamina is clamped to
				// the cap and the regen time is reset to now.
				if(timeToNextLifeGain <= 0) {
					int timePassedSinceLifeGain = curTime - lastTimeLifeWasGained;
					int lifeGained = timePassedSinceLifeGain / GameGlobals.LifeGainInterval;
					
					if(lifeGained + curStamina >= staminaCap) {
						userData.Currencies.Stamina = staminaCap;
						curStamina = staminaCap;
						userData.Currencies.LastStamRegen = curTime;
						lastTimeLifeWasGained = curTime;
						if(Debug.isDebugBuild) {
							Debug.Log ("Regen to full lives");
						}
					}
					else {
						int newLastTimeLifeWasGained = lifeGained*GameGlobals.LifeGainInterval + lastTimeLifeWasGained;
						userData.Currencies.LastStamRegen = newLastTimeLifeWasGained;
						lastTimeLifeWasGained = newLastTimeLifeWasGained;
						
						userData.Currencies.Stamina += lifeGained;
						curStamina = userData.Currencies.Stamina;	
					}
				}
			}
			else {
				// At the cap the countdown is cleared, and only while the text holds more than two
				// characters, such as "0:05", so an already empty text is not reassigned every
				// pass.
				if(StaminaCooldownTextMesh.text.Length > 2) {
					StaminaCooldownTextMesh.text = string.Empty;
				}
			}
			
			// The text, bar and notification are refreshed only when stamina changes, not on every
			// half-second poll.
			if(_displayedStaminaValue != curStamina) {
				_displayedStaminaValue = curStamina;
				
				{
					StaminaTextMesh.text = userData.Currencies.Stamina + "/" + staminaCap;
					StaminaProgressBar.Value = (float)userData.Currencies.Stamina / (float)staminaCap;
				}
				
				if(curStamina >= staminaCap) {
					SolvaraLocalNotification.EmptyLivesFullLocalNotification();
				}
				else {
					// The time until full is the missing points times the interval, minus the time
					// already elapsed. For example, with an interval of 300, a cap of 10, stamina
					// of 7 and 120 s elapsed, it is 900 − 120 = 780 s.
					int fullLifeTimeInSecs = GameGlobals.LifeGainInterval*(staminaCap - curStamina);
					fullLifeTimeInSecs -= (SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp - lastTimeLifeWasGained);
					
					SolvaraLocalNotification.QueueLivesFullLocalNotification(fullLifeTimeInSecs);
				}
			}
			
			yield return new WaitForSeconds(0.5f);
		}
	}
	
	/// <summary>
	/// Also runs whenever IAP packages are pulled and after most transactions. The list is hidden
	/// when there is no package data, or when the tutorial-cleared timestamp is not positive and
	/// stage "1-2-1" is not cleared.
	/// </summary>
	public void UpdateLeftBarUI() {
		if(SolvaraMonoSingleton<IAPService>.Instance.IAPPackages == null
			|| (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.TutorialClearedTimestamp <= 0
			&& !SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.StagesCleared.ContainsKey("1-2-1"))
			) {
			PackagesSaleScrollArea.gameObject.SetActive(false);
			return;
		}
		PackagesSaleScrollArea.gameObject.SetActive(true);
		
		SolvaraMonoSingleton<IAPService>.Instance.FilterIAPPackages();
		List<IAPService.IAPPackage> packages = SolvaraMonoSingleton<IAPService>.Instance.IAPPackages;
		
		for(int i = 0 ; i < packages.Count ; i++) {
			LeftBarScrollItem curItem;
			
			if(i >= _instantiatedScrollItems.Count) {
				LeftBarScrollItem startingScrollItem = _instantiatedScrollItems[0];
				// Each clone is placed 190 units below the template per existing item. The third
				// item (Count 2) sits 380 below.
				GameObject instantiatedObj = Instantiate(startingScrollItem.gameObject, new Vector3(startingScrollItem.transform.position.x, startingScrollItem.transform.position.y - (_instantiatedScrollItems.Count*190), startingScrollItem.transform.position.z), Quaternion.identity) as GameObject;
				instantiatedObj.SetActive(true);
				curItem = instantiatedObj.GetComponent<LeftBarScrollItem>();
				_instantiatedScrollItems.Add(curItem);
				
				// The parent is set after instantiation so the clone joins the template's scroll
				// content.
				curItem.transform.parent = startingScrollItem.transform.parent;
				
				curItem.Btn.OnClickUIItem += HandleClickOnScrollItem;
				curItem.Btn.OnDown += HandleScrollItemOnDown;
				curItem.Btn.OnRelease += HandleScrollItemOnRelease;
			}
			else {
				curItem = _instantiatedScrollItems[i];
				curItem.gameObject.SetActive(true);
			}
			
			if(packages[i].PackageIngameSpriteName != null) {
				curItem.IconSprite.SetSprite(packages[i].PackageIngameSpriteName);
			}
			
			curItem.AssociatedIAPPackageData = packages[i];
			// Stopping before starting restarts the countdown of a reused slot for its newly
			// assigned package.
			curItem.StopCountdown();
			curItem.StartCountdown();
		}
		
		// Leftover slots lose their package, so clicking them does nothing and the prompt
		// coroutine skips them.
		for(int i = packages.Count ; i < _instantiatedScrollItems.Count ; i++) {
			_instantiatedScrollItems[i].AssociatedIAPPackageData = null;
			_instantiatedScrollItems[i].StopCountdown();
			_instantiatedScrollItems[i].gameObject.SetActive(false);
		}
		
		// The scroll length matches the 190-unit spacing. The arrow shows only when there are more
		// than 4 packages.
		PackagesSaleScrollArea.ContentLength = 190*packages.Count;
		PackageArrowIndicatorGO.SetActive(packages.Count > 4);
	}
	
	/// <summary>
	/// Gem purchases return without refreshing the list. Any other purchase refreshes it. A
	/// purchase with the subscription prefix re-fetches package data and then prompts the
	/// post-subscription package by id.
	/// </summary>
	void HandleOnTransactionComplete(PurchasableItem item) {
		if(item.Id.StartsWith("caromgem")) {
			return;
		}
		
		UpdateLeftBarUI();
		
		if(item.Id.StartsWith("caromsubscription")) {
			//Display a reminder package
			SolvaraMonoSingleton<IAPService>.Instance.GetIAPPackageData(delegate {
				StartCoroutine(PackageItemPromptCoroutine("carompackagepostsubscription"));
			});
		}
	}
	
	/// <summary>
	/// With no productId, the first item picked is the first one with a package whose cooldown
	/// since the last prompt is over. The cooldown is the smaller of a fifth of the package's
	/// duration and two hours: a one-day package gives min(17280, 7200) = 7200 s, and a one-hour
	/// package gives 720 s. With a productId, the first item with that package id is picked. The
	/// picked item waits up to about 10 s of frame time for its texture, is clicked through
	/// HandleClickOnScrollItem, and has its prompt time saved before the coroutine ends.
	/// </summary>
	public IEnumerator PackageItemPromptCoroutine(string productId = null) {
		while(!SolvaraMonoSingleton<IAPService>.Instance.IsPackageDataPulled) {
			yield return null;
		}
		
		float timePassed = 0f;
		
		for(int i = 0 ; i < _instantiatedScrollItems.Count ; i++) {
			//package prompt
			if(productId == null)
			{
				if(_instantiatedScrollItems[i].AssociatedIAPPackageData != null
					&& SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime - SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.LastIAPPackagePromptTimestamp > Mathf.Min((int)((_instantiatedScrollItems[i].AssociatedIAPPackageData.EndTimestamp - _instantiatedScrollItems[i].AssociatedIAPPackageData.StartTimestamp)/5), 2*3600)
				   ) {
					
					while(_instantiatedScrollItems[i].AssociatedIAPPackageData.PackageTexture == null
					      && timePassed < 10) {
						timePassed += Time.deltaTime;
						yield return null;
					}
					
					_instantiatedScrollItems[i].Btn.SimulateClick();
					SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.LastIAPPackagePromptTimestamp = SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;
					SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
					
					yield break;
				}
			}
			//specific product id prompt
			else if(_instantiatedScrollItems[i].AssociatedIAPPackageData != null
				&& _instantiatedScrollItems[i].AssociatedIAPPackageData.PackageId.Equals(productId)) {
				
				while(_instantiatedScrollItems[i].AssociatedIAPPackageData.PackageTexture == null
				      && timePassed < 10) {
					timePassed += Time.deltaTime;
					yield return null;
				}
				
				_instantiatedScrollItems[i].Btn.SimulateClick();
				SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.LastIAPPackagePromptTimestamp = SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;
				SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
				
				yield break;
			}
		}
		
		// Runs only when no item was prompted, including when a given productId matched nothing.
		// It shows the 30-day subscription package directly once server time is past three days
		// (259200 s) before the subscription end and the last prompt is more than two hours old.
		if(SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime > SolvaraMonoSingleton<PersistentDataController>.Instance.User.IAPRecords.EndSubscriptionTimestamp - 3*24*3600
		   && SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime - SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.LastIAPPackagePromptTimestamp > 2*3600) {
			IAPService.IAPPackage package = SolvaraMonoSingleton<IAPService>.Instance.GetIAPPackage("caromsubscription30day");
			
			while(package.PackageTexture == null
			      && timePassed < 10) {
				timePassed += Time.deltaTime;
				yield return null;
			}
			
			SolvaraMonoSingletonPanel<ShopPackagePanel>.Instance.PackageData = package;
			SolvaraMonoSingletonPanel<ShopPackagePanel>.Instance.AnimateIn();
			
			SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.LastIAPPackagePromptTimestamp = SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;
			SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
		}
	}
	
	/// <summary>
	/// Items without package data, such as leftover slots, ignore clicks.
	/// </summary>
	void HandleClickOnScrollItem(tk2dUIItem obj) {
		LeftBarScrollItem item = obj.GetComponent<LeftBarScrollItem>();
		
		if(item.AssociatedIAPPackageData != null) {
			SolvaraMonoSingletonPanel<ShopPackagePanel>.Instance.PackageData = item.AssociatedIAPPackageData;
			SolvaraMonoSingletonPanel<ShopPackagePanel>.Instance.AnimateIn();
		}
	}
	
	public bool IsLeftBarActive {
		get {
			return _isLeftBarActive;
		}
	}

	void HandleScrollItemOnDown() {
		_isLeftBarActive = true;
	}

	void HandleScrollItemOnRelease() {
		_isLeftBarActive = false;
	}
}
