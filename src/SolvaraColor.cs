using UnityEngine;

/// <summary>
/// The game's palette. Text toasts use a pair (1 for the face, 2 for the gradient's lower edge);
/// ElementColor1/2 are indexed by (int)ElementEnum (Fire, Water, Nature, Light, Dark) and
/// PlayersColor by player index.
/// </summary>
public static class SolvaraColor
{
	public static readonly Color Transparent = new Color(1f, 1f, 1f, 0f);
	public static readonly Color Red = new Color(1f, 0.25f, 0.2f);
	public static readonly Color Green = new Color(0.3f, 0.9f, 0.3f);
	public static readonly Color Yellow = new Color(1f, 0.9f, 0.2f);

	public static readonly Color Fire1 = new Color(1f, 0.6f, 0.2f);
	public static readonly Color Water1 = new Color(0.4f, 0.8f, 1f);
	public static readonly Color Water2 = new Color(0.1f, 0.4f, 0.9f);
	public static readonly Color Grass1 = new Color(0.7f, 1f, 0.4f);
	public static readonly Color Dark1 = new Color(0.8f, 0.5f, 1f);
	public static readonly Color Dark2 = new Color(0.4f, 0.1f, 0.6f);

	public static readonly Color[] ElementColor1 = new Color[] { Fire1, Water1, Grass1, new Color(1f, 1f, 0.6f), Dark1 };
	public static readonly Color[] ElementColor2 = new Color[] { new Color(0.9f, 0.2f, 0.1f), Water2, new Color(0.2f, 0.6f, 0.1f), new Color(1f, 0.7f, 0.1f), Dark2 };

	public static readonly Color Critical1 = new Color(1f, 1f, 0.4f);
	public static readonly Color Critical2 = new Color(1f, 0.4f, 0f);
	public static readonly Color Weakness1 = new Color(1f, 0.8f, 0.8f);
	public static readonly Color Weakness2 = new Color(0.9f, 0.1f, 0.1f);
	public static readonly Color Reflect1 = new Color(0.9f, 0.9f, 1f);
	public static readonly Color Reflect2 = new Color(0.5f, 0.5f, 0.8f);

	/// <summary>
	/// One colour for each player of a co-op room (up to five).
	/// </summary>
	public static readonly Color[] PlayersColor = new Color[] { new Color(0.3f, 0.8f, 1f), new Color(1f, 0.5f, 0.3f), new Color(0.5f, 1f, 0.4f), new Color(1f, 0.9f, 0.3f), new Color(0.9f, 0.5f, 1f) };

	public static Color GetElementColor1(ElementEnum element)
	{
		return ElementColor1[(int)element];
	}

	public static Color GetElementColor2(ElementEnum element)
	{
		return ElementColor2[(int)element];
	}
}
