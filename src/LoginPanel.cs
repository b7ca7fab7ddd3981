/*
 * Signup screen where a new player picks a username and signs up as a guest, through Facebook or
 * through GoPlay. Each path first validates the name with BSNameCheckValid, then calls
 * UserDataService.Signup with the name, the unit picked in InitialUnitSelectionPanel and an id:
 * "0" for guest, the Facebook id, or "0" plus the GoPlay user id. With no GoPlay session,
 * GoPlayLoginPanel opens in NewUser mode and later calls AfterGoPlayNewUserShortcutCall.
 * HandleOnSignupComplete records the starting units and closes on success; on failure it shows the
 * error.
 */
using UnityEngine;
using System;
using GoPlaySDK;    // used to access the Singleton class

public class LoginPanel : NonStackablePanel<LoginPanel> {

	public tk2dUITextInput NameInput;

	public tk2dUIItem GoPlayLoginBtn;
	public tk2dUIItem FacebookLoginBtn;
	public tk2dUIItem GuestLoginBtn;

	public Transform BindYourAcountText;
	public Transform NoSocialBindingText;

	private bool _isInitialised;
	/// <summary>
	/// The generated name, used to refill the input after a failed check and to spot an untouched
	/// name when signup fails.
	/// </summary>
	private string _defaultUsername;

	/// <summary>
	/// Set by each button handler to tag analytics events; it stays empty until a button is
	/// pressed.
	/// </summary>
	private string _signupMethod = string.Empty;

	public override void AnimateIn (float offset = 0) {

		base.AnimateIn (offset);

		if (!_isInitialised) 
		{
			_isInitialised = true;
			// The integer Random.Range excludes its maximum, so this gives names such as
			// "user4821", up to "user99999999".
			_defaultUsername = "user" + UnityEngine.Random.Range (1, 100000000);
			NameInput.Text = _defaultUsername;


			FacebookLoginBtn.OnClick += HandleFBLoginOnClick;
			GuestLoginBtn.OnClick += HandleGuestLoginOnClick;
            GoPlayLoginBtn.OnClick += HandleGoPlayLoginOnClick;
            // Logout from GoPlay because we expect a new user in this panel
            if (GoPlaySDK.Singleton<GoPlaySdk>.Instance.UserSession.HasLoggedIn)
            {
                // The empty HandleOnLogOut is attached only for the duration of this LogOut call.
                GoPlaySDK.Singleton<GoPlaySdk>.Instance.OnLogOut += HandleOnLogOut;
                GoPlaySDK.Singleton<GoPlaySdk>.Instance.LogOut();
                GoPlaySDK.Singleton<GoPlaySdk>.Instance.OnLogOut -= HandleOnLogOut;
            }


            // In the MiddleEast region the GoPlay button is hidden. Guest takes Facebook's slot,
            // Facebook takes GoPlay's slot, and both texts take the guest button's new y.
            if(GameGlobals.Region == ReleaseRegion.MiddleEast) {
				GuestLoginBtn.transform.localPosition = FacebookLoginBtn.transform.localPosition;
				BindYourAcountText.transform.localPosition = new Vector3 (BindYourAcountText.transform.localPosition.x, GuestLoginBtn.transform.localPosition.y, BindYourAcountText.transform.localPosition.z);

				FacebookLoginBtn.transform.localPosition = GoPlayLoginBtn.transform.localPosition;
				NoSocialBindingText.transform.localPosition = new Vector3 (NoSocialBindingText.transform.localPosition.x, GuestLoginBtn.transform.localPosition.y, NoSocialBindingText.transform.localPosition.z);
				GoPlayLoginBtn.gameObject.SetActive (false);
			}
		}
	}

    void HandleOnLogOut(GoPlaySDK.IResult r) { return; }

