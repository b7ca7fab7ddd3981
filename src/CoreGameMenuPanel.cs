/*
 * In-game menu panel that, each time it opens, fills three labels from the current game setup and
 * copies the stored music and sound preferences onto two toggles. Back closes the panel. Quit
 * opens the shared dialog panel with a warning that depends on the game mode and subscribes to the
 * dialog's Ok and Cancel buttons. Whichever of those fires first unsubscribes both, and Ok also
 * fades the music and leaves the game. Toggling either switch writes its new state into the user
 * preferences.
 */
using System;
using UnityEngine;

public class CoreGameMenuPanel : StackablePanel<CoreGameMenuPanel> {
	[SerializeField]
	private tk2dTextMesh _chapterTextMesh;
	
	[SerializeField]
	private tk2dTextMesh _stageTextMesh;
	
	[SerializeField]
	private tk2dTextMesh _waveTextMesh;
	
	[SerializeField]
	private tk2dUIToggleButton _bgmToggleBtn;
	
	[SerializeField]
	private tk2dUIToggleButton _soundToggleBtn;
	
	[SerializeField]
	private tk2dUIItem _quitBtn;

	private bool _isInitialised;


	public CoreGameMenuPanel() {
	}

	public override void AnimateIn(float offset = 0) {
		base.AnimateIn(offset);

		// Handlers are attached once, while the label and toggle updates below run on every
		// opening.
		if(!_isInitialised) {
			_isInitialised = true;

			_backBtn.OnClick += () => { AnimateOut(true); };
			_quitBtn.OnClick += HandleQuitOnClick;
			
			_bgmToggleBtn.OnToggle += this.HandleBGMOnToggle;
			_soundToggleBtn.OnToggle += this.HandleSoundOnToggle;
		}

		switch(CoreGameManager.Setup.GameMode) {
		// default(GameModeEnum) is the enum's zero value, so that mode shares the Coop labels.
		case default(GameModeEnum):
		case GameModeEnum.Coop:
			{
				// Replace turns the two-character backslash-n sequence in the chapter name into a
				// space, keeping the name on one line.
				_chapterTextMesh.text = CoreGameManager.Setup.ChapterName.Replace("\\n", " ");
				_stageTextMesh.text = CoreGameManager.Setup.StageData.Name;
				// WaveNumber counts from zero here: with WaveNumber 0 and five creep waves the
				// label reads Wave 1/5.
				_waveTextMesh.text = "Wave " + (SolvaraMonoSingleton<CoreGameManager>.Instance.WaveNumber + 1) + "/" + CoreGameManager.Setup.StageData.CreepWaves.Length;
			}
			break;

		case GameModeEnum.Arena:
			_chapterTextMesh.text = "Arena";
			// This label holds player names, so translation is switched off for it.
			_stageTextMesh.doNotTranslate = true;
			_stageTextMesh.text = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name + " VS " + CoreGameManager.Setup.OpponentName;
			_waveTextMesh.text = string.Empty;
			break;

		case GameModeEnum.Duel:
			_chapterTextMesh.text = "Live Duel";
			_stageTextMesh.doNotTranslate = true;
			_stageTextMesh.text = SolvaraMonoSingleton<PersistentDataController>.Instance.User.Name + " VS " + CoreGameManager.Setup.OpponentName;
			_waveTextMesh.text = string.Empty;
			break;
	}
		
		_bgmToggleBtn.IsOn = SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.BGMOn;
		_soundToggleBtn.IsOn = SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.SoundOn;
	}

	private void HandleQuitOnClick() {
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();

		if(CoreGameManager.Setup.GameMode == GameModeEnum.Arena || CoreGameManager.Setup.GameMode == GameModeEnum.Duel) {
			SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Quit?", "You will lose the match if you quit. Are you sure?", "Ok", "Cancel", true, false);
		} else {
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Quit?", "You will lose all of the coins and units captured. Are you sure?", "Ok", "Cancel", true, false);
		}

		// These subscriptions stay on the shared dialog until one of the two handlers below
		// removes both.
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += HandleQuitOkOnClick;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick += HandleQuitCancelOnClick;
	}
	
	private void HandleQuitOkOnClick() {
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleQuitOkOnClick;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleQuitCancelOnClick;

		tk2dUIAudioManager.Instance.FadeBgm(1);
		SolvaraMonoSingleton<CoreGameManager>.Instance.LeaveGame();
	}
	
	private void HandleQuitCancelOnClick() {
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= HandleQuitOkOnClick;
		SolvaraMonoSingletonPanel<DialogPanel>.Instance.CancelBtn.OnClick -= HandleQuitCancelOnClick;
	}
	
	private void HandleBGMOnToggle(tk2dUIToggleButton obj) {
		SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.BGMOn = obj.IsOn;
		// Unlike sound, the music setting is also pushed straight to the audio manager so it takes
		// effect at once.
		tk2dUIAudioManager.Instance.BgmOn = SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.BGMOn;
	}
	
	private void HandleSoundOnToggle(tk2dUIToggleButton obj) {
		SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.SoundOn = obj.IsOn;
	}
}
