/*
 * Lists the player's Facebook friends who are not yet in the game, filters them with a search box,
 * lets the player tick friends and sends them invitations. AnimateIn wires handlers once, clears
 * the search, shows a spinner and requests invitable friends. When they arrive they are stored in
 * _nonAppFriends, and the search handler rebuilds _filteredList, which the recycled scroll rows
 * read from. Toggling a row adds or removes the friend in two parallel selection lists. Inviting
 * opens the Facebook dialog, then reports the selected names to the user data service and shows
 * the outcome; AnimateOut clears every list and row link.
 */
using System;
using Newtonsoft.Json;
using Prime31;
using UnityEngine;
using System.Collections.Generic;

public class InviteFriendsPanel : NonStackablePanel<InviteFriendsPanel>
{
    #region Nested classes
    #endregion

    #region Inpsector members
    [SerializeField]
    tk2dUIQuickScrollableArea _quickScrollArea;
    [SerializeField]
    Transform _btmMaskTransform;
    [SerializeField]
    tk2dSlicedSprite _backgroundFrame;
    [SerializeField]
    tk2dUIItem _inviteBtn;
    [SerializeField]
    tk2dUITextInput _searchField;
    #endregion

    #region Private members
    /// <summary>
    /// Days a friend stays blocked after an invite; a row becomes selectable only once more than
    /// this many whole days have passed.
    /// </summary>
    private static int INVITE_INTERVAL_DAYS = 30;
    /// <summary>
    /// Guards the one-time wiring in AnimateIn, so handlers are not added again each time the panel
    /// is shown.
    /// </summary>
    private bool _isInitalised;
    /// <summary>
    /// Friends from _nonAppFriends whose names match the search text, in the same order; scroll row
    /// N shows element N.
    /// </summary>
    private List<FacebookNonAppFriend> _filteredList = new List<FacebookNonAppFriend>();
    /// <summary>
    /// Null until the friends request returns, and null again after AnimateOut; while it is null
    /// the filtered list stays empty.
    /// </summary>
    private FacebookNonAppFriendsResult _nonAppFriends;
    /// <summary>
    /// Kept in step with _selectedFriends: these names are what is reported to the user data
    /// service after the dialog, while the friend objects supply the dialog ids and each row's
    /// toggle state.
    /// </summary>
    private List<string> _selectedFriendsNames = new List<string>(10);
    private List<FacebookNonAppFriend> _selectedFriends = new List<FacebookNonAppFriend>(10);
    #endregion

    #region Public methods
    #region Unity methods

    #endregion
    #region Controlling Panel Behaviour
    public override void AnimateIn(float offset = 0)
    {
        base.AnimateIn(offset);
        
        // The panel object is reused across shows, so subscriptions and the size changes below are
        // applied only on the first show; applying the size changes twice would grow the frame
        // twice.
        if (!_isInitalised)
        {
            _isInitalised = true;
            
            _backBtn.OnClick += HandleBackBtnOnClick;
            
            _quickScrollArea.Initialise();
            _quickScrollArea.OnUpdateScrollItem += HandleOnUpdateScrollItem;
            
            _inviteBtn.OnClick += HandleInviteBtnOnClick;
            
            _searchField.OnTextChange += HandleOnSearchTextChange;

            // Setup scroll items
            for (int i = 0; i < _quickScrollArea.ScrollListItemInstances.Length; i++)
            {
                // Rows are recycled instances, so each gets exactly one toggle handler here;
                // scrollItem is declared inside the loop, so every lambda captures its own row
                // rather than the last one.
                InviteFriendsPanelScrollItem scrollItem = _quickScrollArea.ScrollListItemInstances[i] as InviteFriendsPanelScrollItem;
                
                scrollItem.ToggleBtn.OnToggle += (obj) =>
                {
                    HandleScrollItemToggleClick(scrollItem);
                };
            }

            // Screens taller than 1.75 times their width get a lower bottom mask, a taller frame
            // and a longer visible scroll area. Example: 1125x2436 has a ratio of about 2.17 and
            // 9:16 about 1.78, so both qualify, while 2:3 (1.5) keeps the default layout.
            if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f)
            {
                var localPos = _btmMaskTransform.localPosition;
                localPos.y -= 230;
                _btmMaskTransform.localPosition = localPos;

                var vec = (Vector3)_backgroundFrame.dimensions;
                vec.y += 230;
                _backgroundFrame.dimensions = vec;
                _quickScrollArea.ScrollableArea.VisibleAreaLength += 215;
            }
        }

        // Clearing and refiltering straight away empties the list, because _nonAppFriends is null
        // on each show until the request below returns.
        _searchField.Text = string.Empty;
        HandleOnSearchTextChange(_searchField);

        SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateIn();
        
