/*
 * Shows the player's mailbox as a pooled scrolling list that reads MailService.MailList whenever a
 * row is filled and sends accept requests back to the service. The first AnimateIn subscribes to
 * the service events, row buttons and the scroll callback. Every AnimateIn then refreshes the rows
 * and may request fresh mail. Accept results arrive in HandleOnMailAcceptComplete, which turns
 * summon rewards into units for the summon animation and passes the remaining rewards to the
 * reward collection panel.
 */
using System.Collections.Generic;
using UnityEngine;

public class MailPanel : NonStackablePanel<MailPanel>
{
	[SerializeField] private tk2dSpriteCollectionData _unitIconCollection;
	[SerializeField] private tk2dSpriteCollectionData _guiCollection;

	[SerializeField] private tk2dUIItem _btnAcceptAll;

	[SerializeField] private tk2dUIQuickScrollableArea _quickScroll;
	[SerializeField] private GameObject _noMailNotificationGO;
	
	[SerializeField] private tk2dSlicedSprite _backgroundFrame;
	[SerializeField] private Transform _btmMaskTransform;

	public PanelBase BackPanel { get; set; }

	/// <summary>
	/// Keeps the setup in AnimateIn to one run, so handlers are not subscribed twice and the
	/// tall-screen offsets are not added again on each reopen.
	/// </summary>
	private bool _isInitialised;

