/*
 * Shows a boss warning: a dark overlay fades in, two sirens spin in opposite directions, two
 * warning texts slide in from opposite sides, and a boss label pops in with a shake before
 * everything fades and the node is hidden. The sequence lasts 0.3 + 1.7 + 0.5 = 2.5 s before
 * onComplete runs. The user's preferred language changes the warning texts' fade values and
 * whether they are faded out at the end.
 */
using System;
using UnityEngine;

public class UIBossWarningTitleAnimation : BaseTitleAnimation
{
	[SerializeField]
	private tk2dSprite _fader;

	[SerializeField]
	private GameObject _sirenGO;

	[SerializeField]
	private GameObject _siren2GO;

	[SerializeField]
	private tk2dTextMesh _warningTextMesh;

	[SerializeField]
	private tk2dTextMesh _warning2TextMesh;

	[SerializeField]
	private GameObject _bossTextMeshGO;

	[SerializeField]
	private AudioClip _activateAnimationAudio;

	public override Coroutine Activate(Action onComplete = null)
	{
		return StartCoroutine(ActivateCoroutine(onComplete));
	}

	private System.Collections.IEnumerator ActivateCoroutine(Action onComplete)
	{
		_activationNodeGO.SetActive(true);
		tk2dUIAudioManager.Instance.Play(_activateAnimationAudio);
		// The boss label is made transparent first so it stays unseen until its own fade-in after
		// 0.3 s.
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_bossTextMeshGO, 0f, 0f);
		_fader.color = Color.clear;
		Go.to(target: _fader, duration: 0.5f, config: new TweenConfig().addTweenProperty(new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(new Color(0f, 0f, 0f, 0.75f))).setEaseType(EaseType.QuadOut));
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_sirenGO, 0.5f, 0f, 0.5f);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_siren2GO, 0.5f, 0f, 0.5f);
		// Iterations of -1 make the spins loop with no end, so both tweens are kept in locals and
		// destroyed once the sequence ends.
		Tween rotateTween = Go.to(_sirenGO.transform, 2f, new TweenConfig().localEulerAngles(new Vector3(0f, 0f, 360f)).setIterations(-1));
		Tween rotateTween2 = Go.to(_siren2GO.transform, 2f, new TweenConfig().localEulerAngles(new Vector3(0f, 0f, -360f)).setIterations(-1));
		if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage == Language.Arabic)
		{
			SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_warningTextMesh.gameObject, 0.5f, 0f, 1f);
			// Go.from with a relative offset starts each text 840 units to one side and slides it
			// back to its placed position over 3 s; the first comes from the left, the second from
			// the right.
			Go.from(_warningTextMesh.transform, 3f, new TweenConfig().localPosition(new Vector3(-840f, 0f, 0f), isRelative: true));
			SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_warning2TextMesh.gameObject, 0.5f, 0f, 1f);
			Go.from(_warning2TextMesh.transform, 3f, new TweenConfig().localPosition(new Vector3(840f, 0f, 0f), isRelative: true));
		}
		else
		{
			SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_warningTextMesh.gameObject, 0.5f, 0f, 0.7f);
			Go.from(_warningTextMesh.transform, 3f, new TweenConfig().localPosition(new Vector3(-840f, 0f, 0f), isRelative: true));
			SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_warning2TextMesh.gameObject, 0.5f, 0f, 0.7f);
			Go.from(_warning2TextMesh.transform, 3f, new TweenConfig().localPosition(new Vector3(840f, 0f, 0f), isRelative: true));
		}
		yield return new WaitForSeconds(0.3f);
		_bossTextMeshGO.gameObject.SetActive(true);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_bossTextMeshGO, 0.3f, 0f, 1f);
		// The relative scale offset starts the label enlarged by 5 on x and y, and it shrinks to
		// its set size with a quick QuintOut ease.
		Go.from(_bossTextMeshGO.transform, 0.3f, new TweenConfig().scale(new Vector3(5f, 5f, 1f), isRelative: true).setEaseType(EaseType.QuintOut));
		Go.to(target: _bossTextMeshGO.transform, duration: 3f, config: new TweenConfig().shake(new Vector3(15f, 15f, 1f)));
		yield return new WaitForSeconds(1.7f);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_sirenGO.gameObject, 0.5f, 0f);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_siren2GO.gameObject, 0.5f, 0f);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_fader.gameObject, 0.5f, 0f);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_bossTextMeshGO, 0.5f, 0f);
		// For Arabic the warning texts are left out of this fade.
		if (SolvaraMonoSingleton<PersistentDataController>.Instance.User.PreferredLanguage != Language.Arabic)
		{
			SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_warningTextMesh.gameObject, 0.5f, 0f);
			SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(_warning2TextMesh.gameObject, 0.5f, 0f);
		}
		yield return new WaitForSeconds(0.5f);
		// The endless rotations end only here, before the node is hidden and onComplete runs.
		rotateTween.destroy();
		rotateTween2.destroy();
		_activationNodeGO.SetActive(false);
		if (onComplete != null)
		{
			onComplete();
		}
	}
}
