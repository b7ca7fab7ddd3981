/*
 * Plays a unit's special-skill title: the portrait flies in along a curve while the skill name
 * rises and shrinks into place, with particles tinted by the element, then both blow up and fade
 * before the node is hidden. UnitId, SkillTitle and Element must be set before Activate, since the
 * coroutine reads them directly. onComplete is invoked in both branches, so a caller waiting on it
 * is released even when no portrait exists.
 */
using System;
using UnityEngine;

public class UIActivateSSTitleAnimation : BaseTitleAnimation
{
	[SerializeField]
	private tk2dSprite Fader;

	[SerializeField]
	private ParticleSystem BgParticle;

	[SerializeField]
	private ParticleSystem UnitParticle;

	[SerializeField]
	private tk2dTextMesh SkillNameTextMesh;

	[SerializeField]
	private Transform UnitSpriteTransform;

	[SerializeField]
	private tk2dSprite UnitSprite;

	[SerializeField]
	private AudioClip _activateSSAudio;

	public int UnitId { get; set; }

	public string SkillTitle { get; set; }

	public ElementEnum Element { get; set; }

	public override Coroutine Activate(Action onComplete = null)
	{
		tk2dSpriteCollectionData portraitSpriteCollectionByUnit = SolvaraMonoSingleton<DynamicAssetsManager>.Instance.GetPortraitSpriteCollectionByUnit(UnitId);
		// Without a portrait collection nothing is shown; EmptyCoroutine waits one frame and then
		// invokes onComplete.
		if (portraitSpriteCollectionByUnit != null)
		{
			// The sprite inside the collection is named by the unit id as text, e.g. unit 105 uses
			// sprite "105".
			UnitSprite.SetSprite(portraitSpriteCollectionByUnit, UnitId.ToString());
			_activationNodeGO.SetActive(true);
			return StartCoroutine(PlayCoroutine(onComplete));
		}
		return StartCoroutine(EmptyCoroutine(onComplete));
	}

	private System.Collections.IEnumerator PlayCoroutine(Action onComplete)
	{
		// UI input stays off for the whole sequence and is turned back on only at the end of this
		// coroutine.
		tk2dUIManager.Instance.InputEnabled = false;
		tk2dUIAudioManager.Instance.FadeBgmForSeconds(3.7f, 0.3f);
		tk2dUIAudioManager.Instance.Play(_activateSSAudio);
		SkillNameTextMesh.text = SkillTitle;
		BgParticle.startColor = SolvaraColor.GetElementColor1(Element);
		BgParticle.Play();
		UnitParticle.startColor = SolvaraColor.GetElementColor2(Element);
		UnitParticle.Play();
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(SkillNameTextMesh.gameObject, 1f, 0f, 1f);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(Fader.gameObject, 0.5f, 0f, 0.5f);
		UnitSprite.color = Color.white;
		float localZ = base.transform.position.z;
		// Three-point spline: it enters from the upper right, sweeps left to x 540, then drops to
		// y 960, all at 52 less than this object's z.
		Vector3[] path = new Vector3[3]
		{
			new Vector3(1260f, 1820f, localZ - 52f),
			new Vector3(540f, 1820f, localZ - 52f),
			new Vector3(540f, 960f, localZ - 52f)
		};
		// Starting at zero scale lets the tween grow the portrait to full size while it travels
		// the path.
		UnitSpriteTransform.localScale = Vector3.zero;
		Go.to(target: UnitSpriteTransform, duration: 1f, config: new TweenConfig().positionPath(new GoSpline(path)).scale(Vector3.one).setEaseType(EaseType.ExpoOut));
		SkillNameTextMesh.transform.localPosition = new Vector3(540f, -260f, -51f);
		SkillNameTextMesh.transform.localScale = new Vector3(20f, 20f, 1f);
		Go.to(target: SkillNameTextMesh.transform, duration: 1f, config: new TweenConfig().localPosition(new Vector3(540f, 560f, -51f)).scale(Vector3.one).setEaseType(EaseType.ExpoOut));
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(SkillNameTextMesh.gameObject, 1f, 0f, 1f);
		// Stages run on fixed waits: 1 s entry, 0.7 s drift of 20 units down, then 0.51 s for the
		// 0.5 s blow-up and fade, about 2.21 s in total.
		yield return new WaitForSeconds(1f);
		Go.to(target: UnitSpriteTransform, duration: 0.7f, config: new TweenConfig().localPosition(new Vector3(0f, -20f), isRelative: true));
		yield return new WaitForSeconds(0.7f);
		UnitParticle.Stop();
		BgParticle.Stop();
		Go.to(target: SkillNameTextMesh.transform, duration: 0.5f, config: new TweenConfig().scale(new Vector3(20f, 20f, 1f)).setEaseType(EaseType.QuadOut));
		Go.to(target: UnitSpriteTransform, duration: 0.5f, config: new TweenConfig().scale(new Vector3(20f, 20f, 1f)).setEaseType(EaseType.QuadOut));
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(Fader.gameObject, 0.4f, 0f);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(SkillNameTextMesh.gameObject, 0.4f, 0f);
		SolvaraGoKit.TweenTk2dInstancesAlphaRecursively(UnitSprite.gameObject, 0.4f, 0f);
		yield return new WaitForSeconds(0.51f);
		tk2dUIManager.Instance.InputEnabled = true;
		_activationNodeGO.SetActive(false);
		if (onComplete != null)
		{
			onComplete();
		}
	}

	private System.Collections.IEnumerator EmptyCoroutine(Action onComplete)
	{
		yield return null;
		if (onComplete != null)
		{
			onComplete();
		}
	}
}
