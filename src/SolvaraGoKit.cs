using System;
using UnityEngine;

/// <summary>
/// GoKit tweens over every tk2d sprite and text mesh under a GameObject, returned as one playing
/// TweenFlow (which may also be inserted into another flow). onComplete runs when all are done;
/// a tween of no duration and no delay is applied at once.
/// </summary>
public static class SolvaraGoKit
{
	/// <summary>
	/// Fades every sprite and text mesh (both its colours) to the alpha, keeping their colours.
	/// </summary>
	public static TweenFlow TweenTk2dInstancesAlphaRecursively(this GameObject go, float duration, float alpha, Action<AbstractTween> onComplete = null, float delay = 0f, bool includeInactive = true, EaseType easeType = EaseType.Linear)
	{
		return TweenRecursively(go, new AlphaTweenProperty(alpha), new AlphaTweenProperty(alpha), duration, onComplete, delay, includeInactive, easeType);
	}

	/// <summary>
	/// Sets every sprite and text mesh to fromAlpha now, then fades them to toAlpha.
	/// </summary>
	public static TweenFlow TweenTk2dInstancesAlphaRecursively(this GameObject go, float duration, float fromAlpha, float toAlpha, Action<AbstractTween> onComplete = null, float delay = 0f, bool includeInactive = true, EaseType easeType = EaseType.Linear)
	{
		foreach (tk2dBaseSprite sprite in go.GetComponentsInChildren<tk2dBaseSprite>(includeInactive))
			AlphaTweenProperty.SetAlpha(sprite, fromAlpha);
		foreach (tk2dTextMesh textMesh in go.GetComponentsInChildren<tk2dTextMesh>(includeInactive))
			AlphaTweenProperty.SetAlpha(textMesh, fromAlpha);
		return TweenTk2dInstancesAlphaRecursively(go, duration, toAlpha, onComplete, delay, includeInactive, easeType);
	}

	/// <summary>
	/// Tweens every sprite's colour and every text mesh's two colours to the colour.
	/// </summary>
	public static TweenFlow TweenTk2dInstancesRecursively(this GameObject go, float duration, Color color, Action<AbstractTween> onComplete = null, float delay = 0f, bool includeInactive = true, EaseType easeType = EaseType.Linear)
	{
		return TweenRecursively(go, new SolvaraGoKitTk2dBaseSpriteColorTweenProperty(color), new SolvaraGoKitTk2dTextMeshColorTweenProperty(color, color), duration, onComplete, delay, includeInactive, easeType);
	}

	private static TweenFlow TweenRecursively(GameObject go, AbstractTweenProperty spriteProperty, AbstractTweenProperty textMeshProperty, float duration, Action<AbstractTween> onComplete, float delay, bool includeInactive, EaseType easeType)
	{
		TweenFlow flow = new TweenFlow();
		TweenConfig spriteConfig = new TweenConfig().addTweenProperty(spriteProperty).setEaseType(easeType);
		TweenConfig textMeshConfig = new TweenConfig().addTweenProperty(textMeshProperty).setEaseType(easeType);
		foreach (tk2dBaseSprite sprite in go.GetComponentsInChildren<tk2dBaseSprite>(includeInactive))
			flow.insert(delay, new Tween(sprite, duration, spriteConfig));
		foreach (tk2dTextMesh textMesh in go.GetComponentsInChildren<tk2dTextMesh>(includeInactive))
			flow.insert(delay, new Tween(textMesh, duration, textMeshConfig));
		if (onComplete != null)
			flow.setOnCompleteHandler(onComplete);
		flow.play();
		if (duration <= 0f && delay <= 0f)
			flow.complete();
		return flow;
	}

	/// <summary>
	/// The alpha of a tk2d sprite's colour, or of both colours of a text mesh.
	/// </summary>
	private sealed class AlphaTweenProperty : AbstractTweenProperty
	{
		private readonly float _alpha;
		private float _start, _end;

		public AlphaTweenProperty(float alpha)
		{
			_alpha = alpha;
		}

		public override bool validateTarget(object target)
		{
			return target is tk2dBaseSprite || target is tk2dTextMesh;
		}

		public override void prepareForUse()
		{
			object target = _ownerTween.target;
			_start = target is tk2dBaseSprite ? ((tk2dBaseSprite)target).color.a : ((tk2dTextMesh)target).color.a;
			_end = _alpha;
			swapForFrom(ref _start, ref _end);
		}

		public override void tick(float totalElapsedTime)
		{
			SetAlpha(_ownerTween.target, _start + (_end - _start) * easedFraction(totalElapsedTime));
		}

		public static void SetAlpha(object target, float alpha)
		{
			if (target is tk2dBaseSprite)
			{
				tk2dBaseSprite sprite = (tk2dBaseSprite)target;
				Color color = sprite.color;
				color.a = alpha;
				sprite.color = color;
				return;
			}
			tk2dTextMesh textMesh = (tk2dTextMesh)target;
			Color color1 = textMesh.color, color2 = textMesh.color2;
			color1.a = alpha;
			color2.a = alpha;
			textMesh.color = color1;
			textMesh.color2 = color2;
		}
	}
}
