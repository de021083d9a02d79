// Stand-in for the Unity engine (a host these machines lack): GameObject, Component, Behaviour and the
// activation rules (Awake once when first active, OnEnable/OnDisable as activeInHierarchy and enabled change).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> m_components = new List<Component>();
		internal bool m_activeSelf = true;
		internal bool m_constructing;
		internal bool m_asset;	// a prefab asset: active, outside the scene (never awake); its copies are in the scene
		Transform m_transform;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, false) { }
		public GameObject(string name, params Type[] components) : this(name, components != null && components.Contains(typeof(RectTransform)))
		{
			foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
		}
		internal GameObject(string name, bool rect)
		{
			m_name = name ?? "";
			m_transform = rect ? new RectTransform() : new Transform();
			Attach(m_transform);
			PlayerLoopHost.Register(this);
		}

		public GameObject gameObject { get { return this; } }
		public Transform transform { get { return m_transform; } }
		/// <summary>
		/// Any int is stored as the layer here, while Unity accepts only 0 to 31 and logs an error
		/// for other values.
		/// </summary>
		public int layer { get; set; }
		/// <summary>
		/// Any string is accepted as a tag here, while Unity throws when a tag is set that is not
		/// defined in the project's tag list.
		/// </summary>
		public string tag { get; set; } = "Untagged";
		public bool isStatic { get; set; }
		public bool CompareTag(string t) { return tag == t; }
		public bool activeSelf { get { return m_activeSelf; } }
		public bool activeInHierarchy { get { return !m_destroyed && !m_asset && m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy); } }
		[Obsolete] public bool active { get { return activeInHierarchy; } set { SetActive(value); } }

		public void SetActive(bool value)
		{
			if (m_activeSelf == value || m_destroyed) return;
			m_activeSelf = value;
			RefreshActive();
		}

		// Brings every behaviour below this object to the state its activeInHierarchy and enabled flags ask for.
		internal void RefreshActive()
		{
			if (m_constructing || m_destroyed) return;
			bool active = activeInHierarchy;
			foreach (var c in m_components.ToArray()) { var b = c as Behaviour; if (b != null && c.m_gameObject == this) b.Refresh(active); }
			if (!active) PlayerLoopHost.StopCoroutinesOf(this);
			foreach (var child in m_transform.m_children.ToArray()) child.gameObject.RefreshActive();
		}

		internal void Attach(Component c) { c.m_gameObject = this; m_components.Add(c); PlayerLoopHost.Register(c); }

		internal void ReplaceTransform(Transform t)
		{
			var old = m_transform;
			t.m_gameObject = this; t.CopyFrom(old);
			m_components[m_components.IndexOf(old)] = t; m_transform = t;
			old.m_destroyed = true; PlayerLoopHost.Register(t);
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
		public Component AddComponent(Type type)
		{
			if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) { Debug.LogError("AddComponent: " + type + " is not a component type"); return null; }
			if (typeof(Transform).IsAssignableFrom(type))
			{
				if (type == typeof(RectTransform) && !(m_transform is RectTransform)) ReplaceTransform(new RectTransform());
				return m_transform;
			}
			foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
					if (req != null && GetComponent(req) == null) AddComponent(req);
			var comp = (Component)Activator.CreateInstance(type, true);
			Attach(comp);
			var b = comp as Behaviour;
			if (b != null) b.Refresh(activeInHierarchy && !m_constructing);
			return comp;
		}

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
		public Component GetComponent(Type type) { return m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_destroyed); }
		public Component GetComponent(string type) { return m_components.FirstOrDefault(c => c.GetType().Name == type && !c.m_destroyed); }
		public T[] GetComponents<T>() { return GetComponents(typeof(T)).Cast<T>().ToArray(); }
		public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
		public Component[] GetComponents(Type type) { return m_components.Where(c => type.IsInstanceOfType(c) && !c.m_destroyed).ToArray(); }
		public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
		public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
		public Component GetComponentInChildren(Type type) { return GetComponentsInChildren(type, false).FirstOrDefault(); }
		public Component GetComponentInChildren(Type type, bool includeInactive) { return GetComponentsInChildren(type, includeInactive).FirstOrDefault(); }
		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
		public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }
		public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
		public Component[] GetComponentsInChildren(Type type, bool includeInactive)
		{
			var list = new List<Component>(); Collect(this, type, includeInactive, list); return list.ToArray();
		}
		static void Collect(GameObject go, Type type, bool includeInactive, List<Component> list)
		{
			if (!includeInactive && !go.activeInHierarchy) return;
			list.AddRange(go.GetComponents(type));
			foreach (var child in go.m_transform.m_children) Collect(child.gameObject, type, includeInactive, list);
		}
		public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }
		public Component GetComponentInParent(Type type) { return GetComponentsInParent(type, false).FirstOrDefault(); }
		public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }
		public T[] GetComponentsInParent<T>(bool includeInactive) { return GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray(); }
		public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
		{
			var list = new List<Component>();
			for (var t = m_transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents(type));
			return list.ToArray();
		}

		public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			bool received = false;
			foreach (var c in m_components.OfType<MonoBehaviour>().ToArray()) received |= PlayerLoopHost.CallMessage(c, methodName, value);
			if (!received && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}
		public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			// The options argument is ignored, and nothing is logged when no script receives the
			// message, while Unity logs an error under RequireReceiver.
			foreach (var mb in GetComponentsInChildren<MonoBehaviour>()) PlayerLoopHost.CallMessage(mb, methodName, value);
		}
		public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			// Each level is sent with DontRequireReceiver, so options has no effect and a missing
			// receiver is never reported, unlike Unity under RequireReceiver.
			for (var t = m_transform; t != null; t = t.parent) t.gameObject.SendMessage(methodName, value, SendMessageOptions.DontRequireReceiver);
		}

		public static GameObject Find(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			var parts = name.Trim('/').Split('/');
			foreach (var go in PlayerLoopHost.LiveGameObjects())
			{
				if (go.m_name != parts[0] || !go.activeInHierarchy) continue;
				if (name.StartsWith("/") && go.m_transform.parent != null) continue;
				var t = parts.Length == 1 ? go.m_transform : go.m_transform.Find(string.Join("/", parts, 1, parts.Length - 1));
				if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
			}
			return null;
		}
		public static GameObject FindWithTag(string tag) { return FindGameObjectsWithTag(tag).FirstOrDefault(); }
		public static GameObject FindGameObjectWithTag(string tag) { return FindWithTag(tag); }
		/// <summary>
		/// An undefined tag just yields an empty array here, and FindWithTag then gives null,
		/// unlike Unity, which throws for a tag that is not defined.
		/// </summary>
		public static GameObject[] FindGameObjectsWithTag(string tag) { return PlayerLoopHost.LiveGameObjects().Where(g => g.tag == tag && g.activeInHierarchy).ToArray(); }

		internal override void DestroyNow()
		{
			if (m_destroyed) return;
			foreach (var child in m_transform.m_children.ToArray()) child.gameObject.DestroyNow();
			bool wasActive = activeInHierarchy;
			foreach (var c in m_components.ToArray()) { var b = c as Behaviour; if (b != null) b.Refresh(false); }
			PlayerLoopHost.StopCoroutinesOf(this);
			foreach (var c in m_components.ToArray()) { var b = c as Behaviour; if (b != null && b.m_awoken) PlayerLoopHost.CallMessage(b, "OnDestroy", null); c.m_destroyed = true; }
			if (m_transform.parent != null) m_transform.parent.m_children.Remove(m_transform);
			m_destroyed = true;
		}
	}

	public class Component : Object
	{
		internal GameObject m_gameObject;
		public GameObject gameObject { get { return m_gameObject; } }
		public Transform transform { get { return m_gameObject != null ? m_gameObject.transform : null; } }
		public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }
		public bool CompareTag(string t) { return gameObject.tag == t; }
		public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
		public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
		public Component GetComponent(string type) { return gameObject.GetComponent(type); }
		public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
		public void GetComponents<T>(List<T> results) { gameObject.GetComponents(results); }
		public Component[] GetComponents(Type type) { return gameObject.GetComponents(type); }
		public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
		public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }
		public Component GetComponentInChildren(Type type) { return gameObject.GetComponentInChildren(type); }
		public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { gameObject.GetComponentsInChildren(includeInactive, results); }
		public void GetComponentsInChildren<T>(List<T> results) { gameObject.GetComponentsInChildren(results); }
		public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return gameObject.GetComponentsInChildren(type, includeInactive); }
		public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
		public Component GetComponentInParent(Type type) { return gameObject.GetComponentInParent(type); }
		public T[] GetComponentsInParent<T>() { return gameObject.GetComponentsInParent<T>(); }
		public T[] GetComponentsInParent<T>(bool includeInactive) { return gameObject.GetComponentsInParent<T>(includeInactive); }
		public void SendMessage(string methodName) { gameObject.SendMessage(methodName); }
		public void SendMessage(string methodName, object value) { gameObject.SendMessage(methodName, value); }
		public void SendMessage(string methodName, object value, SendMessageOptions options) { gameObject.SendMessage(methodName, value, options); }
		public void SendMessage(string methodName, SendMessageOptions options) { gameObject.SendMessage(methodName, options); }
		public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { gameObject.BroadcastMessage(methodName, value, options); }
		public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { gameObject.SendMessageUpwards(methodName, value, options); }

		internal override void DestroyNow()
		{
			if (m_destroyed) return;
			if (this is Transform) { Debug.LogError("Destroying the transform component is not permitted; destroy the game object instead."); return; }
			var b = this as Behaviour;
			if (b != null) { b.Refresh(false); if (b is MonoBehaviour) PlayerLoopHost.StopCoroutinesOf((MonoBehaviour)b); if (b.m_awoken) PlayerLoopHost.CallMessage(b, "OnDestroy", null); }
			if (m_gameObject != null) m_gameObject.m_components.Remove(this);
			m_destroyed = true;
		}
	}

	public class Behaviour : Component
	{
		bool m_enabled = true;
		internal bool m_awoken, m_on, m_started;
		public bool enabled { get { return m_enabled; } set { if (m_enabled == value) return; m_enabled = value; if (m_gameObject != null) Refresh(m_gameObject.activeInHierarchy && !m_gameObject.m_constructing); } }
		public bool isActiveAndEnabled { get { return m_on; } }

		// Awake once when the object first becomes active; then OnEnable/OnDisable as (active and enabled) changes.
		internal void Refresh(bool goActive)
		{
			if (m_destroyed) return;
			if (goActive && !m_awoken) { m_awoken = true; PlayerLoopHost.CallMessage(this, "Awake", null); if (m_destroyed) return; }
			bool on = goActive && m_enabled;
			if (on == m_on) return;
			m_on = on;
			PlayerLoopHost.CallMessage(this, on ? "OnEnable" : "OnDisable", null);
		}
	}
}
