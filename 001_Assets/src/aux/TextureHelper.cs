/*
 * Makes resized copies of textures by bilinear sampling in three ways: a plain resize, a centred
 * crop to the target's proportions followed by a resize, and a shrink of issue pictures to at most
 * 1920x1080 that replaces the source. All three go through ResizeRegion, which samples a rectangle
 * of the source into a new RGBA32 texture without mipmaps.
 */
using UnityEngine;

namespace aux
{
	/// <summary>Resizing of pictures: previews of issues and projects, and the pictures an issue keeps.</summary>
	public static class TextureHelper
	{
		/// <summary>The largest picture an issue keeps (a screenshot, a photo, an attached picture).</summary>
		public const int IssueMaxWidth = 1920;
		public const int IssueMaxHeight = 1080;

		/// <summary>A new texture of the given size, sampled (bilinear) from the source.</summary>
		public static Texture2D Resize(Texture2D source, int width, int height)
		{
			return ResizeRegion(source, new Rect(0, 0, source.width, source.height), width, height);
		}

		/// <summary>
		/// A new texture of the given size: the middle of the source cut to the target's proportions, then resized
		/// (a preview that fills its frame without stretching).
		/// </summary>
		public static Texture2D CropAndResize(Texture2D source, int width, int height)
		{
			float targetAspect = (float)width / height;
			float w = source.width, h = source.height;
			// Example: a 1000x500 source for a 100x100 target has aspect 2, which is greater than
			// 1, so w becomes 500 and the region is 500x500 starting at x 250.
			if (w / h > targetAspect)
				w = h * targetAspect;
			else
				h = w / targetAspect;
			var region = new Rect((source.width - w) * 0.5f, (source.height - h) * 0.5f, w, h);
			return ResizeRegion(source, region, width, height);
		}

		/// <summary>
		/// The picture made small enough for an issue (proportions kept); the source itself when it already fits,
		/// otherwise the source is destroyed and the smaller copy returned.
		/// </summary>
		public static Texture2D Scale2FitIfLargerForIssue(Texture2D source)
		{
			if (source.width <= IssueMaxWidth && source.height <= IssueMaxHeight)
				return source;
			// The smaller ratio keeps both sides within bounds. Example: 3840x1080 gives scale
			// min(0.5, 1) = 0.5 and a 1920x540 result.
			float scale = Mathf.Min((float)IssueMaxWidth / source.width, (float)IssueMaxHeight / source.height);
			// Max(1, ...) keeps a very thin source from rounding to a zero size.
			var result = Resize(source, Mathf.Max(1, Mathf.RoundToInt(source.width * scale)), Mathf.Max(1, Mathf.RoundToInt(source.height * scale)));
			// After this, callers must use only the returned texture, because the source they
			// passed in is destroyed.
			Object.Destroy(source);
			return result;
		}

		static Texture2D ResizeRegion(Texture2D source, Rect region, int width, int height)
		{
			var result = new Texture2D(width, height, TextureFormat.RGBA32, false);
			var pixels = new Color[width * height];
			for (int y = 0; y < height; y++)
			{
				// The +0.5 samples each target pixel at its centre, and dividing by the source
				// size turns pixel positions into the 0..1 coordinates that GetPixelBilinear
				// takes.
				float v = (region.y + (y + 0.5f) * region.height / height) / source.height;
				for (int x = 0; x < width; x++)
				{
					float u = (region.x + (x + 0.5f) * region.width / width) / source.width;
					// GetPixelBilinear needs the source texture to be readable.
					pixels[y * width + x] = source.GetPixelBilinear(u, v);
				}
			}
			result.SetPixels(pixels);
			// Apply uploads the pixels to the GPU; without it the texture would not show them.
			result.Apply();
			return result;
		}
	}
}
