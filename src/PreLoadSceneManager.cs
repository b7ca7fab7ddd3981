/*
 * Drives the loading screen as one long Start coroutine that polls singleton services frame by
 * frame until each reports ready, then moves to the main menu or offers to resume a saved battle.
 * The order is: SDK and analytics setup, local data, a network check, language, account identity
 * (restore, demo game or login), server data, and finally a scene load. Start, the button handlers
 * and AnimateLoadingTextWithDots share `_loadingMessage`, which the dots coroutine re-reads every
 * tick to show progress. Handlers attach to the shared DialogPanel buttons and detach when they
 * run, so later dialogs do not trigger stale actions. Update maps the Escape key to a quit prompt
 * or to the current panel's back button.
 */
using GoPlaySDK;

using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

public class PreLoadSceneManager : SolvaraMonoBehaviour
{
    #region SolvaraMonoBehaviour implementation

    /// <summary>
    /// Scene references used by Start and the click handlers; the restore group and start button
    /// only appear for a player with no account who has not played the demo game.
    /// </summary>
    public AudioClip MainMenuBGM;
    public GameObject RestoreGroupGO;
    public tk2dUIItem FBRestoreBtn;
    public tk2dUIItem GoPlayRestoreBtn;
    public tk2dUIItem StartGameBtn;
    public tk2dTextMesh LoadingText;

    /// <summary>
    /// Hides the start button and restore group before the first frame so they stay hidden unless
    /// Start reaches the branch that reveals them.
    /// </summary>
    void Awake()
    {
        StartGameBtn.gameObject.SetActive(false);
        RestoreGroupGO.gameObject.SetActive(false);
    }

    /// <summary>
    /// Current status text, written by Start and the handlers and read by
    /// AnimateLoadingTextWithDots, which appends up to three dots to it.
    /// </summary>
    string _loadingMessage = string.Empty;

    /// <summary>
    /// Runs as a coroutine, so every `while (...) yield return null` waits one frame at a time
    /// without blocking the game; each wait sets `_loadingMessage` first so the screen names the
    /// step it is stuck on.
    /// </summary>
    IEnumerator Start()
    {
        EtceteraAndroid.enableImmersiveMode(true);

        // The AppsFlyer setup and launch tracking run in every region except MiddleEast.
        if (GameGlobals.Region != ReleaseRegion.MiddleEast)
        {
            AppsFlyer.setAppsFlyerKey("YOUR_APPSFLYER_DEV_KEY");
            AppsFlyer.setAppID("com.example.battlespheres");
            AppsFlyer.loadConversionData("GA_SystemTracker", "didReceiveConversionData");
            AppsFlyer.trackAppLaunch();
        }

        // Chooses the Mixpanel token. A Dev connection takes precedence over region, so a
        // MiddleEast build on Dev still uses the dev token.
        if (GameGlobals.ConnectionType == GameGlobals.SeverType.Dev)
            Mixpanel.Token = "YOUR_MIXPANEL_DEV_TOKEN";
        else if (GameGlobals.Region == ReleaseRegion.MiddleEast)
            Mixpanel.Token = "YOUR_MIXPANEL_MIDDLE_EAST_TOKEN";
        else
            Mixpanel.Token = "YOUR_MIXPANEL_TOKEN";

        // The GoPlay SDK uses the live server exactly when the connection type is not Dev.
        if (GameGlobals.ConnectionType == GameGlobals.SeverType.Dev)
            GoPlaySdk.Instance.UseLiveServer = false;
        else
            GoPlaySdk.Instance.UseLiveServer = true;

        Application.targetFrameRate = 60;

        // Started before the first wait so status changes during loading are visible.
        StartCoroutine(AnimateLoadingTextWithDots());

        SolvaraWebViewService.ShowNews = true;

        _loadingMessage = "Disk Data";

        // Everything after this reads `User` and `UserPref`, so nothing may run until local data
        // is loaded.
        while (!SolvaraMonoSingleton<PersistentDataController>.Instance.IsInitialised)
            yield return null;

        tk2dUIAudioManager.Instance.PlayBgm(MainMenuBGM);

        // With no connection, shows a blocking dialog and polls reachability each frame. The
        // dialog closes as soon as any network becomes reachable; no handler is attached to its
        // button here.
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(
                "Error",
                "No network access detected",
                "Retry",
                null,
                false,
                false);
            while (Application.internetReachability == NetworkReachability.NotReachable)
                yield return null;
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateOut();
        }

