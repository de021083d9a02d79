/*
 * Scroll helpers that work on the content's anchored y, not on normalized positions. The setters
 * clamp into the scrollable range, then raise onValueChanged with the current normalized position
 * so that listeners see the new place.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Vertical scroll offsets of a Unity UI scroll view, in content units: the top offset is how far the content is
/// scrolled down (0 at the top), the bottom offset how much content is left below the view.
/// </summary>
public static partial class UIHelper
{
	public static float TopOffset(ScrollRect scrollView)
	{
		return Mathf.Max(0f, scrollView.content.anchoredPosition.y);
	}

	/// <summary>Scrolls so that <paramref name="offset"/> is at the top of the view (within the content).</summary>
	public static void SetTopOffset(ScrollRect scrollView, RectTransform scrollViewTransform, float offset)
	{
		var content = scrollView.content;
		// This is the part of the content that cannot be shown at once. Content 1000 high in a
		// view 300 high gives 700, so offsets clamp to 0..700; content shorter than the view gives
		// 0.
		float hidden = Mathf.Max(0f, content.rect.height - scrollViewTransform.rect.height);
		content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Clamp(offset, 0f, hidden));
		scrollView.onValueChanged.Invoke(scrollView.normalizedPosition);
	}

	public static float BottomOffset(ScrollRect scrollView, RectTransform scrollViewTransform)
	{
		return Mathf.Max(0f, scrollView.content.rect.height - scrollViewTransform.rect.height - TopOffset(scrollView));
	}

	/// <summary>Scrolls so that <paramref name="offset"/> of content is left below the view.</summary>
	public static void SetBottomOffset(ScrollRect scrollView, RectTransform scrollViewTransform, float offset)
	{
		// Converts to a top offset: with content 1000, view 300 and 100 wanted below, the top
		// offset is 600.
		SetTopOffset(scrollView, scrollViewTransform, scrollView.content.rect.height - scrollViewTransform.rect.height - offset);
	}
}
