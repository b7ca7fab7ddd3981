/*
 * Tip that shows the portraits of two fixed units, using each unit id as text for the sprite name.
 */
using UnityEngine;

public class SceneTransitionFuseAlikeElements : SceneTransitionTipsBase {
	
	public tk2dBaseSprite MainUnitSprite;
	public tk2dBaseSprite BudUnitSprite;
	
	public override void Initialise () {
		int mainUnitId = 128;
		int budUnitId = 173;
		
		tk2dSpriteCollectionData unitCollection = null;
		
		unitCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(mainUnitId);
		// Each sprite is set only when its portrait collection is found; otherwise that sprite
		// stays as it was.
		if(unitCollection != null) {
			MainUnitSprite.SetSprite(unitCollection, mainUnitId.ToString());
		}
		
		unitCollection = null;
		unitCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(budUnitId);
		if(unitCollection != null) {
			BudUnitSprite.SetSprite(unitCollection, budUnitId.ToString());
		}
	}
}
