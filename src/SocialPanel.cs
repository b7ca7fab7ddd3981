/*
 * Runs the social hub screen: it routes its buttons to the friends, add-friend, promo-code and
 * invite panels, shows the player's promo code and remaining referrals, and keeps the pending
 * friend-request badge current through the user data service's change event. Facebook invites log
 * in first and, if no usable Facebook id is stored, fetch the profile and link it before opening
 * InviteFriendsPanel. Twitter sharing tries the app URL scheme and falls back to the web intent if
 * the app was not left within a second. The remaining handlers process login, dialog and
 * invite-completion events, and each unsubscribes itself when it runs.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Prime31;
using Newtonsoft.Json;

public class SocialPanel : NonStackablePanel<SocialPanel>
{
    #region Nested classes
    #endregion

    #region Inpsector members
    [SerializeField]
    tk2dUIItem _friendListBtn;
    [SerializeField]
    tk2dUIItem _addFriendBtn;
    [SerializeField]
    tk2dUIItem _friendRequestBtn;
    [SerializeField]
    tk2dUIItem _promoCodeBtn;
    [SerializeField]
    tk2dUIItem _facebookInviteBtn;
    [SerializeField]
    tk2dUIItem _twitterInviteBtn;
    [SerializeField]
    GameObject _friendRequestOutstandingGO;
    [SerializeField]
    tk2dTextMesh _friendRequestOutstandingTextmesh;
    [SerializeField]
    GameObject _promoCodeNode;
    [SerializeField]
    tk2dTextMesh _promoCodeTextMesh;
    [SerializeField]
    tk2dTextMesh _referralCountLeftTextMesh;
    [SerializeField]
    tk2dUIScrollableArea _scrollArea;
    [SerializeField]
    tk2dSprite[] _panelBtnTexts;
    #endregion

    #region Private members
    private bool _isInitialised;
    /// <summary>
    /// Starts far in the past so the first Twitter press is never blocked by the two-second guard.
    /// </summary>
    private float _lastPressedTime = -100;
    /// <summary>
    /// Set by OnApplicationPause while the panel shows; the Twitter coroutine reads it to tell
    /// whether the Twitter app opened.
    /// </summary>
    private bool _leftApp;
    /// <summary>
    /// Shape of the Facebook app-request dialog result, which Json.NET fills by field name: the
    /// request and its recipient list in to.
    /// </summary>
    public class FbAppRequest{
        public string request;
        public string[] to;
    } 
    #endregion

    #region Public methods
    #region Unity methods

    #endregion
    #region Controlling Panel Behaviour
    public override void AnimateIn(float offset = 0)
    {
        base.AnimateIn(offset);
        
        // One-time setup; the subscriptions made here stay for the life of the panel object.
        if (!_isInitialised)
        {
            _isInitialised = true;

            Language pl = PersistentDataController.Instance.User.PreferredLanguage;
            if (pl == Language.Arabic)
            {
                for(int i = 0; i < _panelBtnTexts.Length;i++)
                {
                    // Runs only once, so the "_Arabic" suffix is never appended twice to a sprite
                    // name that already carries it.
                    _panelBtnTexts[i].SetSprite(_panelBtnTexts[i].CurrentSprite.name + "_Arabic");
                }
            }
            BackBtn.OnClick += () =>
            {
                MainMenuBtmBar.Instance.TriggerHomeBtn();
            };

            _friendListBtn.OnClick += () =>
            {
                FriendListPanel.Instance.Mode = FriendListPanel.DisplayTypeEnum.FriendsView;
                FriendListPanel.Instance.AnimateIn();
            };

            _addFriendBtn.OnClick += () =>
            {
                AddFriendsPanel.Instance.AnimateIn();
            };

            _friendRequestBtn.OnClick += () =>
            {
                FriendListPanel.Instance.Mode = FriendListPanel.DisplayTypeEnum.Requests;
                FriendListPanel.Instance.AnimateIn();
            };

            _promoCodeBtn.OnClick += () =>
            {
                // The mode is set on every open, so an earlier account-restore visit does not
                // leave the panel in restore layout.
                PromoCodePanel.Instance.AnimateIn();
                PromoCodePanel.Instance.SetDisplayType(PromoCodePanel.Mode.ReferralId);
            };

            _facebookInviteBtn.OnClick += HandleFBInviteBtnOnClick;
            _twitterInviteBtn.OnClick += HandleTwitterBtnOnClick;

            // Same tall-screen rule as InviteFriendsPanel: above a height-to-width ratio of 1.75
            // the scroll area shows 215 more units.
            if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f)
            {
                _scrollArea.VisibleAreaLength += 215;
            }
        }

        // Show invite friends node
        if (PersistentDataController.Instance.User.DisplayPromoCodeNode)
        {
            _promoCodeNode.SetActive(true);

            _promoCodeTextMesh.text = PersistentDataController.Instance.User.GeneratePromoCode();

            // Example: with 10 referrals allowed and 3 used, the text reads "(Can refer 7 more
            // friends)".
            int referralsLeft = GameGlobals.TotalReferralsAllowed - PersistentDataController.Instance.User.ReferralCount;
            _referralCountLeftTextMesh.text = "(Can refer " + referralsLeft + " more friends)";
        }
        else
        {
            _promoCodeNode.SetActive(false);
        }

        MainMenuBtmBar.Instance.HighlightBtn(MainMenuBtmBar.Buttons.Social);
        
        // Removed before adding, so repeated shows keep one subscription for OnDestroy to remove.
        UserDataService.Instance.OnFriendDataChanged -= HandleOnFriendListRefresh;
        UserDataService.Instance.OnFriendDataChanged += HandleOnFriendListRefresh;
        
        // The badge is set on every show, and HandleOnFriendListRefresh sets it again whenever
        // friend data changes.
        _friendRequestOutstandingGO.SetActive(PersistentDataController.Instance.User.Friends.PendingSelfApproval.Count > 0);
        _friendRequestOutstandingTextmesh.text = PersistentDataController.Instance.User.Friends.PendingSelfApproval.Count.ToString();
    }

    protected override void OnDestroy()
    {
        if (UserDataService.Reference) 
        {
            // This unsubscribes from OnFriendDataChanged, the event AnimateIn subscribed to.
            UserDataService.Instance.OnFriendDataChanged -= HandleOnFriendListRefresh;
        }

        base.OnDestroy();
    }

    private void HandleOnFriendListRefresh()
    {
        // Ignored while hidden, because the next AnimateIn sets the badge anyway.
        if (!_isShowing) return;
        _friendRequestOutstandingGO.SetActive((PersistentDataController.Instance.User.Friends.PendingSelfApproval.Count > 0));
        _friendRequestOutstandingTextmesh.text = PersistentDataController.Instance.User.Friends.PendingSelfApproval.Count.ToString();
    }

    /// <summary>
    /// Unity sends this on application pause events; while the panel shows, it records that the app
    /// lost focus, which is how the Twitter coroutine detects that the app URL opened.
    /// </summary>
    private void OnApplicationPause()
    {
        if (_isShowing) { _leftApp = true; }
    }

    #region Social
    private void HandleTwitterBtnOnClick()
    {
        // Presses within two seconds of the last accepted one are ignored, so the coroutine starts
        // and the URL opens only once per burst of presses.
        if (Time.time - _lastPressedTime < 2) { return; }
        _lastPressedTime = Time.time;

        StartCoroutine(HandleTwitterBtnOnClickCoroutine());
    }

    private IEnumerator HandleTwitterBtnOnClickCoroutine()
    {
        _leftApp = false;

        //Create Tweet
        string msg = "[Battle Spheres] Recommended game! Enter my ID (" + PersistentDataController.Instance.User.GeneratePromoCode() + ") in SOCIAL > REFERRAL ID and receive a gift!";

        // Tries the Twitter app through its URL scheme; Uri.EscapeDataString percent-encodes the
        // message, so "#" becomes "%23" and spaces become "%20".
        Application.OpenURL("twitter://post?message=" + Uri.EscapeDataString(msg + " #battle_spheres"));

        // Gives the system a second to switch apps; if no pause has been recorded by then, the app
        // is taken as not opened.
        yield return new WaitForSeconds(1.0f);

        if (_leftApp)
        {
            _leftApp = false; // has left the app, ok
        }
        else
        {
            // Open in browser
            string appStoreLink = GameGlobals.APP_STORE_URL;
            // The web fallback carries the message, the store link and a hashtag as separate
            // escaped query parameters.
            Application.OpenURL("https://twitter.com/intent/tweet?text=" + Uri.EscapeDataString(msg) + "&url=" + Uri.EscapeDataString(appStoreLink) + "&hashtags=torvora");
        }
    }

    /// <summary>
    /// Requires a Facebook login first. A FacebookId that is empty or shorter than 10 characters
    /// counts as not linked, so the profile is fetched and linked to the account before the invite
    /// panel opens; otherwise the panel opens at once.
    /// </summary>
    private void HandleFBInviteBtnOnClick()
    {
        SolvaraFacebook.Instance.InitAndLogin((success) =>
        {
            if (!success)
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", "Failed to connect to Facebook!", "Ok", null, closePanelAfterClick:true);
            }
            else
            {
                if (string.IsNullOrEmpty(PersistentDataController.Instance.User.FacebookId)||PersistentDataController.Instance.User.FacebookId.Length < 10)
                {
                    // On success the spinner stays up here; InviteFriendsPanel.AnimateIn shows it
                    // again and hides it once the friends load.
                    SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateIn();

                    SolvaraFacebook.Instance.GetMe((error, me) =>
                    {
                        // When an error is set, linking is skipped.
                        if (error != null)
                        {
                            SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateOut(true);

                            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", "Failed to connect to Facebook!", "Ok", null, closePanelAfterClick:true);
                        }
                        else
                        {
                            UserDataService.Instance.LinkFacebookAccount(me.id, me.name, (linked, message) =>
                            {
                                if (!linked)
                                {
                                    SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateOut(true);
                                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Not Linked", message, "Ok", null, closePanelAfterClick:true);
                                }
                                else
                                {
                                    SolvaraMonoSingletonPanel<InviteFriendsPanel>.Instance.AnimateIn();
                                }
                            });
                        }
                    });
                }
                else
                {
                    SolvaraMonoSingletonPanel<InviteFriendsPanel>.Instance.AnimateIn();
                }
            }
        });
    }
    
    /// <summary>
    /// Drops both login handlers, so neither fires again on a later attempt.
    /// </summary>
    private void HandleLoginFailedEvent(P31Error obj)
    {
        FacebookManager.sessionOpenedEvent -= HandleFBsessionOpenedEvent;
        FacebookManager.loginFailedEvent -= HandleLoginFailedEvent;
    }
    
    private void HandleFBsessionOpenedEvent()
    {
        FacebookManager.sessionOpenedEvent -= HandleFBsessionOpenedEvent;
        FacebookManager.loginFailedEvent -= HandleLoginFailedEvent;

        // Links the profile only when no Facebook id is stored; the result of the link is not
        // awaited.
        if (string.IsNullOrEmpty(PersistentDataController.Instance.User.FacebookId))
        {
            SolvaraFacebook.Instance.GetMe((error,me)=>
            {
                UserDataService.Instance.LinkFacebookAccount(me.id, me.name, null);
            });
        }
    }

    #region App Request
    private void HandleDialogFailedEvent(P31Error obj)
    {
        FacebookManager.dialogCompletedWithUrlEvent -= HandleDialogCompletedWithUrlEvent;
        FacebookManager.dialogFailedEvent -= HandleDialogFailedEvent;
    }

    /// <summary>
    /// Parses the dialog's JSON result. Only when it names recipients are they reported, after a
    /// single subscription to the completion event.
    /// </summary>
    private void HandleDialogCompletedWithUrlEvent(string obj)
    {
        FacebookManager.dialogCompletedWithUrlEvent -= HandleDialogCompletedWithUrlEvent;
        FacebookManager.dialogFailedEvent -= HandleDialogFailedEvent;

        FbAppRequest returnData = JsonConvert.DeserializeObject<FbAppRequest>(obj);

        if (returnData.to != null && returnData.to.Length > 0)
        {
            UserDataService.Instance.OnFacebookInviteComplete -= HandleOnFacebookInviteComplete;
            UserDataService.Instance.OnFacebookInviteComplete += HandleOnFacebookInviteComplete;
            UserDataService.Instance.FBInviteFriends(returnData.to);
        }
    }

    /// <summary>
    /// Unsubscribes itself, then reports the count: 1 gives "1 new friend" and 3 gives "3 new
    /// friends".
    /// </summary>
    private void HandleOnFacebookInviteComplete(bool success, string[] names)
    {
        UserDataService.Instance.OnFacebookInviteComplete -= HandleOnFacebookInviteComplete;

        if (success)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Success", "You have sucessfully invited " + names.Length + (names.Length > 1 ? " new friends" : " new friend") + "!", 
                                                                 "Ok", null, closePanelAfterClick:true);
        }
        else
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", "There is an error in your invitation. Please restart the game and try again.", 
                                                                 "Ok", null, closePanelAfterClick:true);
        }
    }
    #endregion
    #endregion
    #endregion
    #endregion

    #region Private methods

    #endregion
}
