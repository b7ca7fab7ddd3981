/*
 * Holds an icon sprite and a description text mesh, assigned in the inspector.
 */
using UnityEngine;

public class ShopPackageItem : SolvaraMonoBehaviour
{
    public tk2dSprite IconSprite;
    public tk2dTextMesh DescriptionTextMesh;
}
