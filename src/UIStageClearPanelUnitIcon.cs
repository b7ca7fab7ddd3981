/*
 * Inspector-assigned sprite, text and smoke references for a stage-clear unit icon.
 */
using UnityEngine;

public class UIStageClearPanelUnitIcon : MonoBehaviour {
	public tk2dSprite Icon;
	public tk2dSprite Disk;
	public tk2dTextMesh LowerTextMesh;
	public ParticleSystem ParticleSmoke;
}
