/*
 * Finds the closest pair of points between two scene objects by testing their triangles against
 * each other. GetTriangles turns each object's collider mesh into world-space triangles. It marks
 * tiny ones as points and thin collinear ones as segments, and it drops clustered tiny ones.
 * MesureDistance then tests every triangle pair: first only pairs whose normals face each other,
 * then, if that finds nothing, all pairs. It keeps the best result in an Output and yields it with
 * a progress fraction after each block of about a million pair tests, so a caller can spread the
 * work over frames.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using CompleteBuildingInterop;

public class TrianlgesHelper
{
	/// <summary>
	/// Running result: minSqr is the smallest squared distance so far, minPoint1 and minPoint2 are
	/// its two ends, and progress is the share of pair tests done, from 0 to 1.
	/// </summary>
	public struct Output
	{
		public float minSqr;
		public Vector3 minPoint1;
		public Vector3 minPoint2;
		public float progress;
	}

	/// <summary>
	/// Counts the pairs rejected by the normal test in the last MesureDistance run; it is reset at
	/// the start of each run.
	/// </summary>
	public static long discarded;

	/// <summary>
	/// A world-space triangle. isSmall means it is treated as the single point verts[0]. isLine
	/// equal to 1 means it is treated as the segment from verts[edgeIndex0] to verts[edgeIndex1].
	/// </summary>
	private struct Triangle
	{
		public Vector3[] verts;
		public Vector3 normal;
		public bool isSmall;
		public byte isLine;
		public byte edgeIndex0;
		public byte edgeIndex1;
	}

	private static Triangle[] GetTriangles (SceneBuilder2.ObjectColliderMem obj1, out int trianglesCount)
	{
		int isSmallCount = 0;
		bool firstSmallTrinagle = false;
		Vector3 lastSmallPos = new Vector3();
		int isLineCounter = 0;
		trianglesCount = 0;
		Vector3[] vertices;
		int[] triangles;
		obj1.colliderMem.GetMeshTriangles(out vertices, out triangles);
		
		Matrix4x4 matrix = obj1.instanceMatrix;
		
		// The array has room for every mesh triangle, but only the first trianglesCount slots are
		// filled, because degenerate and dropped triangles are skipped.
		Triangle[] ret = new Triangle[triangles.Length/3];
		// tr is reused across iterations. Storing it copies the struct, and verts gets a new array
		// each time, so entries already stored are not overwritten.
		Triangle tr = new Triangle();
		for (int i = 0; i < triangles.Length; i+=3)
		{
			tr.verts = new Vector3[3];
			tr.verts[0] = matrix.MultiplyPoint(vertices[triangles[i]]);
			tr.verts[1] = matrix.MultiplyPoint(vertices[triangles[i+1]]);
			tr.verts[2] = matrix.MultiplyPoint(vertices[triangles[i+2]]);
			
			Vector3 vector0 = tr.verts[1] - tr.verts[0];
			Vector3 vector1 = tr.verts[2] - tr.verts[1];
			Vector3 vector2 = tr.verts[0] - tr.verts[2];
			
			tr.normal = Vector3.Cross(vector0, vector1).normalized;
			// A zero-area triangle has a zero cross product, which normalizes to a zero vector;
			// its normal then has length 0 instead of 1, and the triangle is dropped.
			if (tr.normal.sqrMagnitude < 0.9f)
			{
				continue;
			}

			float sqrMagnitude0 = vector0.sqrMagnitude;
			float sqrMagnitude1 = vector1.sqrMagnitude;
			float sqrMagnitude2 = vector2.sqrMagnitude;

			float small = sqrMagnitude0 + sqrMagnitude1 + sqrMagnitude2;
			// For example, a right triangle with legs 0.3 and 0.4 gives 0.09 + 0.16 + 0.25 = 0.5
			// and is not small.
			tr.isSmall = small < 0.45f; // sum of squared edge lengths
			
			tr.isLine = 0;
			if (!tr.isSmall)
			{
				// if is not small, maybe it's leaned?
				float cosSqr = Vector3.Cross( vector0.normalized, vector1.normalized).sqrMagnitude;
				if (Mathf.Abs(cosSqr) < 0.0001f)
				{
					++isLineCounter;
					tr.isLine = 1;
					float maxSqrMagnitude = Mathf.Max( sqrMagnitude0, sqrMagnitude1, sqrMagnitude2);
					// The segment is the longest edge: if edge 0 (vertex 0 to 1) is longest, the
					// endpoints are vertices 1 and 0, and the same pattern holds around the
					// triangle.
					if (maxSqrMagnitude == sqrMagnitude0)
					{
						tr.edgeIndex0 = 1;
						tr.edgeIndex1 = 0;
					}else if (maxSqrMagnitude == sqrMagnitude1)
					{
						tr.edgeIndex0 = 2;
						tr.edgeIndex1 = 1;
					}else
					{
						tr.edgeIndex0 = 0;
						tr.edgeIndex1 = 2;
					}
				}
			}
			
			bool add = true;
			if (tr.isSmall)
			{
				++isSmallCount;
				if (!firstSmallTrinagle) // hack for lastSmallPos
				{
					lastSmallPos = tr.verts[0];
					firstSmallTrinagle = true;
				}else
				{
					// A small triangle whose first vertex lies within about 0.17 units (squared
					// 0.03) of the last kept small triangle's first vertex is dropped, so a dense
					// run of tiny triangles gives one point per cluster.
					Vector3 diff = (lastSmallPos - tr.verts[0]);
					if(diff.sqrMagnitude < 0.03f)
					{
						add = false;//too close! discard, as hack for continued smallTriangleSequence
						continue;
					}else
					{
						lastSmallPos = tr.verts[0];
					}
				}
			}
			
			if (add)
			{
				ret[trianglesCount] = tr;
				++trianglesCount;
			}
		}
		
		return ret;
	}

	public static IEnumerable<Output> MesureDistance (SceneBuilder2.ObjectColliderMem obj1, SceneBuilder2.ObjectColliderMem obj2)
	{
		// Number of pair tests between yields; the current best result and progress are yielded
		// once this count is passed.
		int trianglesPerFrame = 1000000;
		int curFrameTriangles = 0;

		int count1;
		var triangles1 = GetTriangles( obj1, out count1);
		int count2;
		var triangles2 = GetTriangles( obj2, out count2);

		Output ret = new Output();
		ret.minSqr = float.MaxValue;

		// The total pair count is a long because count1*count2 can overflow int; for example,
		// 100000 triangles on each side gives 1e10 pairs.
		long multiCounts = (long)count1*count2;
		long progressCounter = 0;

		discarded = 0;

		bool gotResult = false; //optimization, first try by normals to get better results faster, and if chantdone try without normals
		
		for (int i = 0; i < count1; i++)
		{
			for (int j = 0; j < count2; j++)
			{
				// gotResult becomes true once any pair passes the normal filter and improves the
				// minimum.
				gotResult |= GetTrianglesDistance(ref ret, triangles1[i], triangles2[j], true);

				++progressCounter;
				++curFrameTriangles;
				

				if (curFrameTriangles > trianglesPerFrame)
				{
					curFrameTriangles = 0;
					// Progress equals progressCounter / multiCounts because the two divisions by
					// 100 cancel; for example, 2,000,002 of 4,000,000 pairs gives about 0.5.
					ret.progress = (progressCounter / 100f / (multiCounts / 100f));

					yield return ret;
					
				}
			}
		}
		
		// The counter restarts, so if the second pass runs, progress goes from 0 to 1 again.
		progressCounter = 0;

		if (!gotResult) // try again, without normals
		{
			for (int i = 0; i < count1; i++)
			{
				for (int j = 0; j < count2; j++)
				{
					gotResult |= GetTrianglesDistance(ref ret, triangles1[i], triangles2[j], false);
					
					++progressCounter;
					++curFrameTriangles;
					
					
					if (curFrameTriangles > trianglesPerFrame)
					{
						curFrameTriangles = 0;
						
						ret.progress = (progressCounter / 100f / (multiCounts / 100f));

						yield return ret;						
					}
				}
			}
		}

		// The final yield always reports progress 1 with the best result. If both passes found
		// nothing, minSqr is still float.MaxValue.
		ret.progress = 1f;
		yield return ret;
	}
	
	/// <summary>
	/// Updates output with the closest points between two triangles, chosen by their kind: point
	/// and point, point and triangle, segment and segment, segment and triangle, or two full
	/// triangles. Returns true when output improved.
	/// </summary>
	private static bool GetTrianglesDistance (ref Output output, Triangle a, Triangle b, bool discardByNormals = true)
	{
		bool aSmall = a.isSmall;
		bool bSmall = b.isSmall;
		bool aLine = a.isLine == 1;
		bool bLine = b.isLine == 1;
		
		if (discardByNormals) // control directions, in case if both triangles are different objects
		{
			// A pair passes only when the normals are opposed or perpendicular (dot <= 0) and a's
			// first vertex lies on the front side of b's plane. Every other pair is counted in
			// discarded.
			if (!(Vector3.Dot(a.normal, b.normal) <= 0f && Vector3.Dot(a.verts[0] - b.verts[0], b.normal) >= 0f))
			{
				++discarded;
				return false;
			}
		}
		
		// The small checks come first, so a small triangle is treated as a point even if the other
		// triangle is a segment; nearestPointInTriangle handles a segment target itself.
		if (aSmall || bSmall)
		{
			if (aSmall && bSmall) //two dots
			{
				return ReplaceOutputIfCloser(ref output, a.verts[0], b.verts[0]);
			}

			// one dot and one triangle
			if (aSmall)
			{
				return nearestPointInTriangle(ref output, a.verts[0], ref b);
			}else
			{
				return nearestPointInTriangle(ref output, b.verts[0], ref a);
			}
		}
		if (aLine || bLine)
		{
			// seg and tri
			if (aLine && bLine)
			{
				return segment2segment(ref output,  a.verts[a.edgeIndex0], a.verts[a.edgeIndex1], b.verts[b.edgeIndex0], b.verts[b.edgeIndex1]);
			}
			if (aLine)
			{
				// measure distance between segment(aLine) and b
				return Segment2Triangle(ref output, a.verts[a.edgeIndex0], a.verts[a.edgeIndex1], b.verts);
			}else
			{
				return Segment2Triangle(ref output, b.verts[b.edgeIndex0], b.verts[b.edgeIndex1], a.verts);
			}
		}
		
		bool distanceChanded = false;
		
		// For two full triangles, every vertex of each is first projected onto the other's plane;
		// a projection that lands inside gives a perpendicular distance candidate.
		for (int i = 0; i < 3; i++)
		{
			distanceChanded |= PointProjectsInsideTriangle(ref output, a.verts[i], ref b);
		}
		for (int i = 0; i < 3; i++)
		{
			distanceChanded |= PointProjectsInsideTriangle(ref output, b.verts[i], ref a);
		}
		
		if (distanceChanded)
		{
			// if point projects inside triangle, cross points between segments definitely aren't minimal.
			return true;
		}else
		{
			// When no vertex projects inside, all nine edge pairs are compared.
			distanceChanded |= segment2segment(ref output, a.verts[0], a.verts[1], b.verts[0], b.verts[1]);
			distanceChanded |= segment2segment(ref output, a.verts[0], a.verts[1], b.verts[1], b.verts[2]);
			distanceChanded |= segment2segment(ref output, a.verts[0], a.verts[1], b.verts[2], b.verts[0]);
			
			distanceChanded |= segment2segment(ref output, a.verts[1], a.verts[2], b.verts[0], b.verts[1]);
			distanceChanded |= segment2segment(ref output, a.verts[1], a.verts[2], b.verts[1], b.verts[2]);
			distanceChanded |= segment2segment(ref output, a.verts[1], a.verts[2], b.verts[2], b.verts[0]);
			
			distanceChanded |= segment2segment(ref output, a.verts[0], a.verts[2], b.verts[0], b.verts[1]);
			distanceChanded |= segment2segment(ref output, a.verts[0], a.verts[2], b.verts[1], b.verts[2]);
			distanceChanded |= segment2segment(ref output, a.verts[0], a.verts[2], b.verts[2], b.verts[0]);
			
			return distanceChanded;
			
		}
	}
	
	/// <summary>
	/// Passes the segment and the triangle to
	/// SceneBuilder2.nearestSegment3Triangle3_NO_STATIC_PARAMS; its returned point and out point
	/// form the candidate pair.
	/// </summary>
	private static bool Segment2Triangle(ref Output output, Vector3 e1, Vector3 e2, Vector3[] tr)
	{
		SceneBuilder2.Segment3 seg = new SceneBuilder2.Segment3(e1, e2);
		Vector3 otherPoint;
		Vector3 nearestSeg = SceneBuilder2.nearestSegment3Triangle3_NO_STATIC_PARAMS(seg, tr, out otherPoint);

		return ReplaceOutputIfCloser(ref output, otherPoint, nearestSeg);
	}

	/// <summary>
	/// Strict less-than keeps the first pair found when distances tie, and the returned flag tells
	/// callers whether output changed.
	/// </summary>
	private static bool ReplaceOutputIfCloser(ref Output output, Vector3 p1, Vector3 p2)
	{
		float sqr = (p2-p1).sqrMagnitude;
		if (sqr < output.minSqr)
		{
			output.minSqr = sqr;
			output.minPoint1 = p1;
			output.minPoint2 = p2;
			return true;
		}

		return false;
	}

	// projection perpendicular to tr from first point till this projection lies inside triangle. 
	private static bool PointProjectsInsideTriangle(ref Output output, Vector3 p, ref Triangle tr)
	{
		// Projecting along the unit normal gives the foot of the perpendicular. It counts only
		// when it is closer than the current best and lies inside the triangle.
		Vector3 projection = ProjectPointOnPlane(p, tr.normal, tr.verts[0]);

		float sqrDist = (p - projection).sqrMagnitude;
		if (sqrDist < output.minSqr && IsPointInTriangle( projection, tr.verts[0], tr.verts[1], tr.verts[2]))
		{
			output.minSqr = sqrDist;
			output.minPoint1 = p;
			output.minPoint2 = projection;

			return true;
		}

		return false;
	}

	private static Vector3 ProjectPointOnPlane (Vector3 a, Vector3 planeNormal, Vector3 planePoint)
	{
		// First calculate the distance from the point to the plane:
		float distance = Vector3.Dot(a - planePoint, planeNormal);
		
		return a - planeNormal*distance;
	}
	/// <summary>
	/// Compares areas: the three sub-triangles formed with pt add up to the whole triangle's area
	/// only when pt lies inside or on its edges, so a ratio sum within 0.001 of 1 means inside. At
	/// the centroid each ratio is one third.
	/// </summary>
	private static bool IsPointInTriangle (Vector3 pt, Vector3 v1, Vector3 v2, Vector3 v3)
	{
		float t = Vector3.Cross(v2 - v1, v3 - v2).magnitude;
		float all = Vector3.Cross(v1 - pt, v2 - pt).magnitude / t;
		float all2 = Vector3.Cross(v1 - pt, v3 - pt).magnitude / t;
		float all3 = Vector3.Cross(v2 - pt, v3 - pt).magnitude / t;
		return Mathf.Abs(all + all2 + all3 - 1f) < 0.001f;
	}


	// projection perpendicular to line from point till it lies inside triangle. 
	private static bool ProjectPointOnEdge(ref Output output, Vector3 point, Vector3 e1, Vector3 e2)
	{
		Vector3 projection = ProjectPointOnLine(point, e1, e2);

		float sqrDist = (point - projection).sqrMagnitude;
		if (sqrDist < output.minSqr && IsPointOnSegment( projection, e1, e2))
		{
			output.minSqr = sqrDist;
			output.minPoint1 = point;
			output.minPoint2 = projection;
			
			return true;
		}
		
		return false;
	}

	private static Vector3 ProjectPointOnLine (Vector3 a, Vector3 line1, Vector3 line2)
	{
		// Get vector from point on line to point in space
		Vector3 lineDir = (line2 - line1).normalized;
		// lineDir has unit length, so the dot product is the signed distance along the line from
		// line1.
		return line1 + lineDir * Vector3.Dot(a - line1, lineDir);
	}

	private static bool IsPointOnSegment(Vector3 a, Vector3 s1, Vector3 s2)
	{
		return Mathf.Abs( Vector3.Dot( s1 - a, s2 - a) + 1) < 0.0001f;
	}

	// from http://geomalgorithms.com/a07-_distance.html

	// closest distance between segment e1-e2 and segment v1-v2
	// returns true if distanceChanged
	private static bool segment2segment(ref Output output, Vector3 e1, Vector3 e2, Vector3 v1, Vector3 v2)
	{
		Vector3 e = e2 - e1;
		Vector3 v = v2 - v1;
		Vector3 start = e1 - v1;

		// distance between the lines, to discard before doing any calculations
		float minPossibleDistSqr = Vector3.Dot(start, Vector3.Cross(e,v).normalized);
		minPossibleDistSqr *= minPossibleDistSqr;
		
		if (output.minSqr < minPossibleDistSqr)
		{
			return false;
		}

		// from details http://geomalgorithms.com/a07-_distance.html
		// point coordinates on segments
		Vector3 mp;
		Vector3 mq;
		
		// precalc
		float a = Vector3.Dot(e, e);
		float b = Vector3.Dot(e, v);
		float c = Vector3.Dot(v, v);
		float d = Vector3.Dot(e, start);
		float f = Vector3.Dot(v, start);
		
		float denominator = a*c-b*b;
		if (Mathf.Approximately( denominator, 0f)) // segments are parallel
		{
			// closest point on segment 
			bool projectionLiesOnSegment = false;
			// For parallel segments, the first endpoint that projects onto the other segment gives
			// the perpendicular distance and returns. For example, if e1 projects onto v1-v2 at
			// parameter 0.5, e1 is paired with the midpoint.
			Vector3 m1 = nearestPointInLineSegment(ref e1, ref v1, ref v2, out projectionLiesOnSegment);
			if (projectionLiesOnSegment)
			{
				return ReplaceOutputIfCloser( ref output, m1, e1);
			}
			
			bool projectionLiesOnSegment1 = false;
			Vector3 m2 = nearestPointInLineSegment(ref e2, ref v1, ref v2, out projectionLiesOnSegment1);
			if (projectionLiesOnSegment1)
			{
				return ReplaceOutputIfCloser( ref output, m2, e2);
			}

			bool projectionLiesOnSegment2 = false;
			Vector3 m3 = nearestPointInLineSegment(ref v1, ref e1, ref e2, out projectionLiesOnSegment2);
			if (projectionLiesOnSegment2)
			{
				return ReplaceOutputIfCloser( ref output, m3, v1);
			}
			
			bool replaced = false;
			// otherwise take the closest of the endpoint pairs
			replaced |= ReplaceOutputIfCloser( ref output, m1, e1);
			replaced |= ReplaceOutputIfCloser( ref output, m2, e2);
			replaced |= ReplaceOutputIfCloser( ref output, m3, v1);
			return replaced;
		}

		// line intersection
		float sc = (b*f - c*d) /  denominator;
		float tc = (a*f - b*d) /  denominator;
		
		// The line parameters are clamped to [0,1]; then tc is recomputed from the clamped sc, and
		// sc again from the clamped tc, which moves each end back onto its segment.
		sc = Mathf.Clamp01(sc);
		tc = Mathf.Clamp01((b*sc + f) / c);
		sc = Mathf.Clamp01((b*tc - d) / a);
		
		mp = e1 + (sc * e);
		mq = v1 + (tc * v);
		
		// calculate new distance
		return ReplaceOutputIfCloser( ref output, mp, mq);
	}

	// returns closest point in segment
	private static Vector3 nearestPointInLineSegment(ref Vector3 point, ref Vector3 line0, ref Vector3 line1, out bool projectionLiesOnSegment)
	{
		Vector3 point3d1 = new Vector3();
		
		Vector3 v = line1 - line0;
		
		projectionLiesOnSegment = false;
		if (v.x == 0 && v.y == 0 && v.z == 0)
		{
			point3d1 = line0;
		}else
		{
			float someSqr = Vector3.Dot(v, v); // len(v) ^2
			
			float dot = Vector3.Dot(point - line0, v);
			
			float normParam = (dot/someSqr);
			if(normParam < 0)
			{
				normParam = 0;
			}else if (normParam > 1)
			{
				normParam = 1;
			}else
			{
				projectionLiesOnSegment = true;
			}
			
			point3d1 = line0 + v * normParam;
		}
		
		return point3d1;
	}

	/// <summary>
	/// Closest point from a single point to a triangle, or to its segment when isLine is 1. A
	/// triangle whose plane is already farther away than the best result is skipped. Otherwise the
	/// nearest edge among those the point lies outside is chosen, and the foot on the plane is used
	/// when the point lies inside all edges.
	/// </summary>
	private static bool nearestPointInTriangle(ref Output output, Vector3 point, ref Triangle triangle)
	{
		Vector3 min = new Vector3();
		if (triangle.isLine == 1)
		{
			// used when triangle is line
			Vector3 line0 = triangle.verts[triangle.edgeIndex0];
			Vector3 line1 = triangle.verts[triangle.edgeIndex1];
			
			min = SceneBuilder2.nearestPointInLineSegment(ref point, ref line0, ref line1);
			return ReplaceOutputIfCloser( ref output, point, min);
		}

		Vector3 a = triangle.verts[0];
		Vector3 b = triangle.verts[1];
		Vector3 c = triangle.verts[2];
		
		// minNorm is the point projected onto the triangle's plane.
		Vector3 minNorm = point - triangle.normal * Vector3.Dot(triangle.normal, point - a);
		if ((minNorm - point).sqrMagnitude > output.minSqr) // the plane is already farther than the current minimum
		{
			return false;
		}
		// if triangle height lies inside triangle
		Vector3 vector0 = b - a;
		Vector3 vector1 = c - a;

		if (vector0.x == 0f && vector0.y == 0f && vector0.z == 0f ||
			vector1.x == 0f && vector1.y == 0f && vector1.z == 0f)
		{
			// not triangle, can be two close points (from little triangles)
			// or one point and another line (from little triangle and line)
			min = SceneBuilder2.nearestPointInLineSegment (ref point, ref b, ref c);
		}else if (vector0 == vector1)
		{
			min = SceneBuilder2.nearestPointInLineSegment (ref point, ref a, ref b);
		}else
		{

			// Each of aLmin, bLmin and cLmin is the foot of the altitude from a vertex to the line
			// of its opposite edge; a negative dot means the point lies on the far side of that
			// edge from the vertex.
			var aLmin = SceneBuilder2.nearestPointInLine(ref a, ref b, ref c);
			var bLmin = SceneBuilder2.nearestPointInLine(ref b, ref a, ref c);
			var cLmin = SceneBuilder2.nearestPointInLine(ref c, ref a, ref b);

			var aDot = Vector3.Dot(a-aLmin, point-aLmin);
			var bDot = Vector3.Dot(b-bLmin, point-bLmin);
			var cDot = Vector3.Dot(c-cLmin, point-cLmin);

			if (aDot == 0 && bDot == 0 && cDot == 0)
			{
				return false;
			}

			// Among the edges the point lies outside, the closest clamped point wins; maxSqr holds
			// the smallest squared distance found so far.
			bool isFirst = true;
			float maxSqr = 0;

			if (aDot < 0)
			{
				var minLoc = SceneBuilder2.nearestPointInLineSegment (ref point, ref b, ref c);
				float sqrLoc = (point-minLoc).sqrMagnitude;
				if (isFirst || maxSqr > sqrLoc)
				{
					isFirst = false;
					maxSqr = sqrLoc;
					min = minLoc;
				}
			}

			if (bDot < 0)
			{
				var minLoc = SceneBuilder2.nearestPointInLineSegment (ref point, ref a, ref c);
				float sqrLoc = (point-minLoc).sqrMagnitude;
				if (isFirst || maxSqr > sqrLoc)
				{
					isFirst = false;
					maxSqr = sqrLoc;
					min = minLoc;
				}
			}

			if (cDot < 0)
			{
				var minLoc = SceneBuilder2.nearestPointInLineSegment (ref point, ref a, ref b);
				float sqrLoc = (point-minLoc).sqrMagnitude;
				if (isFirst || maxSqr > sqrLoc)
				{
					isFirst = false;
					maxSqr = sqrLoc;
					min = minLoc;
				}
			}

			if (isFirst)
			{
				// no lines with dot - in triangle.
				min = minNorm;
			}
		}

		// The arguments go in as (min, point), so minPoint1 here lies on the triangle.
		return ReplaceOutputIfCloser( ref output, min, point);
	}
}
