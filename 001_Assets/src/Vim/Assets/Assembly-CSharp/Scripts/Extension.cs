/*
 * Extension methods that convert vector, color and matrix types from the vib and vim libraries
 * into Unity types, and turn rotation matrices into quaternions. They also provide component-wise
 * Vector3 helpers, per-submesh tangent generation, an enum tag stored in a Material's name, and an
 * iterator that reports WWW download progress. The "ref" conversion overloads fill an existing
 * Unity value so the array converters can write each element in place.
 */
using aux;
using iGUI;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using vib;
using vim;
using Debug = UnityEngine.Debug;

static public class Extension
{
	/// <summary>
	/// Captures the tag that setMaterialType appends, such as "{MaterialType=Glass}", into the
	/// group "MaterialType".
	/// </summary>
	static Regex materialTypeExpression = new Regex(@"{MaterialType=(?<MaterialType>\w+)}", RegexOptions.CultureInvariant);

	/// <summary>
	/// Converts the upper 3x3 rotation part of m to a quaternion with the trace method, choosing
	/// one of four branches so the square root is never taken of a small or negative value.
	/// </summary>
	public static Quaternion ToQuaternion(this Matrix4x4 m)
	{
		float scale;
		var t = m.m00 + m.m11 + m.m22;
		float num;
		float x;
		float y;
		float z;

		// With a non-negative trace, w is found first. For the identity matrix t = 3, scale = 2, w
		// = 1, and x = y = z = 0.
		if (t >= 0.0f)
		{
			scale = Mathf.Sqrt(t + 1.0f);
			num = scale * 0.5f;
			scale = 0.5f / scale;
			x = (m.m21 - m.m12) * scale;
			y = (m.m02 - m.m20) * scale;
			z = (m.m10 - m.m01) * scale;
		}
		else
		{
			// With a negative trace, the component for the largest diagonal entry is found first.
			// For a 180° turn about X, diag(1,-1,-1) gives scale = sqrt(1+2+1) = 2, so x = 1 and y
			// = z = w = 0.
			var maxValue = max3(m.m00, m.m11, m.m22);
			if (maxValue == m.m00)
			{
				scale = Mathf.Sqrt(m.m00 - (m.m11 + m.m22) + 1.0f);
				x = scale * 0.5f;
				scale = 0.5f / scale;
				y = (m.m01 + m.m10) * scale;
				z = (m.m20 + m.m02) * scale;
				num = (m.m21 - m.m12) * scale;
			}
			else if (maxValue == m.m11)
			{
				scale = Mathf.Sqrt(m.m11 - (m.m22 + m.m00) + 1.0f);
				y = scale * 0.5f;
				scale = 0.5f / scale;
				z = (m.m12 + m.m21) * scale;
				x = (m.m01 + m.m10) * scale;
				num = (m.m02 - m.m20) * scale;
			}
			else
			{
				scale = Mathf.Sqrt(m.m22 - (m.m00 + m.m11) + 1.0f);
				z = scale * 0.5f;
				scale = 0.5f / scale;
				x = (m.m20 + m.m02) * scale;
				y = (m.m12 + m.m21) * scale;
				num = (m.m10 - m.m01) * scale;
			}
		}
		return new Quaternion(x, y, z, num);
	}

	/// <summary>
	/// Returns the largest of the three. When values tie, a later argument may be returned, which
	/// gives the same value.
	/// </summary>
	public static float max3(float a, float b, float c)
	{
		return ((a > b) ? ((a > c) ? a : c) : ((b > c) ? b : c));
	}

	public static UnityEngine.Vector2 toUnity(this vib.Vector2 v)
	{
		return new UnityEngine.Vector2(v.x, v.y);
	}

	/// <summary>
	/// Writes into r and also returns the value, so array converters can fill elements in place
	/// through ref n[i].
	/// </summary>
	public static UnityEngine.Vector2 toUnity(this vib.Vector2 v, ref UnityEngine.Vector2 r)
	{
		r.Set(v.x, v.y);
		return r;
	}

	public static UnityEngine.Vector3 toUnity(this vib.Vector3 v)
	{
		return new UnityEngine.Vector3(v.x, v.y, v.z);
	}

	public static UnityEngine.Vector3 toUnity(this vib.Vector3 v, ref UnityEngine.Vector3 r)
	{
		r.Set(v.x, v.y, v.z);
		return r;
	}

