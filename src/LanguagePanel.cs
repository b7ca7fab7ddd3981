/*
 * Lets the player choose English or Arabic with a toggle group and a confirm button. On first show
 * the back button is hidden in the scene named PreloadScene, and elsewhere it triggers the
 * main-menu home button. Confirming a language other than the current one stores it on the user
 * record; outside scene index 0 the screen fades out and scene 0 reloads.
 */
using UnityEngine;
using System;

public class LanguagePanel : NonStackablePanel<LanguagePanel> {

	public tk2dUIItem ConfirmBtn;
	public tk2dUIToggleButtonGroup LanguageBtnGrp;

	private bool _isInitialised;

	public override void AnimateIn (float offset = 0) {

		base.AnimateIn (offset);

		if (!_isInitialised) 
		{
			_isInitialised = true;

			if (Application.loadedLevelName.Equals("PreloadScene", StringComparison.OrdinalIgnoreCase)) {
				_backBtn.gameObject.SetActive (false);
			} else {
				_backBtn.OnClick += delegate {
					SolvaraMonoSingleton<MainMenuBtmBar>.Instance.TriggerHomeBtn();
				};
			}

			ConfirmBtn.OnClick += HandleChooseLanguageOnClick;
		}
	}

	void HandleChooseLanguageOnClick () {
        if (LanguageBtnGrp.SelectedIndex == 0)
        {
            if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage != Language.English)
            {
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage = Language.English;
                if (Application.loadedLevel != 0)
                    FadeCamera.FadeOut(.3f, delegate { Application.LoadLevel(0); });
            }
        }
        else if (LanguageBtnGrp.SelectedIndex == 1)
        {
            if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage != Language.Arabic)
            {
                SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage = Language.Arabic;
                // Only Arabic pulls a language pack, passing true.
                SolvaraMonoSingleton<DynamicAssetsManager>.Instance.PullLanguagePack(true);

                if (Application.loadedLevel != 0)
                    FadeCamera.FadeOut(.3f, delegate { Application.LoadLevel(0); });
            }
        }
        else
            return;

        // An index outside 0 and 1 returns before this point and leaves the panel open. Picking
        // the current language closes the panel without a reload.
        AnimateOut(true);
    }
}
