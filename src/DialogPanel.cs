/*
 * Shows a generic dialog with an optional title, a body text and up to two buttons. Every part is
 * sized and placed from the measured height of the body text. Callers fill it through UpdatePanel,
 * which stores whether a click should close the panel, lays out each part, picks the button frame
 * sprites and then shows or hides the buttons through ShowNumButtons. AnimateIn hooks both click
 * handlers, and AnimateOut clears the buttons' click events.
 */
using UnityEngine;

public class DialogPanel : StackablePanel<DialogPanel> 
{
	#region Unity Serializable Fields

	public GameObject TitleGO;
	public tk2dTextMesh Title;
    public tk2dTextMesh DialogBoxText;
    public tk2dUIItem OkBtn;
    public tk2dUIItem CancelBtn;
    public tk2dTextMesh OkayButtonText;
    public tk2dTextMesh CancelButtonText;
    public tk2dBaseSprite OkBtnFrame;
    public tk2dBaseSprite CancelBtnFrame;
    public tk2dSlicedSprite Background;
    public tk2dSprite Decal;

	#endregion

	/// <summary>
	/// Set from UpdatePanel's closePanelAfterClick; when false, clicks on either button do not
	/// animate the panel out.
	/// </summary>
	private bool _autoAnimateOut = true;

	#region Unity Methods

	public override void AnimateIn(float offset = 0)
	{
		base.AnimateIn(offset);

		// Removing before adding keeps each handler subscribed once, even if AnimateIn runs again
		// without an AnimateOut in between.
		OkBtn.OnClick -= HandleOkBtnButtonPressedEvent;
		CancelBtn.OnClick -= HandleCancelBtnButtonPressedEvent;
		OkBtn.OnClick += HandleOkBtnButtonPressedEvent;
		CancelBtn.OnClick += HandleCancelBtnButtonPressedEvent;
	}

	public override void AnimateOut(bool setInactive = false)
	{
		base.AnimateOut(setInactive);

		OkBtn.DeleteOnClickEvents();
		CancelBtn.DeleteOnClickEvents();
	}

	private void HandleOkBtnButtonPressedEvent()
	{
		if (_autoAnimateOut)
		{
			AnimateOut(true);
		}
	}

	private void HandleCancelBtnButtonPressedEvent()
	{
		// ShowNumButtons deactivates the cancel button when no cancel text was given, so a click
		// arriving while it is hidden is ignored.
		if (!CancelBtn.gameObject.activeSelf)
		{
			return;
		}

		if (_autoAnimateOut)
		{
			AnimateOut(true);
		}
	}

	#endregion

