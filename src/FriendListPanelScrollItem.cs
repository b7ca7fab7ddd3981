using UnityEngine;

/// <summary>
/// One row of the friend list; AttachedFriend is the friend (or request, or helper) it shows.
/// </summary>
public class FriendListPanelScrollItem : SolvaraMonoBehaviour
{
	public tk2dUIItem MainBtn;
	public tk2dTextMesh NameTextMesh;
	public tk2dTextMesh LevelTextMesh;
	public TeamPanelUnitIcon LeaderIcon;
	public tk2dUIItem AcceptBtn;
	public tk2dUIItem DeclineBtn;

	public FriendData AttachedFriend { get; set; }
}
