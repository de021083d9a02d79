using UnityEngine;

namespace aux
{
	// TextureCache uses counted from the texture itself (tex.UnUse()).
	public static class TextureExtensions
	{
		// one use of the texture fewer; whether the cache still holds it (false: no one uses it any more)
		public static bool UnUse(this Texture texture)
		{
			if (texture == null)
				return false;
			TextureCache.UnUse(texture);
			return TextureCache.Contains(texture.name);
		}
	}
}
