/*
 * Shows a stackable panel with sprites and particle effects for an evolved unit, and hands off to
 * the unit description panel when its background is tapped while input is enabled. AnimateIn
 * claims a slot in the shared StackablePanelStacks array, parents the panel to the camera's centre
 * anchor at a depth set by that slot, and starts the animation coroutine. AnimateOut releases the
 * slot, fades the panel out and parks it off screen.
 */
using System.Collections;
using UnityEngine;
public class EvolveAnimationPanel : StackablePanel<EvolveAnimationPanel>
{
	public tk2dUIItem BackgroundBtn;
	public tk2dSprite UnitSprite;
	public tk2dSprite AdditiveFlareSprite,AdditiveFlareSprite2;
	public tk2dSprite DiskSprite;
	public ParticleSystem EvolvingParticleSystem,AuraParticleSystem;
	public tk2dTextMesh SkillUpTextMesh,RarityTextMesh;
	public ParticleSystem RarityParticleSystem;

	[System.NonSerialized]
	public UserUnitData BaseFormUnitClone, EvolvedUnit;
	[System.NonSerialized]
	public int[] EvolveUnitsNum;
	bool _enableInput = false;
	bool _isInitialised = false;

	public override void AnimateIn (float offset = 0)
	{
		if(_isShowing)
			return;
		
		_isShowing = true;
		
		// Scans from the top slot down for an empty slot that is either index 0 or sits just above
		// a filled slot, which is the empty slot just above the highest filled one. With [A, B,
		// null, null] it takes index 2. If no slot qualifies, _stackId keeps its previous value.
		for(int stackId = StackablePanelStacks.Stacks.Length-1; stackId >= 0 ; stackId--)
		{
			if(StackablePanelStacks.Stacks[stackId] == null)
			{
				if(stackId == 0 || StackablePanelStacks.Stacks[stackId-1] != null)
				{
					_stackId = stackId;
					StackablePanelStacks.Stacks[stackId] = this;
					break;
				}
			}
		}
		
		transform.parent = SolvaraMonoSingleton<CameraAnchor>.Instance.CenterAnchor.transform;
		// Each higher slot sits 50 units further along negative z: slot 0 is at -500, slot 2 at
		// -600.
		transform.localPosition = new Vector3( 0, 0, -500 - _stackId * 50);
		
		// Handlers are subscribed only once, so repeated AnimateIn calls don't add duplicate click
		// handlers.
		if(!_isInitialised)
		{
			_isInitialised = true;
			BackgroundBtn.OnClick += ()=>
			{
				if(!_enableInput)
					return;

				// The description panel reads EvolvedUnit here, before AnimateOut below sets that
				// field to null.
				SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.DisplayMode = UnitDescriptionPanel.DisplayModeEnum.ShowUserUnit;
				SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.UserUnitToShow = EvolvedUnit;
				SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.AnimateIn();
				SolvaraMonoSingletonPanel<UnitDescriptionPanel>.Instance.BackBtnPanelToCall = SolvaraMonoSingletonPanel<UnitsInventoryPanel>.Instance;
				AnimateOut(true);
				AuraParticleSystem.Stop();
				RarityParticleSystem.Stop();
			};
		}

		StartCoroutine(AnimationCoroutine());
	}

	public override void AnimateOut (bool setInactive)
	{
		if(!_isShowing)
		{
			return;	
		}

		_isShowing = false;

		EvolvedUnit = null;
		if(_stackId >= 0) StackablePanelStacks.Stacks[_stackId] = null;
		_stackId = -1;
		transform.parent = null;

		var tweenFlow = new TweenFlow();
		tweenFlow.insert(0,SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_backgroundFader.gameObject,0.5f,0));
		tweenFlow.insert(0,SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(gameObject,0.5f,0));
		tweenFlow.play();
		tweenFlow.setOnCompleteHandler(obj => transform.localPosition = new Vector3(-2000,-2000,0));
	}

	IEnumerator AnimationCoroutine()
	{
		yield return null;
	}

	IEnumerator WaitForSecondsCoroutine(float duration)
	{
		float t = duration;
		
		while(t > 0)
		{
			t -= Time.deltaTime;
			yield return null;
		}
		
	}
}
