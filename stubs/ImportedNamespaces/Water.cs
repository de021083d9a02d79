// Stand-in for Unity's Standard Assets water scripts (PlanarReflection, WaterBase, WaterTile): SceneBuilder2 finds the
// scene's reflection and water base and hands them, with the camera, to the water tiles it creates. Nothing renders.
using UnityEngine;

public class PlanarReflection : MonoBehaviour { }

public class WaterBase : MonoBehaviour { }

public class WaterTile : MonoBehaviour
{
	public PlanarReflection reflection;
	public WaterBase waterBase;
	public Camera cam;
}
