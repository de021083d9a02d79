// Stand-in for the Unity engine (a host these machines lack): physics queries over the colliders' boxes, layers,
// audio, animation, canvases, render settings, resources, cursor; nothing renders or plays.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
	/// <summary>
	/// Physics gathers the enabled colliders whose layer bit is in the mask and sorts their hits by
	/// distance, AudioSource and Animation work out their play state from Time.time,
	/// QualitySettings keeps its level in PlayerPrefs, and Resources returns an asset the host
	/// registered before it looks for files.
	/// </summary>
	[Serializable]
	public struct LayerMask
	{
		static readonly string[] names = new string[32];
		static LayerMask() { names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI"; }
		int m_Mask;
		public int value { get { return m_Mask; } set { m_Mask = value; } }
		public static implicit operator int(LayerMask m) { return m.m_Mask; }
		public static implicit operator LayerMask(int v) { return new LayerMask { m_Mask = v }; }
		public static string LayerToName(int layer) { return layer >= 0 && layer < 32 ? names[layer] ?? "" : ""; }
		// The project's own layers come from its settings, which the host lacks: a name gets the next free user layer when
		// first asked for, from the last (31) down, so that it meets none of the model's object kinds (vim.ObjectDef.type2ObjectLayer: 8 up).
		public static int NameToLayer(string layerName)
		{
			lock (names)
			{
				int i = Array.IndexOf(names, layerName); if (i >= 0) return i;
				for (i = 31; i >= 8; i--) if (names[i] == null) { names[i] = layerName; return i; }
				return -1;
			}
		}
		/// <summary>
		/// A name that no layer has yet still adds a bit here, because NameToLayer gives it a free
		/// layer; Unity's GetMask leaves unknown names out.
		/// </summary>
		public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;
		public override Bounds bounds { get { var m = transform.localToWorldMatrix; var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero); for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)))); return b; } }
	}
	public class SphereCollider : Collider
	{
		public Vector3 center { get; set; }
		public float radius { get; set; } = 0.5f;
		public override Bounds bounds { get { var s = transform.lossyScale; float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); return new Bounds(transform.TransformPoint(center), Vector3.one * 2f * r); } }
	}
	public class CapsuleCollider : Collider
	{
		public Vector3 center { get; set; }
		public float radius { get; set; } = 0.5f;
		public float height { get; set; } = 2f;
		public int direction { get; set; } = 1;
	}
	public class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }
		public bool convex { get; set; }
		// A ray hits the mesh's nearest triangle (Moller-Trumbore in the mesh's space), with its index, barycentric point and uv.
		internal override bool RaycastShape(Ray ray, out RaycastHit hit, float maxDistance)
		{
			hit = new RaycastHit();
			if (sharedMesh == null || convex) return base.RaycastShape(ray, out hit, maxDistance);
			var w2l = transform.worldToLocalMatrix; var l2w = transform.localToWorldMatrix;
			Vector3 o = w2l.MultiplyPoint3x4(ray.origin), d = w2l.MultiplyVector(ray.direction);
			var v = sharedMesh.vertices; var uv = sharedMesh.uv; float best = float.MaxValue; bool found = false;
			for (int s = 0; s < sharedMesh.subMeshCount; s++)
			{
				if (sharedMesh.GetTopology(s) != MeshTopology.Triangles) continue;
				var t = sharedMesh.GetTriangles(s);
				for (int i = 0; i + 2 < t.Length; i += 3)
				{
					Vector3 a = v[t[i]], e1 = v[t[i + 1]] - a, e2 = v[t[i + 2]] - a, p = Vector3.Cross(d, e2);
					// Because the test uses the absolute value of the determinant, triangles
					// facing away from the ray are hit too; Unity's mesh raycasts skip back faces
					// by default (Physics.queriesHitBackfaces is false).
					float det = Vector3.Dot(e1, p); if (Mathf.Abs(det) < 1E-12f) continue;
					var q = o - a; float bu = Vector3.Dot(q, p) / det; if (bu < 0f || bu > 1f) continue;
					var r = Vector3.Cross(q, e1); float bv = Vector3.Dot(d, r) / det; if (bv < 0f || bu + bv > 1f) continue;
					float k = Vector3.Dot(e2, r) / det; if (k < 0f || k >= best) continue;
					var world = l2w.MultiplyPoint3x4(o + d * k); float dist = (world - ray.origin).magnitude; if (dist > maxDistance) continue;
					best = k; found = true;
					hit.point = world; hit.distance = dist; hit.triangleIndex = i / 3; hit.barycentricCoordinate = new Vector3(1f - bu - bv, bu, bv);
					hit.normal = l2w.MultiplyVector(Vector3.Cross(e1, e2)).normalized;
					if (uv.Length == v.Length) hit.textureCoord = uv[t[i]] * (1f - bu - bv) + uv[t[i + 1]] * bu + uv[t[i + 2]] * bv;
				}
			}
			hit.collider = this;
			return found;
		}
		public override Bounds bounds { get { if (sharedMesh == null) return base.bounds; var lb = sharedMesh.bounds; var m = transform.localToWorldMatrix; var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero); for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)))); return b; } }
	}

	[Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
	// Moves without collision response (no physics engine here).
	public class CharacterController : Collider
	{
		public float radius { get; set; } = 0.5f;
		public float height { get; set; } = 2f;
		public Vector3 center { get; set; }
		public float slopeLimit { get; set; } = 45f;
		public float stepOffset { get; set; } = 0.3f;
		public float skinWidth { get; set; } = 0.08f;
		public bool detectCollisions { get; set; } = true;
		public bool isGrounded { get; private set; }
		public Vector3 velocity { get; private set; }
		public CollisionFlags collisionFlags { get; private set; }
		public CollisionFlags Move(Vector3 motion) { transform.position += motion; velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero; collisionFlags = CollisionFlags.None; return collisionFlags; }
		/// <summary>
		/// Unity's SimpleMove ignores the y of speed and adds gravity; here the whole vector moves
		/// the object, and isGrounded stays false because nothing sets it.
		/// </summary>
		public bool SimpleMove(Vector3 speed) { Move(speed * Time.deltaTime); return isGrounded; }
	}

	// Queries test rays and spheres against the enabled colliders' world boxes on active objects.
	public static class Physics
	{
		public const int DefaultRaycastLayers = -5, AllLayers = -1, IgnoreRaycastLayer = 4;
		static readonly HashSet<long> ignoredPairs = new HashSet<long>();
		public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
		public static bool queriesHitTriggers { get; set; } = true;
		static IEnumerable<Collider> Colliders(int mask) { return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0); }
		public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
		{
			var hits = new List<RaycastHit>();
			foreach (var c in Colliders(layerMask)) { RaycastHit h; if (c.Raycast(ray, out h, maxDistance)) hits.Add(h); }
			return hits.OrderBy(h => h.distance).ToArray();
		}
		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) { return RaycastAll(new Ray(origin, direction), maxDistance, layerMask); }
		/// <summary>
		/// The trigger option q and queriesHitTriggers are ignored here, so triggers are always
		/// hit; Unity skips them when the query or the global setting says so.
		/// </summary>
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
		{
			var all = RaycastAll(ray, maxDistance, layerMask); hitInfo = all.FirstOrDefault(); return all.Length > 0;
		}
		public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) { RaycastHit h; return Raycast(ray, out h, maxDistance, layerMask); }
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) { return Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask); }
		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) { RaycastHit h; return Raycast(new Ray(origin, direction), out h, maxDistance, layerMask); }
		public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers) { return Raycast(start, end - start, (end - start).magnitude, layerMask); }
		public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers) { return Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask); }
		/// <summary>
		/// The test measures the distance to each collider's world box, not to its real shape, so a
		/// sphere near the corner of a rotated box or of a sphere collider can count as touching
		/// it; Unity tests the shape itself.
		/// </summary>
		public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers) { return Colliders(layerMask).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray(); }
		public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers) { return OverlapSphere(position, radius, layerMask).Length > 0; }
		/// <summary>
		/// The radius is ignored, so this is a plain raycast and misses colliders that Unity's
		/// swept sphere would touch beside the ray.
		/// </summary>
		public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) { return Raycast(ray, out hitInfo, maxDistance, layerMask); }
		public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { long k = Math.Min(layer1, layer2) * 64L + Math.Max(layer1, layer2); if (ignore) ignoredPairs.Add(k); else ignoredPairs.Remove(k); }
		public static bool GetIgnoreLayerCollision(int layer1, int layer2) { return ignoredPairs.Contains(Math.Min(layer1, layer2) * 64L + Math.Max(layer1, layer2)); }
	}

	public sealed class AudioClip : Object
	{
		public delegate void PCMReaderCallback(float[] data);
		public delegate void PCMSetPositionCallback(int position);
		float[] m_data;
		PCMReaderCallback m_reader; PCMSetPositionCallback m_setPosition;
		public int samples { get; private set; }
		public int channels { get; private set; }
		public int frequency { get; private set; }
		public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }
		public bool isReadyToPlay { get { return true; } }
		public AudioDataLoadState loadState { get { return AudioDataLoadState.Loaded; } }
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) { return Create(name, lengthSamples, channels, frequency, stream, null, null); }
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) { return Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null); }
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
		{
			return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[Math.Max(0, lengthSamples * channels)], m_reader = pcmreadercallback, m_setPosition = pcmsetpositioncallback };
		}
		// Reads through the clip's reader callback when it has one (a streamed clip), else from its own samples.
		public bool GetData(float[] data, int offsetSamples)
		{
			if (m_reader != null) { if (m_setPosition != null) m_setPosition(offsetSamples); m_reader(data); return true; }
			for (int i = 0; i < data.Length && offsetSamples * channels + i < m_data.Length; i++) data[i] = m_data[offsetSamples * channels + i];
			return true;
		}
		public bool SetData(float[] data, int offsetSamples) { for (int i = 0; i < data.Length && offsetSamples * channels + i < m_data.Length; i++) m_data[offsetSamples * channels + i] = data[i]; return true; }
		public bool LoadAudioData() { return true; }
		public bool UnloadAudioData() { return true; }
	}
	public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

	// Nothing plays: time advances from Play by the loop's clock.
	public class AudioSource : Behaviour
	{
		float m_startedAt = -1f, m_pausedTime;
		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public bool mute { get; set; }
		public bool playOnAwake { get; set; } = true;
		public float spatialBlend { get; set; }
		public bool isPlaying { get { return m_startedAt >= 0f && clip != null && (loop || Time.time - m_startedAt < clip.length); } }
		public float time { get { return m_startedAt >= 0f ? (clip != null && clip.length > 0f && loop ? (Time.time - m_startedAt) % clip.length : Time.time - m_startedAt) : m_pausedTime; } set { if (m_startedAt >= 0f) m_startedAt = Time.time - value; else m_pausedTime = value; } }
		public int timeSamples { get { return clip != null ? (int)(time * clip.frequency) : 0; } set { if (clip != null) time = (float)value / clip.frequency; } }
		public void Play() { m_startedAt = Time.time - m_pausedTime; m_pausedTime = 0f; }
		/// <summary>
		/// The delay is ignored here and play starts at once; Unity starts the clip after the
		/// delay.
		/// </summary>
		public void Play(ulong delay) { Play(); }
		public void PlayDelayed(float delay) { Play(); }
		public void PlayOneShot(AudioClip c) { }
		public void PlayOneShot(AudioClip c, float volumeScale) { }
		public void Pause() { if (m_startedAt >= 0f) { m_pausedTime = Time.time - m_startedAt; m_startedAt = -1f; } }
		public void UnPause() { if (m_startedAt < 0f) Play(); }
		public void Stop() { m_startedAt = -1f; m_pausedTime = 0f; }
		public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
	}
	public class AudioListener : Behaviour
	{
		public static float volume { get; set; } = 1f;
		public static bool pause { get; set; }
	}
	// No sound device here: the host may list devices; a recording is a silent clip.
	public static class Microphone
	{
		public static string[] devices { get; set; } = new string[0];
		static readonly Dictionary<string, AudioClip> recording = new Dictionary<string, AudioClip>();
		public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
		{
			if (!devices.Contains(deviceName ?? (devices.Length > 0 ? devices[0] : null))) return null;
			var c = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false); recording[deviceName ?? ""] = c; return c;
		}
		public static void End(string deviceName) { recording.Remove(deviceName ?? ""); }
		public static bool IsRecording(string deviceName) { return recording.ContainsKey(deviceName ?? ""); }
		/// <summary>
		/// This is always 0 here; Unity returns the sample position the recording has reached in
		/// its clip.
		/// </summary>
		public static int GetPosition(string deviceName) { return 0; }
		public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }
	}

	public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = new AnimationClip[0]; }
	public class AnimationClip : Object
	{
		public float length { get; set; }
		public bool legacy { get; set; }
		public WrapMode wrapMode { get; set; }
		public float frameRate { get; set; } = 60f;
	}
	public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
	// Keeps the parameters and the state asked for; there is no state machine to run.
	public class Animator : Behaviour
	{
		readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
		public RuntimeAnimatorController runtimeAnimatorController { get; set; }
		public float speed { get; set; } = 1f;
		public bool applyRootMotion { get; set; }
		public string currentState { get; private set; }
		public void SetBool(string n, bool v) { parameters[n] = v; }
		public bool GetBool(string n) { object v; return parameters.TryGetValue(n, out v) && v is bool && (bool)v; }
		public void SetFloat(string n, float v) { parameters[n] = v; }
		public float GetFloat(string n) { object v; return parameters.TryGetValue(n, out v) && v is float ? (float)v : 0f; }
		public void SetInteger(string n, int v) { parameters[n] = v; }
		public int GetInteger(string n) { object v; return parameters.TryGetValue(n, out v) && v is int ? (int)v : 0; }
		public void SetTrigger(string n) { parameters[n] = true; }
		public void ResetTrigger(string n) { parameters.Remove(n); }
		public void Play(string stateName) { currentState = stateName; }
		public void Play(string stateName, int layer) { currentState = stateName; }
		public void Play(string stateName, int layer, float normalizedTime) { currentState = stateName; }
		public void CrossFade(string stateName, float duration) { currentState = stateName; }
		public void Rebind() { parameters.Clear(); }
	}
	public class Animation : Behaviour, System.Collections.IEnumerable
	{
		readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
		string playing; float startedAt;
		public AnimationClip clip { get; set; }
		public bool playAutomatically { get; set; } = true;
		public WrapMode wrapMode { get; set; }
		public bool isPlaying { get { var c = playing != null && clips.ContainsKey(playing) ? clips[playing] : clip; return playing != null && c != null && (c.wrapMode == WrapMode.Loop || Time.time - startedAt < c.length); } }
		public void AddClip(AnimationClip c, string newName) { clips[newName] = c; }
		public void RemoveClip(string n) { clips.Remove(n); }
		public int GetClipCount() { return clips.Count; }
		public bool Play() { if (clip == null) return false; playing = clip.name; startedAt = Time.time; return true; }
		public bool Play(string animation) { if (!clips.ContainsKey(animation)) return false; playing = animation; startedAt = Time.time; return true; }
		public void CrossFade(string animation) { Play(animation); }
		public void Stop() { playing = null; }
		public void Stop(string n) { if (playing == n) playing = null; }
		public bool IsPlaying(string n) { return playing == n && isPlaying; }
		public System.Collections.IEnumerator GetEnumerator() { return clips.Values.GetEnumerator(); }
	}

	public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
	public sealed class Canvas : Behaviour
	{
		public RenderMode renderMode { get; set; }
		public Camera worldCamera { get; set; }
		public float scaleFactor { get; set; } = 1f;
		public float referencePixelsPerUnit { get; set; } = 100f;
		public bool pixelPerfect { get; set; }
		public bool overridePixelPerfect { get; set; }
		public bool overrideSorting { get; set; }
		public int sortingOrder { get; set; }
		public int sortingLayerID { get; set; }
		public float planeDistance { get; set; } = 100f;
		public bool isRootCanvas { get { var p = transform.parent; return p == null || p.GetComponentInParent<Canvas>() == null; } }
		public Canvas rootCanvas { get { var c = this; for (var t = transform.parent; t != null; t = t.parent) { var pc = t.GetComponent<Canvas>(); if (pc != null) c = pc; } return c; } }
		public static void ForceUpdateCanvases() { }
	}
	public sealed class CanvasGroup : Behaviour
	{
		public float alpha { get; set; } = 1f;
		public bool interactable { get; set; } = true;
		public bool blocksRaycasts { get; set; } = true;
		public bool ignoreParentGroups { get; set; }
	}
	public sealed class CanvasRenderer : Component
	{
		Color m_color = Color.white;
		public void SetColor(Color c) { m_color = c; }
		public Color GetColor() { return m_color; }
		public void SetAlpha(float a) { m_color.a = a; }
		public float GetAlpha() { return m_color.a; }
		public bool cull { get; set; }
		public void Clear() { }
	}

	public static class RenderSettings
	{
		public static Material skybox { get; set; }
		public static bool fog { get; set; }
		public static Color fogColor { get; set; } = Color.gray;
		public static float fogDensity { get; set; } = 0.01f;
		public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
		public static float fogStartDistance { get; set; }
		public static float fogEndDistance { get; set; } = 300f;
		public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
		public static float ambientIntensity { get; set; } = 1f;
		public static Light sun { get; set; }
	}
	public static class QualitySettings
	{
		// The player keeps the chosen level for its next start, as the Unity player does (in its preferences).
		const string levelKey = "UnityGraphicsQuality";
		public static string[] names { get; set; } = { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" };
		public static int GetQualityLevel() { return PlayerPrefs.GetInt(levelKey, 3); }
		/// <summary>
		/// Only the index is stored; Unity also applies that level's settings, such as shadows,
		/// anti-aliasing and vSync, which stay as they are here.
		/// </summary>
		public static void SetQualityLevel(int index) { PlayerPrefs.SetInt(levelKey, Mathf.Clamp(index, 0, names.Length - 1)); }
		public static void SetQualityLevel(int index, bool applyExpensiveChanges) { SetQualityLevel(index); }
		public static float shadowDistance { get; set; } = 150f;
		public static int antiAliasing { get; set; }
		public static float lodBias { get; set; } = 1f;
		public static int vSyncCount { get; set; } = 1;
		public static int pixelLightCount { get; set; } = 4;
		public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
		/// <summary>
		/// This is fixed at gamma here; Unity returns the color space that the project is set to.
		/// </summary>
		public static ColorSpace activeColorSpace { get { return ColorSpace.Gamma; } }
		public static int masterTextureLimit { get; set; }
		public static int maximumLODLevel { get; set; }
	}

	// Text, bytes and images kept under Application.dataPath/Resources (the host's data folder).
	public class TextAsset : Object
	{
		readonly byte[] m_bytes;
		public TextAsset() : this("") { }
		public TextAsset(string text) { m_bytes = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
		internal TextAsset(byte[] bytes) { m_bytes = bytes; }
		public string text { get { return System.Text.Encoding.UTF8.GetString(m_bytes); } }
		public byte[] bytes { get { return (byte[])m_bytes.Clone(); } }
		public override string ToString() { return text; }
	}
	public static class Resources
	{
		static readonly string[] imageExt = { ".png", ".jpg", ".jpeg" }, textExt = { ".txt", ".json", ".xml", ".bytes", ".csv", ".html", ".htm", ".yaml" };
		public static Object Load(string path) { return Load(path, typeof(Object)); }
		public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
		// assets the host registers by path (the prefabs the scene's resources hold; Boot makes them)
		static readonly Dictionary<string, Object> registered = new Dictionary<string, Object>();
		public static void HostRegister(string path, Object asset) { registered[path] = asset; }
		// a prefab the scene's fields hold: an asset outside the scene, active (Instantiate's copies are active) but never awake
		public static void HostMakeAsset(GameObject prefab) { prefab.m_asset = true; prefab.RefreshActive(); }
		public static Object Load(string path, Type systemTypeInstance)
		{
			Object held;
			if (registered.TryGetValue(path, out held) && held != null && systemTypeInstance.IsInstanceOfType(held)) return held;
			var dir = Path.Combine(Application.dataPath, "Resources");
			foreach (var ext in imageExt.Concat(textExt))
			{
				var f = Path.Combine(dir, path + ext);
				if (!File.Exists(f)) continue;
				Object o;
				if (imageExt.Contains(ext) && !typeof(TextAsset).IsAssignableFrom(systemTypeInstance)) { var t = new Texture2D(2, 2); t.LoadImage(File.ReadAllBytes(f)); o = t; }
				else o = new TextAsset(File.ReadAllBytes(f));
				o.name = Path.GetFileName(path);
				if (systemTypeInstance.IsInstanceOfType(o)) return o;
			}
			return null;
		}
		/// <summary>
		/// This is always empty here; Unity loads every asset in the folder at that path.
		/// </summary>
		public static T[] LoadAll<T>(string path) where T : Object { return new T[0]; }
		public static void UnloadAsset(Object assetToUnload) { }
		public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation(); }
		/// <summary>
		/// Unity's version also returns inactive objects and assets that are not in the scene,
		/// which Unity's Object.FindObjectsOfType leaves out.
		/// </summary>
		public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.FindObjectsOfType<T>(); }
	}

	public static class Cursor
	{
		public static bool visible { get; set; } = true;
		public static CursorLockMode lockState { get; set; }
		public static Texture2D texture { get; private set; }
		public static Vector2 hotspot { get; private set; }
		public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { Cursor.texture = texture; Cursor.hotspot = hotspot; }
	}

	public static class Gizmos
	{
		public static Color color { get; set; } = Color.white;
		public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
		public static void DrawLine(Vector3 from, Vector3 to) { }
		public static void DrawWireCube(Vector3 center, Vector3 size) { }
		public static void DrawCube(Vector3 center, Vector3 size) { }
		public static void DrawWireSphere(Vector3 center, float radius) { }
		public static void DrawSphere(Vector3 center, float radius) { }
		public static void DrawRay(Vector3 from, Vector3 direction) { }
		public static void DrawIcon(Vector3 center, string name) { }
	}

	public static class Graphics
	{
		public static void Blit(Texture source, RenderTexture dest) { }
		public static void Blit(Texture source, RenderTexture dest, Material mat) { }
		public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
		public static void Blit(Texture source, Material mat) { }
		// nothing renders: the host keeps the calls of the frame (PlayerLoopHost.Drawn)
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { PlayerLoopHost.Draw(mesh, matrix, material, null); }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera) { PlayerLoopHost.Draw(mesh, matrix, material, camera); }
		public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { PlayerLoopHost.Draw(mesh, matrix, material, camera); }
		public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { PlayerLoopHost.Draw(mesh, Matrix4x4.TRS(position, rotation, Vector3.one), material, null); }
		public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
		public static void DrawTexture(Rect screenRect, Texture texture) { }
		public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
		public static void SetRenderTarget(RenderTexture rt) { RenderTexture.active = rt; }
	}
	public static class GL
	{
		public const int TRIANGLES = 4, TRIANGLE_STRIP = 5, QUADS = 7, LINES = 1, LINE_STRIP = 2;
		public static bool sRGBWrite { get; set; }
		public static bool wireframe { get; set; }
		public static void PushMatrix() { }
		public static void PopMatrix() { }
		public static void LoadPixelMatrix() { }
		public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
		public static void LoadOrtho() { }
		public static void LoadIdentity() { }
		public static void MultMatrix(Matrix4x4 m) { }
		public static void Begin(int mode) { }
		public static void End() { }
		public static void Vertex(Vector3 v) { }
		public static void Vertex3(float x, float y, float z) { }
		public static void TexCoord(Vector3 v) { }
		public static void TexCoord2(float x, float y) { }
		public static void Color(Color c) { }
		public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
		public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth) { }
		public static void Viewport(Rect pixelRect) { }
		public static void Flush() { }
		public static void IssuePluginEvent(int eventID) { }
		public static void IssuePluginEvent(IntPtr callback, int eventID) { }
	}
}

namespace AOT
{
	// Marks a static method handed to native code as a callback (needed by ahead-of-time compilers; nothing here).
	[AttributeUsage(AttributeTargets.Method)]
	public class MonoPInvokeCallbackAttribute : Attribute { public MonoPInvokeCallbackAttribute(Type type) { } }
}
