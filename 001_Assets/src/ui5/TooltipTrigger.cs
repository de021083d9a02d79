/*
 * All triggers share one static slot. Entering a trigger takes over the slot and caches its text.
 * Exiting or disabling clears the slot only if that trigger still holds it, so leaving an old
 * element after entering a new one keeps the new tooltip.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Shows a tooltip while the pointer is over its element: Shown is the trigger the pointer is over, ShownText its
/// text (GetText, asked when the pointer comes).
/// </summary>
public abstract class TooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	public static TooltipTrigger Shown { get; private set; }
	public static string ShownText { get; private set; }

	protected abstract string GetText();

	public void OnPointerEnter(PointerEventData eventData)
	{
		Shown = this;
		ShownText = GetText();
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		if (Shown != this)
			return;
		Shown = null;
		ShownText = null;
	}

	protected virtual void OnDisable()
	{
		OnPointerExit(null);
	}
}
