// Stand-in for the Unity engine (a host these machines lack): cameras with real projection maths (points between
// world, viewport and screen), lights, render textures, sprites; nothing renders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Camera : Behaviour
	{
		public static Camera main { get { return allCameras.FirstOrDefault(c => c.CompareTag("MainCamera")); } }
		public static Camera current { get; internal set; }
		public static Camera[] allCameras { get { return Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray(); } }
		public static int allCamerasCount { get { return allCameras.Length; } }
		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float depth { get; set; }
		public int cullingMask { get; set; } = -1;
		public int eventMask { get; set; } = -1;
		public float[] layerCullDistances { get; set; } = new float[32];
		public bool layerCullSpherical { get; set; }
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
		public RenderTexture targetTexture { get; set; }
		public DepthTextureMode depthTextureMode { get; set; }
		public bool useOcclusionCulling { get; set; } = true;
		public bool allowHDR { get; set; }
		public bool hdr { get { return allowHDR; } set { allowHDR = value; } }
		public bool allowMSAA { get; set; } = true;
		public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
		public int targetDisplay { get; set; }
		public float stereoSeparation { get; set; } = 0.022f;
		/// <summary>
		/// Always false here, whereas Unity reports whether the camera renders in stereo.
		/// </summary>
		public bool stereoEnabled { get { return false; } }
		public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
		public Rect pixelRect
		{
			get { float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height; var r = rect; return new Rect(r.x * w, r.y * h, r.width * w, r.height * h); }
			set { float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height; rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h); }
		}
		public int pixelWidth { get { return (int)pixelRect.width; } }
		public int pixelHeight { get { return (int)pixelRect.height; } }
		float m_aspect = -1f;
		public float aspect { get { return m_aspect > 0f ? m_aspect : (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); } set { m_aspect = value; } }
		public void ResetAspect() { m_aspect = -1f; }
		Matrix4x4? m_projection;
		public Matrix4x4 projectionMatrix
		{
			get { return m_projection ?? (orthographic ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane) : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane)); }
			set { m_projection = value; }
		}
		public void ResetProjectionMatrix() { m_projection = null; }
		// View space looks down -z, as OpenGL does.
		public Matrix4x4 worldToCameraMatrix { get { return Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix; } }
		public Matrix4x4 cameraToWorldMatrix { get { return worldToCameraMatrix.inverse; } }
		/// <summary>
		/// Always zero here, unlike Unity, which gives the camera's velocity from its movement.
		/// </summary>
		public Vector3 velocity { get { return Vector3.zero; } }

		public Vector3 WorldToViewportPoint(Vector3 p)
		{
			var v = worldToCameraMatrix.MultiplyPoint3x4(p); var c = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
			float w = c.w != 0f ? c.w : 1f;
			return new Vector3((c.x / w + 1f) * 0.5f, (c.y / w + 1f) * 0.5f, -v.z);
		}
		public Vector3 ViewportToWorldPoint(Vector3 vp)
		{
			float nx = vp.x * 2f - 1f, ny = vp.y * 2f - 1f, z = vp.z; Vector3 v;
			if (orthographic) v = new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, -z);
			else { float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); v = new Vector3(nx * z * t * aspect, ny * z * t, -z); }
			return cameraToWorldMatrix.MultiplyPoint3x4(v);
		}
		public Vector3 ViewportToScreenPoint(Vector3 vp) { var r = pixelRect; return new Vector3(r.x + vp.x * r.width, r.y + vp.y * r.height, vp.z); }
		public Vector3 ScreenToViewportPoint(Vector3 sp) { var r = pixelRect; return new Vector3(r.width != 0f ? (sp.x - r.x) / r.width : 0f, r.height != 0f ? (sp.y - r.y) / r.height : 0f, sp.z); }
		public Vector3 WorldToScreenPoint(Vector3 p) { return ViewportToScreenPoint(WorldToViewportPoint(p)); }
		public Vector3 ScreenToWorldPoint(Vector3 sp) { return ViewportToWorldPoint(ScreenToViewportPoint(sp)); }
		public Ray ViewportPointToRay(Vector3 vp)
		{
			var near = ViewportToWorldPoint(new Vector3(vp.x, vp.y, nearClipPlane));
			var far = ViewportToWorldPoint(new Vector3(vp.x, vp.y, nearClipPlane + 1f));
			return new Ray(near, far - near);
		}
		public Ray ScreenPointToRay(Vector3 sp) { return ViewportPointToRay(ScreenToViewportPoint(sp)); }
		public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
		{
			var pts = new[] { new Vector2(viewport.xMin, viewport.yMin), new Vector2(viewport.xMin, viewport.yMax), new Vector2(viewport.xMax, viewport.yMax), new Vector2(viewport.xMax, viewport.yMin) };
			for (int i = 0; i < 4; i++) outCorners[i] = worldToCameraMatrix.MultiplyPoint3x4(ViewportToWorldPoint(new Vector3(pts[i].x, pts[i].y, z)));
		}
		public enum MonoOrStereoscopicEye { Left, Right, Mono }
		/// <summary>
		/// Nothing is drawn: the camera is set as current only while the three messages go to its
		/// own object. Unity renders the scene and calls these callbacks on the camera's scripts.
		/// </summary>
		public void Render() { current = this; SendMessage("OnPreCull", SendMessageOptions.DontRequireReceiver); SendMessage("OnPreRender", SendMessageOptions.DontRequireReceiver); SendMessage("OnPostRender", SendMessageOptions.DontRequireReceiver); current = null; }
		/// <summary>
		/// The shader and tag are ignored, so this is the same as Render.
		/// </summary>
		public void RenderWithShader(Shader shader, string replacementTag) { Render(); }
		/// <summary>
		/// Empty here, so no replacement shader is kept.
		/// </summary>
		public void SetReplacementShader(Shader shader, string replacementTag) { }
		public void ResetReplacementShader() { }
		/// <summary>
		/// Unity copies all of the camera's settings. This copies only the ones listed, so the
		/// aspect and projection overrides, the HDR and MSAA flags, and the masks other than
		/// cullingMask stay as they were.
		/// </summary>
		public void CopyFrom(Camera other)
		{
			fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; orthographic = other.orthographic; orthographicSize = other.orthographicSize;
			depth = other.depth; cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; rect = other.rect; targetTexture = other.targetTexture;
			transform.position = other.transform.position; transform.rotation = other.transform.rotation;
		}
		/// <summary>
		/// The buffer is not kept, and removing one does nothing, unlike Unity.
		/// </summary>
		public void AddCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer) { }
		public void RemoveCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer) { }
	}
	public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }

	public class Light : Behaviour
	{
		public LightType type { get; set; } = LightType.Point;
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1f;
		public float range { get; set; } = 10f;
		public float spotAngle { get; set; } = 30f;
		public LightShadows shadows { get; set; }
		public float shadowStrength { get; set; } = 1f;
		public float shadowBias { get; set; } = 0.05f;
		public int cullingMask { get; set; } = -1;
		public float bounceIntensity { get; set; } = 1f;
	}

	public class RenderTexture : Texture
	{
		static readonly List<RenderTexture> pool = new List<RenderTexture>();
		public static RenderTexture active { get; set; }
		public int depth { get; set; }
		public RenderTextureFormat format { get; set; }
		public int antiAliasing { get; set; } = 1;
		public bool useMipMap { get; set; }
		public bool autoGenerateMips { get; set; } = true;
		public bool enableRandomWrite { get; set; }
		public bool isCreated { get; private set; }
		public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; this.format = format; }
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
		/// <summary>
		/// Only the flag is set and no memory is allocated, so this always succeeds.
		/// </summary>
		public bool Create() { isCreated = true; return true; }
		public void Release() { isCreated = false; }
		public bool IsCreated() { return isCreated; }
		public void DiscardContents() { }
		public void MarkRestoreExpected() { }
		public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
		{
			var t = pool.FirstOrDefault(r => r.width == width && r.height == height && r.depth == depthBuffer && r.format == format && r.antiAliasing == antiAliasing);
			if (t != null) { pool.Remove(t); return t; }
			return new RenderTexture(width, height, depthBuffer, format) { antiAliasing = antiAliasing };
		}
		public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !pool.Contains(temp)) pool.Add(temp); }
	}

	public sealed class Cubemap : Texture
	{
		public TextureFormat format { get; private set; }
		/// <summary>
		/// The mipmap argument is ignored.
		/// </summary>
		public Cubemap(int size, TextureFormat format, bool mipmap) { width = height = size; this.format = format; }
		/// <summary>
		/// The pixel setters store nothing, so GetPixel always gives black. Unity returns the
		/// stored colour.
		/// </summary>
		public void SetPixel(CubemapFace face, int x, int y, Color color) { }
		public Color GetPixel(CubemapFace face, int x, int y) { return Color.black; }
		public void SetPixels(Color[] colors, CubemapFace face) { }
		public void Apply() { }
	}
	public enum CubemapFace { Unknown = -1, PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }

	public sealed class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }
		public Rect textureRect { get { return rect; } }
		public Vector2 pivot { get; private set; }
		public float pixelsPerUnit { get; private set; } = 100f;
		public Vector4 border { get; private set; }
		/// <summary>
		/// The box is always centred at the origin here, whatever the pivot. Unity shifts the
		/// centre by the pivot, so only a centred pivot gives the same bounds.
		/// </summary>
		public Bounds bounds { get { return new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f)); } }
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero); }
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero); }
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero); }
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero); }
		/// <summary>
		/// The extrude and meshType arguments are ignored here.
		/// </summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
		{
			if (texture == null) return null;
			return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name };
		}
	}
	public enum SpriteMeshType { FullRect, Tight }

	/// <summary>
	/// Nothing is decoded: Play and Pause only flip isPlaying. The duration is always 0 and there
	/// is never an audio clip, where Unity gives the movie's own.
	/// </summary>
	public sealed class MovieTexture : Texture
	{
		public bool isPlaying { get; private set; }
		public bool isReadyToPlay { get { return true; } }
		public bool loop { get; set; }
		public float duration { get { return 0f; } }
		public AudioClip audioClip { get { return null; } }
		public void Play() { isPlaying = true; }
		public void Pause() { isPlaying = false; }
		public void Stop() { isPlaying = false; }
	}

	public struct WebCamDevice
	{
		public string name { get; set; }
		public bool isFrontFacing { get; set; }
	}
	// A camera is a picture file on this machine: the environment variable WEBCAMTEXTURE_DEVICES names them as
	// "name=picture file" pairs separated by '|' (no camera without it). Play takes the picture as the texture's frame.
	public sealed class WebCamTexture : Texture
	{
		static string[][] cameras { get { return (Environment.GetEnvironmentVariable("WEBCAMTEXTURE_DEVICES") ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Split(new[] { '=' }, 2)).ToArray(); } }
		/// <summary>
		/// Only names come from the variable, so isFrontFacing is always false here.
		/// </summary>
		public static WebCamDevice[] devices { get { return cameras.Select(c => new WebCamDevice { name = c[0] }).ToArray(); } }
		readonly string deviceName;
		readonly Texture2D frame = new Texture2D(0, 0);
		public WebCamTexture(string deviceName) { this.deviceName = deviceName; }
		public void Play() { frame.LoadImage(System.IO.File.ReadAllBytes(cameras.First(c => c[0] == deviceName)[1])); width = frame.width; height = frame.height; }
		public void Pause() { }	// (the frame taken stays)
		public void Stop() { }
		public Color[] GetPixels() { return frame.GetPixels(); }
	}
}

