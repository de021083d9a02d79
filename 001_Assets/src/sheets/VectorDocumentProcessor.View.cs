/*
 * Keeps one texture sized to the viewport: a viewport size of zero or less is first replaced by
 * the screen's size, at least 1 by 1, and the texture is reused until that size changes.
 */
using System;
using UnityEngine;

public sealed partial class VectorDocumentProcessor
{
	Texture2D documentTexture;

	/// <summary>The texture the shown document is rendered into, of the viewport's size (made anew when that changed).</summary>
	public Texture2D AcquireTexture()
	{
		if (ViewportWidth <= 0 || ViewportHeight <= 0)
		{
			ViewportWidth = Math.Max(1, Screen.width);
			ViewportHeight = Math.Max(1, Screen.height);
		}
		if (documentTexture == null || documentTexture.width != ViewportWidth || documentTexture.height != ViewportHeight)
			documentTexture = new Texture2D(ViewportWidth, ViewportHeight);
		return documentTexture;
	}
}
