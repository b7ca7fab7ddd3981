// Stands in for GoKit's EaseType and its easing equations, with the Exponential and Quadratic easing classes the
// game calls directly. Every function is f(t, b, c, d): the value at time t of a change from b by c over d seconds.
using System;
using UnityEngine;

public enum EaseType
{
	Linear, SineInOut, QuadIn, QuadOut, QuadInOut, CubicIn, CubicOut, CubicInOut, QuartIn, QuartOut,
	QuintIn, QuintOut, QuintInOut, ExpoIn, ExpoOut, CircIn, BackOut, BounceOut, ElasticOut, Punch
}

public static class Exponential
{
	public static float EaseIn(float t, float b, float c, float d) { return t <= 0f ? b : c * Mathf.Pow(2f, 10f * (t / d - 1f)) + b; }
	public static float EaseOut(float t, float b, float c, float d) { return t >= d ? b + c : c * (1f - Mathf.Pow(2f, -10f * t / d)) + b; }
}

public static class Quadratic
{
	public static float EaseOut(float t, float b, float c, float d) { return GoEasing.power(t / d, 2, 1) * c + b; }
}

static class GoEasing
{
	internal static Func<float, float, float, float, float> get(EaseType type)
	{
		switch (type)
		{
			case EaseType.QuadIn: return powerOf(2, 0);
			case EaseType.QuadOut: return Quadratic.EaseOut;
			case EaseType.QuadInOut: return powerOf(2, 2);
			case EaseType.CubicIn: return powerOf(3, 0);
			case EaseType.CubicOut: return powerOf(3, 1);
			case EaseType.CubicInOut: return powerOf(3, 2);
			case EaseType.QuartIn: return powerOf(4, 0);
			case EaseType.QuartOut: return powerOf(4, 1);
			case EaseType.QuintIn: return powerOf(5, 0);
			case EaseType.QuintOut: return powerOf(5, 1);
			case EaseType.QuintInOut: return powerOf(5, 2);
			case EaseType.ExpoIn: return Exponential.EaseIn;
			case EaseType.ExpoOut: return Exponential.EaseOut;
			case EaseType.SineInOut: return (t, b, c, d) => -c / 2f * (Mathf.Cos(Mathf.PI * t / d) - 1f) + b;
			case EaseType.CircIn: return (t, b, c, d) => { float p = t / d; return -c * (Mathf.Sqrt(1f - p * p) - 1f) + b; };
			case EaseType.BackOut: return (t, b, c, d) => { float p = t / d - 1f, s = 1.70158f; return c * (p * p * ((s + 1f) * p + s) + 1f) + b; };
			case EaseType.BounceOut: return (t, b, c, d) => c * bounce(t / d) + b;
			case EaseType.ElasticOut: return (t, b, c, d) =>
			{
				float p = t / d;
				if (p <= 0f || p >= 1f) return b + (p <= 0f ? 0f : c);
				return c * Mathf.Pow(2f, -10f * p) * Mathf.Sin((p - 0.075f) * 2f * Mathf.PI / 0.3f) + c + b;
			};
			// Out to the full change quickly, then swings back and forth to rest where it began.
			case EaseType.Punch: return (t, b, c, d) => { float p = t / d; return p >= 1f ? b : c * Mathf.Sin(p * Mathf.PI * 4f) * (1f - p) * 1.1f + b; };
			default: return (t, b, c, d) => c * t / d + b;
		}
	}

	static Func<float, float, float, float, float> powerOf(int n, int mode) { return (t, b, c, d) => power(t / d, n, mode) * c + b; }

	// p^n eased in (mode 0), out (1) or in-out (2).
	internal static float power(float p, int n, int mode)
	{
		if (mode == 0) return Mathf.Pow(p, n);
		if (mode == 1) return 1f - Mathf.Pow(1f - p, n);
		return p < 0.5f ? Mathf.Pow(2f * p, n) / 2f : 1f - Mathf.Pow(2f - 2f * p, n) / 2f;
	}

	static float bounce(float p)
	{
		if (p < 1f / 2.75f) return 7.5625f * p * p;
		if (p < 2f / 2.75f) { p -= 1.5f / 2.75f; return 7.5625f * p * p + 0.75f; }
		if (p < 2.5f / 2.75f) { p -= 2.25f / 2.75f; return 7.5625f * p * p + 0.9375f; }
		p -= 2.625f / 2.75f;
		return 7.5625f * p * p + 0.984375f;
	}
}
