/*
 * Holds one mission row's text, icon and claim-button references, plus the mission last drawn into
 * the row.
 */
using UnityEngine;

public class MissionPanelScrollItem : SolvaraMonoBehaviour
{
	public tk2dTextMesh MissionTitle;
	public tk2dTextMesh MissionDescription;
	public tk2dSprite Icon;
	public tk2dTextMesh QtyTextMesh;
	public tk2dUIItem CollectBtn;
	public tk2dSlicedSprite CollectBtnSlicedSprite;
	public tk2dTextMesh CollectBtnTextmesh;
	public GameObject SpecialEventTitleGO;
		
	public MissionData AttachedMission { get; set; }
}