	/// <summary>
	/// Update the Dialog Box panel appearance
	/// </summary>
	public void UpdatePanel(string title, string dialogBoxText, string okBtnText = null, 
			string cancelBtnText = null, bool closePanelAfterClick = true, bool colorBtns = false)
    {
		_autoAnimateOut = closePanelAfterClick;

		// The height is estimated from the string passed in, before DialogBoxText.text is assigned
		// below, and it drives every vertical position and the background size. Example with a
		// title, both buttons and a 100-unit text: title y = 50 + 95 = 145, text y = 10, buttons y
		// = 10 - 100 - 50 = -140, background 300 + 100 + 160 = 560.
		float dialogBoxTextHeight = DialogBoxText.GetEstimatedMeshBoundsForString(dialogBoxText).size.y;
		float bgHeight = 0;

		//title update.
		if (title != null && title.Length > 0)
		{
			// Some weird rare case.
			TitleGO.SetActive(true);

			Title.text = title;
			Vector3 trans = TitleGO.transform.localPosition;
			// Half so that it animates from center.
			trans.y = dialogBoxTextHeight / 2;
			
			if (okBtnText != null || cancelBtnText != null)
			{
				trans.y += 95;
			}

			TitleGO.transform.localPosition = trans;

			//position the text box.
			trans = DialogBoxText.transform.localPosition;
			trans.y = 10;

			if (okBtnText == null && cancelBtnText == null)
			{
				trans.y -= 90;
			}

			DialogBoxText.transform.localPosition = trans;

			// will need manual corrections.
			bgHeight += 300 + dialogBoxTextHeight;
		}
		else
		{
			TitleGO.SetActive(false);

			//position the text box.
			Vector3 trans = DialogBoxText.transform.localPosition;

			// Without a title, the text sits at 0 when there are no buttons, or is raised to 75 to
			// leave room for buttons beneath it.
			if (okBtnText == null && cancelBtnText == null)
			{
				trans.y = 0;
			}
			else
			{
				trans.y = 75;
			}


			DialogBoxText.transform.localPosition = trans;

			bgHeight += 160 + dialogBoxTextHeight;
		}


		//dialog box text update.
		DialogBoxText.text = dialogBoxText;

		//ok button
		if (okBtnText != null)
		{
			OkayButtonText.text = okBtnText;
			Vector3 trans = OkBtn.transform.localPosition;
			// Reads the text y chosen in the title branches above, so those must run first; the
			// button sits 100 below the text's lower half.
			trans.y = DialogBoxText.transform.localPosition.y -100 - (dialogBoxTextHeight/2);
			OkBtn.transform.localPosition = trans;
		}

		//cancel button
		if (cancelBtnText != null)
		{
			CancelButtonText.text = cancelBtnText;
			Vector3 trans = CancelBtn.transform.localPosition;
			trans.y = DialogBoxText.transform.localPosition.y - 100 - (dialogBoxTextHeight / 2);
			CancelBtn.transform.localPosition = trans;
		}

		if (okBtnText != null || cancelBtnText != null)
		{
			bgHeight += 160;
		}

		Background.dimensions = new Vector2(950, bgHeight);

		// Backgrounds under 520 hide the decal; otherwise it is shifted by half the difference
		// from 560, so height 700 puts it at y = -70 and height 540 at y = 10.
		if (bgHeight < 520)
		{
			Decal.gameObject.SetActive(false);
		}
		else
		{
			Decal.gameObject.SetActive(true);
			Vector3 trans = Decal.transform.localPosition;
			trans.y = -(bgHeight - 560) / 2;
			Decal.transform.localPosition = trans;
		}

		// we might need to set the color of btns too.
		if (colorBtns)
		{
			OkBtnFrame.SetSprite("sliceSpriteButtonGreen");
			CancelBtnFrame.SetSprite("sliceSpriteButtonRed");
		}
		else
		{
			OkBtnFrame.SetSprite("sliceSpriteButtonOrange");
			// Copies the id just set on the OK frame, so both buttons share the orange frame.
			CancelBtnFrame.SetSprite(OkBtnFrame.spriteId);
		}

		ShowNumButtons(okBtnText != null, cancelBtnText != null);
    }

    /// <summary>
    /// Activates each button to match its flag, then centres a lone button or spreads a pair to x =
    /// -180 and 180; with neither flag it only hides both.
    /// </summary>
    private void ShowNumButtons(bool leftBtn, bool rightBtn)
    {
        OkBtn.gameObject.SetActive(leftBtn);
        CancelBtn.gameObject.SetActive(rightBtn);

        if (!(leftBtn || rightBtn))
        {
            return;
        }

        if (leftBtn && rightBtn)
        {
            // both
            Vector3 pos = OkBtn.transform.localPosition;
            pos.x = -180;
            OkBtn.transform.localPosition = pos;
            // The cancel button takes this copy of OK's position, so it also inherits OK's y and
            // z, which UpdatePanel set to the same y.
            pos.x = 180;
            CancelBtn.transform.localPosition = pos;
        }
        else if (leftBtn && !rightBtn)
        {
            Vector3 pos = OkBtn.transform.localPosition;
            pos.x = 0;
            OkBtn.transform.localPosition = pos;
        }
        else
        {
            Vector3 pos = CancelBtn.transform.localPosition;
            pos.x = 0;
            CancelBtn.transform.localPosition = pos;
        }
    }
}
