/*
 * Shows the enemy-turn title: the text fades in while sliding 100 units left into place, a second,
 * delayed fade takes it out again, and onComplete runs after 0.8 s. Unlike the other titles, it
 * never toggles the activation node.
 */
using System;
using UnityEngine;

public class UIEnemyTurnTitleAnimation : BaseTitleAnimation
{
	[SerializeField]
	private tk2dTextMesh _titleTextMesh;

	public override Coroutine Activate(Action onComplete = null)
	{
		return StartCoroutine(ActivateCoroutine(onComplete));
	}

	private System.Collections.IEnumerator ActivateCoroutine(Action onComplete)
	{
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_titleTextMesh.gameObject, 0.25f, 0f, 1f);
		Go.from(_titleTextMesh.transform, 0.8f, new TweenConfig().localPosition(new Vector3(100f, 0f, 0f), isRelative: true).setEaseType(EaseType.QuadOut));
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_titleTextMesh.gameObject, 0.1f, 1f, 0f, null, 0.7f);
		yield return new WaitForSeconds(0.8f);
		if (onComplete != null)
		{
			onComplete();
		}
	}
}
