using UnityEngine;

namespace aux
{
	/// <summary>Conversions between the engine's vectors and planes and the issue model's (vim.Marker) and the library's (vim).</summary>
	public static partial class TypeHelper
	{
		public static vim.Marker.Vector3 ToMrkrV3(this Vector3 v)
		{
			return new vim.Marker.Vector3(v.x, v.y, v.z);
		}

		public static vim.Marker.Vector2 ToMrkrV2(this Vector2 v)
		{
			return new vim.Marker.Vector2(v.x, v.y);
		}

		public static Vector3 ToV3(this vim.Marker.Vector3 v)
		{
			return new Vector3(v.x, v.y, v.z);
		}

		public static Vector2 ToV2(this vim.Marker.Vector2 v)
		{
			return new Vector2(v.x, v.y);
		}

		public static Vector3 ToV3(this vim.Vector3 v)
		{
			return new Vector3(v.x, v.y, v.z);
		}

		/// <summary>The section plane keeps what the engine's plane cuts away (normal and distance negated).</summary>
		public static vim.Marker.Plane toMinusMarkerPlane(this Plane p)
		{
			return new vim.Marker.Plane((-p.normal).ToMrkrV3(), -p.distance);
		}
	}
}
