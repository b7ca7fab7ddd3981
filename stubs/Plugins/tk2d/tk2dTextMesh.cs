// Stands in for 2D Toolkit's tk2dTextMesh, with the members this game's copy added (arabicColor, arabicColor2,
// doNotTranslate). Written from the game's calls. It keeps its text, colours and scale; nothing is drawn, and
// sizes are estimated from a fixed character cell. The shown text goes through the game's language pack, as the
// game's copy did.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class tk2dTextMesh : MonoBehaviour
{
	// The estimated size of one character at scale 1, in world units (pixels).
	const float CharWidth = 20f, LineHeight = 40f;

	string _text = "";
	public Color color = Color.white, color2 = Color.white;
	public Color arabicColor = Color.white, arabicColor2 = Color.white;
	public Vector3 scale = Vector3.one;
	public bool doNotTranslate;
	public tk2dFontData font;

	public string text { get { return _text; } set { _text = value ?? ""; } }

	// The game's classes, found by name once: the game is built after the plug-ins.
	static readonly Type Assets = Type.GetType("DynamicAssetsManager, Game"), Data = Type.GetType("PersistentDataController, Game");

	// What the mesh shows: the text through the game's loaded language pack unless doNotTranslate is set, in the font
	// that the game's DynamicAssetsManager.GetFontData picks for the language.
	public string shownText
	{
		get
		{
			object assets = Singleton(Assets), data = Singleton(Data);
			if (assets != null)
				font = (tk2dFontData)assets.GetType().GetMethod("GetFontData").Invoke(assets, new object[] { _text.All(c => char.IsDigit(c) || char.IsPunctuation(c) || char.IsWhiteSpace(c)), font });
			object pack = doNotTranslate || data == null ? null : data.GetType().GetProperty("LanguagePack").GetValue(data);
			return pack == null ? _text : (string)pack.GetType().GetMethod("Translate").Invoke(pack, new object[] { _text });
		}
	}

	// The game's singleton of that class, if there is one now (its Reference creates none).
	static object Singleton(Type type)
	{
		return type == null ? null : type.GetProperty("Reference", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).GetValue(null);
	}

	// The mesh is built from text, colours and scale when drawn; with nothing drawn there is nothing to rebuild.
	public void Commit() { }
	public void ForceBuild() { Commit(); }

	// The box the string would fill: its longest line by its number of lines, scaled, centred on the anchor.
	public Bounds GetEstimatedMeshBoundsForString(string str)
	{
		string[] lines = (str ?? "").Split('\n');
		int longest = 0;
		foreach (string line in lines) longest = Math.Max(longest, line.Length);
		return new Bounds(Vector3.zero, new Vector3(longest * CharWidth * scale.x, lines.Length * LineHeight * scale.y, 0f));
	}
}
