// Stand-in for the Unity engine (a host these machines lack): meshes keep their arrays and bounds; renderers,
// cameras and lights keep their settings; the camera's projection maths is real. Nothing renders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public sealed class Mesh : Object
	{
		Vector3[] m_vertices = new Vector3[0];
		readonly List<int[]> m_submeshes = new List<int[]> { new int[0] };
		readonly List<MeshTopology> m_topologies = new List<MeshTopology> { MeshTopology.Triangles };
		public Mesh() { }
		public Vector3[] vertices { get { return (Vector3[])m_vertices.Clone(); } set { m_vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; RecalculateBounds(); } }
		public int vertexCount { get { return m_vertices.Length; } }
		public Vector3[] normals { get; set; } = new Vector3[0];
		public Vector4[] tangents { get; set; } = new Vector4[0];
		public Vector2[] uv { get; set; } = new Vector2[0];
		public Vector2[] uv2 { get; set; } = new Vector2[0];
		public Color[] colors { get; set; } = new Color[0];
		public Color32[] colors32 { get { return colors.Select(c => (Color32)c).ToArray(); } set { colors = value.Select(c => (Color)c).ToArray(); } }
		public int[] triangles { get { return m_submeshes.SelectMany(s => s).ToArray(); } set { subMeshCount = 1; SetIndices(value, MeshTopology.Triangles, 0); } }
		public Bounds bounds { get; set; }
		public bool isReadable { get { return true; } }
		public int subMeshCount
		{
			get { return m_submeshes.Count; }
			set { while (m_submeshes.Count < value) { m_submeshes.Add(new int[0]); m_topologies.Add(MeshTopology.Triangles); } while (m_submeshes.Count > Math.Max(1, value)) { m_submeshes.RemoveAt(m_submeshes.Count - 1); m_topologies.RemoveAt(m_topologies.Count - 1); } }
		}
		public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
		public void SetNormals(List<Vector3> v) { normals = v.ToArray(); }
		/// <summary>
		/// Any channel other than 0 lands in uv2. In Unity, channel 1 is uv2 and higher channels
		/// fill uv3 and on.
		/// </summary>
		public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); else uv2 = v.ToArray(); }
		public void SetColors(List<Color> v) { colors = v.ToArray(); }
		public void SetTriangles(int[] t, int submesh) { SetIndices(t, MeshTopology.Triangles, submesh); }
		public void SetTriangles(List<int> t, int submesh) { SetIndices(t.ToArray(), MeshTopology.Triangles, submesh); }
		public int[] GetTriangles(int submesh) { return (int[])m_submeshes[submesh].Clone(); }
		public void SetIndices(int[] indices, MeshTopology topology, int submesh)
		{
			if (indices != null && indices.Any(i => i < 0 || i >= m_vertices.Length)) { Debug.LogError("Mesh.SetIndices: an index is out of the vertex range"); return; }
			if (submesh >= subMeshCount) subMeshCount = submesh + 1;
			m_submeshes[submesh] = indices != null ? (int[])indices.Clone() : new int[0]; m_topologies[submesh] = topology;
		}
		public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) { SetIndices(indices, topology, submesh); }
		public int[] GetIndices(int submesh) { return GetTriangles(submesh); }
		public MeshTopology GetTopology(int submesh) { return m_topologies[submesh]; }
		public void Clear() { Clear(true); }
		public void Clear(bool keepVertexLayout) { m_vertices = new Vector3[0]; normals = new Vector3[0]; tangents = new Vector4[0]; uv = new Vector2[0]; uv2 = new Vector2[0]; colors = new Color[0]; m_submeshes.Clear(); m_topologies.Clear(); subMeshCount = 1; bounds = new Bounds(); }
		public void RecalculateBounds()
		{
			if (m_vertices.Length == 0) { bounds = new Bounds(); return; }
			var b = new Bounds(m_vertices[0], Vector3.zero); foreach (var v in m_vertices) b.Encapsulate(v); bounds = b;
		}
		// Area-weighted face normals summed per vertex.
		public void RecalculateNormals()
		{
			var n = new Vector3[m_vertices.Length];
			for (int s = 0; s < m_submeshes.Count; s++)
			{
				if (m_topologies[s] != MeshTopology.Triangles) continue; var t = m_submeshes[s];
				for (int i = 0; i + 2 < t.Length; i += 3) { var f = Vector3.Cross(m_vertices[t[i + 1]] - m_vertices[t[i]], m_vertices[t[i + 2]] - m_vertices[t[i]]); n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f; }
			}
			normals = n.Select(v => v.normalized).ToArray();
		}
		/// <summary>
		/// Unity computes tangents from the normals and UVs. Here every vertex gets a zero tangent.
		/// </summary>
		public void RecalculateTangents() { tangents = new Vector4[m_vertices.Length]; }
		public void MarkDynamic() { }
		/// <summary>
		/// markNoLongerReadable is ignored, and isReadable stays true.
		/// </summary>
		public void UploadMeshData(bool markNoLongerReadable) { }
		public void Optimize() { }
		public void CombineMeshes(CombineInstance[] combine) { CombineMeshes(combine, true, true); }
		public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) { CombineMeshes(combine, mergeSubMeshes, true); }
		/// <summary>
		/// Only positions and triangle indices are combined. Normals, UVs, colours and tangents of
		/// the parts are dropped, whereas Unity carries them over.
		/// </summary>
		public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
		{
			var verts = new List<Vector3>(); var subs = new List<int[]>();
			foreach (var c in combine)
			{
				if (c.mesh == null) continue; int off = verts.Count;
				verts.AddRange(c.mesh.m_vertices.Select(v => useMatrices ? c.transform.MultiplyPoint3x4(v) : v));
				subs.Add(c.mesh.GetTriangles(c.subMeshIndex).Select(i => i + off).ToArray());
			}
			Clear(); vertices = verts.ToArray();
			if (mergeSubMeshes) triangles = subs.SelectMany(s => s).ToArray();
			else { subMeshCount = subs.Count; for (int i = 0; i < subs.Count; i++) SetTriangles(subs[i], i); }
		}
	}

	public struct CombineInstance
	{
		public Mesh mesh { get; set; }
		public int subMeshIndex { get; set; }
		public Matrix4x4 transform { get; set; }
	}

	public class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }
		/// <summary>
		/// Unity's mesh getter gives this renderer its own copy of the shared mesh. Here it returns
		/// the shared mesh itself, so edits reach every filter sharing it.
		/// </summary>
		public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
	}

	public class Renderer : Component
	{
		Material[] m_materials = new Material[0];
		public bool enabled { get; set; } = true;
		/// <summary>
		/// Unity's isVisible means some camera sees the renderer. Here it only checks enabled and
		/// the object's active state.
		/// </summary>
		public bool isVisible { get { return enabled && gameObject.activeInHierarchy; } }
		public bool receiveShadows { get; set; } = true;
		public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
		[Obsolete] public bool castShadows { get { return shadowCastingMode != Rendering.ShadowCastingMode.Off; } set { shadowCastingMode = value ? Rendering.ShadowCastingMode.On : Rendering.ShadowCastingMode.Off; } }
		public int sortingOrder { get; set; }
		public int sortingLayerID { get; set; }
		public string sortingLayerName { get; set; } = "Default";
		public int lightmapIndex { get; set; } = -1;
		public Material sharedMaterial { get { return m_materials.Length > 0 ? m_materials[0] : null; } set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; } }
		// a renderer with no material gets the engine's default one when its material is asked for (as Unity gives "Default-Material (Instance)")
		public Material material { get { if (sharedMaterial == null) sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material (Instance)" }; return sharedMaterial; } set { sharedMaterial = value; } }
		public Material[] sharedMaterials { get { return (Material[])m_materials.Clone(); } set { m_materials = value != null ? (Material[])value.Clone() : new Material[0]; } }
		/// <summary>
		/// The array is new, but the materials in it are the shared ones, unlike Unity, which gives
		/// instances.
		/// </summary>
		public Material[] materials { get { return sharedMaterials; } set { sharedMaterials = value; } }
		public void SetPropertyBlock(MaterialPropertyBlock block) { propertyBlock = block; }
		public void GetPropertyBlock(MaterialPropertyBlock dest) { if (propertyBlock != null) dest.CopyFrom(propertyBlock); }
		MaterialPropertyBlock propertyBlock;
		// The mesh bounds carried to world space (the box around the moved corners).
		public virtual Bounds bounds
		{
			get
			{
				var mf = GetComponent<MeshFilter>();
				if (mf == null || mf.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
				var lb = mf.sharedMesh.bounds; var m = transform.localToWorldMatrix; Bounds? wb = null;
				for (int i = 0; i < 8; i++)
				{
					var p = m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
					if (wb == null) wb = new Bounds(p, Vector3.zero); else { var b = wb.Value; b.Encapsulate(p); wb = b; }
				}
				return wb.Value;
			}
		}
	}
	public class MeshRenderer : Renderer { public Mesh additionalVertexStreams { get; set; } }
	public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
	public class LineRenderer : Renderer
	{
		Vector3[] m_positions = new Vector3[0];
		public int positionCount { get { return m_positions.Length; } set { Array.Resize(ref m_positions, value); } }
		public bool useWorldSpace { get; set; } = true;
		public float startWidth { get; set; } = 1f;
		public float endWidth { get; set; } = 1f;
		public Color startColor { get; set; } = Color.white;
		public Color endColor { get; set; } = Color.white;
		public void SetPosition(int index, Vector3 p) { m_positions[index] = p; }
		public Vector3 GetPosition(int index) { return m_positions[index]; }
		public void SetPositions(Vector3[] p) { m_positions = (Vector3[])p.Clone(); }
		[Obsolete] public void SetVertexCount(int count) { positionCount = count; }
		[Obsolete] public void SetWidth(float start, float end) { startWidth = start; endWidth = end; }
		[Obsolete] public void SetColors(Color start, Color end) { startColor = start; endColor = end; }
	}

	public sealed class MaterialPropertyBlock
	{
		readonly Dictionary<string, object> props = new Dictionary<string, object>();
		public bool isEmpty { get { return props.Count == 0; } }
		public void Clear() { props.Clear(); }
		internal void CopyFrom(MaterialPropertyBlock o) { props.Clear(); foreach (var kv in o.props) props[kv.Key] = kv.Value; }
		public void SetFloat(string n, float v) { props[n] = v; }
		public void SetColor(string n, Color v) { props[n] = v; }
		public void SetVector(string n, Vector4 v) { props[n] = v; }
		public void SetTexture(string n, Texture v) { props[n] = v; }
		public void SetMatrix(string n, Matrix4x4 v) { props[n] = v; }
		public float GetFloat(string n) { object v; return props.TryGetValue(n, out v) && v is float ? (float)v : 0f; }
		public Color GetColor(string n) { object v; return props.TryGetValue(n, out v) && v is Color ? (Color)v : Color.clear; }
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
	public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
	public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
	public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything }
}
