/*
 * Shows a GoPlay username and password form that can log in or, after the register button is
 * pressed twice, register with an email and a referral code. AnimateIn hooks the button handlers
 * once, then on every show subscribes to the SDK's login, register and logout events and logs the
 * SDK out so the form starts with no session; AnimateOut removes those SDK subscriptions. A
 * successful registration leads into Login, and a successful login branches on Mode: NewUser hands
 * back to LoginPanel, Restore asks UserDataService to restore by GoPlay user id, and Link asks it
 * to link. Mode must be set before AnimateIn, because it decides the button layout.
 */
using UnityEngine;
using System;
using GoPlaySDK;  // used to access the Singleton class

public class GoPlayLoginPanel : NonStackablePanel<GoPlayLoginPanel> {

	public tk2dUIItem GoPlayNodeBackBtn;
	public tk2dUITextInput GoPlayUsernameInput;
	public tk2dUITextInput PasswordInput;
	public tk2dUITextInput EmailInput;
	public tk2dUITextInput ReferralInput;
	public tk2dUIItem GoPlayLoginBtn;
	public tk2dUIItem GoPlayRegisterBtn;

	public Transform RegisterBtnInitPos;
	public Transform LoginBtnInitPos;

	/// <summary>
	/// Unity does not serialize this public field, so it starts as NewUser instead of taking an
	/// inspector value; callers such as LoginPanel set it before calling AnimateIn.
	/// </summary>
	[NonSerialized]
	public ModeEnum Mode = ModeEnum.NewUser;

	/// <summary>
	/// Guards the button subscriptions, so showing the panel again does not attach a second handler
	/// to each click.
	/// </summary>
	private bool _isInitialised;

	public override void AnimateIn (float offset = 0) {

		base.AnimateIn (offset);

		if (!_isInitialised) 
		{
			_isInitialised = true;
			GoPlayLoginBtn.OnClick += HandleGoPlayLoginOnClick;
            GoPlayRegisterBtn.OnClick += HandleGoPlayRegisterOnClick;
            GoPlayNodeBackBtn.OnClick += HandleBackBtnOnClick;

        }

        // These SDK subscriptions are paired with the removals in AnimateOut.
        GoPlaySDK.Singleton<GoPlaySdk>.Instance.OnLogin += HandleOnGoPlayLogin;
        GoPlaySDK.Singleton<GoPlaySdk>.Instance.OnRegister += HandleOnGoPlayRegister;
        GoPlaySDK.Singleton<GoPlaySdk>.Instance.OnLogOut += HandleOnLogOut;
        GoPlaySDK.Singleton<GoPlaySdk>.Instance.LogOut();

        // Restore mode hides register and moves the login button into the register button's slot.
        if (Mode == ModeEnum.Restore) {
			GoPlayRegisterBtn.gameObject.SetActive (false);
			GoPlayLoginBtn.transform.localPosition = RegisterBtnInitPos.localPosition;
		} else {
			GoPlayRegisterBtn.gameObject.SetActive (true);
			GoPlayLoginBtn.transform.localPosition = LoginBtnInitPos.localPosition;
            GoPlayRegisterBtn.transform.localPosition = RegisterBtnInitPos.localPosition;
        }
        // The email and referral fields stay hidden until the first register press reveals them.
        EmailInput.gameObject.SetActive(false);
        ReferralInput.gameObject.SetActive(false);
        GoPlayLoginBtn.gameObject.SetActive(true);
        // Puts the register button back in its slot, undoing the move made when the form was
        // expanded for registration.
        GoPlayRegisterBtn.transform.localPosition = RegisterBtnInitPos.localPosition;
    }

	/// <summary>
	/// Where back leads depends on Mode: NewUser returns to LoginPanel, Restore just closes this
	/// panel, and Link returns to SettingsPanel.
	/// </summary>
	void HandleBackBtnOnClick () {
		if (Mode == ModeEnum.NewUser) {
			SolvaraMonoSingletonPanel<LoginPanel>.Instance.AnimateIn ();
		} else if (Mode == ModeEnum.Restore) {
			AnimateOut (true);
		} else if (Mode == ModeEnum.Link) {
			SolvaraMonoSingletonPanel<SettingsPanel>.Instance.AnimateIn ();
		}
	}
    public override void AnimateOut(bool setInactiveAfterAnimateOut)
    {
        // When Singleton<GoPlaySdk>.Reference tests false, unsubscribing is skipped and the panel
        // only animates out.
        if (!GoPlaySDK.Singleton<GoPlaySdk>.Reference) { base.AnimateOut(setInactiveAfterAnimateOut); return; }
        GoPlaySDK.Singleton<GoPlaySdk>.Instance.OnLogin -= HandleOnGoPlayLogin;
        GoPlaySDK.Singleton<GoPlaySdk>.Instance.OnRegister -= HandleOnGoPlayRegister;
        GoPlaySDK.Singleton<GoPlaySdk>.Instance.OnLogOut -= HandleOnLogOut;
        base.AnimateOut(setInactiveAfterAnimateOut);
    }

