/*
 * Plays the stage-clear title as one coroutine started from Activate. It shows the activation
 * node, plays a sound and resets the sunburst and text. It then starts parallel GoKit tweens: the
 * sunburst grows, tints and slowly spins while the text pops up in scale and fades in. After 1.5
 * seconds both fade out over one second, and onComplete runs one second later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class UIStageClearTitleAnimation : BaseTitleAnimation {
	[SerializeField]
	tk2dSprite _sunburstSprite;
	[SerializeField]
	tk2dTextMesh _textMesh;
	[SerializeField]
	ParticleSystem _starsPS;
	[SerializeField]
	AudioClip _activateAnimationAudio;

	public override Coroutine Activate (Action onComplete = null) {
		return StartCoroutine(AnimationCoroutine(onComplete));
	}

	IEnumerator AnimationCoroutine(Action onComplete) {
		_activationNodeGO.SetActive(true);
		tk2dUIAudioManager.Instance.Play(_activateAnimationAudio);

		_sunburstSprite.scale = Vector3.zero;
		_sunburstSprite.color = new Color(1,1,1,0);

		// Text starts at 0.3 scale so the ElasticOut tween to 1.7 overshoots visibly as it grows.
		_textMesh.scale = new Vector3(0.3f, 0.3f, 1f);
		Color color1 = _textMesh.color;
		Color color2 = _textMesh.color2;

		_starsPS.Play();

		// preset alpha
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_textMesh.gameObject, 0, 0, null, 0, true, EaseType.Linear);
		// The sunburst grows from zero to 5x over 0.7 s and reaches half-alpha pale yellow within
		// 0.3 s; the 8 s spin keeps turning after the coroutine ends.
		Go.to(_sunburstSprite, 0.7f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteScaleTweenProperty(new Vector3(5,5,1))).setEaseType(EaseType.QuadOut));
		Go.to(_sunburstSprite, 0.3f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(1,1,0.7f, 0.5f))));
		Go.to(_sunburstSprite.transform, 8f, new TweenConfig().localEulerAngles(new Vector3(0,0,-360), false));
		Go.to(_textMesh, 0.7f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dTextMeshScaleTweenProperty(new Vector3(1.7f, 1.7f, 1f))).setEaseType(EaseType.ElasticOut));
		Go.to(_textMesh, 0.7f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dTextMeshColorTweenProperty(color1, color2)));

		// Color is a struct, so the tween above already holds its own target copies; zeroing these
		// copies only makes the text's current colours transparent, leaving the tween to raise
		// them back.
		color1.a = 0f;
		color2.a = 0f;
		_textMesh.color = color1;
		_textMesh.color2 = color2;

		yield return new WaitForSeconds(1.5f);

		// Both elements fade to alpha 0 over one second, and the wait below matches that fade
		// before onComplete runs.
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_sunburstSprite.gameObject, 1, 0, null, 0, true, EaseType.Linear);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_textMesh.gameObject, 1, 0, null, 0, true, EaseType.Linear);

		yield return new WaitForSeconds(1);
		
		if (onComplete != null) {
			onComplete();
		}
	}
}
