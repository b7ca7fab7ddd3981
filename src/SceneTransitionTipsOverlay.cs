/*
 * Loading overlay shown between scenes. AnimateIn takes a slot in the shared panel stack, moves in
 * front, fades in the background, shows a unit disc, and starts two coroutines. One coroutine
 * instantiates a tip halfway through the fade. The other waits for AllowSceneChange, loads
 * SceneToLoad with activation held back, waits for both progress and a minimum display time,
 * optionally waits for a tap, and activates the scene after a camera fade-out. SceneToLoad must be
 * set by the time AllowSceneChange is true. AnimateOut frees the slot, parks the overlay, stops
 * both coroutines and destroys the tip.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine;
using Prime31;

public class SceneTransitionTipsOverlay : StackablePanel<SceneTransitionTipsOverlay> {
	/// <summary>
	/// Shared by all instances. It is seeded from the server timestamp on the first AnimateIn so
	/// the first tip varies, then advanced once per tip shown.
	/// </summary>
	private static int _indexer = -1;
	
	[NonSerialized] public string SceneToLoad;
	[NonSerialized] public bool AllowSceneChange = true;
	[NonSerialized] public bool AllowPause = true;
	[NonSerialized] public float FadeInTime = 1.5f;
	
	[SerializeField] private GameObject[] _tipPrefabs;
	[SerializeField] private tk2dUIItem _continueBtn;
	[SerializeField] private Transform _tipsDisplayRootTransform;
	[SerializeField] private ParticleSystem _highlightReadyPS;
	[SerializeField] private tk2dTextMesh _indicatorText;
	[SerializeField] private tk2dTextMesh _readyText;
	[SerializeField] private tk2dSprite _unitSprite;
	[SerializeField] private AudioClip _readySfx;
	
	private TweenFlow _faderTween;
	private GameObject _instantiatedGO;
	
	public override void AnimateIn(float offset = 0) {
		// A repeated AnimateIn while showing is ignored, so the coroutines never run twice.
		if(_isShowing) {
			return;
		}
		else {
			_isShowing = true;
		}
		
		if(_indexer < 0) {
			_indexer = SolvaraMonoSingleton<GeneralService>.Instance.ServerTimestamp;
		}
		
		float zOffset = 0f;
		// Searches from the top for the first empty slot that is slot 0 or sits directly above a
		// filled one, and takes the z of the panel below it.
		for(int i = StackablePanelStacks.Stacks.Length - 1 ; i >= 0 ; i--) {
			if(StackablePanelStacks.Stacks[i] == null) {
				if(i == 0 || StackablePanelStacks.Stacks[i-1] != null) {
					_stackId = i;
					StackablePanelStacks.Stacks[_stackId] = this;
					
					if(_stackId - 1 >= 0) {
						zOffset = StackablePanelStacks.Stacks[_stackId-1].transform.localPosition.z;
					}
					
					break;
				}
			}
		}
		if(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel != null) {
			zOffset = Mathf.Min(NonStackablePanelCurrentDisplay.CurrentDisplayedPanel.transform.localPosition.z, zOffset);
		}
		// The base z is never nearer than -500. The final z drops 50 per stack level: slot 2 over
		// a base of -500 gives -650.
		if(zOffset > -500f) {
			zOffset = -500f;
		}
		
		if(_animateTween != null && _animateTween.state == TweenState.Running) {
			_animateTween.destroy();
		}
		
		transform.parent = SolvaraMonoSingleton<CameraAnchor>.Instance.CenterAnchor.transform;
		transform.localPosition = new Vector3(0, 0, zOffset - (_stackId+1)*50 + offset);
		
		_readyText.gameObject.SetActive(false);
		
		// A running fade is completed first so two fades never compete over the same alpha.
		if(_faderTween != null
		&& _faderTween.state == TweenState.Running) {
			_faderTween.complete();
		}
		
		_faderTween = SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_backgroundFader.gameObject, FadeInTime, 0f, 1f);
		
		StartCoroutine(WaitForGoAheadCoroutine());
		StartCoroutine(WaitAndShowTipsCoroutine());
		
		{
			// The unit disc follows the clock: at time 37.4 with a maximum of 10, unit 7 is shown.
			int unitNum = (int) (Time.time % LoadSpinnerDialogPanel.MaxUnitNumShown);
			tk2dSpriteCollectionData unitDiscsCollection = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetDiscsSpriteCollectionByUnit(unitNum);
			_unitSprite.SetSprite(unitDiscsCollection, unitNum.ToString());
		}
	}

	public override void AnimateOut(bool setInactive = false) {
		if(!_isShowing) {
			return;
		}
		else {
			_isShowing = false;
		}
		
		// The guard prevents indexing the stack with -1 when no slot was taken.
		if(_stackId >= 0) StackablePanelStacks.Stacks[_stackId] = null;
		_stackId = -1;
		
		transform.parent = null;
		transform.localPosition = new Vector3(-2000f, -2000f, 0f);
		
		_highlightReadyPS.Stop();
		
		StopAllCoroutines();
		Destroy(_instantiatedGO);
		
		if(_faderTween != null
		   && _faderTween.state == TweenState.Running) {
			_faderTween.complete();
		}
		
		_faderTween = SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_backgroundFader.gameObject, 0f, 0f);
	}
	
	IEnumerator WaitAndShowTipsCoroutine() {
		yield return new WaitForSeconds(FadeInTime*0.5f);
		
		// The tip is picked by cycling through the prefabs: an index of 1003 with 4 prefabs picks
		// prefab 3.
		_instantiatedGO = Instantiate(_tipPrefabs[_indexer%_tipPrefabs.Length]) as GameObject;
		_indexer++;
		
		_instantiatedGO.transform.parent = _tipsDisplayRootTransform;
		_instantiatedGO.transform.localPosition = Vector3.zero;
		
		SceneTransitionTipsBase tip = _instantiatedGO.GetComponent<SceneTransitionTipsBase>();
		// Prefabs without a SceneTransitionTipsBase are shown as they are, with no initialisation.
		if(tip != null) {
			tip.Initialise();
		}
	}
	
	IEnumerator WaitForGoAheadCoroutine() {
		float startTime = Time.realtimeSinceStartup;
		
		while(!AllowSceneChange) {
			// The phase advances every 0.4 s through four states, giving the animated dots; at 1.3
			// s it is 3, which shows "Loading...".
			int phase = (int) (Time.realtimeSinceStartup * 2.5f) % 4;
			if(phase == 0) {
				_indicatorText.text = "Loading";
			}
			else if(phase == 1) {
				_indicatorText.text = "Loading.";
			}
			else if(phase == 2) {
				_indicatorText.text = "Loading..";
			}
			else {
				_indicatorText.text = "Loading...";
			}
			
			yield return null;
		}
		
		AsyncOperation asyncOp = Application.LoadLevelAsync(SceneToLoad);
		// With activation disallowed, Unity holds progress at about 0.9, which is why the wait
		// threshold is 0.85 rather than 1.
		asyncOp.allowSceneActivation = false;
		// The overlay also stays at least FadeInTime + 1.5 s from the start of this coroutine: 3 s
		// with the default fade.
		while(asyncOp.progress < 0.85f || Time.realtimeSinceStartup - startTime < FadeInTime + 1.5f) {
			int phase = (int) (Time.realtimeSinceStartup * 2.5f) % 4;
			if(phase == 0) {
				_indicatorText.text = "Loading";
			}
			else if(phase == 1) {
				_indicatorText.text = "Loading.";
			}
			else if(phase == 2) {
				_indicatorText.text = "Loading..";
			}
			else {
				_indicatorText.text = "Loading...";
			}
			
			yield return null;
		}
		
		if(AllowPause) {
			_readyText.gameObject.SetActive(true);
			_highlightReadyPS.Play();
			_indicatorText.gameObject.SetActive(false);
			_indicatorText.text = "Tap to Continue";
			tk2dUIAudioManager.Instance.Play(_readySfx);
			// The wait is for a press and then a release, so the scene switches only after the
			// finger lifts.
			while(!_continueBtn.IsPressed) {
				yield return null;
			}
			
			while(_continueBtn.IsPressed) {
				yield return null;
			}
		}
		
		// The scene is activated only when the 0.1 s fade-out completes.
		FadeCamera.FadeOut(0.1f, () => {
			asyncOp.allowSceneActivation = true;
		});
	}
}
