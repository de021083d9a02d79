/*
 * Keeps reusable copies of prefabs in two static maps: pooled holds each prefab's stack of
 * inactive copies, and spawned maps each live copy back to its prefab. Spawn pops a copy or
 * instantiates one, then parents, activates and records it. Recycle uses that record to push the
 * copy back inactive and unparented, and destroys objects that Spawn did not make. CreatePool
 * fills a stack ahead of time.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pools of copies of a prefab (list items, labels): spawned copies come from the pool, recycled ones go back
/// (inactive, out of their parent) instead of being destroyed.
/// </summary>
public static class ObjectPoolExtensions
{
	private static readonly Dictionary<GameObject, Stack<GameObject>> pooled = new Dictionary<GameObject, Stack<GameObject>>();
	private static readonly Dictionary<GameObject, GameObject> spawned = new Dictionary<GameObject, GameObject>();

	/// <summary>Makes <paramref name="count"/> inactive copies ready.</summary>
	public static void CreatePool(this GameObject prefab, int count)
	{
		var pool = Pool(prefab);
		// Tops the pool up to count; a pool that already holds count or more gets nothing.
		while (pool.Count < count)
		{
			var copy = Object.Instantiate(prefab);
			copy.SetActive(false);
			pool.Push(copy);
		}
	}

	public static void CreatePool<T>(this T prefab, int count) where T : Component
	{
		CreatePool(prefab.gameObject, count);
	}

	public static GameObject Spawn(this GameObject prefab, Transform parent = null)
	{
		var pool = Pool(prefab);
		GameObject copy = null;
		// Popped entries that were destroyed in the meantime compare equal to null in Unity and
		// are skipped.
		while (copy == null && pool.Count > 0)
			copy = pool.Pop();
		if (copy == null)
			copy = Object.Instantiate(prefab);
		if (parent != null)
			copy.transform.SetParent(parent, false);
		copy.SetActive(true);
		// The record lets Recycle find the pool; without it Recycle would destroy the copy.
		spawned[copy] = prefab;
		return copy;
	}

	public static T Spawn<T>(this T prefab, Transform parent = null) where T : Component
	{
		// GetComponent looks on the copy's root object only.
		return Spawn(prefab.gameObject, parent).GetComponent<T>();
	}

	/// <summary>Puts a spawned copy back in its pool; an object no pool made is destroyed.</summary>
	public static void Recycle(this GameObject copy)
	{
		GameObject prefab;
		if (copy == null)
			return;
		// Any object missing from spawned is destroyed rather than pooled.
		if (!spawned.TryGetValue(copy, out prefab))
		{
			Object.Destroy(copy);
			return;
		}
		spawned.Remove(copy);
		copy.SetActive(false);
		copy.transform.SetParent(null, false);	// the pool holds it apart: its last parent may destroy its children (Description.ClearTable)
		Pool(prefab).Push(copy);
	}

	public static void Recycle<T>(this T copy) where T : Component
	{
		if (copy != null)
			Recycle(copy.gameObject);
	}

	/// <summary>Puts back every spawned copy of the prefab.</summary>
	public static void RecycleAll(this GameObject prefab)
	{
		// Keys are collected first because Recycle removes entries from spawned, which cannot
		// change while it is being enumerated.
		var copies = new List<GameObject>();
		foreach (var pair in spawned)
			if (pair.Value == prefab)
				copies.Add(pair.Key);
		foreach (var copy in copies)
			Recycle(copy);
	}

	public static void RecycleAll<T>(this T prefab) where T : Component
	{
		RecycleAll(prefab.gameObject);
	}

	private static Stack<GameObject> Pool(GameObject prefab)
	{
		Stack<GameObject> pool;
		if (!pooled.TryGetValue(prefab, out pool))
			pooled[prefab] = pool = new Stack<GameObject>();
		return pool;
	}
}
