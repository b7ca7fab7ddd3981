/*
 * Holds inspector-assigned button, sprite and text-mesh references for one player row, with no
 * logic.
 */
using UnityEngine;

public class CoOpPanelJoinedRoomPlayerScrollItem : SolvaraMonoBehaviour 
{
	public tk2dUIItem UnitBtn;
	public tk2dUIItem PlayerBtn;
	public tk2dSprite Icon;
	public tk2dTextMesh PlayerCountTextMesh;
	public tk2dTextMesh UnitLvlTextMesh;
	public tk2dTextMesh UsernameTextMesh;
}
