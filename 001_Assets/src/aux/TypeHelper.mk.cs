/*
 * Turns a vim marker plane back into an engine plane by negating its normal and distance, which
 * undoes toMinusMarkerPlane.
 */
using UnityEngine;

namespace aux
{
	public static partial class TypeHelper
	{
		/// <summary>The engine's plane of an issue's section plane (the inverse of toMinusMarkerPlane).</summary>
		public static Plane toMinusUnityPlane(this vim.Marker.Plane p)
		{
			return new Plane(-p.normal.ToV3(), -p.dist);
		}
	}
}