    /// <summary>
    /// Called by GoPlayLoginPanel after a NewUser-mode login. It signs up only when the session has
    /// a current user with a nonzero id and the name still validates; otherwise it does nothing.
    /// </summary>
    public void AfterGoPlayNewUserShortcutCall () {
        if (GoPlaySDK.Singleton<GoPlaySdk>.Instance.UserSession.HasLoggedIn && GoPlaySDK.Singleton<GoPlaySdk>.Instance.UserSession.CurrentUser != null && GoPlaySDK.Singleton<GoPlaySdk>.Instance.UserSession.CurrentUser.Id != 0)
        {
            if (BSNameCheckValid())
            {
                // Removing before adding keeps exactly one subscription however many attempts are
                // made; the handler also removes itself when it runs.
                SolvaraMonoSingleton<UserDataService>.Instance.OnSignupComplete -= HandleOnSignupComplete;
                SolvaraMonoSingleton<UserDataService>.Instance.OnSignupComplete += HandleOnSignupComplete;
                SolvaraMonoSingleton<UserDataService>.Instance.Signup(NameInput.Text, SolvaraMonoSingletonPanel<InitialUnitSelectionPanel>.Instance.SelectedUnitNum, "0", GoPlaySDK.Singleton<GoPlaySdk>.Instance.UserSession.CurrentUser.Id);

            }

        }
        

    }

    void HandleGoPlayLoginOnClick () {

        _signupMethod = "GoPlay";

        // An existing GoPlay session skips the login form and signs up straight away.
        if (GoPlaySDK.Singleton<GoPlaySdk>.Instance.UserSession.HasLoggedIn && GoPlaySDK.Singleton<GoPlaySdk>.Instance.UserSession.CurrentUser != null && GoPlaySDK.Singleton<GoPlaySdk>.Instance.UserSession.CurrentUser.Id != 0)
        {
            if (BSNameCheckValid())
            {
                SolvaraMonoSingleton<UserDataService>.Instance.OnSignupComplete -= HandleOnSignupComplete;
                SolvaraMonoSingleton<UserDataService>.Instance.OnSignupComplete += HandleOnSignupComplete;
                SolvaraMonoSingleton<UserDataService>.Instance.Signup(NameInput.Text, SolvaraMonoSingletonPanel<InitialUnitSelectionPanel>.Instance.SelectedUnitNum, "0", GoPlaySDK.Singleton<GoPlaySdk>.Instance.UserSession.CurrentUser.Id);

            }
        }
        else
        {
            // The name is validated before opening the GoPlay form, so a bad name is caught before
            // any credentials are entered.
            if (BSNameCheckValid())
            {
                SolvaraMonoSingletonPanel<GoPlayLoginPanel>.Instance.Mode = GoPlayLoginPanel.ModeEnum.NewUser;
                SolvaraMonoSingletonPanel<GoPlayLoginPanel>.Instance.AnimateIn();
            }
        }
	}

	void HandleFBLoginOnClick () {

		
		_signupMethod = "FB";
		if (!BSNameCheckValid ()) 
			return;
	
		// A failed Facebook login stops silently. A failed GetMe shows a dialog and no signup is
		// sent.
		SolvaraMonoSingleton<SolvaraFacebook>.Instance.InitAndLogin (delegate(bool obj) {
			if(!obj)
				return;

			SolvaraMonoSingleton<SolvaraFacebook>.Instance.GetMe (delegate(string error, FacebookMeResult me) {
				if(error != null) {
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn ();
					SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel ("Error", "Failed to connect to Facebook!", "Ok", null, true, false);
					return;
				}

				SolvaraMonoSingleton<UserDataService>.Instance.OnSignupComplete -= HandleOnSignupComplete;
				SolvaraMonoSingleton<UserDataService>.Instance.OnSignupComplete += HandleOnSignupComplete;

				SolvaraMonoSingleton<UserDataService>.Instance.Signup (NameInput.Text, 
					SolvaraMonoSingletonPanel<InitialUnitSelectionPanel>.Instance.SelectedUnitNum,
																	me.id);

			}, false);
		});
	}

	void HandleGuestLoginOnClick () {

		
		_signupMethod = "Guest";
		if (!BSNameCheckValid ()) 
			return;

		SolvaraMonoSingleton<UserDataService>.Instance.OnSignupComplete -= HandleOnSignupComplete;
		SolvaraMonoSingleton<UserDataService>.Instance.OnSignupComplete += HandleOnSignupComplete;

		SolvaraMonoSingleton<UserDataService>.Instance.Signup (NameInput.Text, 
															SolvaraMonoSingletonPanel<InitialUnitSelectionPanel>.Instance.SelectedUnitNum,
															"0");

	}

