/*
 * Lets the player switch background music, sound and notifications on and off. On first open it
 * hooks the back button to close the panel and subscribes one handler to each toggle. On every
 * open it sets the toggles from the stored preferences. Each handler writes its toggle's new state
 * back to UserPref.
 */
using UnityEngine;

public class PreferencePanel : NonStackablePanel<PreferencePanel>
{
    [SerializeField]
    private tk2dUIToggleButton _bgmToggleBtn;

    [SerializeField]
    private tk2dUIToggleButton _soundToggleBtn;

    [SerializeField]
    private tk2dUIToggleButton _notificationToggleBtn;

    /// <summary>
    /// Keeps AnimateIn from subscribing the toggle handlers again, which would run each handler
    /// several times per toggle.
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
                AnimateOut(true);
            };

            _bgmToggleBtn.OnToggle += HandleBGMOnToggle;
            _soundToggleBtn.OnToggle += HandleSoundOnToggle;
            _notificationToggleBtn.OnToggle += HandleNotificationsOnToggle;
        }

        _bgmToggleBtn.IsOn = SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.BGMOn;
        _soundToggleBtn.IsOn = SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.SoundOn;
        _notificationToggleBtn.IsOn = SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.NotificationOn;
    }

    void HandleNotificationsOnToggle(tk2dUIToggleButton obj)
    {
        SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.NotificationOn = obj.IsOn;
    }

    void HandleBGMOnToggle(tk2dUIToggleButton obj)
    {
        SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.BGMOn = obj.IsOn;

        // Music is the only setting that is also pushed to the audio manager at once. The sound
        // and notification handlers only store the new value.
        tk2dUIAudioManager.Instance.BgmOn = SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.BGMOn;
    }

    void HandleSoundOnToggle(tk2dUIToggleButton obj)
    {
        SolvaraMonoSingleton<PersistentDataController>.Instance.UserPref.SoundOn = obj.IsOn;
    }
}
