using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Clones of one prefab: the free ones wait inactive, the taken ones are in use. A pool that may
/// not grow hands out its oldest taken clone again once all are in use.
/// </summary>
public class ObjectPool
{
	readonly GameObject _prefab;
	readonly Queue<GameObject> _free = new Queue<GameObject>();
	readonly List<GameObject> _inUse = new List<GameObject>();

	internal bool CanGrow;

	internal ObjectPool(GameObject prefab, bool canGrow)
	{
		_prefab = prefab;
		CanGrow = canGrow;
	}

	/// <summary>
	/// Free clones ready to be taken.
	/// </summary>
	public int Count
	{
		get
		{
			DropDestroyed();
			return _free.Count;
		}
	}

	internal int Size
	{
		get { return Count + _inUse.Count; }
	}

	internal GameObject Prefab
	{
		get { return _prefab; }
	}

	internal void AddClone()
	{
		GameObject clone = (GameObject)Object.Instantiate(_prefab);
		clone.SetActive(false);
		_free.Enqueue(clone);
	}

	internal GameObject Take()
	{
		DropDestroyed();
		GameObject go;
		if (_free.Count == 0)
		{
			if (CanGrow || _inUse.Count == 0)
				AddClone();
			else
				Recycle(_inUse[0]);
		}
		go = _free.Dequeue();
		_inUse.Add(go);
		return go;
	}

	internal void Recycle(GameObject go)
	{
		_inUse.Remove(go);
		go.SetActive(false);
		go.transform.parent = null;
		_free.Enqueue(go);
	}

	internal bool IsTaken(GameObject go)
	{
		return _inUse.Contains(go);
	}

	internal bool IsFree(GameObject go)
	{
		return _free.Contains(go);
	}

	// Clones go with the scene that holds them; forget those.
	void DropDestroyed()
	{
		_inUse.RemoveAll(go => !go);
		int count = _free.Count;
		for (int i = 0; i < count; i++)
		{
			GameObject go = _free.Dequeue();
			if (go)
				_free.Enqueue(go);
		}
	}
}
