using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Fades the screen to black over unscaled time, runs the callback (usually a scene switch)
/// while it is dark, then fades back in. Alpha is how dark the screen is now, 0 to 1.
/// </summary>
public class FadeCamera : MonoBehaviour
{
	private static FadeCamera _instance;

	public static float Alpha { get; private set; }

	public static void FadeOut(float duration, Action onFaded)
	{
		if (!_instance)
		{
			GameObject go = new GameObject("FadeCamera");
			DontDestroyOnLoad(go);
			_instance = go.AddComponent<FadeCamera>();
		}
		_instance.StartCoroutine(FadeOutAndInCoroutine(duration, onFaded));
	}

	private static IEnumerator FadeOutAndInCoroutine(float duration, Action onFaded)
	{
		yield return FadeCoroutine(1f, duration);
		if (onFaded != null)
			onFaded();
		yield return FadeCoroutine(0f, duration);
	}

	private static IEnumerator FadeCoroutine(float toAlpha, float duration)
	{
		float fromAlpha = Alpha;
		for (float t = 0f; t < duration; t += Time.unscaledDeltaTime)
		{
			Alpha = Mathf.Lerp(fromAlpha, toAlpha, t / duration);
			yield return null;
		}
		Alpha = toAlpha;
	}
}