	/// <summary>
	/// Maps x, y, z to r, g, b and always sets alpha to 1, whatever r held before.
	/// </summary>
	public static UnityEngine.Color toUnity(this vib.Vector3 v, ref UnityEngine.Color r)
	{
		r.a = 1.0f;
		r.r = v.x;
		r.g = v.y;
		r.b = v.z;
		return r;
	}

	public static UnityEngine.Vector4 toUnity(this vib.Vector4 v)
	{
		return new UnityEngine.Vector4(v.x, v.y, v.z, v.w);
	}

	public static UnityEngine.Vector4 toUnity(this vib.Vector4 v, ref UnityEngine.Vector4 r)
	{
		r.Set(v.x, v.y, v.z, v.w);
		return r;
	}

	public static UnityEngine.Color toUnity(this vib.Color c)
	{
		return new UnityEngine.Color(c.r, c.g, c.b, c.a);
	}

	public static UnityEngine.Color toUnity(this vib.Color v, ref UnityEngine.Color r)
	{
		r.a = v.a;
		r.r = v.r;
		r.g = v.g;
		r.b = v.b;
		return r;
	}

	/// <summary>
	/// Places the 3x3 in the upper-left block with no translation and m33 = 1, so the result is an
	/// affine matrix.
	/// </summary>
	public static UnityEngine.Matrix4x4 toUnity(this vib.Matrix3x3 m)
	{
		Matrix4x4 r = new Matrix4x4();
		r.m00 = m._11;
		r.m01 = m._12;
		r.m02 = m._13;
		r.m03 = 0;

		r.m10 = m._21;
		r.m11 = m._22;
		r.m12 = m._23;
		r.m13 = 0;

		r.m20 = m._31;
		r.m21 = m._32;
		r.m22 = m._33;
		r.m23 = 0;

		r.m30 = 0;
		r.m31 = 0;
		r.m32 = 0;
		r.m33 = 1;

		return r;
	}

	/// <summary>
	/// The result has the same length as the input. An empty array gives an empty array.
	/// </summary>
	public static UnityEngine.Vector2[] toUnity(this vib.Vector2[] vector)
	{
		var n = new UnityEngine.Vector2[vector.Length];
		for (int i = 0; i < vector.Length; ++i)
		{
			toUnity(vector[i], ref n[i]);
		}
		return n;
	}

	public static UnityEngine.Vector3[] toUnity(this vib.Vector3[] vector)
	{
		var n = new UnityEngine.Vector3[vector.Length];
		for (int i = 0; i < vector.Length; ++i)
		{
			toUnity(vector[i], ref n[i]);
		}
		return n;
	}
	public static UnityEngine.Color[] toUnityColor(this vib.Vector3[] vector)
	{
		var n = new UnityEngine.Color[vector.Length];
		for (int i = 0; i < vector.Length; ++i)
		{
			toUnity(vector[i], ref n[i]);
		}
		return n;
	}

	public static UnityEngine.Vector4[] toUnity(this vib.Vector4[] vector)
	{
		var n = new UnityEngine.Vector4[vector.Length];
		for (int i = 0; i < vector.Length; ++i)
		{
			toUnity(vector[i], ref n[i]);
		}
		return n;
	}

	public static UnityEngine.Color[] toUnity(this vib.Color[] vector)
	{
		var n = new UnityEngine.Color[vector.Length];
		for (int i = 0; i < vector.Length; ++i)
		{
			toUnity(vector[i], ref n[i]);
		}
		return n;
	}


	/// <summary>
	/// Moves a section plane through t. The plane is taken as n·x + dist = 0, and the new normal is
	/// returned with the new dist in the out parameter.
	/// </summary>
	public static UnityEngine.Vector3 transformSectionPlane(this UnityEngine.Matrix4x4 t, vim.SPlane plane, out float dist)
	{
		var n = plane.normal.toUnity2();
		// -n*dist lies on the plane when n has unit length: n·(-n·dist) + dist = 0.
		var p = -n * plane.dist;

		p = t.MultiplyPoint(p);
		n = t.MultiplyVector(n);

		// Recomputes dist so the transformed point satisfies n·p + dist = 0 again. MultiplyVector
		// ignores translation and the normal is not renormalised.
		dist = UnityEngine.Vector3.Dot(-p, n);

		return n;
	}

