using UnityEngine;

namespace aux
{
	/// <summary>Resized copies of textures (screenshot previews, issue snapshot thumbnails).</summary>
	public static class TextureHelper
	{
		/// <summary>A width x height copy of the whole texture (bilinear samples).</summary>
		public static Texture2D Resize(Texture2D source, int width, int height)
		{
			return Sample(source, 0f, 0f, 1f, 1f, width, height);
		}

		/// <summary>A width x height copy of the texture's centre part that has the aspect of width x height.</summary>
		public static Texture2D CropAndResize(Texture2D source, int width, int height)
		{
			float u = 1f, v = 1f;
			float sourceAspect = (float)source.width / source.height;
			float aspect = (float)width / height;
			if (sourceAspect > aspect)
				u = aspect / sourceAspect;
			else
				v = sourceAspect / aspect;
			return Sample(source, (1f - u) / 2f, (1f - v) / 2f, u, v, width, height);
		}

		// samples the part [u0, u0 + du] x [v0, v0 + dv] of the source (in 0..1) at the centres of a width x height grid
		private static Texture2D Sample(Texture2D source, float u0, float v0, float du, float dv, int width, int height)
		{
			width = Mathf.Max(1, width);
			height = Mathf.Max(1, height);
			var pixels = new Color[width * height];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
					pixels[y * width + x] = source.GetPixelBilinear(u0 + du * (x + 0.5f) / width, v0 + dv * (y + 0.5f) / height);
			var result = new Texture2D(width, height, TextureFormat.RGBA32, false);
			result.SetPixels(pixels);
			result.Apply();
			return result;
		}
	}
}
