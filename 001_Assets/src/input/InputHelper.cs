/*
 * Passes Application.isFocused through unchanged, read anew on every access.
 */
using UnityEngine;

/// <summary>
/// Whether the user works with the viewer now: its window has the focus.
/// </summary>
public static class InputHelper
{
	public static bool IsApplicationActive
	{
		get { return Application.isFocused; }
	}
}