	/// <summary>
	/// Puts the basis vectors in columns 0–2 and the origin in column 3. The (float) casts narrow
	/// each double.
	/// </summary>
	public static UnityEngine.Matrix4x4 toUnity2(this vim.Transform_d t)
	{
		Matrix4x4 r = new Matrix4x4()
		{
			m00 = (float)t.BasisX.x,
			m01 = (float)t.BasisY.x,
			m02 = (float)t.BasisZ.x,
			m03 = (float)t.Orig.x,

			m10 = (float)t.BasisX.y,
			m11 = (float)t.BasisY.y,
			m12 = (float)t.BasisZ.y,
			m13 = (float)t.Orig.y,

			m20 = (float)t.BasisX.z,
			m21 = (float)t.BasisY.z,
			m22 = (float)t.BasisZ.z,
			m23 = (float)t.Orig.z,

			m30 = 0,
			m31 = 0,
			m32 = 0,
			m33 = 1,
		};

		return r;
	}

	public static UnityEngine.Vector2 toUnity2(this vim.Vector2 v)
	{
		return new UnityEngine.Vector2(v.x, v.y);
	}

	public static UnityEngine.Vector3 toUnity2(this vim.Vector3 v)
	{
		return new UnityEngine.Vector3(v.x, v.y, v.z);
	}

	public static UnityEngine.Vector4 toUnity2(this vim.Vector4 v)
	{
		return new UnityEngine.Vector4(v.x, v.y, v.z, v.w);
	}

	public static UnityEngine.Color toUnity2(this vim.Color c)
	{
		return new UnityEngine.Color(c.r, c.g, c.b, c.a);
	}

	/// <summary>
	/// Uses the same trace-based branches as ToQuaternion, but reads vim.Matrix3x3 fields and
	/// writes straight into r.
	/// </summary>
	public static UnityEngine.Quaternion toUnity2(this vim.Matrix3x3 value)
	{
		UnityEngine.Quaternion r = new UnityEngine.Quaternion();
		float scale;
		var t = value.m00 + value.m11 + value.m22;

		if (t >= 0.0f)
		{
			scale = (float)Math.Sqrt(t + 1.0f);
			r.w = scale * 0.5f;
			scale = 0.5f / scale;
			r.x = (value.m21 - value.m12) * scale;
			r.y = (value.m02 - value.m20) * scale;
			r.z = (value.m10 - value.m01) * scale;
		}
		else
		{
			var maxValue = Math.Max(Math.Max(value.m00, value.m11), value.m22);

			if (maxValue == value.m00)
			{
				scale = (float)Math.Sqrt(value.m00 - (value.m11 + value.m22) + 1.0f);
				r.x = scale * 0.5f;
				scale = 0.5f / scale;
				r.y = (value.m01 + value.m10) * scale;
				r.z = (value.m20 + value.m02) * scale;
				r.w = (value.m21 - value.m12) * scale;
			}
			else if (maxValue == value.m11)
			{
				scale = (float)Math.Sqrt(value.m11 - (value.m22 + value.m00) + 1.0f);
				r.y = scale * 0.5f;
				scale = 0.5f / scale;
				r.z = (value.m12 + value.m21) * scale;
				r.x = (value.m01 + value.m10) * scale;
				r.w = (value.m02 - value.m20) * scale;
			}
			else
			{
				scale = (float)Math.Sqrt(value.m22 - (value.m00 + value.m11) + 1.0f);
				r.z = scale * 0.5f;
				scale = 0.5f / scale;
				r.x = (value.m20 + value.m02) * scale;
				r.y = (value.m12 + value.m21) * scale;
				r.w = (value.m10 - value.m01) * scale;
			}
		}

		return r;
	}

	/// <summary>
	/// Builds rotation × scale and then sets the translation, which gives the same matrix as a TRS
	/// composition.
	/// </summary>
	public static UnityEngine.Matrix4x4 toUnity2(this vim.Matrix3x3 m, vim.Vector3 pos, vim.Vector3 scale)
	{
		Matrix4x4 r = new Matrix4x4()
		{
			m00 = m.m00,
			m01 = m.m01,
			m02 = m.m02,
			m03 = 0,

			m10 = m.m10,
			m11 = m.m11,
			m12 = m.m12,
			m13 = 0,

			m20 = m.m20,
			m21 = m.m21,
			m22 = m.m22,
			m23 = 0,

			m30 = 0,
			m31 = 0,
			m32 = 0,
			m33 = 1,
		};
		Matrix4x4 s = new Matrix4x4()
		{
			m00 = scale.x,
			m01 = 0,
			m02 = 0,
			m03 = 0,

			m10 = 0,
			m11 = scale.y,
			m12 = 0,
			m13 = 0,

			m20 = 0,
			m21 = 0,
			m22 = scale.z,
			m23 = 0,

			m30 = 0,
			m31 = 0,
			m32 = 0,
			m33 = 1,
		};

		// R*S scales each rotation column by the matching scale axis. Scale (2,1,1) doubles column
		// 0, so scaling happens in local space before rotation.
		r *= s;

		// Column 3 of R*S is (0,0,0,1), so writing pos here adds translation without changing the
		// rotation or scale.
		r.m03 = pos.x;
		r.m13 = pos.y;
		r.m23 = pos.z;
		return r;
	}