        SolvaraFacebook.Instance.GetInvitableFriends((error,friends) =>
        {
            // A reply that arrives after the panel was hidden is dropped, so no stale friend list
            // is stored.
            if (!_isShowing) return;
            
            _nonAppFriends = friends;

            SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateOut(true);
            
            // Refilters with whatever the player typed while waiting, rather than assuming an
            // empty search.
            HandleOnSearchTextChange(_searchField);
        });
    }

    /// <summary>
    /// Rebuilds _filteredList with a case-insensitive substring match on each name, then refreshes
    /// the scroll area. An empty search matches everyone because IndexOf of an empty string returns
    /// 0; typing "an" keeps both "Anna" and "Dan".
    /// </summary>
    private void HandleOnSearchTextChange(tk2dUITextInput inputField)
    {
        _filteredList.Clear();

        if (_nonAppFriends != null)
        {
            for (int i = 0; i < _nonAppFriends.data.Count; i++)
            {
                if (_nonAppFriends.data[i].name.IndexOf(_searchField.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _filteredList.Add(_nonAppFriends.data[i]);
                }
            }
        }

        _quickScrollArea.RefreshContent();
    }

    private void HandleBackBtnOnClick()
    {
        SolvaraMonoSingletonPanel<SocialPanel>.Instance.AnimateIn();
    }
    
    /// <summary>
    /// Unlinks every row from its friend before the data is cleared, so picture callbacks still in
    /// flight see a null friend and leave the row alone.
    /// </summary>
    public override void AnimateOut(bool setInactiveAfterAnimateOut)
    {
        // Release associated friend of all scroll items
        for (int i = 0; i < _quickScrollArea.ScrollListItemInstances.Length; i++)
        {
            InviteFriendsPanelScrollItem scrollItem = _quickScrollArea.ScrollListItemInstances[i] as InviteFriendsPanelScrollItem;
            
            scrollItem.AssociatedFriend = null;
        }

        _nonAppFriends = null;
        _filteredList.Clear();
        _selectedFriends.Clear();
        _selectedFriendsNames.Clear();

        base.AnimateOut(setInactiveAfterAnimateOut);
    }

    /// <summary>
    /// Called by the scroll area for each visible row index. Rows past the end of _filteredList are
    /// hidden; the others are filled with the friend's name, invite cooldown, picture and selection
    /// state.
    /// </summary>
    private void HandleOnUpdateScrollItem(int rowIdx, SolvaraMonoBehaviour scrollItemBase)
    {
        // The call for row 0 also resets the total content length, so after a refilter the scroll
        // range follows the new count.
        if (rowIdx == 0) _quickScrollArea.SetContentLength(_filteredList.Count);
        
        if (rowIdx < _filteredList.Count)
        {
            InviteFriendsPanelScrollItem scrollItem = scrollItemBase as InviteFriendsPanelScrollItem;
            
            scrollItem.gameObject.SetActive(true);
            scrollItem.AssociatedFriend = _filteredList[rowIdx];
            scrollItem.NameTextMesh.text = _filteredList[rowIdx].name;

            if (PersistentDataController.Instance.User.PreferredLanguage == Language.Arabic)
            {
                scrollItem.NameTextMesh.color = scrollItem.NameTextMesh.arabicColor;
                scrollItem.NameTextMesh.color2 = scrollItem.NameTextMesh.arabicColor2;
            }
            // Kept hidden until this friend's picture loads, so a recycled row does not show the
            // previous friend's picture.
            scrollItem.Renderer.enabled = false;

            //invite interval
            int lastInviteTimestamp = 0;

            // Invite times are keyed by the name passed through AlphaNum; a missing key leaves
            // lastInviteTimestamp at 0, which makes the difference huge and the row selectable.
            PersistentDataController.Instance.User.FbFriendInviteTimestamp.TryGetValue(AlphaNum(scrollItem.AssociatedFriend.name), out lastInviteTimestamp);

            // Whole days since the last invite, using integer division by 86400 seconds. Example:
            // 864000 seconds gives 10, which is not over 30, so the toggle is disabled and the
            // text reads "Invite again in 20 days".
            int timeDifferenceDays = (GeneralService.Instance.TryGetServerTime - lastInviteTimestamp) / 86400;

            if (timeDifferenceDays > INVITE_INTERVAL_DAYS)
            {
                scrollItem.ToggleBtn.enabled = true;
                scrollItem.InfoTextMesh.text = string.Empty;
            }
            else
            {
                scrollItem.ToggleBtn.enabled = false;
                scrollItem.InfoTextMesh.text = "Invite again in " + (INVITE_INTERVAL_DAYS - timeDifferenceDays) + " days";
            }
            
            //picture
            SolvaraFacebook.Instance.GetFacebookPictureAtUrl(scrollItem.AssociatedFriend.picture.data.url, (url, fbTexture) =>
            {
                // Rows are reused while downloads run, so the texture is applied only if the row
                // still shows a friend with this same picture URL.
                if (scrollItem.AssociatedFriend != null && scrollItem.AssociatedFriend.picture.data.url.Equals(url))
                {
                    scrollItem.Renderer.enabled = true;
                    scrollItem.Renderer.material.mainTexture = fbTexture;
                }
            });
            
            // Restores the tick from the selection list, because the same row instance may have
            // shown a different friend before.
            scrollItem.ToggleBtn.IsOn = _selectedFriends.Contains(_filteredList[rowIdx]);
        }
        else
        {
            scrollItemBase.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Returns the string with every character that Char.IsNumber reports as numeric removed; all
    /// others, letters, spaces and symbols included, are kept. Example: "Ann 2" becomes "Ann ".
    /// </summary>
    public string AlphaNum(string str)
    {
        var result = new System.Text.StringBuilder(str.Length);

        for (int i = 0; i < str.Length; i++)
        {
            if (System.Char.IsLetter(str[i]) || !System.Char.IsNumber(str[i]))
                result.Append(str[i]);
        }

        return result.ToString();
    }

    /// <summary>
    /// Keeps the two selection lists in step. Selecting a friend whose name is already selected
    /// changes neither list, so each name appears at most once; deselecting removes the first
    /// matching friend and the first matching name.
    /// </summary>
    private void HandleScrollItemToggleClick(InviteFriendsPanelScrollItem scrollItem)
    {
        if (scrollItem.ToggleBtn.IsOn)
        {
            if (_selectedFriendsNames.Contains(scrollItem.AssociatedFriend.name)) return;//in case of same name
            _selectedFriends.Add(scrollItem.AssociatedFriend);
            _selectedFriendsNames.Add(scrollItem.AssociatedFriend.name);
        }
        else
        {
            _selectedFriends.Remove(scrollItem.AssociatedFriend);
            _selectedFriendsNames.Remove(scrollItem.AssociatedFriend.name);
        }
    }
    
    /// <summary>
    /// When logged in, collects the ids of the selected friends and opens the invitation dialog;
    /// otherwise it only shows a login prompt.
    /// </summary>
    private void HandleInviteBtnOnClick()
    {
        if (SolvaraFacebook.Instance.InitAndLoggedIn)
        {
            List<string> toArray = new List<string>();
            
            for (int i = 0; i < _selectedFriends.Count; i++) { toArray.Add(_selectedFriends[i].id); }

            // Removing before adding keeps a single subscription even if the button is pressed
            // several times before a dialog completes.
            FacebookManager.dialogCompletedWithUrlEvent -= HandledialogCompletedWithUrlEvent;
            FacebookManager.dialogCompletedWithUrlEvent += HandledialogCompletedWithUrlEvent;
            
            SolvaraFacebook.Instance.SendInvitations(toArray.ToArray());
        }
        else
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Social", "Log in to Facebook in order to invite friends!", 
                                                                    "Ok", null, closePanelAfterClick:true);
        }
    }
    
    /// <summary>
    /// Handles one dialog completion: it unsubscribes itself first, then shows a spinner and
    /// reports the selected names to the user data service, whose completion event is handled
    /// below.
    /// </summary>
    private void HandledialogCompletedWithUrlEvent(string obj)
    {
        FacebookManager.dialogCompletedWithUrlEvent -= HandledialogCompletedWithUrlEvent;
        
        if (Debug.isDebugBuild)
        {
            Debug.Log(JsonConvert.SerializeObject(obj));
        }

        SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateIn();
        
        UserDataService.Instance.OnFacebookInviteComplete -= HandleOnFacebookInviteComplete;
        UserDataService.Instance.OnFacebookInviteComplete += HandleOnFacebookInviteComplete;

        UserDataService.Instance.FBInviteFriends(_selectedFriendsNames.ToArray());
    }

    /// <summary>
    /// Unsubscribes itself, hides the spinner and shows the count or an error (1 gives "1 new
    /// friend", 3 gives "3 new friends"); in both cases it clears the selection and refreshes the
    /// rows so their ticks are cleared.
    /// </summary>
    private void HandleOnFacebookInviteComplete(bool success, string[] names)
    {
        UserDataService.Instance.OnFacebookInviteComplete -= HandleOnFacebookInviteComplete;
        
        SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateOut(true);

        if (success)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Success", "You have sucessfully invited " + names.Length + (names.Length > 1 ? " new friends" : " new friend") + "!", 
                                                                    "Ok", null, closePanelAfterClick:true);
        }
        else
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", "There is an error in your invitation. Please restart the game and try again. Sorry for the inconvenience caused.", 
                                                                    "Ok", null, closePanelAfterClick:true);
        }

        _selectedFriends.Clear();
        _selectedFriendsNames.Clear();
        _quickScrollArea.RefreshContent();
    }
    #endregion
    #endregion

    #region Private methods

    #endregion
}
