/*
 * Setting text keeps the full string for the getter. When the string is wider than the rect, the
 * setter drops one character at a time and appends the sign until it fits or no characters remain.
 * A rect of zero width never shortens.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A Unity UI text that cuts its text short ("A long na...") to the width of its rect; IsShorten says it did (the
/// full text is then for a tooltip).
/// </summary>
public class ZText : Text
{
	const string ShortSign = "...";
	string fullText = string.Empty;

	public bool IsShorten { get; private set; }

	public override string text
	{
		get { return fullText; }
		set
		{
			fullText = value ?? string.Empty;
			base.text = fullText;
			float width = rectTransform != null ? rectTransform.rect.width : 0f;
			IsShorten = width > 0f && preferredWidth > width;
			if (!IsShorten)
				return;
			int count = fullText.Length;
			do
			{
				count--;
				base.text = fullText.Substring(0, count) + ShortSign;
			}
			while (count > 0 && preferredWidth > width);
		}
	}
}