	/// <summary>
	/// Component-wise maximum; min below is the component-wise minimum. Each axis is chosen on its
	/// own, so (1,5,0) and (3,2,0) give (3,5,0).
	/// </summary>
	public static UnityEngine.Vector3 max(this UnityEngine.Vector3 v, ref UnityEngine.Vector3 other)
	{
		var res = v;

		if (res.x < other.x)
		{
			res.x = other.x;
		}

		if (res.y < other.y)
		{
			res.y = other.y;
		}

		if (res.z < other.z)
		{
			res.z = other.z;
		}

		return res;
	}

	public static UnityEngine.Vector3 min(this UnityEngine.Vector3 v, ref UnityEngine.Vector3 other)
	{
		var res = v;

		if (res.x > other.x)
		{
			res.x = other.x;
		}

		if (res.y > other.y)
		{
			res.y = other.y;
		}

		if (res.z > other.z)
		{
			res.z = other.z;
		}

		return res;
	}

	public static UnityEngine.Vector3 mul(this UnityEngine.Vector3 v, ref UnityEngine.Vector3 other)
	{
		return new UnityEngine.Vector3()
		{
			x = v.x * other.x,
			y = v.y * other.y,
			z = v.z * other.z
		};
	}

	/// <summary>
	/// Divides component by component. A zero component in other gives infinity or NaN under float
	/// rules.
	/// </summary>
	public static UnityEngine.Vector3 div(this UnityEngine.Vector3 v, ref UnityEngine.Vector3 other)
	{
		return new UnityEngine.Vector3()
		{
			x = v.x / other.x,
			y = v.y / other.y,
			z = v.z / other.z
		};
	}

	/// <summary>
	/// Returns 0, 1 or 2 for the largest component. (1,3,2) gives 1. A tie between x and the others
	/// returns 0, and a tie between y and z returns 1.
	/// </summary>
	public static int maxAxis(this UnityEngine.Vector3 v)
	{
		return v.x < v.y ? (v.y < v.z ? 2 : 1) : (v.x < v.z ? 2 : 0);
	}

