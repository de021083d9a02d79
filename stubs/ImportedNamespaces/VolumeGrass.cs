// Stand-in for the Volume Grass asset's script (GrassManager puts its prefabs on grass materials): BuildMesh takes
// the grass material's sub-mesh of a model mesh and builds the grass's own mesh from it, placed where the model's
// object stands, in the grass colour. Nothing renders.
using UnityEngine;

/// <summary>
/// Vertices are copied untransformed; the source's position, rotation and world scale go onto this
/// object's transform instead.
/// </summary>
public class VolumeGrass : MonoBehaviour
{
	public MeshFilter test_mesh;
	public Mesh grassMesh;
	public Color grassColor;

	public void BuildMesh(MeshFilter source, int submeshIndex, Color color)
	{
		var t = source.transform;
		BuildMesh(source.sharedMesh, submeshIndex, color, t.position, t.rotation, t.lossyScale);
	}

	public void BuildMesh(Mesh source, int submeshIndex, Color color, Vector3 position, Quaternion rotation, Vector3 scale)
	{
		grassMesh = new Mesh();
		grassMesh.vertices = source.vertices;
		grassMesh.triangles = source.GetTriangles(submeshIndex);
		grassColor = color;
		transform.position = position;
		transform.rotation = rotation;
		transform.localScale = scale;
	}
}