namespace UnityEngine.Rendering
{
	/// <summary>
	/// Holds no commands, since Clear and Release do nothing.
	/// </summary>
	public class CommandBuffer
	{
		public string name { get; set; }
		public void Clear() { }
		public void Release() { }
	}
}

namespace UnityEngine
{
	public static class GeometryUtility
	{
		// The camera's six frustum planes (left, right, bottom, top, near, far), normals pointing inwards.
		public static Plane[] CalculateFrustumPlanes(Camera camera) { return CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix); }
		public static Plane[] CalculateFrustumPlanes(Matrix4x4 m)
		{
			var r0 = m.GetRow(0); var r1 = m.GetRow(1); var r2 = m.GetRow(2); var r3 = m.GetRow(3);
			var planes = new Plane[6]; var rows = new[] { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
			for (int i = 0; i < 6; i++) { var n = new Vector3(rows[i].x, rows[i].y, rows[i].z); float len = n.magnitude; planes[i] = new Plane(n / len, rows[i].w / len); }
			return planes;
		}
		// True when the box is at least partly on the inner side of every plane.
		public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
		{
			foreach (var p in planes)
			{
				var n = p.normal; var c = bounds.center; var e = bounds.extents;
				float r = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
				if (p.GetDistanceToPoint(c) + r < 0f) return false;
			}
			return true;
		}
	}
}

namespace UnityEngine.VR
{
	public enum VRDeviceType { None, Stereo, Split, Oculus, PlayStationVR, Morpheus = 4 }
	// No headset here: a device asked for is remembered; the host may say one is present.
	public static class VRSettings
	{
		public static bool enabled { get; set; }
		public static VRDeviceType loadedDevice { get; set; }
		public static bool isDeviceActive { get { return enabled && loadedDevice != VRDeviceType.None; } }
		public static float renderScale { get; set; } = 1f;
		public static string loadedDeviceName { get { return loadedDevice == VRDeviceType.None ? "" : loadedDevice.ToString(); } }
	}
	public static class VRDevice
	{
		public static bool isPresent { get { return VRSettings.isDeviceActive; } }
		public static string model { get { return VRSettings.loadedDeviceName; } }
	}
}
