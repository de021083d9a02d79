using UnityEngine;

namespace aux
{
	public static partial class TypeHelper
	{
		/// <summary>A colour as the vector renderer takes it: bytes B, G, R, A in memory (0xAARRGGBB).</summary>
		public static int ToIntBGRA(this Color color)
		{
			int r = Mathf.RoundToInt(Mathf.Clamp01(color.r) * 255f);
			int g = Mathf.RoundToInt(Mathf.Clamp01(color.g) * 255f);
			int b = Mathf.RoundToInt(Mathf.Clamp01(color.b) * 255f);
			int a = Mathf.RoundToInt(Mathf.Clamp01(color.a) * 255f);
			return (a << 24) | (r << 16) | (g << 8) | b;
		}
	}
}