        // The MAT advertiser credentials and package name are chosen by region, matching the
        // region split used for the other SDKs above.
        if (GameGlobals.Region == ReleaseRegion.MiddleEast)
        {
            MATSDK.MATBinding.Init("YOUR_MAT_MIDDLE_EAST_ADVERTISER_ID", "YOUR_MAT_MIDDLE_EAST_CONVERSION_KEY");
            MATSDK.MATBinding.SetPackageName("com.example.battlespheres.mena");
        }
        else
        {
            MATSDK.MATBinding.Init("YOUR_MAT_ADVERTISER_ID", "YOUR_MAT_CONVERSION_KEY");
            MATSDK.MATBinding.SetPackageName("com.example.battlespheres");
        }

        // Only a user already known from local data is identified to MAT and AppsFlyer at this
        // point; new or restored users are identified again further down.
        if (!string.IsNullOrEmpty(SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId))
        {
            MATSDK.MATBinding.SetUserId(SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId);
            MATSDK.MATBinding.SetUserName(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name);
            AppsFlyer.setCustomerUserID(SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId);
        }

        MATSDK.MATBinding.SetGoogleAdvertisingId(GA.SettingsGA.GetAdvertisingIDAndroid(), false);
        MATSDK.MATBinding.MeasureSession();

        // These services are switched on here, and later waits poll their ready flags (server
        // clock, unit data, world data, shop packages).
        SolvaraMonoSingleton<GeneralService>.Instance.enabled = true;
        SolvaraMonoSingleton<IAPService>.Instance.enabled = true;
        SolvaraMonoSingleton<ShopService>.Instance.enabled = true;
        SolvaraMonoSingleton<WorldDataService>.Instance.enabled = true;
        SolvaraMonoSingleton<UnitDataService>.Instance.enabled = true;

