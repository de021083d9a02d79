// Stand-in for the Unity engine (a host these machines lack): Object with Unity's destroyed-object semantics,
// Destroy (deferred to the end of the frame), Instantiate (copies the serialized fields), Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		static int nextInstanceId;
		readonly int instanceId = System.Threading.Interlocked.Increment(ref nextInstanceId);
		internal string m_name = "";
		internal bool m_destroyed;
		internal bool m_dontDestroyOnLoad;

		public string name
		{
			get { var c = this as Component; return c != null && (object)c.m_gameObject != null ? c.m_gameObject.m_name : m_name; }
			set { var c = this as Component; if (c != null && (object)c.m_gameObject != null) c.m_gameObject.m_name = value; else m_name = value ?? ""; }
		}
		public HideFlags hideFlags { get; set; }
		public int GetInstanceID() { return instanceId; }
		public override int GetHashCode() { return instanceId; }
		public override bool Equals(object other) { var o = other as Object; return o == this && (o != null || other == null); }
		public override string ToString() { return name + " (" + GetType().FullName + ")"; }

		static bool IsNull(Object o) { return (object)o == null || o.m_destroyed; }
		public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return !IsNull(o); }

		public static void Destroy(Object obj) { Destroy(obj, 0f); }
		public static void Destroy(Object obj, float t) { if (!IsNull(obj)) PlayerLoopHost.QueueDestroy(obj, t); }
		public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { DestroyImmediate(obj); }
		public static void DontDestroyOnLoad(Object target)
		{
			var go = target as GameObject ?? (target is Component ? ((Component)target).gameObject : null);
			// Marks the root of the object's hierarchy, so passing a child keeps its whole tree;
			// Unity accepts only root objects or components on them, and for a child it warns and
			// does nothing.
			if (go != null) go.transform.root.gameObject.m_dontDestroyOnLoad = true; else if (target != null) target.m_dontDestroyOnLoad = true;
		}
		internal virtual void DestroyNow() { m_destroyed = true; }

		public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
		public static Object FindObjectOfType(Type type) { return FindObjectsOfType(type).FirstOrDefault(); }
		public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }
		// Objects on active game objects only, as the engine does.
		public static Object[] FindObjectsOfType(Type type)
		{
			if (typeof(GameObject).IsAssignableFrom(type)) return PlayerLoopHost.LiveGameObjects().Where(g => g.activeInHierarchy).ToArray();
			return PlayerLoopHost.LiveComponents().Where(c => type.IsInstanceOfType(c) && c.gameObject.activeInHierarchy).ToArray();
		}

		public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
		public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent); }
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Instantiate((Object)original, parent, worldPositionStays); }
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Instantiate((Object)original, position, rotation); }
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)Instantiate((Object)original, position, rotation, parent); }
		public static Object Instantiate(Object original) { return Clone(original, null, false, null, null); }
		public static Object Instantiate(Object original, Transform parent) { return Clone(original, parent, false, null, null); }
		public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) { return Clone(original, parent, worldPositionStays, null, null); }
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Clone(original, null, true, position, rotation); }
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) { return Clone(original, parent, true, position, rotation); }

		static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
		{
			if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			var go = original as GameObject ?? (original is Component ? ((Component)original).gameObject : null);
			if (go == null)
			{
				var copy = (Object)Activator.CreateInstance(original.GetType(), true);
				CopyFields(original, copy, original.GetType(), new Dictionary<Object, Object>());
				copy.name = original.name + "(Clone)";
				return copy;
			}
			var map = new Dictionary<Object, Object>();
			var clone = CloneTree(go, map);
			foreach (var pair in map) if (pair.Key is Component) CopyFields(pair.Key, pair.Value, pair.Key.GetType(), map);
			clone.name = go.name + "(Clone)";
			var t = clone.transform;
			if (parent != null) t.SetParent(parent, worldStays);
			if (position.HasValue) { t.position = position.Value; t.rotation = rotation.Value; }
			clone.m_constructing = false;
			clone.RefreshActive();
			return map[original];
		}

		static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
		{
			var dst = new GameObject(src.name, src.transform is RectTransform);
			dst.m_constructing = true; dst.m_activeSelf = src.activeSelf; dst.layer = src.layer; dst.tag = src.tag;
			map[src] = dst; map[src.transform] = dst.transform;
			dst.transform.localPosition = src.transform.localPosition; dst.transform.localRotation = src.transform.localRotation; dst.transform.localScale = src.transform.localScale;
			foreach (var c in src.m_components)
			{
				if (c is Transform) continue;
				var copy = (Component)Activator.CreateInstance(c.GetType(), true);
				dst.Attach(copy); map[c] = copy;
			}
			foreach (Transform child in src.transform)
			{
				var cc = CloneTree(child.gameObject, map);
				cc.transform.SetParent(dst.transform, false);
				cc.m_constructing = false;
			}
			return dst;
		}

		// Copies what the engine serializes: public or [SerializeField] fields of scripts; every field of the engine's own types.
		static void CopyFields(object src, object dst, Type type, Dictionary<Object, Object> map)
		{
			for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
			{
				bool engine = t.Assembly == typeof(Object).Assembly;
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly || f.IsNotSerialized) continue;
					if (!engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
					f.SetValue(dst, CopyValue(f.GetValue(src), map, 0, engine));
				}
			}
		}

		static object CopyValue(object v, Dictionary<Object, Object> map, int depth, bool engine)
		{
			// Delegates are carried over to the clone as well, though Unity does not serialize
			// them and leaves the clone's field at its initial value.
			if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum || v is Delegate) return v;
			var o = v as Object;
			if (o != null) { Object m; return map.TryGetValue(o, out m) ? m : o; }
			// an event's listeners added at run time are not serialized: a copy starts with none of its own
			if (v is UnityEngine.Events.UnityEventBase) return Activator.CreateInstance(v.GetType(), true);
			// Past seven nested levels the clone shares the original's object instead of a copy;
			// Unity's serializer goes ten levels deep.
			if (engine || depth > 6) return v;
			var type = v.GetType();
			if (type.IsArray)
			{
				var a = (Array)v; var r = Array.CreateInstance(type.GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), map, depth + 1, false), i);
				return r;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				var r = (IList)Activator.CreateInstance(type);
				foreach (var e in (IList)v) r.Add(CopyValue(e, map, depth + 1, false));
				return r;
			}
			// A class instance whose type lacks [Serializable] is shared by reference with the
			// original here, whereas Unity does not copy it and leaves the clone's field at its
			// initial value.
			if (type.IsValueType || !type.IsDefined(typeof(SerializableAttribute), false) || type.GetConstructor(Type.EmptyTypes) == null) return v;
			var copy = Activator.CreateInstance(type);
			foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)))
					f.SetValue(copy, CopyValue(f.GetValue(v), map, depth + 1, false));
			return copy;
		}
	}

	public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
	public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
	public enum Space { World, Self }
}
