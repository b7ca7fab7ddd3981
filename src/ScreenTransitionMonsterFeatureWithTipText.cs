/*
 * Features one unit number, drawn at random from a fixed list, showing its portrait, name and a
 * particle effect. All three are set only when a portrait collection for that unit is found.
 */
using UnityEngine;

public class ScreenTransitionMonsterFeatureWithTipText : SceneTransitionTipsBase
{
    public tk2dTextMesh TitleText;
    public tk2dBaseSprite UnitSprite;
    public ParticleSystem ParticalSystem;

	public override void Initialise() {
        int[] monsterFeatureUnits = new int[] { 24, 28, 32, 36, 40, 43, 46, 49, 52, 55, 118, 121, 124, 127, 130, 133, 136, 139, 142, 145 };
        // The upper bound is exclusive, so every entry in the list can be drawn.
        int selectedUnitId = monsterFeatureUnits[UnityEngine.Random.Range(0, monsterFeatureUnits.Length)];

        tk2dSpriteCollectionData portraitData = null;
        portraitData = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(selectedUnitId);
        if (portraitData != null)
        {
            this.TitleText.text = SolvaraMonoSingleton<UnitDataService>.Instance.GetLocalGameUnitData(selectedUnitId).Name;
            this.UnitSprite.SetSprite(portraitData, selectedUnitId.ToString());
            this.ParticalSystem.Play();
        }

        
    }
}
