/*
 * Remembers the last frame in which a text field had focus, and reports focus for that frame and
 * the next.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Whether a text field had the keyboard this frame or the one before: a key that ends an edit (Enter, Escape) is then
/// not taken as a hotkey too.
/// </summary>
public static partial class UIHelper
{
	private static int lastInputFieldFocusFrame = int.MinValue;

	public static bool IsSomeInputFieldFocusedLastTwoFrames
	{
		get
		{
			if (IsSomeInputFieldFocused || IsUnityInputFieldFocused())
				lastInputFieldFocusFrame = Time.frameCount;
			// The stamp is only taken when this getter is read. The int.MinValue check comes first
			// because subtracting int.MinValue would overflow. For example, after focus in frame
			// 100 the getter returns true in frame 101 and false from 102.
			return lastInputFieldFocusFrame != int.MinValue && Time.frameCount - lastInputFieldFocusFrame <= 1;
		}
	}

	private static bool IsUnityInputFieldFocused()
	{
		var system = EventSystem.current;
		var selected = system == null ? null : system.currentSelectedGameObject;
		var field = selected == null ? null : selected.GetComponent<InputField>();
		return field != null && field.isFocused;
	}
}