	void HandleGoPlayLoginOnClick () {        

        // This spinner is closed in HandleOnGoPlayLogin, whatever the result.
        SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateIn();
        GoPlaySDK.Singleton<GoPlaySdk>.Instance.Login(GoPlayUsernameInput.Text, PasswordInput.Text);	// this gives us user info like user id
        
	}

    void HandleGoPlayRegisterOnClick()
    {
        // Works in two stages. While the login button is still active, a press hides it, moves
        // register into its place and reveals email and referral. The next press sends Register,
        // with null and Gender.Other as the fourth and fifth arguments.
        if (!GoPlayLoginBtn.gameObject.activeSelf)
        {
            SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateIn();
            GoPlaySDK.Singleton<GoPlaySdk>.Instance.Register(GoPlayUsernameInput.Text, PasswordInput.Text, EmailInput.Text, null, GoPlaySDK.Gender.Other, ReferralInput.Text);
        }
        else
        {
            GoPlayLoginBtn.gameObject.SetActive(false);
            GoPlayRegisterBtn.transform.localPosition = GoPlayLoginBtn.transform.localPosition;
            EmailInput.gameObject.SetActive(true);
            ReferralInput.gameObject.SetActive(true);
        }
    }

    void HandleOnLogOut(GoPlaySDK.IResult r) { return; }
	/// <summary>
	/// On success the same credentials are used to log in, so the spinner stays up and the flow
	/// continues in HandleOnGoPlayLogin. On failure the spinner closes.
	/// </summary>
	void HandleOnGoPlayRegister(GoPlaySDK.IResult r)
	{
        if (r.Succeeded)
        {
           GoPlaySDK.Singleton<GoPlaySdk>.Instance.Login(GoPlayUsernameInput.Text, PasswordInput.Text);
            return;
        }
        else
        {
            SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateOut();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
            // Shows the SDK message, or the error code when the message is null.
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Go Play Error", r.Message == null ? r.ErrorCode.ToString() : r.Message, "Ok", null, true, false);
            GoPlaySDK.Singleton<GoPlaySdk>.Instance.LogOut();
        }
    }

	void HandleOnGoPlayLogin(GoPlaySDK.IResult r){        

        SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateOut();

        if (r.Succeeded)
        {
            if (Mode == ModeEnum.NewUser)
            {
                SolvaraMonoSingletonPanel<LoginPanel>.Instance.AnimateIn();
                SolvaraMonoSingletonPanel<LoginPanel>.Instance.AfterGoPlayNewUserShortcutCall();
            }
            else if (Mode == ModeEnum.Restore)
            {
                // On success the restore callback closes the panel. On failure it only logs the
                // SDK out and shows no message.
                SolvaraMonoSingleton<UserDataService>.Instance.RestoreUsingGoPlay(GoPlaySDK.Singleton<GoPlaySdk>.Instance.UserSession.CurrentUser.Id,
                    delegate (bool success, string message)
                    {
                        if (success)
                        {
                            AnimateOut(true);
                        }
                        else
                        {
                            GoPlaySDK.Singleton<GoPlaySdk>.Instance.LogOut();
                        }
                    });
            }
            else if (Mode == ModeEnum.Link)
            {
                // The result is handled in OnGoPlayLinkOnComplete.
                SolvaraMonoSingleton<UserDataService>.Instance.LinkGoPlayAccount(GoPlaySDK.Singleton<GoPlaySdk>.Instance.UserSession.CurrentUser.Id, OnGoPlayLinkOnComplete);
            }
        }
        else
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();

            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Go Play Error", r.Message == null ? r.ErrorCode.ToString() : r.Message, "Ok", null, true, false);
            GoPlaySDK.Singleton<GoPlaySdk>.Instance.LogOut();
        }
    }

	/// <summary>
	/// On success it shows a confirmation and closes the panel. On failure it shows the service's
	/// message with no title and logs the SDK out so the user can try again.
	/// </summary>
	private void OnGoPlayLinkOnComplete(bool success, string message) {

		if (success)
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn ();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel ("Success", "Your account is succesfully linked to a GoPlay Account!", "Ok", null, true, false);

			AnimateOut (true);
		}
		else
		{
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn ();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel (null, message, "Ok", null, true, false);
			GoPlaySDK.Singleton<GoPlaySdk>.Instance.LogOut();
		}
	}

	public enum ModeEnum {

		NewUser = 0,
		Link = 1,
		Restore = 2,
	}
}
