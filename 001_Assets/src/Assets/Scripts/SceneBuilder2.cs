/*
 * Part of SceneBuilder2 that supplies geometry helpers, a clipped raycast and memory-budget setup.
 * The helpers flip textures, build matrices from quaternions, intersect rays with triangles and
 * spheres, and find closest points and squared distances among points, lines, segments and
 * triangles. The segment-to-triangle queries chain down through the line-to-triangle distance, the
 * line-to-segment distance and the point-to-triangle search. Every public Raycast overload ends in
 * the five-argument form, which trims the ray against the active clipping planes and then calls
 * the private raycast. That method combines a BVH traversal, which reads its result back from the
 * shared rayCast object, with a Unity physics cast. The memory routines set static budgets once
 * per process, and their call order decides whether the cycle buffer is initialised or reset.
 */
using System;
using System.IO;
using System.Collections.Generic;

using ICSharpCode.SharpZipLib.Zip;

using JsonFx.Json;

using LZ4s;

using UnityEngine;

using Amazon;
using Amazon.CognitoIdentity;
using Amazon.CognitoIdentity.Model;
using Amazon.S3;
using Amazon.S3.Model;

using vim;

using vim.format;
using quaternion = UnityEngine.Quaternion;
using int3 = vim.format.int3;
using float3 = UnityEngine.Vector3;
using Debug = UnityEngine.Debug;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder2 {
    /// <summary>
    /// flips the image vertically and horizontally.
    /// </summary>
    /// <param name="source"></param>
    /// <returns></returns>
    public static Color32[] FlipPixels(Texture2D source) {
        // GetPixels32 returns rows bottom to top, each of length width, so pixel (x, y) sits at y
        // * width + x. The array is edited in place and then returned.
        var src = source.GetPixels32();
        // Each pixel is swapped with the one mirrored in both axes, which is a 180 degree turn.
        // Only the lower half of the rows is visited, so no pair is swapped twice.
        for (int x = 0; x < source.width; x++)
            for (int y = 0; y < source.height / 2; y++) {
                int i1 = y * source.width + x;
                // Example with width 4 and height 2: pixel (0, 0) at index 0 pairs with (3, 1) at
                // index 1 * 4 + 3 = 7.
                int i2 = (source.height - y - 1) * source.width + (source.width - x - 1);
                var tmp = src[i2];
                var tmp2 = src[i1];
                src[i2] = tmp2;
                src[i1] = tmp;
            }
        return src;
    }

    /// <summary>
    /// Writes the flipped pixels back into the same texture and returns that same object rather
    /// than a copy. Apply uploads the change to the GPU; without it the texture would keep showing
    /// the old pixels.
    /// </summary>
    public static Texture2D FlipTexture(Texture2D source) {
        var tmp = FlipPixels(source);
        source.SetPixels32(tmp);
        source.Apply();
        return source;
    }

    /// <summary>
    /// next biggest power of 2 from x
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    static uint NextPOT(uint x) {
        // The decrement makes an exact power of two map to itself, for example 8 becomes 7 and
        // rounds back up to 8. Each OR then copies the highest set bit into every lower bit,
        // giving 2^k - 1, and adding 1 yields 2^k. Example: 5 becomes 4 (100b), then 111b = 7, so
        // the result is 8.
        x--;
        x |= x >> 1;
        x |= x >> 2;
        x |= x >> 4;
        x |= x >> 8;
        x |= x >> 16;
        return x + 1;
    }

    //************************************************************************
    //http://social.msdn.microsoft.com/Forums/vstudio/en-US/44d2e0f2-8b91-4076-aec6-c8e43748cb96/from-quaternion-to-matrix4x4-in-unity-5?forum=unity

    /// <summary>
    /// generates a rotation matrix from a quaternion.
    /// </summary>
    /// <param name="q"></param>
    /// <returns></returns>
    Matrix4x4 Matrix4x4FromQuat(Quaternion q) {
        // Despite its name, sqw is the squared length of the whole quaternion. Scaling by 2 / sqw
        // lets quaternions that are not unit length still give a pure rotation. A zero quaternion
        // gives invs = 0, which yields the identity matrix.
        float sqw = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        float invs = 0.0f < sqw ? (2.0f / sqw) : 0.0f;
        float x = q.x * invs, y = q.y * invs, z = q.z * invs;
        float xx = q.x * x, yy = q.y * y, zz = q.z * z;
        float xy = q.x * y, xz = q.x * z, yz = q.y * z;
        float wx = q.w * x, wy = q.w * y, wz = q.w * z;
        // Only the upper 3x3 block holds the rotation. The last row and column are set to identity
        // so the matrix adds no translation or projection.
        Matrix4x4 m = new Matrix4x4();
        m.m00 = 1.0f - (yy + zz);
        m.m01 = xy - wz;
        m.m02 = xz + wy;
        m.m03 = 0.0f;
        m.m10 = xy + wz;
        m.m11 = 1.0f - (xx + zz);
        m.m12 = yz - wx;
        m.m13 = 0.0f;
        m.m20 = xz - wy;
        m.m21 = yz + wx;
        m.m22 = 1.0f - (xx + yy);
        m.m23 = 0.0f;
        m.m30 = 0.0f;
        m.m31 = 0.0f;
        m.m32 = 0.0f;
        m.m33 = 1.0f;
        return m;
    }

    /// <summary>
    /// changes the sign of the off-axis rotation elements in the first row and column.
    /// </summary>
    /// <param name="m"></param>
    /// <returns></returns>
    Matrix4x4 Matrix4x4ChangeSign(Matrix4x4 m) {
        // Negating m01, m02, m10 and m20 while keeping the diagonal gives the same matrix as
        // reflecting the X axis on both sides (S * R * S with S = diag(-1, 1, 1)). That converts a
        // rotation between coordinate systems whose X axis points the opposite way. The
        // multiplications by 1 leave their elements unchanged.
        m.m00 *= 1;
        m.m01 *= -1;
        m.m02 *= -1;
        m.m10 *= -1;
        m.m11 *= 1;
        m.m12 *= 1;
        m.m20 *= -1;
        m.m21 *= 1;
        m.m22 *= 1;
        return m;
    }
    //************************************************************************

    /// <summary>
    /// intersects a ray and a triangle.
    /// </summary>
    /// <param name="ray"></param>
    /// <param name="v0"></param>
    /// <param name="v1"></param>
    /// <param name="v2"></param>
    /// <param name="t"></param>
    /// <param name="backface"></param>
    /// <returns></returns>
    static bool intersectRayTriangle(ref Ray ray, ref float3 v0, ref float3 v1, ref float3 v2, ref float t, ref bool backface) {
        // Solves for the hit through barycentric coordinates u and v and the distance t along the
        // ray, using Cramer's rule with determinant det.
        float3 edge1 = v1 - v0;
        float3 edge2 = v2 - v0;
        float3 pvec = float3.Cross(ray.direction, edge2);
        float det = float3.Dot(edge1, pvec);
        // When det is near zero the ray is parallel to the triangle's plane, so there is no single
        // hit point.
        if (det > -Mathf.Epsilon && det < Mathf.Epsilon) {
            return false;
        }
        float inv_det = 1.0f / det;
        float3 tvec = ray.origin - v0;

        // u and v are barycentric weights for v1 and v2. The point lies inside the triangle only
        // when u >= 0, v >= 0 and u + v <= 1.
        float u = float3.Dot(tvec, pvec) * inv_det;
        if (u < 0f || u > 1f) {
            return false;
        }

        float3 qvec = Vector3.Cross(tvec, edge1);
        float v = Vector3.Dot(ray.direction, qvec) * inv_det;
        if (v < 0f || (u + v) > 1f) {
            return false;
        }

        // t is written before the final check, so a triangle behind the origin still overwrites t
        // even though the method returns false.
        t = Vector3.Dot(edge2, qvec) * inv_det;
        // Because det has already passed the near-zero test, this is true only for a clearly
        // negative det. That is when the ray meets the side whose winding v0, v1, v2 appears
        // clockwise.
        backface = det < Mathf.Epsilon;
        return t > 0;
    }
    /// <summary>
    /// Finds the hit with the triangle's plane first and then checks that the hit lies inside the
    /// triangle. dist is written only when the result is true.
    /// </summary>
    static bool IntersectRayTriangle(Ray ray, Vector3 p0, Vector3 p1, Vector3 p2, ref float dist) {
        Vector3 E1 = p1 - p0;
        Vector3 E2 = p2 - p0;
        Vector3 N = Vector3.Cross(E1, E2);
        // A zero normal means a degenerate triangle whose three points lie on one line.
        if (N.sqrMagnitude <= Mathf.Epsilon) {
            return false;
        }
        N.Normalize();
        Vector3 P0RO = ray.origin - p0;
        float top = -Vector3.Dot(N, P0RO);
        float bot = Vector3.Dot(N, ray.direction);
        // A ray parallel to the plane returns false, even when it lies inside the plane (top ==
        // 0).
        if (Mathf.Abs(bot) <= Mathf.Epsilon) {
            if (top == 0)
                return false;
            else {
                return false;
            }
        }
        float t = top / bot;
        if (t < 0) return false;
        Vector3 P = ray.origin + t * ray.direction;
        float dotXX = Vector3.Dot(E1, E1);
        float dotXY = Vector3.Dot(E1, E2);
        float dotYY = Vector3.Dot(E2, E2);
        Vector3 V = P - p0;
        float dotVX = Vector3.Dot(V, E1);
        float dotVY = Vector3.Dot(V, E2);
        // Solves the 2x2 system for P - p0 = S * E1 + T * E2. det is the negated determinant of
        // the Gram matrix, and the numerators carry the matching sign, so S and T come out as
        // ordinary barycentric weights.
        float det = dotXY * dotXY - dotXX * dotYY;
        float S = (dotXY * dotVY - dotYY * dotVX) / det;
        if (S < 0 || S > 1.0f) return false;
        float T = (dotXY * dotVX - dotXX * dotVY) / det;
        if (T < 0 || (S + T) > 1.0f) return false;
        dist = t;
        return true;
    }
    /// <summary>
    /// Solves |origin + t * dir - center|^2 = radius^2 as a*t^2 + b*t + c = 0. Computing q first
    /// keeps the two roots from losing precision to subtraction.
    /// </summary>
    static bool intersectRaySphere(Ray ray, float3 center, float radius, ref float t) {
        float a = float3.Dot(ray.direction, ray.direction);
        float3 p = ray.origin - center;
        float b = 2 * float3.Dot(ray.direction, p);
        float c = float3.Dot(p, p) - radius * radius;
        float D = b * b - 4 * a * c;
        if (D < 0) return false;
        float sqrtD = Mathf.Sqrt(D);
        // Example: origin (0,0,-5), direction (0,0,1), center 0, radius 1. This gives a = 1, b =
        // -10, c = 24 and D = 4. Then q = 6, t0 = 6 and t1 = 4, which are swapped so the entry
        // distance is t = 4.
        float q = b < 0.0f ? (-b - sqrtD) * 0.5f : (-b + sqrtD) * 0.5f;
        float t0 = q / a;
        float t1 = c / q;
        if (t0 > t1) {
            float temp = t0;
            t0 = t1;
            t1 = temp;
        }
        // If both roots are negative, the sphere lies wholly behind the ray.
        if (t1 < 0.0f) return false;
        // If only the near root is negative, the origin is inside the sphere, and the hit distance
        // is reported as 0.
        if (t0 < 0.0f) {
            t = 0f;
            return true;
        }
        t = t0;
        return true;
    }

    /// <summary>
    /// Compute for a 3D line and neslted test for nearest point in 
    /// </summary>
    /// http://stackoverflow.com/a/9141346
    /// <param name="line0">rays origin or first line segment end point</param>
    /// <param name="line1">ray ray end point or second line segment end point</param>
    /// <param name="point">point from ray or line segment</param>
    /// <returns></returns>
    public static float3 nearestPointInLineSegment(ref float3 point, ref float3 line0, ref float3 line1) {
        // Projects point onto the line through line0 and line1 and clamps the parameter to [0, 1],
        // so the result never leaves the segment. A zero-length segment returns line0.
        float3 result = new float3();

        float3 AB = line1 - line0;
        if (AB.x == 0 && AB.y == 0 && AB.z == 0) {
            result = line0;
        } else {
            float t = Vector3.Dot(point - line0, AB) / Vector3.Dot(AB, AB);
            // Example: line0 (0,0,0), line1 (2,0,0) and point (3,1,0) give t = 6 / 4 = 1.5. That
            // is clamped to 1, giving (2,0,0).
            if (t < 0.0f)
                t = 0;
            else if (t > 1.0f)
                t = 1;
            result = line0 + AB * t;
        }
        return result;
    }

    /// <summary>
    /// Compute for a 3D line and neslted test for nearest point in 
    /// </summary>
    /// http://stackoverflow.com/a/9141346
    /// <param name="line0">rays origin or first line segment end point</param>
    /// <param name="line1">ray ray end point or second line segment end point</param>
    /// <param name="point">point from ray or line segment</param>
    /// <returns></returns>
    public static float3 nearestPointInLine(ref float3 point, ref float3 line0, ref float3 line1) {
        // Same projection as nearestPointInLineSegment but without clamping, so the result may lie
        // outside line0..line1 on the infinite line.
        float3 result = new float3();

        float3 AB = line1 - line0;
        if (AB.x == 0 && AB.y == 0 && AB.z == 0) {
            result = line0;
        } else {
            float t = Vector3.Dot(point - line0, AB) / Vector3.Dot(AB, AB);
            result = line0 + AB * t;
        }
        return result;
    }

    /// <summary>
    /// get the nearest point inside a triangle from a point.
    /// </summary>
    /// <param name="point"></param>
    /// <param name="triangle0"></param>
    /// <param name="triangle1"></param>
    /// <param name="triangle2"></param>
    /// <returns></returns>
    public static float3 nearestPointInTriangle(ref float3 point, ref float3 triangle0, ref float3 triangle1, ref float3 triangle2) {
        // Handles degenerate triangles first by falling back to a segment. Otherwise it tests
        // which edges the point lies outside of and keeps the closest point on those edges. If the
        // point is outside none of them, it projects the point onto the triangle's plane.
        float3 result = new float3();
        Vector3 edge0 = triangle1 - triangle0;
        Vector3 edge1 = triangle2 - triangle0;
        // If triangle1 or triangle2 equals triangle0, only the segment from triangle1 to triangle2
        // is left.
        if ((edge0.x == 0 && edge0.y == 0 && edge0.z == 0) || (edge1.x == 0 && edge1.y == 0 && edge1.z == 0)) {
            result = SceneBuilder2.nearestPointInLineSegment(ref point, ref triangle1, ref triangle2);
        } else if (edge0 == edge1) {
            result = SceneBuilder2.nearestPointInLineSegment(ref point, ref triangle0, ref triangle1);
        } else {
            // These are the feet of each vertex on the line through the opposite edge. For
            // example, minPoint is where the perpendicular from triangle0 meets line
            // triangle1-triangle2.
            float3 minPoint = SceneBuilder2.nearestPointInLine(ref triangle0, ref triangle1, ref triangle2);
            float3 minLine1 = SceneBuilder2.nearestPointInLine(ref triangle1, ref triangle0, ref triangle2);
            float3 minLine2 = SceneBuilder2.nearestPointInLine(ref triangle2, ref triangle0, ref triangle1);

            // A negative d1 means point lies on the far side of edge triangle1-triangle2 from
            // triangle0, which is outside across that edge. d2 and d3 test the other two edges the
            // same way.
            float d1 = Vector3.Dot(triangle0 - minPoint, point - minPoint);
            float d2 = Vector3.Dot(triangle1 - minLine1, point - minLine1);
            float d3 = Vector3.Dot(triangle2 - minLine2, point - minLine2);
            // calc stays true until the first outside edge is recorded. After that, an edge
            // replaces the result only if its squared distance is smaller.
            bool calc = true;
            float distance = 0;
            if (d1 < 0) {
                Vector3 p00 = SceneBuilder2.nearestPointInLineSegment(ref point, ref triangle1, ref triangle2);
                float d = (point - p00).sqrMagnitude;
                if (calc || distance > d) {
                    calc = false;
                    distance = d;
                    result = p00;
                }
            }
            if (d2 < 0) {
                Vector3 p01 = SceneBuilder2.nearestPointInLineSegment(ref point, ref triangle0, ref triangle2);
                float d = (point - p01).sqrMagnitude;
                if (calc || distance > d) {
                    calc = false;
                    distance = d;
                    result = p01;
                }
            }
            if (d3 < 0) {
                Vector3 p01 = SceneBuilder2.nearestPointInLineSegment(ref point, ref triangle0, ref triangle1);
                float d = (point - p01).sqrMagnitude;
                if (calc || distance > d) {
                    calc = false;
                    distance = d;
                    result = p01;
                }
            }
            // The point is inside all three edges, so its orthogonal projection onto the plane
            // lies within the triangle. It is found by removing the normal component of point -
            // triangle0.
            if (calc) {
                Vector3 normal = Vector3.Cross(edge0, edge1);
                Vector3 tempDist = point - triangle0;
                float f1 = Vector3.Dot(normal, tempDist) / Vector3.Dot(normal, normal);
                result = point - normal * f1;
            }
        }
        return result;
    }

    /// <summary>
    /// Computes the distance between a line and recangular segment. assumes @mLine.Direction is normalized.
    /// </summary>
    /// <param name="mLine"></param>
    /// <param name="mSegment"></param>
    /// <param name="mClosestPoint0">The closest point on the line.</param>
    /// <param name="mClosestPoint1">The closest point on the segment.</param>
    /// <param name="mLineParameter">The parameter of the closest line point.</param>
    /// <param name="mSegmentParameter">The parameter of the closest segment point.</param>
    /// <returns></returns>
    static float DistSquaredLine3Segment3(ref Segment3 mLine, ref Segment3 mSegment, out Vector3 mClosestPoint0, out Vector3 mClosestPoint1, out float mLineParameter, out float mSegmentParameter) {
        // The line parameter s0 is unbounded, while the segment parameter s1 is kept within
        // [-Extent, Extent] around mSegment.Center. Both directions are taken as unit length, so
        // the system for the closest pair has determinant 1 - a01^2.
        Vector3 diff = mLine.Center - mSegment.Center;
        float a01 = -Vector3.Dot(mLine.Direction, mSegment.Direction);
        float b0 = Vector3.Dot(diff, mLine.Direction);
        float f00 = diff.sqrMagnitude;
        float det = Mathf.Abs(1 - a01 * a01);
        float b1, s0, s1, sqrDist;
        // det at or above ZERO_TOLERANCE means the two directions are not parallel, so a single
        // closest pair exists.
        if (det >= ZERO_TOLERANCE) {
            b1 = -Vector3.Dot(diff, mSegment.Direction);
            s1 = a01 * b0 - b1;
            float extDet = mSegment.Extent * det;

            // The interior solution s1 / det is tested by comparing s1 with ±Extent * det, which
            // avoids a division. If it lies outside, s1 is clamped to the nearer end and s0 is
            // recomputed as that end's projection onto the line.
            if (s1 >= -extDet) {
                if (s1 <= extDet) {
                    float invDet = 1f / det;
                    s0 = (a01 * b1 - b0) * invDet;
                    s1 *= invDet;
                    // Example: line at the origin along X, and segment centred at (0,1,0) along Z
                    // with extent 1. Then diff = (0,-1,0), a01 = b0 = b1 = 0 and det = 1. This
                    // gives s0 = s1 = 0 and sqrDist = f00 = 1.
                    sqrDist = s0 * (s0 + a01 * s1 + 2 * b0) + s1 * (a01 * s0 + s1 + 2 * b1) + f00;
                } else {
                    s1 = mSegment.Extent;
                    s0 = -(a01 * s1 + b0);
                    sqrDist = -s0 * s0 + s1 * (s1 + 2 * b1) + f00;
                }
            } else {
                s1 = -mSegment.Extent;
                s0 = -(a01 * s1 + b0);
                sqrDist = -s0 * s0 + s1 * (s1 + 2 * b1) + f00;
            }
        } else {
            // For parallel directions every segment point is equally far from the line, so the
            // segment centre (s1 = 0) is used.
            s1 = 0;
            s0 = -b0;
            sqrDist = b0 * s0 + f00;
        }
        mClosestPoint0 = mLine.Center + s0 * mLine.Direction;
        mClosestPoint1 = mSegment.Center + s1 * mSegment.Direction;
        mLineParameter = s0;
        mSegmentParameter = s1;
        // Rounding in the expanded quadratic can give a tiny negative value, so it is clamped to
        // 0.
        if (sqrDist < 0) {
            sqrDist = 0;
        }
        return sqrDist;
    }

    /// <summary>
    /// Returns 0 instead of infinity for a zero input, so GenerateComplementBasis yields zero
    /// vectors for w = 0.
    /// </summary>
    static float InvSqrt(float value) {
        return value != 0 ? 1f / Mathf.Sqrt(value) : 0;
    }

    /// <summary>
    /// Builds u perpendicular to w and v = w × u. For unit-length w this gives an orthonormal basis
    /// u, v, w. The branch is chosen by the larger of |w.x| and |w.y| so the normalising length is
    /// not near zero.
    /// </summary>
    static void GenerateComplementBasis(out Vector3 _u, out Vector3 _v, ref Vector3 w) {
        float invLength;
        Vector3 u = new Vector3();
        Vector3 v = new Vector3();

        if (Mathf.Abs(w.x) >= Mathf.Abs(w.y)) {
            invLength = InvSqrt(w.x * w.x + w.z * w.z);
            // Example: w = (1,0,0) gives invLength = 1, u = (0,0,1) and v = (0,-1,0), which equals
            // w × u.
            u.x = -w.z * invLength;
            u.y = 0;
            u.z = +w.x * invLength;
            v.x = w.y * u.z;
            v.y = w.z * u.x - w.x * u.z;
            v.z = -w.y * u.x;
        } else {
            invLength = InvSqrt(w.y * w.y + w.z * w.z);
            u.x = 0;
            u.y = +w.z * invLength;
            u.z = -w.y * invLength;
            v.x = w.y * u.z - w.z * u.y;
            v.y = -w.x * u.z;
            v.z = w.x * u.y;
        }
        _u = u;
        _v = v;
    }

    /// <summary>
    /// Computes the distance between a line and a triangle in 3D
    /// </summary>
    /// <param name="mLine"></param>
    /// <param name="mTriangle"></param>
    /// <param name="mClosestPoint0">The closest point on the line.</param>
    /// <param name="mClosestPoint1">The closest point on the triangle.</param>
    /// <param name="mLineParameter">The parameter of the closest line point.</param>
    /// <returns></returns>
    static float DistSquaredLine3Triangle3(ref Segment3 mLine, Vector3[] mTriangle, out Vector3 mClosestPoint0, out Vector3 mClosestPoint1, out float mLineParameter) {
        // Computes the triangle's edges and unit normal and passes them on. Callers that already
        // hold these values can call the longer overload directly.
        Vector3 edge0 = mTriangle[1] - mTriangle[0];
        Vector3 edge1 = mTriangle[2] - mTriangle[0];
        Vector3 normal = Vector3.Cross(edge0, edge1);
        normal.Normalize();

        return SceneBuilder2.DistSquaredLine3Triangle3(ref mLine, mTriangle, ref edge0, ref edge1, ref normal, out mClosestPoint0, out mClosestPoint1, out mLineParameter);
    }
    static float DistSquaredLine3Triangle3(ref Segment3 mLine, Vector3[] mTriangle,
                    ref Vector3 edge0, ref Vector3 edge1, ref Vector3 normal,
                    out Vector3 mClosestPoint0,
                    out Vector3 mClosestPoint1,
                    out float mLineParameter) {

        // If the line is not parallel to the plane, it crosses the plane at exactly one point. If
        // that point is inside the triangle, the distance is 0.
        float dash = Vector3.Dot(normal, mLine.Direction);

        if (Mathf.Abs(dash) > ZERO_TOLERANCE) {
            Vector3 diff = mLine.Center - mTriangle[0];
            Vector3 basisU, basisV;
            // Projects the triangle onto the plane spanned by basisU and basisV, which is
            // perpendicular to the line. There the line becomes a single point, and b0, b1 and b2
            // are that point's barycentric coordinates.
            GenerateComplementBasis(out basisU, out basisV, ref mLine.Direction);
            float UdE0 = Vector3.Dot(basisU, edge0);
            float UdE1 = Vector3.Dot(basisU, edge1);
            float UdDiff = Vector3.Dot(basisU, diff);
            float VdE0 = Vector3.Dot(basisV, edge0);
            float VdE1 = Vector3.Dot(basisV, edge1);
            float VdDiff = Vector3.Dot(basisV, diff);
            float invDet = 1f / (UdE0 * VdE1 - UdE1 * VdE0);
            float b1 = (VdE1 * UdDiff - UdE1 * VdDiff) * invDet;
            float b2 = (UdE0 * VdDiff - VdE0 * UdDiff) * invDet;
            float b0 = 1f - b1 - b2;

            if (b0 >= 0 && b1 >= 0 && b2 >= 0) {
                float ddE0 = Vector3.Dot(mLine.Direction, edge0);
                float ddE1 = Vector3.Dot(mLine.Direction, edge1);
                float ddDiff = Vector3.Dot(mLine.Direction, diff);

                // This equals Dot(Direction, triangle point - Center), which is the line parameter
                // of the crossing point.
                mLineParameter = b1 * ddE0 + b2 * ddE1 - ddDiff;
                mClosestPoint0 = mLine.Center + mLineParameter * mLine.Direction; ;
                mClosestPoint1 = mTriangle[0] + b1 * edge0 + b2 * edge1;
                return 0;
            }
        }

        // Otherwise the closest pair lies on one of the three edges. Each edge is built as a
        // centred segment and passed to DistSquaredLine3Segment3, and the smallest squared
        // distance wins. The 1e+10 start lets the first edge always be recorded unless all are
        // larger.
        float sqrDist = 1e+10f;
        mClosestPoint0 = new Vector3();
        mClosestPoint1 = new Vector3();
        mLineParameter = 0;
        // i0 trails i1, so the edges visited are (2,0), (0,1) and (1,2).
        int i0 = 2, i1 = 0;
        for (; i1 < 3; i0 = i1++) {
            Segment3 segment = new Segment3();
            segment.Center = 0.5f * (mTriangle[i0] + mTriangle[i1]);
            segment.Direction = mTriangle[i1] - mTriangle[i0];
            // Extent is half the length measured before Direction is normalised. ComputeEndPoints
            // is called only after Center, Direction and Extent are all set.
            segment.Extent = 0.5f * segment.Direction.magnitude;
            segment.Direction.Normalize();
            segment.ComputeEndPoints();
            Vector3 currClosestPoint0, currClosestPoint1;
            float currLineParam, currSegParam;
            float currSqrDist = DistSquaredLine3Segment3(ref mLine, ref segment, out currClosestPoint0, out currClosestPoint1, out currLineParam, out currSegParam);
            if (currSqrDist < sqrDist) {
                mClosestPoint0 = currClosestPoint0;
                mClosestPoint1 = currClosestPoint1;
                sqrDist = currSqrDist;
                mLineParameter = currLineParam;
            }
        }
        return sqrDist;
    }

    /// <summary>
    /// Reads its segment and triangle from the static fields cur_segment_for_nearestSegment and
    /// cur_triangle_for_nearestSegment, so both must be set before the call. The edges and normal
    /// passed in must belong to that triangle. It returns the triangle point, and mClosestPoint
    /// receives the segment point.
    /// </summary>
    static Vector3 nearestSegment3Triangle3(ref Vector3 edge0, ref Vector3 edge1, ref Vector3 normal, out Vector3 mClosestPoint) {
        Vector3 closed_point;
        Vector3 closed_trangle_point;
        float mLineParameter;
        SceneBuilder2.DistSquaredLine3Triangle3(ref cur_segment_for_nearestSegment, cur_triangle_for_nearestSegment,
            ref edge0, ref edge1, ref normal,
            out closed_point, out closed_trangle_point, out mLineParameter);

        // The line result is valid only when its parameter falls within ±Extent. Beyond either
        // end, that end point (P1 above, P0 below) is used, and the nearest triangle point to it
        // is searched directly.
        if (mLineParameter >= -cur_segment_for_nearestSegment.Extent) {
            if (mLineParameter <= cur_segment_for_nearestSegment.Extent) {
                mClosestPoint = closed_point;
                return closed_trangle_point;
            } else {
                mClosestPoint = cur_segment_for_nearestSegment.P1;
                return nearestPointInTriangle(ref mClosestPoint, ref cur_triangle_for_nearestSegment[0], ref cur_triangle_for_nearestSegment[1], ref cur_triangle_for_nearestSegment[2]);
            }
        } else {
            mClosestPoint = cur_segment_for_nearestSegment.P0;
            return SceneBuilder2.nearestPointInTriangle(ref mClosestPoint, ref cur_triangle_for_nearestSegment[0], ref cur_triangle_for_nearestSegment[1], ref cur_triangle_for_nearestSegment[2]);
        }
    }
    /// <summary>
    /// finds the nearest point on the line segment from a triangle
    /// </summary>
    /// <param name="segment"></param>
    /// <param name="triangle"></param>
    /// <param name="mClosestPoint"></param>
    /// <returns></returns>
    public static Vector3 nearestSegment3Triangle3_NO_STATIC_PARAMS(Segment3 segment, Vector3[] triangle, out Vector3 mClosestPoint) {
        // Does the same as nearestSegment3Triangle3 but takes the segment and triangle as
        // arguments and derives the edges and unit normal itself. It shares no static state.
        Vector3 closed_point;
        Vector3 closed_trangle_point;
        float mLineParameter;

        Vector3 edge0 = triangle[1] - triangle[0];
        Vector3 edge1 = triangle[2] - triangle[0];
        Vector3 normal = Vector3.Cross(edge0, edge1).normalized;

        SceneBuilder2.DistSquaredLine3Triangle3(ref segment, triangle,
            ref edge0, ref edge1, ref normal,
            out closed_point, out closed_trangle_point, out mLineParameter);

        if (mLineParameter >= -segment.Extent) {
            if (mLineParameter <= segment.Extent) {
                mClosestPoint = closed_point;
                return closed_trangle_point;
            } else {
                mClosestPoint = segment.P1;
                return nearestPointInTriangle(ref mClosestPoint, ref triangle[0], ref triangle[1], ref triangle[2]);
            }
        } else {
            mClosestPoint = segment.P0;
            return SceneBuilder2.nearestPointInTriangle(ref mClosestPoint, ref triangle[0], ref triangle[1], ref triangle[2]);
        }
    }

    /// <summary>
    /// lineVec is the line's direction (n1 × n2, not normalised). ldir lies in plane 2 and is
    /// perpendicular to that line. Moving from plane2Position along ldir until plane 1 is reached
    /// gives a point on the line.
    /// </summary>
    private bool PlanePlaneIntersection(out Vector3 linePoint, out Vector3 lineVec, Vector3 plane1Normal, Vector3 plane1Position, Vector3 plane2Normal, Vector3 plane2Position) {
        linePoint = Vector3.zero;
        lineVec = Vector3.zero;
        lineVec = Vector3.Cross(plane1Normal, plane2Normal);
        Vector3 ldir = Vector3.Cross(plane2Normal, lineVec);
        float denominator = Vector3.Dot(plane1Normal, ldir);
        // A small denominator means the planes are nearly parallel. Both outputs then stay zero,
        // except lineVec, which keeps the cross product. The 0.006 threshold applies to
        // unnormalised products, so it depends on the normals' lengths.
        if (Mathf.Abs(denominator) > 0.006f) {
            Vector3 plane1ToPlane2 = plane1Position - plane2Position;
            float t = Vector3.Dot(plane1Normal, plane1ToPlane2) / denominator;
            linePoint = plane2Position + t * ldir;
            return true;
        } else {
            return false;
        }
    }

    /// <summary>
    /// Builds planes bounding the region whose objects can cast shadows into the view. Frustum
    /// planes facing along fromSun are dropped. For each dropped plane, the edges it shares with
    /// kept neighbours are extruded along the sun direction into new planes. The result list and
    /// buffers are reused fields, and the caller gets a new array from ToArray.
    /// </summary>
    private Plane[] makePlanesForShadows(Plane[] frustumPlanes, float minDistance, float shadowDistance, Vector3 camPos, Vector3 fromSun) {
        List<Plane> res = makePlanes_res;
        res.Clear();
        Plane[] frustum = makePlanes_frustum;
        // The remap places each plane three slots from its opposite, which the (f + 3) % 6 lookup
        // below relies on. With Unity's left, right, bottom, top, near, far order, this gives
        // near, top, right, far, bottom, left.
        frustum[0] = frustumPlanes[4];
        frustum[1] = frustumPlanes[3];
        frustum[2] = frustumPlanes[1];
        frustum[3] = frustumPlanes[5];
        frustum[4] = frustumPlanes[2];
        frustum[5] = frustumPlanes[0];
        // The ray runs from the camera along the near plane's normal. The far plane is replaced by
        // one at shadowDistance, and farMidPos, halfway between minDistance and shadowDistance,
        // serves as an inside point for orienting the new planes.
        Ray camRay = new Ray(camPos, frustum[0].normal);
        Vector3 farPos = camRay.GetPoint(shadowDistance);
        Vector3 farMidPos = camRay.GetPoint((minDistance + shadowDistance) * 0.5f);

        Plane far = new Plane(frustum[3].normal, farPos);
        frustum[3] = far;

        bool[] change = makePlanes_change;
        for (int i = 0; i < 6; i++) {
            // A plane is marked for change when its normal points along fromSun by more than
            // ZERO_TOLERANCE. Only unmarked planes are kept as they are.
            float ccc = Vector3.Dot(frustum[i].normal, fromSun);
            change[i] = ccc > ZERO_TOLERANCE;
            if (!change[i]) {
                res.Add(frustum[i]);
            }
        }
        for (int f = 0; f < 6; f++) {
            if (change[f]) {
                int f_opposite = (f + 3) % 6;
                for (int s = 0; s < 6; s++) {
                    // Only neighbouring kept planes are paired, never the opposite one, because
                    // opposite frustum planes share no edge.
                    if (s != f && s != f_opposite && !change[s]) {
                        Ray ray = new Ray();
                        if (intersectPlanes(frustum[f], frustum[s], ref ray)) {
                            float dot = Vector3.Dot(ray.direction, fromSun);
                            // An edge almost parallel to the sun gives no usable plane, and
                            // neither does a new plane that nearly coincides with s. Both are
                            // skipped.
                            if (Mathf.Abs(dot) < 0.999999f) {
                                Plane plane = new Plane(ray.origin, ray.GetPoint(1), ray.origin + fromSun);
                                dot = Vector3.Dot(plane.normal, frustum[s].normal);
                                if (Mathf.Abs(dot) < 0.999999f) {
                                    // The new plane is flipped if needed so farMidPos lies on its
                                    // positive side.
                                    if (!plane.GetSide(farMidPos)) {
                                        plane = new Plane(-plane.normal, -plane.distance);
                                    }
                                    res.Add(plane);
                                }
                            }
                        }
                    }
                }
            }
        }

        return res.ToArray();
    }

    /// <summary>
    /// ALL_NEGATIVE has the same value as EMPTY, so the two names are interchangeable in
    /// comparisons.
    /// </summary>
    enum ClippingSegmentPlaneType {
        EMPTY,
        ALL_NEGATIVE = EMPTY,
        NO_CLIP,
        SEGMENT,
    }

    /// <summary>
    /// Keeps the part of s0..s1 on the negative side of the plane. Signed distances within
    /// ZERO_TOLERANCE are treated as lying on the plane.
    /// </summary>
    private ClippingSegmentPlaneType clippingSegmentPlane(Vector3 s0, Vector3 s1, Plane plane, out Vector3 p0, out Vector3 p1) {
        p0 = s0;
        p1 = s1;
        float d0 = Vector3.Dot(plane.normal, s0) + plane.distance;
        float d1 = Vector3.Dot(plane.normal, s1) + plane.distance;
        if (Mathf.Abs(d0) < ZERO_TOLERANCE) {
            d0 = 0;
        }
        if (Mathf.Abs(d1) < ZERO_TOLERANCE) {
            d1 = 0;
        }
        float d = d0 * d1;
        if (d < 0) {
            // The crossing point lies at fraction |d0| / (|d0| + |d1|) from s0. Example: d0 = -1
            // and d1 = 3 give 0.25, and since s0 is negative, p1 moves to that point.
            Vector3 cutpoint = Vector3.Lerp(s0, s1, Mathf.Abs(d0) / (Mathf.Abs(d0) + Mathf.Abs(d1)));
            if (d0 < 0) {
                p1 = cutpoint;
            } else {
                p0 = cutpoint;
            }
            return ClippingSegmentPlaneType.SEGMENT;
        } else if (d > 0) {
            if (d0 > 0) {
                return ClippingSegmentPlaneType.EMPTY;
            } else {
                return ClippingSegmentPlaneType.NO_CLIP;
            }
        } else if (d0 > 0 || d1 > 0) {
            return ClippingSegmentPlaneType.EMPTY;
        } else {
            return ClippingSegmentPlaneType.NO_CLIP;
        }
    }

    /// <summary>
    /// gets all game objects that intersect a ray. returns true if the ray intersected anything.
    /// </summary>
    /// <param name="ray"></param>
    /// <param name="hit"></param>
    /// <returns></returns>
    public bool Raycast(Ray ray, out RaycastHitObj hit) {
        // Uses the main camera's far clip distance as the ray length.
        return Raycast(ray, out hit, getMainCamera().farClipPlane);
    }

    /// <summary>
    /// gets all game objects that intersect a ray. returns true if the ray intersected anything.
    /// </summary>
    /// <param name="ray"></param>
    /// <param name="hit"></param>
    /// <param name="distance"></param>
    /// <returns></returns>
    public bool Raycast(Ray ray, out RaycastHitObj hit, float distance) {
        // The default mask has only bits 2 and 13 cleared, so every other layer stays hittable.
        int notThePlayerLayerMask = ~(1 << 2);
        int notTheFGLayerMask = ~(1 << 13);
        int notThePlayerAndFGLayerMask = notThePlayerLayerMask & notTheFGLayerMask;
        return Raycast(ray, out hit, distance, notThePlayerAndFGLayerMask);
    }

    /// <summary>
    /// gets all game objects that intersect a ray. returns true if the ray intersected anything.
    /// </summary>
    /// <param name="ray"></param>
    /// <param name="hit"></param>
    /// <param name="distance"></param>
    /// <param name="layerMask"></param>
    /// <returns></returns>
    public bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask) {
        return Raycast(ray, out hit, distance, layerMask, true);
    }

    /// <summary>
    /// Turns off check4transparency on the shared rayCast object for this one call. Afterwards it
    /// is set back to true, not to whatever value it had before.
    /// </summary>
    public bool Raycast_noCheckForTransparency(Ray ray, out RaycastHitObj hit, float distance, int layerMask) {
        rayCast.check4transparency = false;
        bool res = Raycast(ray, out hit, distance, layerMask, true);
        rayCast.check4transparency = true;
        return res;
    }

    public bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask,
        out Vector3 vert0, out Vector3 vert1, out Vector3 vert2) {
        // Passes usePhysics false, so the vertices come only from the BVH hit that rayCast
        // recorded.
        bool res = Raycast(ray, out hit, distance, layerMask, false);
        vert0 = rayCast.nearest_vert0;
        vert1 = rayCast.nearest_vert1;
        vert2 = rayCast.nearest_vert2;
        return res;
    }

    /// <summary>
    /// gets all game objects that intersect a ray. returns true if the ray intersected anything.
    /// </summary>
    /// <param name="ray"></param>
    /// <param name="hit"></param>
    /// <param name="distance"></param>
    /// <param name="layerMask"></param>
    /// <returns></returns>
    public bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, bool usePhysics) {
        // Each active clipping plane trims the ray in turn. If any plane leaves nothing, there is
        // no hit. If none of them cuts the ray, the unclipped ray is cast with its full distance.
        if (Clipping) {
            List<Plane> clippingPlanes = new List<Plane>();
            if (IsSectionClipping) {
                if (IsClippingCube) {
                    clippingPlanes.AddRange(clippingBoxPlanes);
                } else {
                    clippingPlanes.Add(ClippingPlane);
                }
            }
            if (IsMapClipping) {
                clippingPlanes.Add(new Plane(Vector3.up, MapClippingLevel));
            }
            Vector3 rayStart = ray.origin;
            Vector3 rayEnd = ray.GetPoint(distance);
            Vector3 clipRayStart;
            Vector3 clipRayEnd;
            bool clip = false;
            for (int i = 0, e = clippingPlanes.Count; i < e; i++) {
                ClippingSegmentPlaneType ret = clippingSegmentPlane(rayStart, rayEnd, clippingPlanes[i], out clipRayStart, out clipRayEnd);
                if (ret == ClippingSegmentPlaneType.EMPTY) {
                    hit = new RaycastHitObj();
                    return false;
                } else if (ret == ClippingSegmentPlaneType.SEGMENT) {
                    clip = true;
                    rayStart = clipRayStart;
                    rayEnd = clipRayEnd;
                }
            }

            // The shortened ray starts at the clipped start point. Its hit distance is then
            // measured again from the original origin, so callers get distances along the ray they
            // passed in.
            if (clip) {
                Vector3 dir = rayEnd - rayStart;
                float dist = dir.magnitude;
                dir.Normalize();
                Ray clipRay = new Ray(rayStart, dir);
                if (raycast(clipRay, out hit, dist, layerMask, usePhysics)) {
                    hit.distance = (hit.point - ray.origin).magnitude;
                    return true;
                }
                return false;
            }
        }
        return raycast(ray, out hit, distance, layerMask, usePhysics);
    }

    private bool raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, bool usePhysics) {
        // With no BVH loaded, there is no hit, and physics is not tried either.
        if (bvhColliders == null) {
            hit = new RaycastHitObj();
            return false;
        }

        // ReSet prepares the shared rayCast state. The BVH callback then stores the nearest hit in
        // that state, which is read back below.
        rayCast.ReSet(ray, distance, layerMask);

        // just loop through all the potential BVH that intersect the ray's overall path. 
        // Note that this may be a subset of the objects that are actually potentially hit.
        lock (unloadCollidersMonitor) {
            // When the file map is in use, its lock is taken and FileMap_Map must succeed before
            // the BVH is walked. If mapping fails, no BVH hit is collected.
            if (fileMap.isUsed) {
                lock (fileMap_monitor) {
                    if (FileMap_Map())
                        bvhColliders.reportBoxCastOverlappingNodex(rayCast.bvhCallback, ray.origin, rayCast.ray_end);
                }
            } else
                bvhColliders.reportBoxCastOverlappingNodex(rayCast.bvhCallback, ray.origin, rayCast.ray_end);
        }

        hit = new RaycastHitObj();
        hit.obj = null;
        if (rayCast.nearest != null) {
            // The BVH stores the squared distance. A hit counts only if it lies closer than the
            // requested distance.
            hit.distance = Mathf.Sqrt(rayCast.nearestDistance2);
            if (hit.distance < distance) {
                hit.obj = rayCast.nearest;
                hit.point = ray.GetPoint(hit.distance);
                hit.normal = Vector3.Normalize(rayCast.nearestNormal);
                hit.backface = rayCast.nearestBackface;
            }
        }

        RaycastHit h;
        if (usePhysics && Physics.Raycast(ray, out h, distance, layerMask)) {
            // A physics hit replaces the BVH hit when it is at the same distance or closer, so
            // ties go to physics.
            if (hit.obj == null || hit.distance >= h.distance) {
                // A hit on the object named "InteractiveCamera" is stepped over with one more cast
                // starting 0.1 units past it. That second cast's distance is shifted back by
                // distSkip. Only one such step is made.
                if ("InteractiveCamera".Equals(h.transform.gameObject.name)) {
                    float distSkip = h.distance + 0.1f;
                    Ray ray2 = ray;
                    ray2.origin = ray.GetPoint(distSkip);
                    if (Physics.Raycast(ray2, out h, distance - distSkip, layerMask)) {
                        if (hit.obj == null || hit.distance >= h.distance) {
                            if (!"InteractiveCamera".Equals(h.transform.gameObject.name)) {
                                hit.obj = h.transform.gameObject;
                                hit.distance = h.distance + distSkip;
                                hit.point = h.point;
                                hit.normal = h.normal;
                                hit.backface = false;
                            }
                        }
                    }
                } else {
                    hit.obj = h.transform.gameObject;
                    hit.distance = h.distance;
                    hit.point = h.point;
                    hit.normal = h.normal;
                    hit.backface = false;
                }
            }
        }
        return hit.obj != null;

    }

    /// <summary>
    /// Assigning the current instance again does nothing, so the handler is not added twice to the
    /// same storage. Assigning null only clears the field.
    /// </summary>
    vim.Storage storage {
        get {
            return _storage;
        }
        set {
            if (_storage == value)
                return;

            _storage = value;
            if (_storage != null) {
                _storage.AddUpdateEventHandler(iOSUpdateEventHandler);
            }
        }
    }

    private void iOSUpdateEventHandler(bool begin) {
    }

    /// <summary>
    /// Runs only once per process because of strategy_inited. The L suffix keeps the products in
    /// 64-bit arithmetic, since 10000 * 1024 * 1024 = 10,485,760,000 would overflow int.
    /// </summary>
    private static void initStrategyMem() {
        if (strategy_inited)
            return;
        strategy_inited = true;
        // A pointer size of 8 bytes is taken to mean a 64-bit process.
        bool isX64 = SceneBuilder_PtrSize() == 8;
        if (isX64) {
            _strategy_max_mem = 10000L * 1024 * 1024;
            _strategy_min_mem = 600L * 1024 * 1024;
        } else {
            // We don't want to exceed 1.7GB of the 2GB limit
            // Want as much of this to be the texture memory
            _strategy_max_mem = 1800L * 1024 * 1024;

            // Stream once we need a third of the max mem of resources
            _strategy_min_mem = _strategy_max_mem / 3;
        }
    }

    /// <summary>
    /// Does not set strategy_inited itself. If it runs before initStrategyMem, it sizes and
    /// initialises the cycle buffer; after that it only resets it.
    /// </summary>
    private static void initCycleBufMem() {
        if (strategy_inited) {
            CycleBuf.Reset();
            return;
        }

        bool isX64 = SceneBuilder_PtrSize() == 8;
        if (isX64) {
            strategy_max_mem_buf = 100 * 1024 * 1024;
        } else {
            strategy_max_mem_buf = 50 * 1024 * 1024;
        }
        // One eighth is added on top of the budget. On 64-bit that is 104,857,600 + 13,107,200 =
        // 117,964,800 bytes.
        CycleBuf.Init(strategy_max_mem_buf + strategy_max_mem_buf / 8);
    }

    private Strategy strategy {
        get;
        set;
    }
    /// <summary>
    /// Each of these flag properties tests a single bit of strategy, so several can be true at the
    /// same time.
    /// </summary>
    private bool strategyIsNoTextures {
        get {
            return (strategy & Strategy.NoTextures) != 0;
        }
    }
    private bool strategyIsNoLightMaps {
        get {
            return (strategy & Strategy.NoLightMaps) != 0;
        }
    }
    private bool strategyIsStreamTextures {
		get {
			return (strategy & Strategy.StreamTextures) != 0;
		}
	}
    private bool strategyIsStreamLightMaps {
        get {
            return (strategy & Strategy.StreamLightMaps) != 0;
        }
    }
}