	void HandleOnSignupComplete (bool success, string msg) {		
		
		// Unsubscribes first, so each signup attempt gets a single callback.
		SolvaraMonoSingleton<UserDataService>.Instance.OnSignupComplete -= HandleOnSignupComplete;

		if (!success) {

			SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateOut ();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn ();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel ("Error", msg, "Ok", null, true, false);

			// Only an untouched default name is replaced, for example when it was already taken; a
			// name the player typed is kept for editing.
			if (NameInput.Text.Equals (_defaultUsername))
			{
				_defaultUsername = "user" + UnityEngine.Random.Range (1, 100000000);
				NameInput.Text = _defaultUsername;
			}

		} else {

			// Records the chosen starter unit and three tutorial units as owned.
			SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.AddUnitsOwnBeforeIfNotExist (SolvaraMonoSingletonPanel<InitialUnitSelectionPanel>.Instance.SelectedUnitNum);
			SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.AddUnitsOwnBeforeIfNotExist (TutorialUnits.FUSION_UNIT);
			SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.AddUnitsOwnBeforeIfNotExist (TutorialUnits.EVOLVE_UNIT);
			SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.AddUnitsOwnBeforeIfNotExist (TutorialUnits.EVOLVE_MAT_1);

			// Adds 4, one for each unit recorded above.
			SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.TotalUnitsEverOwned += 4;

			AnimateOut (true);

			// Analytics are sent only after a successful signup, tagged with the chosen method.
			if (GameGlobals.ActivateAnalytics) {
				GA.API.Design.NewEvent ("UA: Signup Complete:" + _signupMethod);
				Mixpanel.SendEvent ("UA", new string[]{ "Type", "Method" }, new object[]{ "Signup Complete", _signupMethod });
			}
		}
	}

	/// <summary>
	/// Checks the name in order: the pattern (one or more ASCII letters, digits, dot, hyphen or
	/// underscore), empty, shorter than 4, trailing spaces, longer than 16. The first failure shows
	/// its dialog. For example "abc" fails on length, and a 17-character name fails the last check.
	/// Each attempt is logged to analytics along with the username. An invalid name is replaced
	/// with _defaultUsername.
	/// </summary>
	bool BSNameCheckValid () {

		bool valid = true;

		string strRegex = @"^[a-zA-Z0-9.\-_]+$";		

		if (!System.Text.RegularExpressions.Regex.IsMatch (NameInput.Text, strRegex)) {

			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn ();

			// Arabic users get a shorter message; every other language gets the default text.
			switch (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage) {
			default:

				SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel ("Invalid Username", "Your username can contain only alphanumeric and the following special characters [-/./_].", "Ok", null, true, false);
				break;
			case Language.Arabic:

				SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel ("Invalid Username", "Your username should contain only alphanumeric characters.", "Ok", null, true, false);
				break;
			}

			valid = false;

		} else if (NameInput.Text.Length <= 0) {
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn ();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel ("Invalid Username", "Username cannot be empty.", "Ok", null, true, false);

			valid = false;

		} else if (NameInput.Text.Length < 4) {
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn ();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel ("Invalid Username", "Your username should have 4 to 16 characters.", "Ok", null, true, false);

			valid = false;

		} else if (NameInput.Text.Length != NameInput.Text.TrimEnd(' ').Length) {
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn ();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel ("Invalid Username", "Your username should not contain spaces at the end.", "Ok", null, true, false);

			valid = false;
		}else if(NameInput.Text.Length > 16) {
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn ();
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel ("Invalid Username", "Your username should have 4 to 16 characters.", "Ok", null, true, false);

			valid = false;
		}

		if (GameGlobals.ActivateAnalytics) {
			GA.API.Design.NewEvent ("UA: "+ _signupMethod +" Login Attempt:" + (valid ? "valid" : "invalid") );
			Mixpanel.SendEvent ("UA", new string[]{ "Type", "Valid", "Username" }, new object[]{ _signupMethod+" Login Attempt", valid, NameInput.Text });
		}

		// Refills the field so the next attempt starts from a name that passes.
		if (!valid) {
			NameInput.Text = _defaultUsername;
		}
			
		return valid;
	}

}
