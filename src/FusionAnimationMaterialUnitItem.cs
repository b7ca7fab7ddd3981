/*
 * Holds the unit sprite and flare sprite of one fusion material item.
 */
using UnityEngine;

public class FusionAnimationMaterialUnitItem : SolvaraMonoBehaviour {

    public tk2dSprite UnitSprite;
    public tk2dSprite Flare;
}
