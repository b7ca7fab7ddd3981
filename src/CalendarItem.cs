using UnityEngine;

/// <summary>
/// One day cell of the login calendar; CalendarPanel fills it and marks it claimed.
/// </summary>
public class CalendarItem : SolvaraMonoBehaviour
{
	public tk2dSprite IconSprite;
	public tk2dTextMesh QtyTextMesh;
	public tk2dSprite Overlay;
	public tk2dTextMesh ClaimedTextMesh;
}
