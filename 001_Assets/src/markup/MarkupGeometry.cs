/*
 * Plane geometry that markup shapes use for hit tests, bounds and moves, in image-width units.
 * Polygon builds its edges once from the vertices, closing edge included, and Math2d holds helpers
 * that keep no state.
 */
using UnityEngine;

namespace aux
{
	/// <summary>A straight segment of a markup outline, from p1 to p2.</summary>
	public struct Edge
	{
		public Vector2 p1;
		public Vector2 p2;

		public Edge(Vector2 p1, Vector2 p2)
		{
			this.p1 = p1;
			this.p2 = p2;
		}

		public Vector2 GetMiddle()
		{
			return (p1 + p2) * 0.5f;
		}
	}

	/// <summary>A closed outline of markup vertices with its edges (the last joins back to the first).</summary>
	public class Polygon
	{
		public readonly Vector2[] vertices;
		public readonly Edge[] edges;

		public Polygon(Vector2[] vertices)
		{
			// Null vertices become an empty outline with no edges.
			this.vertices = vertices ?? new Vector2[0];
			edges = new Edge[this.vertices.Length];
			for (int i = 0; i < this.vertices.Length; i++)
			{
				// The modulo joins the last vertex back to the first; a single vertex gives one
				// edge from itself to itself.
				edges[i] = new Edge(this.vertices[i], this.vertices[(i + 1) % this.vertices.Length]);
			}
		}

		public int vcount
		{
			get { return vertices.Length; }
		}

		/// <summary>Even-odd rule: whether pos lies inside the outline.</summary>
		public bool IsPointInside(Vector2 pos)
		{
			bool inside = false;
			for (int i = 0, j = vertices.Length - 1; i < vertices.Length; j = i++)
			{
				Vector2 a = vertices[i];
				Vector2 b = vertices[j];
				// Counts how often a ray from pos toward +x crosses the edges. The half-open test
				// passes only when the edge spans pos.y, so b.y never equals a.y at the division.
				if ((a.y > pos.y) != (b.y > pos.y) && pos.x < (b.x - a.x) * (pos.y - a.y) / (b.y - a.y) + a.x)
				{
					inside = !inside;
				}
			}
			return inside;
		}
	}

	/// <summary>Helpers of the markup editor.</summary>
	public static class MarkupHelper
	{
		/// <summary>Plane geometry of markup shapes (positions relative to the image width).</summary>
		public static class Math2d
		{
			const float Epsilon = 1e-4f;

			public static bool ApproximatelySame(Vector2 a, Vector2 b)
			{
				// Each axis must agree within 1e-4 image widths.
				return Mathf.Abs(a.x - b.x) < Epsilon && Mathf.Abs(a.y - b.y) < Epsilon;
			}

			/// <summary>Turns v by angleRad counterclockwise about the origin.</summary>
			public static Vector2 RotateVertex(Vector2 v, float angleRad)
			{
				float cos = Mathf.Cos(angleRad);
				float sin = Mathf.Sin(angleRad);
				return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
			}

			/// <summary>Signed angle (radians, counterclockwise positive) that turns direction a onto direction b.</summary>
			public static float AngleRad(Vector2 a, Vector2 b)
			{
				// Atan2 of the cross product and the dot product. Example: a = (1, 0) and b = (0,
				// 1) give cross 1 and dot 0, so the result is pi/2.
				return Mathf.Atan2(a.x * b.y - a.y * b.x, a.x * b.x + a.y * b.y);
			}

			/// <summary>Whether pos is within threshold of the segment.</summary>
			public static bool IsPointNearLine(Edge edge, Vector2 pos, float threshold)
			{
				Vector2 d = edge.p2 - edge.p1;
				float lengthSqr = d.sqrMagnitude;
				// t is pos projected onto the segment and clamped to its ends; a zero-length edge
				// uses p1.
				float t = lengthSqr > 0 ? Mathf.Clamp01(Vector2.Dot(pos - edge.p1, d) / lengthSqr) : 0f;
				Vector2 closest = edge.p1 + d * t;
				return (pos - closest).magnitude <= threshold;
			}

			/// <summary>The axis-aligned box around the points.</summary>
			public static Rect CalculateAABB(Vector2[] points)
			{
				if (points == null || points.Length == 0)
				{
					// No points give an empty rect at the origin.
					return new Rect();
				}
				float xMin = points[0].x, yMin = points[0].y, xMax = xMin, yMax = yMin;
				foreach (var p in points)
				{
					xMin = Mathf.Min(xMin, p.x);
					yMin = Mathf.Min(yMin, p.y);
					xMax = Mathf.Max(xMax, p.x);
					yMax = Mathf.Max(yMax, p.y);
				}
				return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
			}

			/// <summary>The mean of the points.</summary>
			public static Vector2 GetMassCenter(Vector2[] points)
			{
				if (points == null || points.Length == 0)
				{
					return Vector2.zero;
				}
				Vector2 sum = Vector2.zero;
				foreach (var p in points)
				{
					sum += p;
				}
				// This is the mean of the vertices, not the centroid of the area: extra points on
				// one side pull it toward that side.
				return sum / points.Length;
			}

			/// <summary>Moves every point by offset, in place.</summary>
			public static void ShiftVertices(Vector2[] points, Vector2 offset)
			{
				for (int i = 0; i < points.Length; i++)
				{
					// Changes the caller's array in place and returns nothing.
					points[i] += offset;
				}
			}
		}
	}
}
