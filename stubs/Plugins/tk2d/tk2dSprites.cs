// Stands in for 2D Toolkit's sprites and their data: tk2dBaseSprite, tk2dSprite, tk2dSlicedSprite,
// tk2dSpriteCollectionData, tk2dSpriteDefinition, tk2dFontData and tk2dSystem. Written from the game's calls.
// The art is blank: a collection knows every sprite name it is asked for (one name table for all collections,
// so a sprite id means the same name everywhere) and describes each as a blank 100 x 100 image.
// Sprites keep their collection, sprite name/id, colour, scale and flips; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;

public class tk2dSpriteCollectionData : ScriptableObject
{
	static readonly List<tk2dSpriteDefinition> _definitions = new List<tk2dSpriteDefinition> { new tk2dSpriteDefinition("") };
	static readonly Dictionary<string, int> _ids = new Dictionary<string, int> { { "", 0 } };

	public int GetSpriteIdByName(string name) { return idOf(name); }

	public tk2dSpriteDefinition GetSpriteDefinition(string name) { return _definitions[idOf(name)]; }

	internal static int idOf(string name)
	{
		name = name ?? "";
		int id;
		if (_ids.TryGetValue(name, out id)) return id;
		_ids[name] = id = _definitions.Count;
		_definitions.Add(new tk2dSpriteDefinition(name));
		return id;
	}

	// An id that no name was given (e.g. from serialized data) stands for the sprite named after the number.
	internal static tk2dSpriteDefinition definition(int id)
	{
		return id >= 0 && id < _definitions.Count ? _definitions[id] : _definitions[idOf(id.ToString())];
	}
}

public class tk2dSpriteDefinition
{
	public string name;
	// [0] centre, [1] size of the sprite's mesh; the untrimmed size is the same for blank art.
	public Vector3[] boundsData, untrimmedBoundsData;

	public tk2dSpriteDefinition(string name)
	{
		this.name = name;
		boundsData = new[] { Vector3.zero, new Vector3(100f, 100f, 0f) };
		untrimmedBoundsData = new[] { Vector3.zero, new Vector3(100f, 100f, 0f) };
	}

	public Bounds GetBounds() { return new Bounds(boundsData[0], boundsData[1]); }
}

public class tk2dFontData : ScriptableObject { }

public static class tk2dSystem
{
	static readonly Dictionary<string, ScriptableObject> _loaded = new Dictionary<string, ScriptableObject>();

	// A blank asset of that name, the same one each time it is asked for.
	public static T LoadResourceByName<T>(string name) where T : ScriptableObject
	{
		ScriptableObject asset;
		if (!_loaded.TryGetValue(name, out asset) || !asset || !(asset is T))
		{
			asset = ScriptableObject.CreateInstance<T>();
			asset.name = name;
			_loaded[name] = asset;
		}
		return (T)asset;
	}
}

public class tk2dBaseSprite : MonoBehaviour
{
	public Color color = Color.white;
	public Vector3 scale = Vector3.one;
	public bool FlipX, FlipY;
	public int spriteId;
	public tk2dSpriteCollectionData Collection { get; private set; }

	public tk2dSpriteDefinition CurrentSprite { get { return tk2dSpriteCollectionData.definition(spriteId); } }
	public tk2dSpriteDefinition GetCurrentSpriteDef() { return CurrentSprite; }

	public int GetSpriteIdByName(string name) { return tk2dSpriteCollectionData.idOf(name); }

	public void SetSprite(int newSpriteId) { spriteId = newSpriteId; }
	public void SetSprite(string spriteName) { SetSprite(GetSpriteIdByName(spriteName)); }
	public void SetSprite(tk2dSpriteCollectionData newCollection, int newSpriteId) { Collection = newCollection; SetSprite(newSpriteId); }
	public void SetSprite(tk2dSpriteCollectionData newCollection, string spriteName) { Collection = newCollection; SetSprite(spriteName); }

	// The sprite's box in its own space, scaled.
	public virtual Bounds GetBounds()
	{
		tk2dSpriteDefinition def = CurrentSprite;
		return new Bounds(Vector3.Scale(def.boundsData[0], scale), Vector3.Scale(def.boundsData[1], scale));
	}
}

public class tk2dSprite : tk2dBaseSprite { }

public class tk2dSlicedSprite : tk2dBaseSprite
{
	public Vector2 dimensions = new Vector2(100f, 100f);

	public override Bounds GetBounds() { return new Bounds(Vector3.zero, Vector3.Scale(dimensions, scale)); }
}
