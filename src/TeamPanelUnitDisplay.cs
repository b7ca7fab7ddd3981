using UnityEngine;

/// <summary>
/// A team unit's full-size portrait with its shadow, as on the home screen.
/// </summary>
public class TeamPanelUnitDisplay : SolvaraMonoBehaviour
{
	public Transform SpriteTransform;
	public tk2dSprite Sprite;
	public tk2dSprite Shadow;
}
