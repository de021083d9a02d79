// Stand-in for the Unity engine (a host these machines lack): materials, shaders, meshes, renderers, cameras,
// lights hold their data; nothing renders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Shader : Object
	{
		static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
		static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
		static readonly HashSet<string> keywords = new HashSet<string>();
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
		/// <summary>
		/// Always true here. Unity reports whether the current graphics device can run the shader.
		/// </summary>
		public bool isSupported { get { return true; } }
		public int renderQueue { get; set; } = 2000;
		/// <summary>
		/// Any name yields a shader, created on first request and reused after that. Unity returns
		/// null for a shader it cannot find.
		/// </summary>
		public static Shader Find(string name) { Shader s; if (!found.TryGetValue(name, out s)) found[name] = s = new Shader { name = name }; return s; }
		/// <summary>
		/// IDs count up from 1 in the order names are first asked for. They are stable within one
		/// run only.
		/// </summary>
		public static int PropertyToID(string name) { int id; if (!ids.TryGetValue(name, out id)) ids[name] = id = ids.Count + 1; return id; }
		public static void SetGlobalFloat(string name, float value) { globals[name] = value; }
		public static void SetGlobalInt(string name, int value) { globals[name] = (float)value; }
		public static void SetGlobalColor(string name, Color value) { globals[name] = value; }
		public static void SetGlobalVector(string name, Vector4 value) { globals[name] = value; }
		public static void SetGlobalMatrix(string name, Matrix4x4 value) { globals[name] = value; }
		public static void SetGlobalTexture(string name, Texture value) { globals[name] = value; }
		public static float GetGlobalFloat(string name) { object v; return globals.TryGetValue(name, out v) && v is float ? (float)v : 0f; }
		public static Color GetGlobalColor(string name) { object v; return globals.TryGetValue(name, out v) && v is Color ? (Color)v : Color.clear; }
		public static Vector4 GetGlobalVector(string name) { object v; return globals.TryGetValue(name, out v) && v is Vector4 ? (Vector4)v : Vector4.zero; }
		public static Texture GetGlobalTexture(string name) { object v; return globals.TryGetValue(name, out v) ? v as Texture : null; }
		public static void EnableKeyword(string keyword) { keywords.Add(keyword); }
		public static void DisableKeyword(string keyword) { keywords.Remove(keyword); }
		public static bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
	}

	public class Material : Object
	{
		readonly Dictionary<string, object> props = new Dictionary<string, object>();
		readonly HashSet<string> keywords = new HashSet<string>();
		public Shader shader { get; set; }
		public int renderQueue { get; set; } = -1;
		public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
		public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; foreach (var kv in source.props) props[kv.Key] = kv.Value; keywords.UnionWith(source.keywords); }
		/// <summary>
		/// The contents are taken as a shader name, not parsed as shader source as in Unity.
		/// </summary>
		[Obsolete] public Material(string contents) { shader = Shader.Find(contents); }
		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
		public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
		public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }
		public string[] shaderKeywords { get { return keywords.ToArray(); } set { keywords.Clear(); if (value != null) keywords.UnionWith(value); } }
		public int passCount { get { return 1; } }
		T Get<T>(string n, T d) { object v; return props.TryGetValue(n, out v) && v is T ? (T)v : d; }
		/// <summary>
		/// Here _Color and _MainTex always count as present, and other names only once set. In
		/// Unity the answer depends on the shader's declared properties.
		/// </summary>
		public bool HasProperty(string n) { return props.ContainsKey(n) || n == "_Color" || n == "_MainTex"; }
		public void SetColor(string n, Color v) { props[n] = v; }
		public Color GetColor(string n) { return Get(n, Color.white); }
		public void SetFloat(string n, float v) { props[n] = v; }
		public float GetFloat(string n) { return Get(n, 0f); }
		public void SetInt(string n, int v) { props[n] = (float)v; }
		public int GetInt(string n) { return (int)Get(n, 0f); }
		public void SetVector(string n, Vector4 v) { props[n] = v; }
		public Vector4 GetVector(string n) { return Get(n, Vector4.zero); }
		public void SetMatrix(string n, Matrix4x4 v) { props[n] = v; }
		public Matrix4x4 GetMatrix(string n) { return Get(n, Matrix4x4.identity); }
		public void SetTexture(string n, Texture v) { props[n] = v; }
		public Texture GetTexture(string n) { return Get<Texture>(n, null); }
		public void SetTextureOffset(string n, Vector2 v) { props[n + "_ST.offset"] = v; }
		public Vector2 GetTextureOffset(string n) { return Get(n + "_ST.offset", Vector2.zero); }
		public void SetTextureScale(string n, Vector2 v) { props[n + "_ST.scale"] = v; }
		public Vector2 GetTextureScale(string n) { return Get(n + "_ST.scale", Vector2.one); }
		public void SetFloatArray(string n, float[] v) { props[n] = v; }
		public void SetVectorArray(string n, Vector4[] v) { props[n] = v; }
		public void SetColorArray(string n, Color[] v) { props[n] = v; }
		public void EnableKeyword(string k) { keywords.Add(k); }
		public void DisableKeyword(string k) { keywords.Remove(k); }
		public bool IsKeywordEnabled(string k) { return keywords.Contains(k); }
		/// <summary>
		/// Does nothing and always reports success.
		/// </summary>
		public bool SetPass(int pass) { return true; }
		public void CopyPropertiesFromMaterial(Material m) { foreach (var kv in m.props) props[kv.Key] = kv.Value; }
		public void SetOverrideTag(string tag, string value) { props["tag:" + tag] = value; }
		/// <summary>
		/// searchFallbacks is ignored, and only tags set by SetOverrideTag are found. Unity also
		/// reads the shader's own tags.
		/// </summary>
		public string GetTag(string tag, bool searchFallbacks) { return Get("tag:" + tag, ""); }
	}

	public class Collider : Component
	{
		public bool enabled { get; set; } = true;
		public bool isTrigger { get; set; }
		public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
		// The world-space box that raycasts hit: the renderer's bounds, or a unit box at the transform.
		public virtual Bounds bounds { get { var r = GetComponent<Renderer>(); return r != null ? r.bounds : new Bounds(transform.position, transform.lossyScale); } }
		public Vector3 ClosestPointOnBounds(Vector3 p) { return bounds.ClosestPoint(p); }
		public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) { hit = new RaycastHit(); return enabled && RaycastShape(ray, out hit, maxDistance); }
		// The world box's near face is hit (a mesh collider tests its triangles instead); as in Unity, a ray that starts
		// inside the collider does not hit it.
		internal virtual bool RaycastShape(Ray ray, out RaycastHit hit, float maxDistance)
		{
			hit = new RaycastHit(); float d;
			if (!bounds.IntersectRay(ray, out d) || d < 0f || d > maxDistance) return false;
			// The normal is always opposite to the ray here, not the normal of the face struck as
			// Unity gives.
			d = Mathf.Max(0f, d); hit.distance = d; hit.point = ray.GetPoint(d); hit.collider = this; hit.normal = -ray.direction;
			return true;
		}
	}

	[Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
	public class Rigidbody : Component
	{
		public Vector3 velocity { get; set; }
		public Vector3 angularVelocity { get; set; }
		public float mass { get; set; } = 1f;
		public float drag { get; set; }
		public float angularDrag { get; set; } = 0.05f;
		public bool useGravity { get; set; } = true;
		public bool isKinematic { get; set; }
		public bool detectCollisions { get; set; } = true;
		public bool freezeRotation { get; set; }
		public RigidbodyConstraints constraints { get; set; }
		public Vector3 position { get { return transform.position; } set { transform.position = value; } }
		public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
		public void MovePosition(Vector3 p) { transform.position = p; }
		public void MoveRotation(Quaternion r) { transform.rotation = r; }
		/// <summary>
		/// Velocity changes at once, as one fixed step of acceleration. Unity applies the force
		/// during the next physics step.
		/// </summary>
		public void AddForce(Vector3 f) { velocity += f / mass * Time.fixedDeltaTime; }
		public void Sleep() { velocity = Vector3.zero; angularVelocity = Vector3.zero; }
		/// <summary>
		/// Empty here.
		/// </summary>
		public void WakeUp() { }
	}
}
