/*
 * Holds the button and icon sprite of one carousel item; HomePanel wires both.
 */
using UnityEngine;

public class HomePanelGameModeScrollItem : SolvaraMonoBehaviour 
{
	public tk2dUIItem Btn;
	public tk2dSprite IconSprite;
}
