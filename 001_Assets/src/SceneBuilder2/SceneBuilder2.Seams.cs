/*
 * Plain forwarders and small helpers. The BVH callbacks pass their arguments on unchanged, and the
 * error report only logs. The plane intersection is solved in closed form, and Nearest passes its
 * segment to native code through a pinned float buffer.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

// The members that some SceneBuilder2 pieces call under names the other pieces give otherwise (the BVH scan callbacks
// bxz/bya), or that no piece gives: the scene error report, the intersection line of two planes, a collider's
// nearest point to a segment.
public sealed partial class SceneBuilder2
{
	// the first scan of the trees gives each object its bounding sphere (bxz, bya)
	private void threadBvhCallbackObjects(ref QuantizedBvh.Node node, int subPart, int triangleIndex)
	{
		bxz(ref node, subPart, triangleIndex);
	}

	private void threadBvhCallbackColliders(ref QuantizedBvh.Node node, int subPart, int triangleIndex)
	{
		bya(ref node, subPart, triangleIndex);
	}

	// a part of the scene (a texture) failed to load: reported; the part stays marked as an error
	private void OnRequestSceneError(string what, Exception e)
	{
		Debug.LogError("SceneBuilder: " + what + ": " + e.Message);
	}

	// the line where two planes meet; false when they are parallel
	private static bool intersectPlanes(Plane p1, Plane p2, ref Ray ray)
	{
		Vector3 n1 = p1.normal, n2 = p2.normal;
		Vector3 direction = Vector3.Cross(n1, n2);
		// det is |n1 × n2|²; near zero the normals are parallel and no single line exists.
		float det = direction.sqrMagnitude;
		if (det < 1e-12f)
			return false;
		// planes n.x + d = 0: the point of the line nearest the origin
		float h1 = -p1.distance, h2 = -p2.distance, n12 = Vector3.Dot(n1, n2);
		// Solves for origin = c1·n1 + c2·n2 lying on both planes. E.g. x = 2 (normal (1,0,0),
		// distance -2) and y = 3 (normal (0,1,0), distance -3): det 1, c1 2, c2 3, origin (2,3,0),
		// direction (0,0,1).
		float c1 = (h1 * n2.sqrMagnitude - h2 * n12) / det;
		float c2 = (h2 * n1.sqrMagnitude - h1 * n12) / det;
		ray.origin = c1 * n1 + c2 * n2;
		// Not normalized: its length is the square root of det.
		ray.direction = direction;
		return true;
	}

	public partial class ColliderMem
	{
		// The collider's point nearest to a segment (start, end, within radius) and the segment's point nearest to it.
		// The native call takes the segment and radius in floats 0-6 and gives the two points back in floats 0-5.
		public bool Nearest(Vector3 start, Vector3 end, float radius, ref Vector3 nearest, ref Vector3 nearestOnSegment)
		{
			float[] f = new float[13];
			f[0] = start.x; f[1] = start.y; f[2] = start.z;
			f[3] = end.x; f[4] = end.y; f[5] = end.z;
			f[6] = radius;
			Collider_IntersectNearest_Args args = new Collider_IntersectNearest_Args();
			args.floats = f;
			// The handle is freed in finally, so the pin is released even if the native call
			// throws; results are read from f, the array the args hold.
			GCHandle h = GCHandle.Alloc(args, GCHandleType.Pinned);
			try
			{
				if (!SceneBuilder_Collider_Nearest(bvhPtr, h.AddrOfPinnedObject()))
					return false;
			}
			finally
			{
				h.Free();
			}
			nearest = new Vector3(f[0], f[1], f[2]);
			nearestOnSegment = new Vector3(f[3], f[4], f[5]);
			return true;
		}
	}
}
