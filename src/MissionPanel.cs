/*
 * Lists the user's daily, lifetime and event missions in one pooled scrolling list. Three tab
 * buttons choose which PersistentDataController user list the rows read from. The first AnimateIn
 * wires the buttons, the scroll callback and MissionService's update event, hides the event tab
 * when there are no event missions, counts the unclaimed badges and opens the daily tab. Filling
 * row 0 sorts the active list in place, and every row then shows its mission's title, reward and
 * claim state. Claim buttons send requests only for complete, unclaimed missions, and service
 * updates are handled by HandleOnMissionChangeComplete.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MissionPanel : NonStackablePanel<MissionPanel>
{
	/// <summary>
	/// Chooses which user list the rows, the sort and the claim call work on.
	/// </summary>
	public enum MissionListDisplay
	{
		Daily,
		Lifetime,
		Event
	}

	[SerializeField] private tk2dSpriteCollectionData _unitIconCollection;
	[SerializeField] private tk2dSpriteCollectionData _guiCollection;

	[SerializeField] private tk2dUIItem _btnDailyMission;
	[SerializeField] private tk2dSlicedSprite _btnDailyMissionFrame;
	[SerializeField] private tk2dUIItem _btnLifetimeMission;
	[SerializeField] private tk2dSlicedSprite _btnLifetimeMissionFrame;
	[SerializeField] private tk2dUIItem _btnEventMission;
	[SerializeField] private tk2dSlicedSprite _btnEventMissionFrame;
	[SerializeField] private tk2dSprite _eventStarSprite;

	[SerializeField] private tk2dUIQuickScrollableArea _quickScroll;

	[SerializeField] private GameObject _dailyMissionUnclaimedGO;
	[SerializeField] private tk2dTextMesh _dailyMissionUnclaimedText;

	[SerializeField] private GameObject _lifetimeMissionUnclaimedGO;
	[SerializeField] private tk2dTextMesh _lifetimeMissionUnclaimedText;

	[SerializeField] private GameObject _eventMissionUnclaimedGO;
	[SerializeField] private tk2dTextMesh _eventMissionUnclaimedText;

	[SerializeField] private tk2dSlicedSprite _backgroundFrame;
	[SerializeField] private Transform _btmMaskTransform;

	/// <summary>
	/// Exposes the lifetime tab button for code outside this panel.
	/// </summary>
	public tk2dUIItem AchievementBtn { get { return _btnLifetimeMission; } }

	public PanelBase BackPanel { get; set; }

	private bool _isInitialised;

	/// <summary>
	/// Starts as Daily, the first enum value, and is changed only by the three tab handlers.
	/// </summary>
	private MissionListDisplay _curMissionListType;

	/// <summary>
	/// Set only when event missions exist. AnimateOut completes, destroys and clears it.
	/// </summary>
	private Tween _animateStarTween;

	public MissionListDisplay MissionListType { get { return _curMissionListType; } }
	public tk2dUIQuickScrollableArea QuickScrollableArea { get { return _quickScroll; } }

	public override void AnimateIn(float offset = 0f)
	{
		base.AnimateIn(offset);

		if (!_isInitialised)
		{
			_isInitialised = true;
			
			_backBtn.OnClick += HandleBackBtnOnClick;

			_quickScroll.Initialise();
			SolvaraMonoSingleton<MissionService>.Instance.OnMissionListUpdateComplete += HandleOnMissionChangeComplete;

			// scrollItem is declared inside the loop, so each collect button's closure reports its
			// own row.
			for (int i = 0; i < _quickScroll.ScrollListItemInstances.Length; i++)
			{
				var scrollItem = _quickScroll.ScrollListItemInstances[i] as MissionPanelScrollItem;
				scrollItem.CollectBtn.OnClick += () => HandleMissionListScrollItemBtnClicked(scrollItem);
			}

			// The same tall-screen rule as the mail panel, with 255 units: the bottom mask moves
			// down while the frame and the visible scroll length grow by 255, keeping them
			// aligned.
			if ((tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width) > 1.75f)
			{
				// Add 255 pixel
				var newPos = _btmMaskTransform.localPosition;
				newPos.y -= 255f;
				_btmMaskTransform.localPosition = newPos;

				newPos = _backgroundFrame.dimensions;
				newPos.y += 255f;
				_backgroundFrame.dimensions = newPos;

				_quickScroll.ScrollableArea.VisibleAreaLength += 255f;
			}

			_btnDailyMission.OnClick += HandleDailyMissionsBtnOnClick;
			_btnLifetimeMission.OnClick += HandleLifetimeMissionsBtnOnClick;
			_btnEventMission.OnClick += HandleEventMissionsBtnOnClick;

			_quickScroll.OnUpdateScrollItem += HandleScrollAreaRequestUpdate;
			
			// The event tab is hidden when EventMissions is null or empty. Otherwise the star gets
			// a punch-scale tween, and setIterations(-1) makes it repeat without end.
			if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.EventMissions == null ||
				SolvaraMonoSingleton<PersistentDataController>.Instance.User.EventMissions.Count <= 0)
			{
				_btnEventMission.gameObject.SetActive(false);
			}
			else
			{
				_animateStarTween = Go.to(_eventStarSprite, 1f, new TweenConfig()
					.addTweenProperty(new SolvaraGoKitTk2dBaseSpriteScaleTweenProperty(new Vector3(1f, 1f, 1f)))
					.setEaseType(EaseType.Punch).setIterations(-1));
			}

			// Badges are counted first. Opening the daily tab then sets the list type, the scroll
			// position and the button colours, so the first view starts on daily missions.
			UpdateMissionCount();

			HandleDailyMissionsBtnOnClick();
		
			// Update it here, as this counter might be used in other location, whereby user might bypass the clearing it
			SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.MissionPanelLastViewTimestamp = SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime;
		}
		
		// Runs on every opening, not just the first, so rows reflect mission changes made while
		// the panel was hidden.
		_quickScroll.RefreshContent(true);
	}

	/// <summary>
	/// Stops the star tween before the base animation so it does not keep running while the panel
	/// is hidden. Because the field is cleared, a second call skips this block.
	/// </summary>
	public override void AnimateOut(bool setInactiveAfterAnimateOut)
	{
		if (_animateStarTween != null)
		{
			_animateStarTween.complete();
			_animateStarTween.destroy();
			_animateStarTween = null;
        }

		base.AnimateOut(setInactiveAfterAnimateOut);
	}

	/// <summary>
	/// Each tab handler sets the list type and jumps to the top without raising a scroll event. It
	/// then refreshes, so row 0 re-sorts the new list and resets the content length. Finally it
	/// colours its own button green and the other two orange.
	/// </summary>
	private void HandleDailyMissionsBtnOnClick()
	{
		_curMissionListType = MissionListDisplay.Daily;
		_quickScroll.ScrollableArea.SetScrollPercentWithoutEvent(0f);
		_quickScroll.RefreshContent(true);
		
		_btnDailyMissionFrame.SetSprite("sliceSpriteButtonGreen");
		_btnLifetimeMissionFrame.SetSprite("sliceSpriteButtonOrange");
		_btnEventMissionFrame.SetSprite("sliceSpriteButtonOrange");
	}

	private void HandleLifetimeMissionsBtnOnClick()
	{
		_curMissionListType = MissionListDisplay.Lifetime;
		_quickScroll.ScrollableArea.SetScrollPercentWithoutEvent(0f);
		_quickScroll.RefreshContent(true);
		
		_btnDailyMissionFrame.SetSprite("sliceSpriteButtonOrange");
		_btnLifetimeMissionFrame.SetSprite("sliceSpriteButtonGreen");
		_btnEventMissionFrame.SetSprite("sliceSpriteButtonOrange");
	}

	private void HandleEventMissionsBtnOnClick()
	{
		_curMissionListType = MissionListDisplay.Event;
		_quickScroll.ScrollableArea.SetScrollPercentWithoutEvent(0f);
		_quickScroll.RefreshContent(true);
		
		_btnDailyMissionFrame.SetSprite("sliceSpriteButtonOrange");
		_btnLifetimeMissionFrame.SetSprite("sliceSpriteButtonOrange");
		_btnEventMissionFrame.SetSprite("sliceSpriteButtonGreen");
	}

	/// <summary>
	/// Unsubscribes only when MissionService's Reference is set, then runs the base teardown.
	/// </summary>
	protected override void OnDestroy()
	{
		if (SolvaraMonoSingleton<MissionService>.Reference != null)
		{
			SolvaraMonoSingleton<MissionService>.Instance.OnMissionListUpdateComplete -= HandleOnMissionChangeComplete;
		}

		base.OnDestroy();
	}

	/// <summary>
	/// Ignored while the panel is hidden. The rows are redrawn before success is checked, so a
	/// failed request still shows current state behind the error dialog. On success the badges are
	/// recounted first.
	/// </summary>
	private void HandleOnMissionChangeComplete(bool success, List<RewardData> rewards)
	{
		if (!_isShowing) return;
		
		_quickScroll.RefreshContent(true);

		if (!success)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Network Error", "Issue encountered in claiming mission! Please try again later!", "Ok");
			return;
		}

		UpdateMissionCount();

		var unitData = new List<UserUnitData>();
		// The loop runs backwards so that RemoveAt does not shift unvisited entries. For example,
		// a RarePremiumSummon with Qty 3 yields three units, each built from Params[0] and
		// Params[1], and the reward itself is dropped from the list.
		for (int i = rewards.Count - 1; i >= 0; i--)
		{
			if (rewards[i].Type == RewardData.RewardTypeEnum.PremiumSummon || rewards[i].Type == RewardData.RewardTypeEnum.RarePremiumSummon)
			{
				for (int j = 0; j < rewards[i].Qty; j++)
				{
					var unit = new UserUnitData();
					unit.UnitNum = (int)rewards[i].Params[0];
					unit.AttrType = (AttributeTypeEnum)rewards[i].Params[1];
					unitData.Add(unit);
				}

				rewards.RemoveAt(i);
			}
		}

		// The unit description panel's back button is pointed here. Units flagged
		// IsToastWhenSummon above zero are announced in chat.
		if (unitData.Count > 0)
		{
			SolvaraMonoSingletonPanel<SummonAnimationPanel>.Instance.SummonedUnits = unitData.ToArray();
			SolvaraMonoSingletonPanel<SummonAnimationPanel>.Instance.AnimateIn();
			
			SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.BackBtnPanelToCall = this;
			
			for (int i = 0; i < unitData.Count; i++)
			{
				var listEqual = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(unitData[i].UnitNum);
				if (listEqual.IsToastWhenSummon > 0)
				{
					SolvaraMonoSingleton<ChatService>.Instance.UnitBroadcast(unitData[i], UserUnitChatBroadcastType.Summon);
				}
			}
		}
		
		// Only rewards that are not summons remain, and the collection panel opens only if any are
		// left.
		if (rewards.Count > 0)
		{
			SolvaraMonoSingletonPanel<PanelRewardCollection>.Instance.Rewards = rewards.ToArray();
			SolvaraMonoSingletonPanel<PanelRewardCollection>.Instance.AnimateIn();
		}
	}

	void HandleBackBtnOnClick()
	{
		SolvaraMonoSingleton<MainMenuBtmBar>.Instance.TriggerHomeBtn();
	}

	/// <summary>
	/// Fills one pooled row from the list for the current tab. At idx 0 that list is sorted in
	/// place on the user data object, so its order changes for every reader, and the content length
	/// is set. Other indices read the already-sorted list.
	/// </summary>
	private void HandleScrollAreaRequestUpdate(int idx, SolvaraMonoBehaviour scrollItemBase)
	{
		if (idx == 0)
		{
			if (_curMissionListType == MissionListDisplay.Daily)
			{
				var todayList =  SolvaraMonoSingleton<PersistentDataController>.Instance.User.DailyMissions;
				// Sort it by claimed -> complete -> sort priority desc -> id desc
				todayList.Sort((MissionData x, MissionData y) =>
				{
					var c = x.Claimed.CompareTo(y.Claimed);
					if (c != 0) return c;
					c = y.IsComplete.CompareTo(x.IsComplete);
					if (c != 0) return c;
					c = y.SortPriority.CompareTo(x.SortPriority);
					if (c != 0) return c;
					return -x.Id.CompareTo(y.Id);
				});

				_quickScroll.SetContentLength(todayList.Count);
			}
			else if (_curMissionListType == MissionListDisplay.Lifetime)
			{
				var achievementList =  SolvaraMonoSingleton<PersistentDataController>.Instance.User.LifetimeMissions;
				// Sort it by claimed -> complete -> sort priority desc -> id desc
				achievementList.Sort((MissionData x, MissionData y) => {
					var c = x.Claimed.CompareTo(y.Claimed);
					if (c != 0) return c;
					c = y.IsComplete.CompareTo(x.IsComplete);
					if (c != 0) return c;
					c = y.SortPriority.CompareTo(x.SortPriority);
					if (c != 0) return c;
					return -x.Id.CompareTo(y.Id);
				});

				_quickScroll.SetContentLength(achievementList.Count);
			}
			else if (_curMissionListType == MissionListDisplay.Event)
			{
				var eventList =  SolvaraMonoSingleton<PersistentDataController>.Instance.User.EventMissions;
				// Sort it by claimed -> complete -> sort priority desc -> id desc
				eventList.Sort((EventMissionData x, EventMissionData y) => {
					var c = x.Claimed.CompareTo(y.Claimed);
					if (c != 0) return c;
					c = y.IsComplete.CompareTo(x.IsComplete);
					if (c != 0) return c;
					c = y.SortPriority.CompareTo(x.SortPriority);
					if (c != 0) return c;
					return -x.Id.CompareTo(y.Id);
				});

				_quickScroll.SetContentLength(eventList.Count);
			}
		}

		// data stays null when idx is past the end of the active list. EventMissionData entries go
		// through this MissionData variable, so event rows use the same drawing code.
		MissionData data = null;
		if (_curMissionListType == MissionListDisplay.Daily)
		{
			var todayList = SolvaraMonoSingleton<PersistentDataController>.Instance.User.DailyMissions;
			if (idx < todayList.Count) data = todayList[idx];
		}
		else if (_curMissionListType == MissionListDisplay.Lifetime)
		{
			var achievementList =  SolvaraMonoSingleton<PersistentDataController>.Instance.User.LifetimeMissions;
			if (idx < achievementList.Count) data = achievementList[idx];
		}
		else if (_curMissionListType == MissionListDisplay.Event)
		{
			var eventList =  SolvaraMonoSingleton<PersistentDataController>.Instance.User.EventMissions;
			if (idx < eventList.Count) data = eventList[idx];
		}

		// Spare pooled rows past the list's end are hidden.
		if (data == null)
		{
			scrollItemBase.gameObject.SetActive(false);
			return;
		}

		var scrollItem = scrollItemBase as MissionPanelScrollItem;

		scrollItem.gameObject.SetActive(true);
		scrollItem.MissionTitle.text = data.Title;
		scrollItem.MissionDescription.text = data.Description;

		// Set on every fill because rows are reused and may have shown a special mission before.
		scrollItem.SpecialEventTitleGO.SetActive(data.IsSpecial);

		// Descriptions over 160 characters are drawn at 0.4 scale instead of 0.5. Both branches
		// set the scale for reused rows.
		if (scrollItem.MissionDescription.text.Length > 160)
		{
			scrollItem.MissionDescription.scale = new Vector3(0.4f, 0.4f, 1f);
		}
		else
		{
			scrollItem.MissionDescription.scale = new Vector3(0.5f, 0.5f, 1f);
		}

		// Quantity shows only when it is above 1. Unit rewards use a collection looked up by unit
		// number, with the sprite named after that number; other rewards use ItemIcon from
		// _guiCollection.
		if (data.Reward != null)
		{
			scrollItem.QtyTextMesh.text = data.Reward.Qty > 1 ? data.Reward.Qty.ToString() : string.Empty;
			scrollItem.Icon.gameObject.SetActive(true);

			if (data.Reward.Type == RewardData.RewardTypeEnum.Unit)
			{
				var spriteSet = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(data.Reward.Params[0]);
				scrollItem.Icon.SetSprite(spriteSet, data.Reward.Params[0].ToString());
			}
			else
			{
				scrollItem.Icon.SetSprite(_guiCollection, data.Reward.ItemIcon);
			}
		}
		else
		{
			scrollItem.QtyTextMesh.text = string.Empty;
			scrollItem.Icon.gameObject.SetActive(false);
		}

		// Claimed rows get a red button and a faded alpha of 0.67. Complete rows get a green
		// "Claim" button. The rest are orange "Ongoing", or blue "Guide" for Subscription
		// missions. Each branch sets the alpha because a reused row may still carry an earlier
		// fade.
		if (data.Claimed)
		{
			scrollItem.CollectBtnTextmesh.text = "Claimed";
			scrollItem.CollectBtnSlicedSprite.SetSprite("sliceSpriteButtonRed");
			SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(scrollItem.gameObject, 0f, 0.67f);
		}
		else if (data.IsComplete)
		{
			scrollItem.CollectBtnTextmesh.text = "Claim";
			scrollItem.CollectBtnSlicedSprite.SetSprite("sliceSpriteButtonGreen");
			SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(scrollItem.gameObject, 0f, 1f);
		}
		else
		{
			scrollItem.CollectBtnTextmesh.text = "Ongoing";
			scrollItem.CollectBtnSlicedSprite.SetSprite("sliceSpriteButtonOrange");
			SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(scrollItem.gameObject, 0f, 1f);
			if (data.Type == MissionType.Subscription)
			{
				scrollItem.CollectBtnTextmesh.text = "Guide";
				scrollItem.CollectBtnSlicedSprite.SetSprite("sliceSpriteButtonBlue");
			}
		}

		// Ties the row to the mission now drawn in it, so the claim handler acts on that mission.
		scrollItem.AttachedMission = data;
	}

	/// <summary>
	/// Claims go ahead only for missions that are complete and unclaimed, so Ongoing, Guide and
	/// Claimed buttons do nothing here. The request goes to the claim method for the current tab,
	/// and event missions are cast back to EventMissionData.
	/// </summary>
	void HandleMissionListScrollItemBtnClicked(MissionPanelScrollItem scrollItem)
	{
		if (scrollItem.AttachedMission == null) return;
		if (scrollItem.AttachedMission.Claimed) return;
		if (!scrollItem.AttachedMission.IsComplete) return;
			
		if (_curMissionListType == MissionListDisplay.Lifetime)
		{
			SolvaraMonoSingleton<MissionService>.Instance.ClaimLifetimeMissionRewards(new []{ scrollItem.AttachedMission });
		}
		else if (_curMissionListType == MissionListDisplay.Daily)
		{
			SolvaraMonoSingleton<MissionService>.Instance.ClaimDailyMissionRewards(new []{ scrollItem.AttachedMission });
		}
		else if (_curMissionListType == MissionListDisplay.Event)
		{
			SolvaraMonoSingleton<MissionService>.Instance.ClaimEventMissionRewards(new []{ scrollItem.AttachedMission as EventMissionData });
		}
	}

	/// <summary>
	/// For each list, counts missions that are complete but unclaimed. The badge shows only when
	/// its count is above zero, though the text is always written. For example, two complete daily
	/// missions with one claimed show a badge of 1.
	/// </summary>
	public void UpdateMissionCount()
	{
		var unCollected = 0;
		var todayList = SolvaraMonoSingleton<PersistentDataController>.Instance.User.DailyMissions;
		for (int i = 0; i < SolvaraMonoSingleton<PersistentDataController>.Instance.User.DailyMissions.Count; i++)
		{
			if (todayList[i].IsComplete && !todayList[i].Claimed)
			{
				unCollected++;
			}
		}
		_dailyMissionUnclaimedGO.SetActive(unCollected > 0);
		_dailyMissionUnclaimedText.text = unCollected.ToString();

		var unCollectedAchievement = 0;
		var achievementList = SolvaraMonoSingleton<PersistentDataController>.Instance.User.LifetimeMissions;
		for (int i = 0; i < SolvaraMonoSingleton<PersistentDataController>.Instance.User.LifetimeMissions.Count; i++)
		{
			if (achievementList[i].IsComplete && !achievementList[i].Claimed)
			{
				unCollectedAchievement++;
			}
		}
		_lifetimeMissionUnclaimedGO.SetActive(unCollectedAchievement > 0);
		_lifetimeMissionUnclaimedText.text = unCollectedAchievement.ToString();
		
		var unCollectedEvent = 0;
		var eventList = SolvaraMonoSingleton<PersistentDataController>.Instance.User.EventMissions;
		// The null check sits in the loop condition, so a null event list counts as 0 and hides
		// the event badge.
		for (int i = 0; eventList != null && i < eventList.Count; i++)
		{
			if (eventList[i].IsComplete && !eventList[i].Claimed)
			{
				unCollectedEvent++;
			}
		}
		_eventMissionUnclaimedGO.SetActive(unCollectedEvent > 0);
		_eventMissionUnclaimedText.text = unCollectedEvent.ToString();
	}
}
