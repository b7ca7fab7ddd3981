/*
 * Holds a row's button, icon and text references plus a room-name string, with no logic.
 */
using UnityEngine;

public class CoOpPanelRoomListScrollItem : SolvaraMonoBehaviour 
{
	public tk2dUIItem Btn;
	public tk2dSprite Icon;
	public tk2dTextMesh Username;
	public tk2dTextMesh StageName;
	public string AssociatedRoomName;
}
