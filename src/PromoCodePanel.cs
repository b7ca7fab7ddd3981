/*
 * Accepts a code typed by the player and submits it to the user data service, with the layout and
 * back-button target chosen by the mode set in SetDisplayType. Codes starting with "A" are checked
 * and decoded locally before submission; any other text is sent unchanged. The service's
 * completion event drives the result dialog, and when a restore succeeds the returned id is
 * stored, the services are reset and the preload scene is reloaded.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

public class PromoCodePanel : NonStackablePanel<PromoCodePanel>
{
    #region Nested classes
    public enum Mode
    {
        ReferralId,
        AccountRestore
    }
    #endregion

    #region Inpsector members
    [SerializeField]
    private tk2dSlicedSprite _frame;
    [SerializeField]
    private tk2dUITextInput _input;
    [SerializeField]
    private tk2dUIItem _submitBtn;
    [SerializeField]
    private GameObject _restoreAcctInfoTextGO;
    #endregion

    #region Private members
    private bool _isInitialised;
    /// <summary>
    /// Holds ReferralId, the first enum value, until SetDisplayType is called; the back button
    /// reads it when pressed.
    /// </summary>
    private Mode _mode;
    #endregion

    #region Public members
    /// <summary>
    /// Restore mode uses a taller frame (1050 against 750) to make room for the extra info text,
    /// which is shown only in that mode.
    /// </summary>
    public void SetDisplayType(Mode mode)
    {
        _mode = mode;

        Vector2 dim = _frame.dimensions;
        dim.y = mode == Mode.AccountRestore ? 1050 : 750;
        _frame.dimensions = dim;

        _restoreAcctInfoTextGO.SetActive(mode == Mode.AccountRestore);
    }
    #endregion

    #region Public methods
    #region Unity methods

    #endregion
    #region Controlling Panel Behaviour

    public override void AnimateIn(float offset = 0)
    {
        base.AnimateIn(offset);
        
        // Handlers are attached once because the panel persists; the promo-code subscription is
        // removed again in OnDestroy.
        if (!_isInitialised)
        {
            _isInitialised = true;
            
            _submitBtn.OnClick += HandleSubmitBtnOnClick;

            _backBtn.OnClick += () =>
            {
                switch (_mode)
                {
                    case Mode.ReferralId:
                        SolvaraMonoSingletonPanel<SocialPanel>.Instance.AnimateIn();
                        break;
                    case Mode.AccountRestore:
                        SolvaraMonoSingletonPanel<SettingsPanel>.Instance.AnimateIn();
                        break;
                }
            };

            UserDataService.Instance.OnUsePromoCodeComplete += HandleUsePromoCodeComplete;
        }

        _input.Text = string.Empty;
    }

    protected override void OnDestroy()
    {
        if (UserDataService.Reference != null)
        {
            UserDataService.Reference.OnUsePromoCodeComplete -= HandleUsePromoCodeComplete;
        }

        base.OnDestroy();
    }

    private void HandleSubmitBtnOnClick()
    {
        string userId = string.Empty;

        // A leading "A" marks an encoded referral id: the rest must pass Base36Encoder.HashCheck,
        // and its decoded number becomes the id to submit. Any other input, including one starting
        // with a lower-case "a", is sent as typed.
        if (_input.Text.StartsWith("A"))
        {
            string codeWithoutA = _input.Text.Substring(1, _input.Text.Length - 1);

            if (!Base36Encoder.HashCheck(codeWithoutA))
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", "Not a valid Id.", "Ok", null, closePanelAfterClick: true);
                return;
            }
            
            userId = Base36Encoder.Base36Decode(codeWithoutA).ToString();

            // Ordinal comparison of the decoded id with the player's own referral id blocks
            // self-referral before any request is made.
            if (PersistentDataController.Instance.User.ReferralId.Equals(userId, StringComparison.Ordinal))
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn();
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", "Cannot enter your own Referral Id.", "Ok", null, closePanelAfterClick: true);
                return;
            }
        }
        else
        {
            userId = _input.Text;
        }

        UserDataService.Instance.EnterReferralCode(userId);
    }

    /// <summary>
    /// Failure shows an error. A reply with text and a MongoId longer than one character is handled
    /// as an account restore; text alone is shown as a message; no text at all shows a plain
    /// success.
    /// </summary>
    private void HandleUsePromoCodeComplete(bool success, UserDataService.PromoCodeReturnData returnData)
    {
        if (!success)
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Error", "Not a valid Id.", "Ok", null, closePanelAfterClick: true);
            return;
        }

        if (returnData != null && returnData.Text != null)
        {
            if (returnData.MongoId != null && returnData.MongoId.Length > 1)
            {
                // The id is saved locally before the dialog opens, so it is already persisted when
                // its OK button triggers the restart.
                PersistentDataController.Instance.User.MongoId = returnData.MongoId;
                PersistentDataController.Instance.SaveLocalData();

                SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0);
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("RESTORE", returnData.Text, "Ok", null, closePanelAfterClick: true);
                // This extra handler makes OK restart the game; it removes itself when it runs.
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick += AccountRestoreOkDialogOkBtn;
            }
            else
            {
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0);
                SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Social", returnData.Text, "Ok", null, closePanelAfterClick: true);
            }
        }
        else
        {
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.AnimateIn(0);
            SolvaraMonoSingletonPanel<DialogPanel>.Instance.UpdatePanel("Social", "Success!", "Ok", null, closePanelAfterClick: true);
        }
    }

    /// <summary>
    /// Resets each service singleton and the asset manager, then loads PreloadScene so the game
    /// starts again from the preload step.
    /// </summary>
    private void AccountRestoreOkDialogOkBtn()
    {
        SolvaraMonoSingletonPanel<DialogPanel>.Instance.OkBtn.OnClick -= AccountRestoreOkDialogOkBtn;

        GeneralService.Instance.Reset();
        WorldDataService.Instance.Reset();
        UnitDataService.Instance.Reset();
        UserDataService.Instance.Reset();
        ArenaService.Instance.Reset();
        ShopService.Instance.Reset();
        IAPService.Instance.Reset();
        DynamicAssetsManager.Instance.Reset();

        Application.LoadLevel("PreloadScene");
    }
    #endregion
    #endregion

    #region Private methods

    #endregion
}
