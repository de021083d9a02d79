/*
 * Both brushes share one stroke routine: each pixel near the segment is blended toward the brush's
 * value by how much of it the brush covers. For PaintLine that value is a fixed color, and for
 * Eraze it is the source texture's pixel at the same place.
 */
using UnityEngine;

/// <summary>
/// Brush painting on a texture (MyPainter's markup): a round brush along a line, its edge soft by hardness and
/// smoothed by NumSamples sub-samples a pixel; the eraser brings back the source texture's pixels the same way.
/// </summary>
public static class MyDrawing
{
	public enum Samples
	{
		None = 1,
		Samples2 = 2,
		Samples4 = 4,
		Samples8 = 8,
		Samples16 = 16,
	}

	public static Samples NumSamples = Samples.Samples4;

	public static void PaintLine(Vector2 from, Vector2 to, float rad, Color color, float hardness, Texture2D tex)
	{
		Stroke(from, to, rad, hardness, tex, (x, y) => color);
	}

	public static void Eraze(Vector2 from, Vector2 to, float rad, float hardness, Texture2D tex, Texture2D source)
	{
		Stroke(from, to, rad, hardness, tex, (x, y) => source.GetPixel(x, y));
	}

	static void Stroke(Vector2 from, Vector2 to, float rad, float hardness, Texture2D tex, System.Func<int, int, Color> paint)
	{
		// Only the segment's bounding box, grown by the radius and clamped to the texture, is
		// visited.
		int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(from.x, to.x) - rad));
		int maxX = Mathf.Min(tex.width - 1, Mathf.CeilToInt(Mathf.Max(from.x, to.x) + rad));
		int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(from.y, to.y) - rad));
		int maxY = Mathf.Min(tex.height - 1, Mathf.CeilToInt(Mathf.Max(from.y, to.y) + rad));
		int samples = (int)NumSamples;
		for (int y = minY; y <= maxY; y++)
			for (int x = minX; x <= maxX; x++)
			{
				float strength = 0f;
				for (int s = 0; s < samples; s++)
				{
					var p = new Vector2(x + (s + 0.5f) / samples, y + 0.5f);
					// Edge runs from 1 on the segment to 0 at the radius, and hardness (never
					// below 1) scales it before clamping. With radius 4, a point 2 away gives 0.5
					// at hardness 1 but full strength at hardness 4.
					float edge = (rad - DistanceToSegment(p, from, to)) / rad;
					strength += Mathf.Clamp01(edge * Mathf.Max(hardness, 1f));
				}
				strength /= samples;
				if (strength <= 0f)
					continue;
				tex.SetPixel(x, y, Color.Lerp(tex.GetPixel(x, y), paint(x, y), strength));
			}
	}

	static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
	{
		var ab = b - a;
		// When both ends are equal, distance is measured from the start point, so the stroke
		// paints a round dot.
		float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
		return Vector2.Distance(p, a + ab * t);
	}
}
