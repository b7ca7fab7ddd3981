/*
 * Holds the references for one carousel item and provides a write-only Alpha. Alpha fades the icon
 * sprite, both colours of the count text and its backing sprite together, changing only their
 * alpha. SummonPanel sets it every frame from the item's distance to the centre.
 */
using UnityEngine;

public class SummonPanelSummonTypeScrollItem : SolvaraMonoBehaviour
{
    public tk2dUIItem Btn;
    public tk2dSprite IconSprite;
    public tk2dSprite IconTextSprite;
    public GameObject SummonCountNode;
    public tk2dSprite SummonCountBackingSprite;
    public tk2dTextMesh SummonCountTextMesh;

    public float Alpha
    {
        set
        {
            var color = IconSprite.color;
            color.a = value;
            IconSprite.color = color;
            color = SummonCountTextMesh.color;
            color.a = value;
            SummonCountTextMesh.color = color;
            color = SummonCountTextMesh.color2;
            color.a = value;
            SummonCountTextMesh.color2 = color;
            color = SummonCountBackingSprite.color;
            color.a = value;
            SummonCountBackingSprite.color = color;
        }
    }
}
