/*
 * Shows the player-turn title: two title texts slide in from opposite sides while fading in, and
 * in co-op mode a third text names the player whose units are now active. The sequence takes 0.4 +
 * 0.2 = 0.6 s before the node is hidden and onComplete runs.
 */
using System;
using UnityEngine;

public class UIPlayerTurnTitleAnimation : BaseTitleAnimation
{
	[SerializeField]
	private tk2dTextMesh _titleTextMesh;

	[SerializeField]
	private tk2dTextMesh _title2TextMesh;

	[SerializeField]
	private tk2dTextMesh _nameTextMesh;

	[SerializeField]
	private AudioClip _activateAnimationAudio;

	public override Coroutine Activate(Action onComplete = null)
	{
		return StartCoroutine(ActivateCoroutine(onComplete));
	}

	private System.Collections.IEnumerator ActivateCoroutine(Action onComplete)
	{
		// Unity's bool conversion skips the name logic when no name text is assigned; the same
		// check guards the name tweens below.
		if ((bool)_nameTextMesh)
		{
			if (CoreGameManager.Setup.GameMode == GameModeEnum.Coop)
			{
				_nameTextMesh.gameObject.SetActive(value: true);
				// Picks the co-op name by the index of the owner of the currently active units.
				_nameTextMesh.text = CoreGameManager.Setup.CoopPlayerNames[Mathf.Clamp(SolvaraMonoSingleton<CoreGameManager>.Instance.CurActivePlayerUnitOwnerIdx, 0, CoreGameManager.Setup.CoopPlayerNames.Count)];
			}
			else
			{
				// Outside co-op the name text is hidden, so only the two titles show.
				_nameTextMesh.gameObject.SetActive(value: false);
			}
		}
		_activationNodeGO.SetActive(true);
		tk2dUIAudioManager.Instance.Play(_activateAnimationAudio);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_titleTextMesh.gameObject, 0.4f, 0f, 1f, null, 0f, true, EaseType.CubicOut);
		// These offsets start the first title 150 left and 15 up and the second 150 right and 15
		// down, and both ease back to their placed positions.
		Go.from(_titleTextMesh.transform, 0.6f, new TweenConfig().localPosition(new Vector3(-150f, 15f, 0f), isRelative: true).setEaseType(EaseType.QuadOut));
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_title2TextMesh.gameObject, 0.4f, 0f, 1f, null, 0f, true, EaseType.CubicOut);
		Go.from(_title2TextMesh.transform, 0.6f, new TweenConfig().localPosition(new Vector3(150f, -15f, 0f), isRelative: true).setEaseType(EaseType.QuadOut));
		if ((bool)_nameTextMesh && CoreGameManager.Setup.GameMode == GameModeEnum.Coop)
		{
			SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_nameTextMesh.gameObject, 0.2f, 0f, 1f, null, 0f, true, EaseType.CubicOut);
			Go.from(_nameTextMesh.transform, 0.6f, new TweenConfig().localPosition(new Vector3(25f, 5f, 0f), isRelative: true).setEaseType(EaseType.QuadOut));
		}
		// The titles hold for 0.4 s and then fade over 0.2 s; the name fades faster, in 0.1 s.
		yield return new WaitForSeconds(0.4f);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_titleTextMesh.gameObject, 0.2f, 1f, 0f);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_title2TextMesh.gameObject, 0.2f, 1f, 0f);
		if ((bool)_nameTextMesh && CoreGameManager.Setup.GameMode == GameModeEnum.Coop)
		{
			SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_nameTextMesh.gameObject, 0.1f, 1f, 0f);
		}
		yield return new WaitForSeconds(0.2f);
		_activationNodeGO.SetActive(false);
		if (onComplete != null)
		{
			onComplete();
		}
	}
}
