/*
 * Binary-searches how many leading characters, followed by a marker, fit into a width in a GUI
 * style.
 */
using UnityEngine;

/// <summary>How much of a text a width holds when it is cut short ("A long na...").</summary>
public static class TextShortener
{
	/// <summary>
	/// The number of leading signs of text that fit in width, followed by shortSign, in style (content is the
	/// GUIContent measured with); text.Length when the whole text fits.
	/// </summary>
	public static int EstimateVisibleSignsCount(GUIContent content, string text, float width, string shortSign, GUIStyle style)
	{
		// content is used as a scratch object for measuring, and its text is overwritten.
		content.text = text;
		if (style.CalcSize(content).x <= width)
			return text.Length;

		int fits = 0, fitsNot = text.Length;
		// fits always fits and fitsNot never does, and each round halves the gap. Example: for
		// length 20 it tries 10, then 5 or 15, until the gap is 1.
		while (fitsNot - fits > 1)
		{
			int count = (fits + fitsNot) / 2;
			content.text = text.Substring(0, count) + shortSign;
			if (style.CalcSize(content).x <= width)
				fits = count;
			else
				fitsNot = count;
		}
		return fits;
	}
}