	/// <summary>
	/// Computes tangents for one submesh from positions, UVs and normals, and assigns the whole
	/// tangent array back to the mesh.
	/// </summary>
	public static void CalculateTangents(this UnityEngine.Mesh mesh, int subMeshId)
	{
		// An out-of-range id only logs a warning and leaves the mesh untouched.
		if (mesh.subMeshCount <= subMeshId)
		{
			DebugConsole.LogWarning(string.Format("Invalid sub mesh id({0}) for tangent calculation", subMeshId));
			return;
		}

		var stopWatch = new Stopwatch();
		stopWatch.Start();

		var triangles = mesh.GetTriangles(subMeshId);

		// Starts from a clone of the existing tangents so vertices of other submeshes keep their
		// values. With no existing tangents, it starts from zeros.
		var tangents = mesh.tangents != null && mesh.tangents.Length > 0 ? (UnityEngine.Vector4[])mesh.tangents.Clone() : new UnityEngine.Vector4[mesh.vertexCount];
		for (long a = 0; a < triangles.Length; a += 3)
		{
			int i1 = triangles[a];
			int i2 = triangles[a + 1];
			int i3 = triangles[a + 2];

			UnityEngine.Vector3 edge1 = mesh.vertices[i2] - mesh.vertices[i1];
			UnityEngine.Vector3 edge2 = mesh.vertices[i3] - mesh.vertices[i1];

			UnityEngine.Vector2 deltaUV1 = mesh.uv[i2] - mesh.uv[i1];
			UnityEngine.Vector2 deltaUV2 = mesh.uv[i3] - mesh.uv[i1];

			// These terms divide by the UV determinant, which solves edge = ΔU·T + ΔV·B for the
			// tangent T and bitangent B.
			float f = deltaUV1.x / (deltaUV1.x * deltaUV2.y - deltaUV2.x * deltaUV1.y);
			float f1 = deltaUV2.x / (deltaUV1.x * deltaUV2.y - deltaUV2.x * deltaUV1.y);
			float f2 = deltaUV1.y / (deltaUV1.x * deltaUV2.y - deltaUV2.x * deltaUV1.y);
			float f3 = deltaUV2.y / (deltaUV1.x * deltaUV2.y - deltaUV2.x * deltaUV1.y);

			UnityEngine.Vector3 tangent = new UnityEngine.Vector3(f3 * edge1.x - f2 * edge2.x, f3 * edge1.y - f2 * edge2.y, f3 * edge1.z - f2 * edge2.z);
			UnityEngine.Vector3 bitangent = new UnityEngine.Vector3(f * edge2.x - f1 * edge1.x, f * edge2.y - f1 * edge1.y, f * edge2.z - f1 * edge1.z);

			// The sign of (N × T)·B sets w to ±1, recording whether the UV frame is mirrored.
			float w = UnityEngine.Vector3.Dot(UnityEngine.Vector3.Cross(mesh.normals[i1], tangent), bitangent) < 0.0f ? -1.0f : 1.0f;
			var tangent1 = CalculateTangent(mesh.normals[i1], tangent, w);

			// All three corners get the same tangent, so a vertex shared by several triangles
			// keeps the value from the last triangle that touches it.
			tangents[i1] = tangent1;
			tangents[i2] = tangent1;
			tangents[i3] = tangent1;
		}

		mesh.tangents = tangents;
		DebugConsole.Log(string.Format("Calculate tangents for {0:0.000000} s, subMesh: {1}, vertex count: {2}", stopWatch.Elapsed.TotalSeconds, subMeshId, triangles.Length));
	}

	/// <summary>
	/// Removes the part of t along n and normalises the rest, which gives a unit tangent
	/// perpendicular to the normal, with w as the handedness.
	/// </summary>
	private static UnityEngine.Vector4 CalculateTangent(UnityEngine.Vector3 n, UnityEngine.Vector3 t, float w)
	{
		var tangent = (t - n * UnityEngine.Vector3.Dot(n, t)).normalized;
		return new UnityEngine.Vector4(tangent.x, tangent.y, tangent.z, w);
	}

	/// <summary>
	/// Appends the tag to the name. For example, "Wall" with type Glass becomes "Wall
	/// {MaterialType=Glass}"; the doubled braces are escapes in string.Format.
	/// </summary>
	public static void setMaterialType<T>(this Material value, T type) where T : struct
	{
		value.name = string.Format(@"{1} {{MaterialType={0}}}", type, value.name);
	}

	/// <summary>
	/// Reads the first tag in the name and parses it as an enum, ignoring case. A missing tag or an
	/// unparsable value gives default(T). A second setMaterialType call appends another tag, and
	/// the earlier one is still found first.
	/// </summary>
	public static T getMaterialType<T>(this Material value) where T : struct
	{
		var m = materialTypeExpression.Match(value.name);
		var g = m.Groups["MaterialType"];
		if (!g.Success)
			return default(T);
		try
		{
			return (T)Enum.Parse(typeof(T), g.Value, true);
		}
		catch
		{
			DebugConsole.Log("material type parsing error for : {0}", g.Value);
			return default(T);
		}
	}


	/// <summary>
	/// Lazy iterator: nothing runs until it is enumerated. It yields stream.progress once per step
	/// until the WWW is done, so the caller must keep iterating, for example from a coroutine.
	/// </summary>
	public static IEnumerable<float> Download(this UnityEngine.WWW stream)
	{
		Stopwatch watcher = new Stopwatch();
		watcher.Start();
		while (!stream.isDone) 
		{
			yield return stream.progress;
		}

		// On error the iterator ends after tracing it and skips the load log.
		if(!string.IsNullOrEmpty(stream.error))
		{
			aux.Trace.Error(string.Format("{0}", stream.error));
			yield break;
		}

		DebugConsole.Log(string.Format("File {0} loaded (size: {1}) for {2} s", stream.url, stream.size, watcher.Elapsed.TotalSeconds));
	}
}
