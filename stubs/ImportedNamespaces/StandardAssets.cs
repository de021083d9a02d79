// Stand-in for Unity's Standard Assets scripts that 001 uses: the water (PlanarReflection, WaterBase, WaterTile) and the
// camera image effects (EffectsService switches them on and off; SceneBuilder2 sets the sketch mode's edge detection).
// They keep what their callers set; nothing renders.
using UnityEngine;

/// <summary>
/// Empty components, apart from the public fields their callers set, which nothing here reads.
/// </summary>
public class PlanarReflection : MonoBehaviour { }

public class WaterBase : MonoBehaviour { }

public class WaterTile : MonoBehaviour
{
	public PlanarReflection reflection;
	public WaterBase waterBase;
	public Camera cam;
}

public enum EdgeDetectMode
{
	TriangleDepthNormals = 0,
	RobertsCrossDepthNormals = 1,
}

public class EdgeDetectEffectNormals : MonoBehaviour
{
	public EdgeDetectMode mode = EdgeDetectMode.TriangleDepthNormals;
}

public class SunShafts : MonoBehaviour { }

public class SSAOEffect : MonoBehaviour { }

public class ToneMapping : MonoBehaviour { public float exposure = 1f; }

public class AntialiasingAsPostEffect : MonoBehaviour { }
