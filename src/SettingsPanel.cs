/*
 * Acts as a hub that sends each button to another panel, a dialog or an account action. AnimateIn
 * wires every button once, then highlights the Settings button in the bottom bar on each open.
 * Log-out and account wipe show the shared DialogPanel and attach a pair of handlers to its two
 * buttons. Whichever button is clicked detaches both, so the shared dialog does not carry them
 * into its next use. Facebook linking chains callbacks: login, then a profile fetch, then a link
 * request whose result arrives through the OnFacebookLinkComplete event.
 */
using System;
using UnityEngine;

public class SettingsPanel : NonStackablePanel<SettingsPanel>
{
    [SerializeField]
    private tk2dUIItem _playerInfoBtn;

    [SerializeField]
    private tk2dUIItem _facebookLoginBtn;

    [SerializeField]
    private tk2dUIItem _calendarBtn;

    [SerializeField]
    private tk2dUIItem _newsBtn;

    [SerializeField]
    private tk2dUIItem _mailBoxBtn;

    [SerializeField]
    private tk2dUIItem _unitsListBtn;

    [SerializeField]
    private tk2dUIItem _guideBtn;

    [SerializeField]
    private tk2dUIItem _preferenceBtn;

    [SerializeField]
    private tk2dUIItem _languageBtn;

    [SerializeField]
    private tk2dUIItem _restoreAcctBtn;

    [SerializeField]
    private tk2dUIItem _goPlayLoginBtn;

    [SerializeField]
    private tk2dUIItem _logOutBtn;

    [SerializeField]
    private tk2dUIItem _wipeBtn;

    [SerializeField]
    private tk2dUIScrollableArea _scrollArea;

    /// <summary>
    /// Stops the button handlers from being added again on a reopen, which would make one click
    /// open panels or start requests more than once.
    /// </summary>
    private bool _isInitialised = false;

