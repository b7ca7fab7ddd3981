/*
 * Units hub panel whose buttons open team setup or the unit inventory in a chosen mode. Button
 * handlers and the Arabic sprite swap are applied only on the first AnimateIn. The bottom bar's
 * Units button is highlighted on every call.
 */
using UnityEngine;

public class UnitsPanel : NonStackablePanel<UnitsPanel>
{
    public tk2dUIItem TeamSetupBtn;
    public tk2dUIItem LevelUpBtn;
    public tk2dUIItem EvolveBtn;
    public tk2dUIItem SellBtn;
    public tk2dUIItem ViewInventoryBtn;
    [SerializeField]
    private tk2dSprite[] _panelBtnTexts;

    private bool _isInitialised;

    public override void AnimateIn(float offset = 0f)
    {
        base.AnimateIn(offset);
        // The guard stops handlers from being added again each time the panel reopens, and stops
        // the sprite suffix from being appended twice.
        if (!_isInitialised)
        {
            _isInitialised = true;

            // Translation
            if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage == Language.Arabic)
            {
                for (int i = 0; i < _panelBtnTexts.Length; i++)
                {
                    // Swaps each label sprite for the one with the same name plus an "_Arabic"
                    // suffix.
                    _panelBtnTexts[i].SetSprite(_panelBtnTexts[i].CurrentSprite.name + "_Arabic");
                }
            }

            // Back goes to the home screen through the bottom bar instead of just closing this
            // panel.
            BackBtn.OnClick += () =>
            {
                SolvaraMonoSingleton<MainMenuBtmBar>.Instance.TriggerHomeBtn();
            };

            TeamSetupBtn.OnClick += () =>
            {
                SolvaraMonoSingletonPanel<TeamPanel>.Instance.AnimateIn();
            };

            LevelUpBtn.OnClick += () =>
            {
                // Each inventory button sets Mode before AnimateIn, so the inventory opens in that
                // mode.
                SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.Mode = UnitsInventoryPanel.ModeEnum.SelectMainFusionUnit;
                SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.AnimateIn();
            };

            EvolveBtn.OnClick += () =>
            {
                SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.Mode = UnitsInventoryPanel.ModeEnum.SelectMainEvolveUnit;
                SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.AnimateIn();
            };

            SellBtn.OnClick += () =>
            {
                SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.Mode = UnitsInventoryPanel.ModeEnum.SellUnits;
                SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.AnimateIn();
            };

            ViewInventoryBtn.OnClick += () =>
            {
                SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.Mode = UnitsInventoryPanel.ModeEnum.ViewUnits;
                SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance.AnimateIn();
            };
        }
        SolvaraMonoSingleton<MainMenuBtmBar>.Instance.HighlightBtn(MainMenuBtmBar.Buttons.Units);
    }
}
