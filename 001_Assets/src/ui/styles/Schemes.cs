/*
 * In both enums Default is an alias of None, both 0, so a zero-initialized field reads as Default
 * and ToString may print either name. ColorSet keeps public fields, so Unity serializes them;
 * TextureColorStyle adds a texture for each of the same three states.
 */
using System;
using UnityEngine;

/// <summary>What an element stands on, which decides its colors.</summary>
public enum ColorScheme
{
	None = 0,
	Default = None,
	/// <summary>
	/// OnGray is 1, OnWhite 2 and OnBlack 3. Unity stores enums as numbers, so reordering these
	/// members shifts saved choices.
	/// </summary>
	OnGray,
	OnWhite,
	OnBlack
}

/// <summary>The font and size of an element's text.</summary>
public enum FontScheme
{
	None = 0,
	Default = None,
	FontLight14,
	FontRegular14,
	FontMedium14,
	FontBold14,
	FontMedium13
}

/// <summary>An element's colors in its normal, hovered and passive (disabled) states.</summary>
[Serializable]
public class ColorSet
{
	/// <summary>
	/// A new set starts white for normal and hover and gray for passive until SetColors or the
	/// inspector changes it.
	/// </summary>
	public Color normalColor = Color.white;
	public Color hoverColor = Color.white;
	public Color passiveColor = Color.gray;

	public ColorSet()
	{
	}

	public ColorSet(Color normal, Color hover, Color passive)
	{
		SetColors(normal, hover, passive);
	}

	public void SetColors(Color normal, Color hover, Color passive)
	{
		normalColor = normal;
		hoverColor = hover;
		passiveColor = passive;
	}
}

/// <summary>An element's background: a texture and a tint for each state.</summary>
[Serializable]
public class TextureColorStyle : ColorSet
{
	public Texture2D normalTexture;
	public Texture2D hoverTexture;
	public Texture2D passiveTexture;
}
