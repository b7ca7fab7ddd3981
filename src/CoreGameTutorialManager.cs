/*
 * When the static RunDemoGame flag is set before the scene loads, Awake swaps in the preset demo
 * stage and units, shows the tutorial panel, and keeps Team 1 alive. MaintainHPCoroutine raises
 * Team1CurHP back to 1 every frame. OnDestroy clears the flag so the next battle runs normally.
 */
using UnityEngine;
using System.Collections;

public class CoreGameTutorialManager : MonoBehaviour {
    public static bool RunDemoGame = false;
	
	
	
	
	private void Awake()
	{
		if (RunDemoGame)
		{
			Object panelGO = Resources.Load("tutorial/PanelCoreGameTutorial");
			GameObject panel = Instantiate(panelGO) as GameObject;
			panel.transform.localPosition = new Vector3(10000, 10000, 10000);//offscreen
			
			PresetStageSO presetSO = Resources.Load("tutorial/demoStageSetup") as PresetStageSO;
			CoreGameManager.Setup.StageData = presetSO.StageData;
			CoreGameManager.Setup.ChapterName = string.Empty;
			CoreGameManager.Setup.Team1StartingUnits = presetSO.UserUnits;
			CoreGameManager.Setup.TeamIdx = 1;
			CoreGameManager.Setup.PlayerIdx = 0;
			// A new int array is all zeros, so every demo unit belongs to player 0.
			CoreGameManager.Setup.Team1UnitsPlayerIdx = new int[CoreGameManager.Setup.Team1StartingUnits.Length];
			
			SolvaraMonoSingletonPanel<CoreGameTutorialPanel2>.Instance.AnimateIn(0f);
			
			StartCoroutine(MaintainHPCoroutine());
		}
	}



	
    void OnDestroy()
	{
		RunDemoGame = false;
	}
	
	
	
	
	IEnumerator MaintainHPCoroutine()
	{
		// Unity's null check on this ends the loop once the component is destroyed.
		while (this)
		{
			if (SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP < 1)
				SolvaraMonoSingleton<CoreGameManager>.Instance.Team1CurHP = 1;
			
			yield return null;
		}
	}
}
