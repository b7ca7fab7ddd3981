using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lists friends in one of three modes: picking the friend (or a suggested stranger) to bring to a
/// story stage, which then opens PreBattlePanel; browsing friends, a tap showing their details; and
/// the received friend requests, each accepted or declined.
/// </summary>
public class FriendListPanel : NonStackablePanel<FriendListPanel>
{
	public enum DisplayTypeEnum
	{
		SelectFriendForBattle,
		FriendsView,
		Requests
	}

	[SerializeField] private tk2dTextMesh _titleTextMesh;
	[SerializeField] private tk2dUIQuickScrollableArea _quickScroll;
	[SerializeField] private tk2dTextMesh _emptyListTextMesh;
	[SerializeField] private tk2dUIItem _noFriendBtn;

	private bool _isInitialised;
	private List<FriendData> _listedFriends = new List<FriendData>();

	public DisplayTypeEnum Mode { get; set; }

	public override void AnimateIn(float offset = 0f)
	{
		base.AnimateIn(offset);
		if (!_isInitialised)
		{
			_isInitialised = true;
			_backBtn.OnClick += HandleBackBtnOnClick;
			_noFriendBtn.OnClick += () => BringFriend(null);
			_quickScroll.Initialise();
			_quickScroll.OnUpdateScrollItem += HandleOnUpdateScrollItem;
			for (int i = 0; i < _quickScroll.ScrollListItemInstances.Length; i++)
			{
				FriendListPanelScrollItem item = _quickScroll.ScrollListItemInstances[i] as FriendListPanelScrollItem;
				item.MainBtn.OnClick += () => HandleRowOnClick(item.AttachedFriend);
				item.AcceptBtn.OnClick += () => RespondToRequest(item.AttachedFriend, true);
				item.DeclineBtn.OnClick += () => RespondToRequest(item.AttachedFriend, false);
			}
		}

		_quickScroll.ScrollableArea.backgroundUIItem.enabled = true;
		_noFriendBtn.gameObject.SetActive(Mode == DisplayTypeEnum.SelectFriendForBattle);
		RefreshList();
		SolvaraMonoSingleton<UserDataService>.Instance.UpdateFriendList(RefreshList);
	}

	/// <summary>
	/// Used by the quest tutorial: brings the first row up to zPos, points at it, and stops the
	/// list from scrolling until the panel is shown again.
	/// </summary>
	public void QuestTutorialSetup(float zPos, tk2dSprite pointerSprite)
	{
		Transform row = _quickScroll.ScrollListItemInstances[0].transform;
		row.position = new Vector3(row.position.x, row.position.y, zPos);
		pointerSprite.transform.parent = row;
		_quickScroll.ScrollableArea.backgroundUIItem.enabled = false;
	}

	/// <summary>
	/// Battle mode lists friends first, then the strangers the server suggests as helpers.
	/// </summary>
	private void RefreshList()
	{
		UserData user = SolvaraMonoSingleton<PersistentDataController>.Instance.User;
		_listedFriends.Clear();
		if (Mode == DisplayTypeEnum.Requests)
		{
			_titleTextMesh.text = "FRIEND REQUESTS";
			_listedFriends.AddRange(user.Friends.PendingSelfApproval);
		}
		else
		{
			_titleTextMesh.text = Mode == DisplayTypeEnum.FriendsView ? "FRIENDS " + user.Friends.Active.Count + "/" + user.FriendLimit : "CHOOSE A HELPER";
			_listedFriends.AddRange(user.Friends.Active);
			if (Mode == DisplayTypeEnum.SelectFriendForBattle)
			{
				_listedFriends.AddRange(user.Strangers);
			}
		}
		_emptyListTextMesh.gameObject.SetActive(_listedFriends.Count == 0);
		_emptyListTextMesh.text = Mode == DisplayTypeEnum.Requests ? "No friend requests" : "No friends yet";
		_quickScroll.SetContentLength(_listedFriends.Count);
		_quickScroll.RefreshContent(true);
	}

	private void HandleOnUpdateScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItemBase)
	{
		FriendListPanelScrollItem item = scrollItemBase as FriendListPanelScrollItem;
		item.gameObject.SetActive(rowIdx < _listedFriends.Count);
		if (rowIdx >= _listedFriends.Count)
		{
			item.AttachedFriend = null;
			return;
		}
		FriendData friend = _listedFriends[rowIdx];
		item.AttachedFriend = friend;
		item.NameTextMesh.text = friend.Name;
		item.LevelTextMesh.text = "Lv " + friend.CalculateCurLvl();
		item.LeaderIcon.Display(friend.LeaderUnit);
		item.AcceptBtn.gameObject.SetActive(Mode == DisplayTypeEnum.Requests);
		item.DeclineBtn.gameObject.SetActive(Mode == DisplayTypeEnum.Requests);
	}

	private void HandleRowOnClick(FriendData friend)
	{
		if (friend == null)
		{
			return;
		}
		if (Mode == DisplayTypeEnum.SelectFriendForBattle)
		{
			BringFriend(friend);
			return;
		}
		SolvaraMonoSingletonPanel<FriendDetailPanel>.Instance.AllowAddFriend = false;
		SolvaraMonoSingletonPanel<FriendDetailPanel>.Instance.FriendDataToDisplay = friend;
		SolvaraMonoSingletonPanel<FriendDetailPanel>.Instance.AnimateIn(0f);
	}

	private void BringFriend(FriendData friend)
	{
		SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.FriendToBring = friend;
		SolvaraMonoSingletonPanel<PreBattlePanel>.Instance.AnimateIn(0f);
	}

	private void RespondToRequest(FriendData friend, bool accept)
	{
		if (friend == null)
		{
			return;
		}
		// The service reports a failure itself; the list shows what the user's data holds now.
		SolvaraMonoSingleton<UserDataService>.Instance.RespondFriendRequest(friend, accept, (success) => RefreshList());
	}

	private void HandleBackBtnOnClick()
	{
		if (Mode == DisplayTypeEnum.SelectFriendForBattle)
		{
			SolvaraMonoSingletonPanel<AdventurePanel>.Instance.AnimateIn(0f);
		}
		else
		{
			SolvaraMonoSingletonPanel<SocialPanel>.Instance.AnimateIn(0f);
		}
	}
}