        // Global builds force English; other regions show the language panel when no language is
        // stored, and the loop below waits until a language is set.
        if (GameGlobals.Region == ReleaseRegion.Global)
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage = Language.English;
        if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage == Language.InvalidLanguage)
            SolvaraMonoSingletonPanel<LanguagePanel>.Instance.AnimateIn();
        while (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage == Language.InvalidLanguage)
            yield return null;

        // The language pack is requested only after a language is known, because the pack depends
        // on that choice.
        SolvaraMonoSingleton<DynamicAssetsManager>.Instance.PullLanguagePack();

        _loadingMessage = "Loading Language Pack";
        while (!SolvaraMonoSingleton<DynamicAssetsManager>.Instance.IsLanguageLoadingComplete)
            yield return null;

        // Outside the editor, an empty MongoId is recovered from the encrypted PlayerPrefs copy
        // that this method writes further down. If that copy is missing, the id stays null and the
        // player is treated as having no account.
        if (!Application.isEditor)
        {
            if (string.IsNullOrEmpty(SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId))
            {
                Debug.LogWarning("Mongo Id lost. Have to get from backup!");
                string mongoIdHashed = PlayerPrefs.GetString("MongoId");
                string mongoId = null;
                if (!string.IsNullOrEmpty(mongoIdHashed))
                    mongoId = SolvaraAES.Instance.Decrypt(mongoIdHashed);
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId = mongoId;
            }
        }

        // Records the first-load event once per install. The flag is set and saved only while
        // analytics is on, so turning analytics on later still reports it once.
        if (!SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.FirstLoad && GameGlobals.ActivateAnalytics)
        {
            SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.FirstLoad = true;
            SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
            GA.API.Design.NewEvent("UA: First Load");
            Mixpanel.SendEvent("UA", new[] { "Type" }, new object[] { "First Load" });
        }

        if (!GameGlobals.ActivateAnalytics)
            Debug.LogWarning("Analytics is off!");

        // Branch for a player with no account id. The id is set to null because the wait for an
        // account and the shop-data wait compare it to null; leaving an empty string would end the
        // account wait immediately.
        if (string.IsNullOrEmpty(SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId))
        {
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId = null;
            _loadingMessage = "Unit Data";
            while (!SolvaraMonoSingleton<UnitDataService>.Instance.IsInitialised)
                yield return null;
            
            // Shows per-bundle progress while skills download. For example, with CurrentWWWIdx 2,
            // TotalBundles 5 and progress 0.4, the text is "<bundle type> 3/5 (40.00%)": the index
            // is shown one-based and the "0.00%" format multiplies the progress by 100.
            while (!SolvaraMonoSingleton<DynamicAssetsManager>.Instance.IsSkillsLoadingComplete)
            {
                if (SolvaraMonoSingleton<DynamicAssetsManager>.Instance.CurrentWWW != null)
                {
                    if (SolvaraMonoSingleton<DynamicAssetsManager>.Instance.CurrentWWW.progress > 0)
                        _loadingMessage = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.CurrentLoadingBundleType +
                                                " " + (SolvaraMonoSingleton<DynamicAssetsManager>.Instance.CurrentWWWIdx + 1) + "/" +
                                                SolvaraMonoSingleton<DynamicAssetsManager>.Instance.TotalBundles +
                                                " (" + SolvaraMonoSingleton<DynamicAssetsManager>.Instance.CurrentWWW.progress.ToString("0.00%") + ")";
                    else
                        _loadingMessage = "Unit Skills";
                }

                yield return null;
            }
            
            // The flag is saved whether or not analytics is on, so the event is sent at most once
            // and only if analytics was on at that moment.
            if (!SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.FirstDynamicAssetsLoad)
            {
                SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.FirstDynamicAssetsLoad = true;
                SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
                if (GameGlobals.ActivateAnalytics)
                {
                    GA.API.Design.NewEvent("UA: DynamicAssets Load Complete");
                    Mixpanel.SendEvent("UA", new[] { "Type" }, new object[] { "DynamicAssets Load Complete" });
                }
            }

            // The loading text is hidden so the restore buttons or the selection and login panels
            // take the screen; it is shown again before the server waits.
            LoadingText.gameObject.SetActive(false);

            // A player who has not played the demo game gets the Facebook restore, GoPlay restore
            // and start-game buttons. The others go through unit selection and then login.
            if (!SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.WentThroughDemoGame)
            {
                RestoreGroupGO.gameObject.SetActive(true);
                StartGameBtn.gameObject.SetActive(true);
                // Tweens the alpha of every tk2d element under the restore group and the start
                // button, so both groups appear together.
                SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(RestoreGroupGO, 1, 0);
                SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(StartGameBtn.gameObject, 1, 0);

                // These subscriptions are added on this path only. The restore handlers set
                // MongoId, which ends the wait for an account below; the start handler loads the
                // demo scene instead.
                FBRestoreBtn.OnClick += HandleFBRestoreOnClick;
                GoPlayRestoreBtn.OnClick += HandleGoPlayRestoreOnClick;
                StartGameBtn.OnClick += HandleStartNewGameOnClick;
            }
            else
            {
                RestoreGroupGO.gameObject.SetActive(false);
                StartGameBtn.gameObject.SetActive(false);

                // The unit-selection event fires once, guarded by a saved flag and only while
                // analytics is on.
                if (GameGlobals.ActivateAnalytics && !SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.FirstUnitSelection)
                {
                    SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.FirstUnitSelection = true;
                    SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
                    GA.API.Design.NewEvent("UA: Unit Selection");
                    Mixpanel.SendEvent("UA", new[] { "Type" }, new object[] { "Unit Selection" });
                }

                SolvaraMonoSingletonPanel<InitialUnitSelectionPanel>.Instance.AnimateIn();
                // Waits for the player to close the unit selection panel before opening login, so
                // the two panels are never shown together.
                while (SolvaraMonoSingletonPanel<InitialUnitSelectionPanel>.Instance.IsShowing)
                    yield return null;

                if (GameGlobals.ActivateAnalytics && !SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.FirstUsernameSelection)
                {
                    SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.FirstUsernameSelection = true;
                    SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
                    GA.API.Design.NewEvent("UA: Username Selection");
                    Mixpanel.SendEvent("UA", new[] { "Type" }, new object[] { "Username Selection" });
                }

                SolvaraMonoSingletonPanel<LoginPanel>.Instance.AnimateIn();
                // Both login panels are checked because either may be on screen; the wait ends
                // only when both are closed.
                while (SolvaraMonoSingletonPanel<LoginPanel>.Instance.IsShowing || SolvaraMonoSingletonPanel<GoPlayLoginPanel>.Instance.IsShowing)
                    yield return null;

                LoadingText.gameObject.SetActive(true);
                _loadingMessage = "Creating account";
            }

            // Blocks until some flow assigns an account id: Facebook restore, GoPlay restore or
            // login. If the player starts the demo game instead, the scene load begins while this
            // loop is still waiting.
            while (SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId == null)
                yield return null;

            if (GameGlobals.ActivateAnalytics)
            {
                GA.API.Design.NewEvent("UA: Username Selected");
                // A player with zero or negative experience counts as a sign-up; for a restored
                // account with experience, IsSignUp is false.
                Mixpanel.SendEvent("UA", new[] { "Type", "IsSignUp" }, new object[] { "Username Selected", SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.Exp <= 0 });
                MATSDK.MATBinding.SetUserId(SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId);
                MATSDK.MATBinding.MeasureSession();
                // The same zero-experience test marks a new account: the user is registered with
                // GA and aliased in Mixpanel. The registration session is measured only once,
                // guarded by a saved flag.
                if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.Exp <= 0)
                {
                    GA.API.User.NewUser(GA_User.Gender.Unknown, null, null, null, SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId, null, null, null, null, null, GA.SettingsGA.GetAdvertisingIDAndroid());
                    Mixpanel.SendEvent("$create_alias", new[] { "alias" }, new object[] { SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId });

                    if (!SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.MeasuredRegistration)
                    {
                        SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.MeasuredRegistration = true;
                        SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
                        MATSDK.MATBinding.MeasureSession();
                    }
                }
            }
        }
        // From here on the user has an id in every normal path, so analytics are keyed by it. The
        // id is also stored encrypted in PlayerPrefs as the backup that the editor-excluded block
        // above reads back.
        Mixpanel.DistinctID = SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId;
        PlayerPrefs.SetString("MongoId", SolvaraAES.Instance.Encrypt(SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId));
        PlayerPrefs.Save();

        // Hides the restore UI on both paths, including the path where the player already had an
        // id and it was never shown.
        RestoreGroupGO.gameObject.SetActive(false);
        StartGameBtn.gameObject.SetActive(false);

        // User data is requested only after the account id is settled; the "User Data" wait below
        // depends on this service having been enabled.
        SolvaraMonoSingleton<UserDataService>.Instance.enabled = true;

        LoadingText.gameObject.SetActive(true);
        _loadingMessage = "Syncing Time";
        // The remaining waits run in a fixed order. Each updates the status text so a stall shows
        // which service has not finished.
        while (!SolvaraMonoSingleton<GeneralService>.Instance.IsServerClockLoaded)
            yield return null;

        _loadingMessage = "Unit Data";
        while (!SolvaraMonoSingleton<UnitDataService>.Instance.IsInitialised)
            yield return null;

        _loadingMessage = "Game Assets";
        // Same progress text as the skills loop above, but for all game assets; it falls back to
        // "Game Assets" until the current download reports progress.
        while (!SolvaraMonoSingleton<DynamicAssetsManager>.Instance.IsLoadingComplete)
        {
            if (SolvaraMonoSingleton<DynamicAssetsManager>.Instance.CurrentWWW != null)
            {
                if (SolvaraMonoSingleton<DynamicAssetsManager>.Instance.CurrentWWW.progress > 0)
                    _loadingMessage = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.CurrentLoadingBundleType +
                            " " + (SolvaraMonoSingleton<DynamicAssetsManager>.Instance.CurrentWWWIdx + 1) + "/" +
                            SolvaraMonoSingleton<DynamicAssetsManager>.Instance.TotalBundles +
                            " (" + SolvaraMonoSingleton<DynamicAssetsManager>.Instance.CurrentWWW.progress.ToString("0.00%") + ")";
                else
                    _loadingMessage = "Game Assets";
            }

            yield return null;
        }

        _loadingMessage = "Stage Data";
        while (!SolvaraMonoSingleton<WorldDataService>.Instance.IsWorldDataPulled)
            yield return null;
        // Stage data counts as ready only when both the world data and its chapter images have
        // arrived.
        while (!SolvaraMonoSingleton<WorldDataService>.Instance.IsChapterImagesLoaded)
            yield return null;

        _loadingMessage = "User Data";
        while (!SolvaraMonoSingleton<UserDataService>.Instance.IsUserDataPulled)
            yield return null;

        _loadingMessage = "Shop Data";
        // Without an account id the condition is false at once, so the shop-data wait is skipped.
        while (SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId != null && !SolvaraMonoSingleton<IAPService>.Instance.IsPackageDataPulled)
            yield return null;

        // Only Adventure-mode saves can be resumed; a save from any other mode is discarded and
        // the removal is saved to disk.
        if (SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame != null &&
            SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame.Setup.GameMode != GameModeEnum.Adventure)
        {
            SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame = null;
            SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();
        }

        // Goes to the main menu when there is no save, the saved team has no HP left, or the save
        // was already resumed at least once. Resume is offered only for a save with positive HP
        // and a resume count of zero or less.
        if (SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame == null ||
            SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame.Team1CurHp <= 0 ||
            SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame.ResumeCount > 0)
        {
            _loadingMessage = "Loading Main Menu";
            // The scene loads in the background with activation held back; the fade-out callback
            // releases it, so the switch happens only after the screen is black.
            AsyncOperation loadSceneOpseration = Application.LoadLevelAsync("MainMenuScene");
            loadSceneOpseration.allowSceneActivation = false;

            FadeCamera.FadeOut(0.5f, () =>
                {
                    loadSceneOpseration.allowSceneActivation = true;
                });
        }
        else
        {
            _loadingMessage = "Resuming battle";

            // DialogPanel is a single shared instance, so any dialog still open (for example a
            // Facebook error) must close before the resume question can reuse it.
            while (SolvaraMonoSingletonPanel<DialogPanel>.Instance.IsShowing)
                yield return null;

            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(
                "Resume",
                "You left the game during the battle. " +
                "Do you wish to resume the battle?",
                "Yes",
                "No",
                true,
                true);
            // The handlers stay attached until one of them runs; each one removes both so the
            // shared dialog buttons do not keep the resume actions.
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleResumeSaveOkOnClick;
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleResumeSaveCancelOnClick;
        }

        // Runs right after the scene load or dialog starts; activation is held until the fade
        // completes, so this tail still executes before the switch.
        AppsFlyer.setCustomerUserID(SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId);

        MATSDK.MATBinding.SetUserId(SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId);
        // The Facebook id and name go to MAT only when the id is longer than two characters.
        if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.FacebookId != null && SolvaraMonoSingleton<PersistentDataController>.Instance.User.FacebookId.Length > 2)
        {
            MATSDK.MATBinding.SetFacebookUserId(SolvaraMonoSingleton<PersistentDataController>.Instance.User.FacebookId);
            MATSDK.MATBinding.SetUserName(SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name);
        }

        // A Mixpanel profile is sent only with analytics on and a non-empty id. It holds the name,
        // id, creation time as an ISO 8601 round-trip string, an Android marker and, when the
        // Facebook id is longer than one character, that id.
        if (GameGlobals.ActivateAnalytics &&
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId != null &&
            SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId.Length > 0)
        {
            GA.API.GenericInfo.SetSessionUUID(null);
            Mixpanel.DistinctID = SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId;
            var properties = new Dictionary<string, object>(2);
            properties["username"] = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name;
            properties["id"] = SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId;
            properties["Creation"] = Utility.UnixTimestampToDateTime(SolvaraMonoSingleton<PersistentDataController>.Instance.User.CreationTime).ToString("o");
            properties["Android"] = true;
            if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.FacebookId != null && SolvaraMonoSingleton<PersistentDataController>.Instance.User.FacebookId.Length > 1)
                properties["facebookId"] = SolvaraMonoSingleton<PersistentDataController>.Instance.User.FacebookId;
            Mixpanel.SendProfile("$set", properties);
        }

        // Notifications are the last service switched on, after all loading waits have passed.
        SolvaraMonoSingleton<NotificationService>.Instance.enabled = true;
    }

    /// <summary>
    /// Resumes the saved battle. It detaches both dialog handlers first so later uses of the shared
    /// dialog do not reload the battle, and sets a static flag, which outlives this object across
    /// the scene change.
    /// </summary>
    void HandleResumeSaveOkOnClick()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleResumeSaveOkOnClick;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleResumeSaveCancelOnClick;

        CoreGameManager.IsLoadingSavedGame = true;
        tk2dUIAudioManager.Instance.FadeBgm(0.5f);

        AsyncOperation loadSceneOpseration = Application.LoadLevelAsync("CoreGameScene");
        loadSceneOpseration.allowSceneActivation = false;

        FadeCamera.FadeOut(0.5f, () =>
            {
                loadSceneOpseration.allowSceneActivation = true;
            });
    }

    /// <summary>
    /// Declines the resume. The abandoned battle is reported with its setup and its earnings (zero
    /// or the default value if none were recorded), and the save is cleared on disk before the main
    /// menu loads, so the offer does not return on the next launch.
    /// </summary>
    void HandleResumeSaveCancelOnClick()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleResumeSaveOkOnClick;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleResumeSaveCancelOnClick;


        SolvaraMonoSingleton<UserDataService>.Instance.IncompleteGame(SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame.Setup, SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame.Earnings.GetValueOrDefault());
        SolvaraMonoSingleton<PersistentDataController>.Instance.SaveGame = null;
        SolvaraMonoSingleton<PersistentDataController>.Instance.SaveLocalData();

        AsyncOperation loadSceneOpseration = Application.LoadLevelAsync("MainMenuScene");
        loadSceneOpseration.allowSceneActivation = false;

        FadeCamera.FadeOut(0.5f, () =>
            {
                loadSceneOpseration.allowSceneActivation = true;
            });
    }

    /// <summary>
    /// Shows the update notice on the shared dialog and attaches the store link to its OK button.
    /// </summary>
    void ShowUpdatePanel()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(
            "Attention!",
            "A new update with cool features is available in the app store!",
            "Ok",
            null,
            false,
            false);

        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += OpenAppStoreURL;
    }

    /// <summary>
    /// Detaches itself before opening the URL, so a later dialog's OK press does not open the store
    /// again.
    /// </summary>
    void OpenAppStoreURL()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= OpenAppStoreURL;
        Application.OpenURL(GameGlobals.APP_STORE_URL);
    }

    /// <summary>
    /// Starts the tutorial demo game. RunDemoGame is a static flag, so it survives the scene change
    /// to CoreGameScene, and the music fades over the same half second as the camera.
    /// </summary>
    void HandleStartNewGameOnClick()
    {
        if (GameGlobals.ActivateAnalytics)
        {
            GA.API.Design.NewEvent("UA: Start Demo Game");
            Mixpanel.SendEvent("UA", new[] { "Type" }, new object[] { "Start Demo Game" });
        }

        // Disables the start button's component before the scene load begins.
        StartGameBtn.enabled = false;
        _loadingMessage = "Starting Tutorial";
        CoreGameTutorialManager.RunDemoGame = true;
        tk2dUIAudioManager.Instance.FadeBgm(0.5f);

        AsyncOperation loadSceneOpseration = Application.LoadLevelAsync("CoreGameScene");
        loadSceneOpseration.allowSceneActivation = false;

        FadeCamera.FadeOut(0.5f, () =>
            {
                loadSceneOpseration.allowSceneActivation = true;
            });
    }

    /// <summary>
    /// Facebook restore runs as a chain of callbacks: login, then a profile request, then a server
    /// restore with the profile's id and name. A failed login returns silently; a failed profile
    /// request hides the spinner and shows an error on the shared dialog.
    /// </summary>
    void HandleFBRestoreOnClick()
    {
        SolvaraMonoSingleton<SolvaraFacebook>.Instance.InitAndLogin(success =>
        {
            if(!success)
                return;
            SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateIn();
            SolvaraMonoSingleton<SolvaraFacebook>.Instance.GetMe((error, result) =>
            {
                if (error != null)
                {
                    SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateOut();
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                    SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", "Failed to connect to Facebook!", "Ok", null, true, false);
                }
                else
                {
                    // The completion handler is attached before the restore call, so the result is
                    // caught even if the service reports back immediately.
                    SolvaraMonoSingleton<UserDataService>.Instance.OnRestoreUsingFacebookComplete += HandleOnRestoreUsingFacebookComplete;
                    SolvaraMonoSingleton<UserDataService>.Instance.RestoreUsingFacebook(result.id, result.name);
                }
            }, false);
        });
    }

    /// <summary>
    /// Ends the Facebook restore: the spinner is hidden and the handler detached in every case.
    /// Success needs both the success flag and a non-null MongoId, and setting that id is what
    /// releases Start's wait for an account.
    /// </summary>
    void HandleOnRestoreUsingFacebookComplete(bool success, string msg)
    {
        SolvaraMonoSingletonPanel<LoadSpinnerDialogPanel>.Instance.AnimateOut();

        SolvaraMonoSingleton<UserDataService>.Instance.OnRestoreUsingFacebookComplete -= HandleOnRestoreUsingFacebookComplete;
        if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.MongoId == null || !success)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", msg, "Ok", null, true, false);
        }
        else
        {
            // The language pack is pulled again after a restore, with the flag set to true.
            SolvaraMonoSingleton<DynamicAssetsManager>.Instance.PullLanguagePack(true);
            if (GameGlobals.ActivateAnalytics)
            {
                GA.API.Design.NewEvent("UA: Facebook Restore");
                Mixpanel.SendEvent("UA", new[] { "Type" }, new object[] { "Facebook Restore" });
            }
        }
    }

    /// <summary>
    /// GoPlay restore only opens the GoPlay login panel in Restore mode; the panel itself completes
    /// the restore.
    /// </summary>
    void HandleGoPlayRestoreOnClick()
    {
        SolvaraMonoSingletonPanel<GoPlayLoginPanel>.Instance.Mode = GoPlayLoginPanel.ModeEnum.Restore;
        SolvaraMonoSingletonPanel<GoPlayLoginPanel>.Instance.AnimateIn();
    }

    #endregion

    #region private methods

    /// <summary>
    /// Every 0.37 s it redraws the status text with 0, 1, 2 or 3 dots, cycling through `state`
    /// values 0 to 3 via `% 4`, so a full cycle takes about 1.48 s. It stops for good once
    /// LoadingText is null or destroyed.
    /// </summary>
    IEnumerator AnimateLoadingTextWithDots()
    {
        int state = 0;
        while (true)
        {
            yield return new WaitForSeconds(0.37f);
            if (LoadingText != null)
            {
                switch (state)
                {
                // The `default` label covers state 0, which shows the message with no dots.
                default:
                    LoadingText.text = _loadingMessage;
                    break;
                case 1:
                    LoadingText.text = _loadingMessage + ".";
                    break;
                case 2:
                    LoadingText.text = _loadingMessage + "..";
                    break;
                case 3:
                    LoadingText.text = _loadingMessage + "...";
                    break;
                }
                // Commit is called after every change so the tk2d text mesh rebuilds with the new
                // string.
                LoadingText.Commit();

                state++;
                state = state % 4;
            }
            else
                yield break;
        }
    }

    #endregion

    /// <summary>
    /// Polls the Escape key, which is the Android back button, every frame.
    /// </summary>
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // With nothing on the first panel stack, Escape offers to quit unless a dialog is
            // already open; otherwise it presses the visible back button of the current panel, if any.
            if (StackablePanelStacks.Stacks[0] == null)
            {
                // Leaves an open dialog alone, so Escape neither overwrites it nor attaches the
                // quit handlers a second time.
                if (SolvaraMonoSingletonPanel<DialogPanel>.Instance.IsShowing)
                    return;
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel(
                    "Quit?",
                    "Do you wish to quit the game?",
                    "Ok",
                    "Cancel",
                    true,
                    false);
                // Both quit handlers stay attached to the shared dialog until Cancel detaches
                // them.
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleQuitGameDialogOkBtnClick;
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleQuitGameDialogCancelBtnClick;
            }
            else if (
                NonStackablePanelCurrentDisplay.CurrentDisplayedPanel != null && NonStackablePanelCurrentDisplay.CurrentDisplayedPanel.BackBtn &&
                NonStackablePanelCurrentDisplay.CurrentDisplayedPanel.BackBtn.gameObject.activeInHierarchy)
            {
                NonStackablePanelCurrentDisplay.CurrentDisplayedPanel.BackBtn.SimulateClick();
            }
        }
    }

    void HandleQuitGameDialogOkBtnClick()
    {
        Application.Quit();
    }

    /// <summary>
    /// Detaches both quit handlers so later dialogs on the shared panel do not quit the game; OK
    /// needs no cleanup because the application is quitting.
    /// </summary>
    void HandleQuitGameDialogCancelBtnClick()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleQuitGameDialogOkBtnClick;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleQuitGameDialogCancelBtnClick;
    }
}
