/*
 * Takes a typed player name and asks the user data service to find and add that player. Blank
 * names and the player's own name get a dialog instead. The input is cleared each time the panel
 * opens and after a request goes through.
 */
using UnityEngine;

/// <summary>
/// Sends a friend request to the player with the name typed in.
/// </summary>
public class AddFriendsPanel : StackablePanel<AddFriendsPanel>
{
	[SerializeField] private tk2dUITextInput _nameInput;
	[SerializeField] private tk2dUIItem _addBtn;

	private bool _isInitialised;

	public override void AnimateIn(float offset = 0f)
	{
		base.AnimateIn(offset);
		// Handlers are attached only on the first show; without this guard, each reopen would add
		// another handler, and one click would send several requests.
		if (!_isInitialised)
		{
			_isInitialised = true;
			_backBtn.OnClick += () => AnimateOut();
			_addBtn.OnClick += HandleAddBtnOnClick;
		}
		_nameInput.Text = string.Empty;
	}

	private void HandleAddBtnOnClick()
	{
		string name = _nameInput.Text.Trim();
		// The check runs after trimming and is case-sensitive, so "  Bob " becomes "Bob" and only
		// an exact match with the player's own name is refused.
		if (name.Length == 0 || name == SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Add Friend", "Please enter another player's name.", "Ok", null, true, false);
			return;
		}
		SolvaraMonoSingleton<UserDataService>.Instance.FriendSearchAndAdd(name, () =>
		{
			_nameInput.Text = string.Empty;
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Add Friend", "Request sent to " + name + "!", "Ok", null, true, false);
		});
	}
}
