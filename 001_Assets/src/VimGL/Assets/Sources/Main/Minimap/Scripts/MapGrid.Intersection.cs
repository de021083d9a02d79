/*
 * Adds a segment-crossing test to MapGrid.
 */
using UnityEngine;
using Vector2 = UnityEngine.Vector2;

public partial class MapGrid
{
    // Where the segment a1-a2 (a side of the labels' area) crosses the segment b1-b2 (a grid line on screen).
    static bool Intersection(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2, out Vector2 point)
    {
        point = Vector2.zero;

        var a = a2 - a1;
        var b = b2 - b1;
        float denominator = a.x * b.y - a.y * b.x;
        if (Mathf.Approximately(denominator, 0f))
            return false;

        var d = b1 - a1;
        float t = (d.x * b.y - d.y * b.x) / denominator;
        float u = (d.x * a.y - d.y * a.x) / denominator;
        // t and u are the fractions along each segment; both within 0..1 means the segments cross.
        // E.g. (0,0)-(2,0) and (1,-1)-(1,1): t 0.5, u 0.5, point (1,0).
        if (t < 0f || t > 1f || u < 0f || u > 1f)
            return false;

        point = a1 + t * a;
        return true;
    }
}