	public override void AnimateIn(float offset = 0f)
	{
		base.AnimateIn(offset);

		if (!_isInitialised)
		{
			_isInitialised = true;
			
			_backBtn.OnClick += HandleBackBtnOnClick;

			_quickScroll.Initialise();
			SolvaraMonoSingleton<MailService>.Instance.OnMailboxChangeComplete += HandleOnMailboxChangeComplete;
			SolvaraMonoSingleton<MailService>.Instance.OnMailAcceptComplete += HandleOnMailAcceptComplete;
			
			// Orders by SortPriority descending, then by MongoId descending. For example, a mail
			// with priority 5 comes before one with priority 2.
			SolvaraMonoSingleton<MailService>.Instance.MailList.Sort((MailData x, MailData y) => 
			{
				var c = y.SortPriority.CompareTo(x.SortPriority);
				if (c != 0) return c;
				return y.MongoId.CompareTo(x.MongoId);
			});

			for (int i = 0; i < _quickScroll.ScrollListItemInstances.Length; i++)
			{
				// scrollItem is declared inside the loop body, so each closure captures its own
				// row and the button reports the row it belongs to.
				var scrollItem = _quickScroll.ScrollListItemInstances[i] as MailListScrollItem;
				scrollItem.ReceiveMailBtn.OnClick += () => HandleMailListScrollItemReceiveMailBtnClicked(scrollItem);
			}

			// For example, a 1080x2340 screen gives a ratio of 2.17, which is above 1.75. The
			// bottom mask moves down, and the frame and the scroll's visible length grow by the
			// same amount, so all three stay aligned.
			if ((tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width) > 1.75f)
			{
				// Add 215 pixel
				var newPos = _btmMaskTransform.localPosition;
				newPos.y -= 215f;
				_btmMaskTransform.localPosition = newPos;

				newPos = _backgroundFrame.dimensions;
				newPos.y += 215f;
				_backgroundFrame.dimensions = newPos;

				_quickScroll.ScrollableArea.VisibleAreaLength += 215f;
			}

			_btnAcceptAll.OnClick += HandleAcceptAllMailBtnOnClick;

			_quickScroll.OnUpdateScrollItem += HandleScrollAreaRequestUpdate;
		}

		_quickScroll.RefreshContent(true);

		// Mail is requested only for users whose GoPlayId is positive. Other users just see the
		// current MailList.
		if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.GoPlayId > 0)
			SolvaraMonoSingleton<MailService>.Instance.RequestMailData();
	}

	/// <summary>
	/// On failure, the rows are redrawn and a dialog is shown. On success, the loop runs backwards
	/// so that RemoveAt does not shift entries it has not visited yet. Each summon reward becomes
	/// Qty units built from Params[0] and Params[1], and that reward is removed from the caller's
	/// list. For example, [Gold, PremiumSummon Qty 2, Gems] gives two units and leaves [Gold,
	/// Gems].
	/// </summary>
	private void HandleOnMailAcceptComplete(bool success, List<RewardData> rewards)
	{
		if (!success)
		{
			_quickScroll.RefreshContent(true);

			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Network error",
				"Fail to claim one of the mails. Please try again.",
				"Ok");
			return;
		}
		
		var unitData = new List<UserUnitData>();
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

		// Units whose local data has IsToastWhenSummon above zero are also broadcast to chat.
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

		if (rewards.Count > 0)
		{
			SolvaraMonoSingletonPanel<PanelRewardCollection>.Instance.Rewards = rewards.ToArray();
			SolvaraMonoSingletonPanel<PanelRewardCollection>.Instance.AnimateIn();
		}
	}

	/// <summary>
	/// Sends one request covering every mail except Unit, PremiumSummon and RarePremiumSummon
	/// rewards, which must be accepted from their own row. Nothing is sent when no mail qualifies.
	/// </summary>
	private void HandleAcceptAllMailBtnOnClick()
	{
		if (SolvaraMonoSingleton<MailService>.Instance.MailList.Count <= 0) return;
		
		var filteredList = new List<MailData>(SolvaraMonoSingleton<MailService>.Instance.MailList.Count);
		for (int i = 0; i < SolvaraMonoSingleton<MailService>.Instance.MailList.Count; i++)
		{
			// If it is a unit reward, only accept it one by one, or quantity can cause confusion
			if (SolvaraMonoSingleton<MailService>.Instance.MailList[i].Reward.Type != RewardData.RewardTypeEnum.Unit
				&& SolvaraMonoSingleton<MailService>.Instance.MailList[i].Reward.Type != RewardData.RewardTypeEnum.PremiumSummon
				&& SolvaraMonoSingleton<MailService>.Instance.MailList[i].Reward.Type != RewardData.RewardTypeEnum.RarePremiumSummon)
			{
				filteredList.Add(SolvaraMonoSingleton<MailService>.Instance.MailList[i]);
			}
		}
		
		if (filteredList.Count <= 0) return;

		SolvaraMonoSingleton<MailService>.Instance.AcceptMail(filteredList.ToArray());
		_quickScroll.RefreshContent(true);
	}

	protected override void OnDestroy()
	{
		if (SolvaraMonoSingleton<MailService>.Reference != null)
		{
			SolvaraMonoSingleton<MailService>.Instance.OnMailboxChangeComplete -= HandleOnMailboxChangeComplete;
			SolvaraMonoSingleton<MailService>.Instance.OnMailAcceptComplete -= HandleOnMailAcceptComplete;
		}
		
		base.OnDestroy();
	}

	/// <summary>
	/// While the panel is shown, re-sorts the list with the AnimateIn order so changed mail lands
	/// in place, then redraws the rows.
	/// </summary>
	private void HandleOnMailboxChangeComplete(bool success, List<RewardData> rewards)
	{
		if (!_isShowing) return;
		
		SolvaraMonoSingleton<MailService>.Instance.MailList.Sort((MailData x, MailData y) => 
		{
			var c = y.SortPriority.CompareTo(x.SortPriority);
			if (c != 0) return c;
			return y.MongoId.CompareTo(x.MongoId);
		});
		
		_quickScroll.RefreshContent(true);
	}

	void HandleBackBtnOnClick()
	{
		SolvaraMonoSingleton<MainMenuBtmBar>.Instance.TriggerHomeBtn();
	}

	/// <summary>
	/// Row 0 also toggles the empty-mailbox notice and, when mail exists, sets the content length.
	/// Rows past the end of the list are hidden, so spare pooled items stay blank.
	/// </summary>
	private void HandleScrollAreaRequestUpdate(int idx, SolvaraMonoBehaviour scrollItemBase)
	{
		List<MailData> mailList = SolvaraMonoSingleton<MailService>.Instance.MailList;

		if (idx == 0)
		{
			if (mailList.Count <= 0)
			{
				_noMailNotificationGO.gameObject.SetActive(true);
			}
			else
			{
				_noMailNotificationGO.gameObject.SetActive(false);
				_quickScroll.SetContentLength(mailList.Count);
			}
		}

		if (idx >= mailList.Count)
		{
			scrollItemBase.gameObject.SetActive(false);
			return;
		}

		var scrollItem = scrollItemBase as MailListScrollItem;
		scrollItem.gameObject.SetActive(true);
		scrollItem.MailTitle.text = mailList[idx].Title;
		scrollItem.MailDescription.text = mailList[idx].Body;

		var expiryTimestamp = mailList[idx].Timestamp + 1209600; // 14 days

		// Example: Timestamp 1,000,000 and ExpiryTime 1,500,000 give min(2,209,600, 1,500,000) =
		// 1,500,000. With an ExpiryTime of 0, the 14-day value stands.
		if (mailList[idx].ExpiryTime > 0)
		{
			// Take whichever shorter, in case next time new expiry time mechanism kicks in
			expiryTimestamp = Mathf.Min(mailList[idx].Timestamp + 1209600, mailList[idx].ExpiryTime);
		}
			
		var remainingTimestamp = expiryTimestamp - SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp;
		scrollItem.ExpiryTextMesh.text = "Expires in " + Utility.SecondsToString(remainingTimestamp);

		// Both branches set the scale because pooled rows are reused and would otherwise keep an
		// earlier scale.
		if (scrollItem.MailDescription.text.Length > 160)
		{
			scrollItem.MailDescription.scale = new Vector3(0.4f, 0.4f, 1f);
		}
		else
		{
			scrollItem.MailDescription.scale = new Vector3(0.5f, 0.5f, 1f);
		}

		// Quantity shows only when it is above 1. A unit's icon comes from a collection looked up
		// by unit number, and the sprite is named after that number. Mail without a reward hides
		// the icon.
		if (mailList[idx].Reward != null)
		{
			scrollItem.QtyTextMesh.text = mailList[idx].Reward.Qty> 1 ? mailList[idx].Reward.Qty.ToString() : string.Empty;
			scrollItem.Icon.gameObject.SetActive(true);

			if (mailList[idx].Reward.Type == RewardData.RewardTypeEnum.Unit)
			{
				var spriteSet = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetIconSpriteCollectionByUnit(mailList[idx].Reward.Params[0]);
				scrollItem.Icon.SetSprite(spriteSet, mailList[idx].Reward.Params[0].ToString());
			}
			else
			{
				scrollItem.Icon.SetSprite(_guiCollection, mailList[idx].Reward.ItemIcon);
			}
		}
		else
		{
			scrollItem.QtyTextMesh.text = string.Empty;
			scrollItem.Icon.gameObject.SetActive(false);
		}

		// Ties the row to the mail now drawn in it, so the receive button accepts that mail and
		// not the one the pooled row showed before.
		scrollItem.AttachedMail = mailList[idx];
	}

	private void HandleMailListScrollItemReceiveMailBtnClicked(MailListScrollItem scrollItem)
	{
		SolvaraMonoSingleton<MailService>.Instance.AcceptMail(new[] { scrollItem.AttachedMail });
		_quickScroll.RefreshContent(true);
	}
}
