/*
 * Shows the game-over title in two calls. Activate darkens the screen to 75% black and drops the
 * text from 840 units above with a bounce, calling onComplete after 2 s while leaving everything
 * on screen. Deactivate, called separately, clears the overlay, moves the text 840 units up and
 * hides the node after 1 s.
 */
using System;
using UnityEngine;

public class UIGameOverTitleAnimation : BaseTitleAnimation
{
	[SerializeField]
	private tk2dSprite _fader;

	[SerializeField]
	private Transform _textMeshTransform;

	[SerializeField]
	private tk2dTextMesh _textMesh;

	public override Coroutine Activate(Action onComplete = null)
	{
		return StartCoroutine(ActivateCoroutine(onComplete));
	}

	private System.Collections.IEnumerator ActivateCoroutine(Action onComplete)
	{
		_activationNodeGO.SetActive(true);
		_fader.color = Color.clear;
		Go.to(target: _fader, duration: 1.5f, config: new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0f, 0f, 0f, 0.75f))).setEaseType(EaseType.QuadOut));
		Go.from(target: _textMeshTransform, duration: 1.5f, config: new TweenConfig().localPosition(new Vector3(0f, 840f, 0f), isRelative: true).setEaseType(EaseType.BounceOut));
		// The 2 s wait covers the 1.5 s tweens; the node stays active until Deactivate is called.
		yield return new WaitForSeconds(2f);
		if (onComplete != null)
		{
			onComplete();
		}
	}

	public Coroutine Deactivate()
	{
		return StartCoroutine(DeactivateCoroutine());
	}

	private System.Collections.IEnumerator DeactivateCoroutine()
	{
		_fader.color = Color.clear;
		Go.to(target: _fader, duration: 0.5f, config: new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0f, 0f, 0f, 0f))).setEaseType(EaseType.QuadIn));
		Go.to(target: _textMeshTransform, duration: 0.5f, config: new TweenConfig().localPosition(new Vector3(0f, 840f, 0f), isRelative: true).setEaseType(EaseType.QuartOut));
		yield return new WaitForSeconds(1f);
		_activationNodeGO.SetActive(false);
	}
}
