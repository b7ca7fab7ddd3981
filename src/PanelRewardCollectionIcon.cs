/*
 * Holds the sprite and quantity text for one reward slot in PanelRewardCollection.
 */
using UnityEngine;

public class PanelRewardCollectionIcon : SolvaraMonoBehaviour {

	public tk2dSprite Icon;
	public tk2dTextMesh QtyTextMesh;

}
