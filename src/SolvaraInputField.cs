using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Input field that hands out the on-screen keyboard it opened, so the chat can read the typed text
/// straight from it on devices with one.
/// </summary>
public class SolvaraInputField : InputField
{
	public TouchScreenKeyboard Keyboard
	{
		get { return m_Keyboard; }
	}
}
