/*
 * Puts four fixed unit numbers' portraits into UnitSprites in order. The collection looked up for
 * the first unit is used for all four, so UnitSprites needs at least four entries.
 */
using UnityEngine;

public class ScreenTransitionSparks : SceneTransitionTipsBase 
{
    public tk2dBaseSprite[] UnitSprites;


	public override void Initialise() {
        int[] monsterFeatureUnits = new int[] { 146, 149, 152, 158 };

        tk2dSpriteCollectionData portraitData = null;
        portraitData = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(monsterFeatureUnits[0]);

        for (int i = 0; i < monsterFeatureUnits.Length; i++)
        {
            if (portraitData != null)
            {
                this.UnitSprites[i].SetSprite(portraitData, monsterFeatureUnits[i].ToString());
            }
        }   
    }
}
