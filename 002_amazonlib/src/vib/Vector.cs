/*
 * Plain serialisable value structs with public float fields and no behaviour. The scene chunks use
 * them: Vector4 for a material's colour, Vector3 for positions, Matrix3x3 for an object's
 * rotation.
 */
using System;

// The scene's value types as the scene description stores them (parsed and printed by amazon.lib.Extensions).
namespace vib
{
	[Serializable]
	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
	}

	[Serializable]
	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
	}

	[Serializable]
	public struct Vector4
	{
		public float x, y, z, w;
		public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
	}

	[Serializable]
	public struct Color
	{
		public float r, g, b, a;
		/// <summary>
		/// Alpha defaults to 1 when omitted, so a three-argument colour is opaque.
		/// </summary>
		public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
	}

	// a 3x3 matrix, row by row (_rc)
	[Serializable]
	public struct Matrix3x3
	{
		public float _11, _12, _13, _21, _22, _23, _31, _32, _33;

		/// <summary>
		/// Only the diagonal is set and the other six fields stay zero; each read builds a new
		/// value, so changing the result never alters later reads.
		/// </summary>
		public static Matrix3x3 Identity { get { return new Matrix3x3 { _11 = 1, _22 = 1, _33 = 1 }; } }
	}
}
