/*
 * Finds a scene component of type T once and caches it. If none exists and T is concrete, it
 * creates a new GameObject named after the type and adds one to it.
 */
using UnityEngine;

namespace aux
{
	/// <summary>
	/// The one instance of a scene component: the one the scene holds, else one made on first use.
	/// </summary>
	public static class Singleton<T> where T : Component
	{
		private static T instance;

		public static T Instance
		{
			get
			{
				if (instance != null)
					return instance;

				instance = Object.FindObjectOfType<T>();
				if (instance == null && !typeof(T).IsAbstract)
					instance = new GameObject(typeof(T).Name).AddComponent<T>();
				return instance;
			}
		}
	}
}
