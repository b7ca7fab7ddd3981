/*
 * Shows "Wave N/M" built from WaveNumber and TotalWaves, so both must be set before Activate; for
 * example, 3 and 10 give "Wave 3/10". The text fades in while sliding 50 units down, begins fading
 * out after 1 s, and the node is hidden at 2.5 s.
 */
using System;
using UnityEngine;

public class UINextWaveTitleAnimation : BaseTitleAnimation
{
	[SerializeField]
	private tk2dTextMesh _textMesh;

	[SerializeField]
	private AudioClip _activateAnimationAudio;

	public int WaveNumber { get; set; }

	public int TotalWaves { get; set; }

	public override Coroutine Activate(Action onComplete = null)
	{
		return StartCoroutine(ActivateCoroutine(onComplete));
	}

	private System.Collections.IEnumerator ActivateCoroutine(Action onComplete)
	{
		_activationNodeGO.SetActive(true);
		tk2dUIAudioManager.Instance.Play(_activateAnimationAudio);
		_textMesh.text = $"Wave {WaveNumber}/{TotalWaves}";
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_textMesh.gameObject, 0.5f, 0f, 1f);
		Go.from(_textMesh.transform, 1.5f, new TweenConfig().localPosition(new Vector3(0f, 50f, 0f), isRelative: true).setEaseType(EaseType.QuadInOut));
		yield return new WaitForSeconds(1f);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_textMesh.gameObject, 0.5f, 1f, 0f);
		yield return new WaitForSeconds(1.5f);
		_activationNodeGO.SetActive(false);
		if (onComplete != null)
		{
			onComplete();
		}
	}
}
