/*
 * Plays the game-start title as one coroutine started from Activate. A flare slides in from a far
 * offset while fading to half alpha. Two title texts fade in while sliding toward their places
 * from opposite sides. After 1.5 seconds the titles and flare fade out over 0.5 seconds. The
 * activation node is then hidden before onComplete runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class UIStartGameTitleAnimation : BaseTitleAnimation {
	[SerializeField]
	tk2dSprite _flare;
	[SerializeField]
	tk2dTextMesh _titleTextMesh;
	[SerializeField]
	tk2dTextMesh _title2TextMesh;
	[SerializeField]
	AudioClip _activateAnimationAudio;

	public override Coroutine Activate (Action onComplete = null) {
		return StartCoroutine(ActivateCoroutine(onComplete));
	}

	IEnumerator ActivateCoroutine(Action onComplete) {
		_activationNodeGO.SetActive(true);
		tk2dUIAudioManager.Instance.Play(_activateAnimationAudio);

		_flare.color = new Color(1,1,1,0);
		Go.to(_flare, 1f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(1,1,1,0.5f))));
		// Go.from animates from the offset back to the current position; the 2 s slide equals 1.5
		// s + 0.5 s of waits, so it ends as the node is hidden.
		Go.from(_flare.transform, 2f, new TweenConfig().localPosition(new Vector3(-800, -800, 0), true).setEaseType(EaseType.QuadOut));

		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_titleTextMesh.gameObject, 0.5f, 0, 1, null, 0, true, EaseType.Linear);
		// The two titles slide in from +200 and -200 in x, so they converge from opposite sides.
		Go.from(_titleTextMesh.transform, 2f, new TweenConfig().localPosition(new Vector3(200, 0, 0), true).setEaseType(EaseType.QuadInOut));

		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_title2TextMesh.gameObject, 0.5f, 0, 1, null, 0, true, EaseType.Linear);
		Go.from(_title2TextMesh.transform, 2f, new TweenConfig().localPosition(new Vector3(-200, 0, 0), true).setEaseType(EaseType.QuadInOut));

		yield return new WaitForSeconds(1.5f);
	

		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_titleTextMesh.gameObject, 0.5f, 1, 0, null, 0, true, EaseType.Linear);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_title2TextMesh.gameObject, 0.5f, 1, 0, null, 0, true, EaseType.Linear);

		Go.to(_flare, 0.5f, new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(1,1,1,0))));

		yield return new WaitForSeconds(0.5f);
		
		// Hiding the node after the fade-outs leaves the title ready to replay on the next
		// Activate.
		_activationNodeGO.SetActive(false);

		if (onComplete != null) {
			onComplete();
		}
	}
}
