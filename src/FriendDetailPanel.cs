/*
 * Fills the panel on each AnimateIn from FriendDataToDisplay: the level is worked out from the
 * player's total Exp, and the leader's stats are shown against the local game data for its unit
 * number. The add-friend button looks the player up by the shown name and, once the service calls
 * back, closes the panel and confirms with a dialog.
 */
using UnityEngine;

/// <summary>
/// A player's name, level and leader unit. With AllowAddFriend (a stranger brought to a stage) it
/// offers to send that player a friend request. Callers set FriendDataToDisplay before AnimateIn.
/// </summary>
public class FriendDetailPanel : StackablePanel<FriendDetailPanel>
{
	[SerializeField] private tk2dTextMesh _nameTextMesh;
	[SerializeField] private tk2dTextMesh _levelTextMesh;
	[SerializeField] private TeamPanelUnitIcon _leaderIcon;
	[SerializeField] private UnitStatsPane _leaderStatsPane;
	[SerializeField] private tk2dUIItem _addFriendBtn;

	private bool _isInitialised;

	public bool AllowAddFriend { get; set; }
	public FriendData FriendDataToDisplay { get; set; }

	public override void AnimateIn(float offset = 0f)
	{
		base.AnimateIn(offset);
		// Button handlers are attached on the first show only, so later shows do not make a click
		// fire twice.
		if (!_isInitialised)
		{
			_isInitialised = true;
			_backBtn.OnClick += () => AnimateOut();
			_addFriendBtn.OnClick += HandleAddFriendBtnOnClick;
		}

		_nameTextMesh.text = FriendDataToDisplay.Name;
		_levelTextMesh.text = "Lv " + FriendDataToDisplay.CalculateCurLvl();
		UserUnitData leader = FriendDataToDisplay.LeaderUnit;
		_leaderIcon.Display(leader);
		// With no leader unit the stats pane is hidden, while the icon is still given the null
		// leader.
		_leaderStatsPane.gameObject.SetActive(leader != null);
		if (leader != null)
		{
			_leaderStatsPane.UpdateUIWithAddition(SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(leader.UnitNum), leader);
		}
		_addFriendBtn.gameObject.SetActive(AllowAddFriend);
	}

	private void HandleAddFriendBtnOnClick()
	{
		SolvaraMonoSingleton<UserDataService>.Instance.FriendSearchAndAdd(FriendDataToDisplay.Name, () =>
		{
			AnimateOut();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Friend Request", "Request sent!", "Ok", null, true, false);
		});
	}
}