    public override void AnimateIn(float offset = 0)
    {
        base.AnimateIn(offset);

        if (!_isInitialised)
        {
            _isInitialised = true;
            _backBtn.OnClick += () =>
            {
                // Back hands control to the bottom bar's home button instead of closing this panel
                // directly.
                SolvaraMonoSingleton<MainMenuBtmBar>.Instance.TriggerHomeBtn();
            };
            _playerInfoBtn.OnClick += () =>
            {
                SolvaraMonoSingletonPanel<PlayerInfoPanel>.Instance.AnimateIn();
            };
            _facebookLoginBtn.OnClick += () =>
            {
                // An id that is non-null and longer than 2 characters counts as already bound, and
                // the click only shows a dialog. Anything else, such as a null or empty id, starts
                // the login flow.
                if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.FacebookId != null && SolvaraMonoSingleton<PersistentDataController>.Instance.User.FacebookId.Length>2)
                {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Already Binded", "Game account is already binded to a Facebook Account.", "OK");
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                }
                else
                {
                    // InitAndLogin reports a bool. False skips the profile fetch and shows the
                    // error dialog.
                    SolvaraMonoSingleton<SolvaraFacebook>.Instance.InitAndLogin((obj) =>
                    {
                        if (obj)
                        {
                            SolvaraMonoSingleton<SolvaraFacebook>.Instance.GetMe((wrr, result) =>
                            {
                                // A non-null wrr marks a failed profile fetch, and the flow stops
                                // there without sending a link request.
                                if (wrr!=null)
                                {
                                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", "Failed to connect to Facebook!", "Ok");
                                    return;
                                }
                                // Removing the handler before adding it keeps at most one
                                // subscription, even if the button is pressed again before an
                                // earlier link request has answered. The handler also removes
                                // itself when it runs.
                                SolvaraMonoSingleton<UserDataService>.Instance.OnFacebookLinkComplete -= HandleOnFacebookLinkComplete;
                                SolvaraMonoSingleton<UserDataService>.Instance.OnFacebookLinkComplete += HandleOnFacebookLinkComplete;
                                SolvaraMonoSingleton<UserDataService>.Instance.LinkFacebookAccount(result.id, result.name,null);
                            }, false);
                        }
                        else
                        {
                            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", "Failed to connect to Facebook!", "Ok");
                        }
                    });
                }
            };
            _calendarBtn.OnClick += () =>
            {
                // The calendar panel opens only when the user has calendar rewards. Otherwise the
                // click does nothing.
                if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.FindCalendarRewards() != null)
                {
                    SolvaraMonoSingletonPanel<CalendarPanel>.Instance.AnimateIn();
                }
            };
            _newsBtn.OnClick += () =>
            {
                SolvaraMonoSingleton<SolvaraWebViewService>.Instance.Show();
            };
            _mailBoxBtn.OnClick += () =>
            {
                SolvaraMonoSingletonPanel<MailPanel>.Instance.AnimateIn();
            };
            _unitsListBtn.OnClick += () =>
            {
                // Mode is set before AnimateIn, because the shared inventory panel instance keeps
                // whatever mode it was given by its last caller.
                SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.Mode = UnitsInventoryPanel.ModeEnum.Pokedex;
                SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.AnimateIn();
            };
            _preferenceBtn.OnClick += () =>
            {
                SolvaraMonoSingletonPanel<PreferencePanel>.Instance.AnimateIn();
            };
            _guideBtn.OnClick += () =>
            {
                Application.OpenURL("http://battlespheres.wikia.com/");
            };
            _logOutBtn.OnClick += () =>
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Log Out", "Do you wish to log out of this Battle Spheres Account?", "Cancel", "Log Out", true, true);
                // HandleLogoutOkOnClick, which clears data and reloads, is attached to CancelBtn.
                // OkBtn gets HandleLogoutNotOkOnClick, which only detaches both handlers.
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleLogoutNotOkOnClick;
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleLogoutOkOnClick;
            };
            _wipeBtn.OnClick += () =>
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("WARNING", "This account will be PERMANENTLY deleted on the server!", "Cancel", "DELETE", true, true);
                // Same pairing as logout: HandleWipeOkOnClick, which sends the delete request, is
                // attached to CancelBtn, and OkBtn only detaches.
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleWipeNotOkOnClick;
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleWipeOkOnClick;
            };
            _restoreAcctBtn.OnClick += () =>
            {
                SolvaraMonoSingletonPanel<PromoCodePanel>.Instance.AnimateIn();
                // SetDisplayType is called after AnimateIn here, so the panel switches to
                // account-restore mode once its animation has already started.
                SolvaraMonoSingletonPanel<PromoCodePanel>.Instance.SetDisplayType(PromoCodePanel.Mode.AccountRestore);
            };
            _languageBtn.OnClick += () =>
            {
                // F2P-region builds get a notice instead of the language panel.
                if (GameGlobals.Region == GameGlobals.RegionEnum.F2P)
                {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Unavailable", "Only English is available in the region you have downloaded Battle Spheres.", "OK");
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                }
                else
                {
                    SolvaraMonoSingletonPanel<LanguagePanel>.Instance.AnimateIn();
                }
            };
            _goPlayLoginBtn.OnClick += () =>
            {
                // A GoPlayId of 0 counts as not bound. Any other value shows the already-bound
                // dialog instead of the login panel.
                if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.GoPlayId != 0)
                {
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Already Binded", "Game account is already binded to a Go Play Account.", "OK");
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                }
                else
                {
                    // Link mode is set before opening, so the shared login panel binds the current
                    // account instead of acting in whatever mode it last used.
                    SolvaraMonoSingletonPanel<GoPlayLoginPanel>.Instance.Mode = GoPlayLoginPanel.ModeEnum.Link;
                    SolvaraMonoSingletonPanel<GoPlayLoginPanel>.Instance.AnimateIn();
                }
            };



            // Uses the same tall-screen test as PlayerInfoPanel but adds 215 instead of 200. It
            // runs once, because it sits inside the first-open block.
            if (tk2dCamera.Instance.ScreenExtents.height / tk2dCamera.Instance.ScreenExtents.width > 1.75f)
            {
                _scrollArea.VisibleAreaLength += 215;
            }
        }
        // Runs on every open, outside the first-open block, so the bottom bar's highlight follows
        // this panel each time it is shown.
        SolvaraMonoSingleton<MainMenuBtmBar>.Instance.HighlightBtn(MainMenuBtmBar.Buttons.Settings);
    }

    /// <summary>
    /// Only removes both logout handlers, so the dialog's next use starts with none of them
    /// attached.
    /// </summary>
    void HandleLogoutNotOkOnClick()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleLogoutNotOkOnClick;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleLogoutOkOnClick;
    }

    /// <summary>
    /// Detaches both handlers, clears stored user data, then loads scene index 0, so the app
    /// restarts from its first scene without the account.
    /// </summary>
    void HandleLogoutOkOnClick()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleLogoutNotOkOnClick;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleLogoutOkOnClick;

        SolvaraMonoSingleton<PersistentDataController>.Instance.ClearUserData();

        Application.LoadLevel(0);
    }

    /// <summary>
    /// Detaches both handlers before sending the delete request, so a second click on the dialog
    /// cannot start another request.
    /// </summary>
    void HandleWipeOkOnClick()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleWipeNotOkOnClick;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleWipeOkOnClick;

        SolvaraMonoSingleton<UserDataService>.Instance.DeleteAccount((deleted)=>
        {
            // Local data is cleared only after the delete callback reports true. On false, the
            // data stays and the user can try again.
            if (deleted)
            {
                SolvaraMonoSingleton<PersistentDataController>.Instance.ClearUserData();

                Application.LoadLevel(0);
            }
            else
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(null, "Failed to delete account. Please try again.", "Ok");
            }



        });



    }

    /// <summary>
    /// Declining the wipe only detaches both handlers and sends no request.
    /// </summary>
    void HandleWipeNotOkOnClick()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleWipeNotOkOnClick;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleWipeOkOnClick;
    }

    /// <summary>
    /// Unsubscribes itself first, so a later link attempt starts with a single fresh subscription.
    /// </summary>
    void HandleOnFacebookLinkComplete(bool success, string msg)
    {
        SolvaraMonoSingleton<UserDataService>.Instance.OnFacebookLinkComplete -= HandleOnFacebookLinkComplete;
        if (!success)
        {

            // Removes every occurrence of the prefix "error: " before showing the message. For
            // example, "error: timeout" is shown as "timeout".
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", msg.Replace("error: ", string.Empty), "Ok");
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
        }
        else
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Success!", "Facebook login success!", "Ok");
        }
    }
}
