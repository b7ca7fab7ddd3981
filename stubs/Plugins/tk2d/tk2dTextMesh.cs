// Stands in for 2D Toolkit's tk2dTextMesh, with the members this game's copy added (arabicColor, arabicColor2,
// doNotTranslate). Written from the game's calls. It keeps its text, colours and scale; nothing is drawn, and
// sizes are estimated from a fixed character cell.
using System;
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

	public string text { get { return _text; } set { _text = value ?? ""; } }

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
