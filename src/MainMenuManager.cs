/*
 * Runs the main menu scene once persistent data is ready. It starts the menu music, frees unused
 * memory, and then either calls Reset on the data services and reloads the preload scene after a
 * long session, or refreshes stale friend and mail data. It then queues start-up pop-ups and shows
 * them one at a time, each waiting until no panel is open. The pause handler applies a similar
 * reset when the app resumes after a long pause. Update maps the Escape key to closing the topmost
 * UI layer or, with nothing open, asking whether to quit.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

public class MainMenuManager : SolvaraMonoSingleton<MainMenuManager>
{
	[SerializeField]
	private AudioClip		_mainMenuBgm;

	/// <summary>
	/// Actions shown one after another by RunPopUpsCoroutine. SetupPopUps fills it on each Start,
	/// and entries left when the coroutine exits early stay queued.
	/// </summary>
	public Queue<Action>	PopUpQueue = new Queue<Action>();
	/// <summary>
	/// Realtime at the moment the app was last paused, compared on resume to decide whether to
	/// reset.
	/// </summary>
	private float 			pauseTime;
    /// <summary>
    /// Static so it survives reloading this scene. -1 marks that no session start has been recorded
    /// yet, and both reset paths set it to the current time.
    /// </summary>
    private static float    _lastResetTime = -1f;

    private IEnumerator Start()
    {
        // Every later step reads services that depend on persistent data, so wait one frame at a
        // time until it has loaded.
        while (!SolvaraMonoSingleton<PersistentDataController>.Instance.IsInitialised)
        {
            yield return null;
        }

        if (_lastResetTime < 0f)
        {
            _lastResetTime = Time.realtimeSinceStartup;
        }

        // Only start the track when a different clip is set, so returning to the menu does not
        // restart music that is already playing.
        if (tk2dUIAudioManager.Instance.BgmClip != _mainMenuBgm)
            tk2dUIAudioManager.Instance.PlayBgm(_mainMenuBgm);

        Resources.UnloadUnusedAssets();
        GC.Collect();

        // After 7200 seconds (two hours) since the last reset, call Reset on each data service and
        // reload the preload scene so the data is fetched again.
        if (Time.realtimeSinceStartup - _lastResetTime > 3600f * 2f)
        {
            SolvaraMonoSingleton<GeneralService>.Instance.Reset();
            SolvaraMonoSingleton<WorldDataService>.Instance.Reset();
            SolvaraMonoSingleton<UnitDataService>.Instance.Reset();
            SolvaraMonoSingleton<UserDataService>.Instance.Reset();
            SolvaraMonoSingleton<ArenaService>.Instance.Reset();
            SolvaraMonoSingleton<ShopService>.Instance.Reset();
            SolvaraMonoSingleton<IAPService>.Instance.Reset();
            SolvaraMonoSingleton<DynamicAssetsManager>.Instance.Reset();
            _lastResetTime = Time.realtimeSinceStartup;
            Application.LoadLevel("PreloadScene");
        }
        else
        {
            // Refresh friends and mail only if their last pull is more than 60 seconds old, so
            // frequent menu visits do not request them again.
            if (Time.realtimeSinceStartup - SolvaraMonoSingleton<UserDataService>.Instance.FriendDataLastPulledTimeSinceStartup > 60f)
                SolvaraMonoSingleton<UserDataService>.Instance.UpdateFriendList(null);
            
            if (Time.realtimeSinceStartup - SolvaraMonoSingleton<MailService>.Instance.PullTimeSinceStartup > 60f)
                SolvaraMonoSingleton<MailService>.Instance.RequestMailData();
        }

        // The queue must be filled before the coroutine starts draining it.
        SetupPopUps();
        StartCoroutine(RunPopUpsCoroutine());

		GA_Queue.ForceSubmit();
    }

    private IEnumerator OnApplicationPause(bool pause)
    {
        // On resume with analytics on, pass a null session id to the analytics API.
        if (GameGlobals.ActivateAnalytics && !pause)
            GA.API.GenericInfo.SetSessionUUID( null );

        // Debug builds ignore pause events during their first 10 seconds of running.
        if (Debug.isDebugBuild && Time.realtimeSinceStartup < 10)
            yield break;
        if (pause)
        {
            pauseTime = Time.realtimeSinceStartup;
        }
        else
        {
            while (!SolvaraMonoSingleton<PersistentDataController>.Instance.IsInitialised)
            {
                yield return null;
            }

            // A resume after more than 300 seconds (five minutes) away resets the services and
            // goes back to the preload scene. Shorter pauses change nothing.
            if (Time.realtimeSinceStartup - pauseTime > 300f)
            {
                SolvaraMonoSingleton<GeneralService>.Instance.Reset();
                SolvaraMonoSingleton<WorldDataService>.Instance.Reset();
                SolvaraMonoSingleton<UnitDataService>.Instance.Reset();
                SolvaraMonoSingleton<UserDataService>.Instance.Reset();
                SolvaraMonoSingleton<ArenaService>.Instance.Reset();
                SolvaraMonoSingleton<ShopService>.Instance.Reset();
                SolvaraMonoSingleton<IAPService>.Instance.Reset();
                _lastResetTime = Time.realtimeSinceStartup;
                Application.LoadLevel("PreloadScene");
            }
        }
    }

    public void SetupPopUps()
    {
        // Runs first: offers the package item prompt, but only to users who have cleared the
        // tutorial.
        PopUpQueue.Enqueue(() =>
        {
            if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.TutorialClearedTimestamp > 0)
            {
                StartCoroutine(SolvaraMonoSingleton<MainMenuTopBar>.Instance.PackageItemPromptCoroutine(null));
            }
        });

        PopUpQueue.Enqueue(() =>
        {
            // Compares whole days, so the calendar opens once the server's day number passes that
            // of the last collection, not 24 hours after it.
            if (Utility.UnixTimeToDay(SolvaraMonoSingleton<GeneralService>.Instance.TryGetServerTime) >
                Utility.UnixTimeToDay(SolvaraMonoSingleton<PersistentDataController>.Instance.User.CalendarRecords.LastCalendarCollectionTimestamp))
            {
                SolvaraMonoSingletonPanel<CalendarPanel>.Instance.AnimateIn(0f);
            }
        });
    }

    private IEnumerator RunPopUpsCoroutine()
    {
		// Pop-ups are withheld until the tutorial is cleared. They are also withheld while the
		// arena tutorial is due: not gone through, no arena stage attempted, and level 6 or
		// higher.
		if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.TutorialClearedTimestamp <= 0)
			yield break;
		if (!SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.WentThroughArenaTutorial && 
		    SolvaraMonoSingleton<PersistentDataController>.Instance.User.Records.ServerUpdated.ArenaStagesAttempted <= 0 &&
			SolvaraMonoSingleton<PersistentDataController>.Instance.User.Progression.CalculateCurLvl() >= 6)
			yield break;
		// Wait for the web view and news to close, then for every panel to close, before the first
		// pop-up.
		while (SolvaraMonoSingleton<SolvaraWebViewService>.Instance.IsShowing || SolvaraWebViewService.ShowNews)
            yield return null;
        // Unity objects convert to false when null or destroyed, so this loops while a
        // non-stackable panel is displayed or the first stack holds one.
        while (NonStackablePanelCurrentDisplay.CurrentDisplayedPanel
               || StackablePanelStacks.Stacks[0])
            yield return null;

        while (PopUpQueue.Count > 0)
        {
            var popUp = PopUpQueue.Dequeue();
            if (popUp != null)
                popUp();
            
            // A pop-up that opened a panel holds back the next one until that panel closes. A
            // pop-up that opened nothing lets the next run at once.
            while (NonStackablePanelCurrentDisplay.CurrentDisplayedPanel
                   || StackablePanelStacks.Stacks[0])
                yield return null;
        }
    }

    private void Update()
    {
        // Escape handles only the topmost layer. A stacked panel swallows it. Otherwise a
        // non-stackable panel gets a simulated back click if its back button is active in the
        // hierarchy, then the full-frame chat closes, and with nothing open a quit dialog appears.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (StackablePanelStacks.Stacks[0] != null)
            {
                return;
            }

            if (NonStackablePanelCurrentDisplay.CurrentDisplayedPanel != null)
            {
                if (NonStackablePanelCurrentDisplay.CurrentDisplayedPanel.BackBtn 
                    && NonStackablePanelCurrentDisplay.CurrentDisplayedPanel.BackBtn.gameObject.activeInHierarchy)
                    NonStackablePanelCurrentDisplay.CurrentDisplayedPanel.BackBtn.SimulateClick();
            }
            else if (SolvaraMonoSingleton<ChatPanel>.Instance.IsFullFrameShowing)
            {
                SolvaraMonoSingleton<ChatPanel>.Instance.Close();
            }
            else
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0f);
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Quit?", "Do you wish to quit the game?",
                                                                        "Ok", "Cancel",
                                                                        true,
                                                                        false);
                // Handlers are added each time the dialog opens. Cancel removes both, and Ok quits
                // the app.
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleQuitGameDialogOkBtnClick;
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleQuitGameDialogCancelBtnClick;
            }
        }
    }

    private void HandleQuitGameDialogOkBtnClick()
    {
        Application.Quit();
    }

    private void HandleQuitGameDialogCancelBtnClick()
    {
        // Unsubscribe both so the shared dialog does not quit the game the next time it is used
        // for something else.
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleQuitGameDialogOkBtnClick;
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleQuitGameDialogCancelBtnClick;
    }
}
