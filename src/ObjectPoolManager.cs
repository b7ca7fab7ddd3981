using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pools of reusable GameObjects, one pool a prefab: InstantiateGO takes a clone from the
/// prefab's pool (made on first use) and RecycleToPool puts it back, now or after a delay.
/// </summary>
public static class ObjectPoolManager
{
	static readonly Dictionary<GameObject, ObjectPool> _pools = new Dictionary<GameObject, ObjectPool>();

	/// <summary>
	/// Makes the prefab's pool hold at least size clones; canGrow lets it make more when all are
	/// in use.
	/// </summary>
	public static void CreatePool(GameObject prefab, int size, bool canGrow = true)
	{
		ObjectPool pool = GetPool(prefab);
		pool.CanGrow = canGrow;
		while (pool.Size < size)
			pool.AddClone();
	}

	public static ObjectPool GetPool(GameObject prefab)
	{
		ObjectPool pool;
		if (!_pools.TryGetValue(prefab, out pool))
		{
			// Prefabs of a scene that has gone take their pools with them.
			List<GameObject> gone = new List<GameObject>();
			foreach (GameObject key in _pools.Keys)
			{
				if (!key)
					gone.Add(key);
			}
			foreach (GameObject key in gone)
				_pools.Remove(key);

			pool = new ObjectPool(prefab, true);
			_pools.Add(prefab, pool);
		}
		return pool;
	}

	public static GameObject InstantiateGO(GameObject prefab)
	{
		return InstantiateGO(prefab, prefab.transform.position, prefab.transform.rotation);
	}

	public static GameObject InstantiateGO(GameObject prefab, Vector3 position)
	{
		return InstantiateGO(prefab, position, prefab.transform.rotation);
	}

	public static GameObject InstantiateGO(GameObject prefab, Vector3 position, Quaternion rotation)
	{
		GameObject go = Take(prefab);
		go.transform.position = position;
		go.transform.rotation = rotation;
		go.SetActive(true);
		return go;
	}

	/// <summary>
	/// Takes a clone under the given parent (null: the scene root) at the prefab's local place.
	/// </summary>
	public static GameObject InstantiateGO(GameObject prefab, Transform parent)
	{
		GameObject go = Take(prefab);
		go.transform.parent = parent;
		go.transform.localPosition = prefab.transform.localPosition;
		go.transform.localRotation = prefab.transform.localRotation;
		go.SetActive(true);
		return go;
	}

	/// <summary>
	/// Deactivates the clone and returns it to its pool, after delay seconds when one is given;
	/// its GameEntity components hear OnObjPoolRecycle first. An object from no pool is destroyed.
	/// </summary>
	public static void RecycleToPool(GameObject go, float delay = 0f)
	{
		if (delay > 0f)
		{
			ContinuationManager.Add(delay, () => RecycleToPool(go));
			return;
		}
		if (!go)
			return;
		foreach (ObjectPool pool in _pools.Values)
		{
			if (pool.IsFree(go))
				return;
			if (!pool.IsTaken(go))
				continue;
			foreach (GameEntity entity in go.GetComponents<GameEntity>())
				entity.OnObjPoolRecycle();
			pool.Recycle(go);
			return;
		}
		Object.Destroy(go);
	}

	static GameObject Take(GameObject prefab)
	{
		GameObject go = GetPool(prefab).Take();
		go.transform.localScale = prefab.transform.localScale;
		return go;
	}
}
