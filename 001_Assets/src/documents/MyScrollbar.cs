/*
 * Raises touch on each pointer press, before Scrollbar handles the press and may move the handle.
 */
using System;
using UnityEngine.EventSystems;

/// <summary>A scrollbar that tells when the user presses it (touch), before it moves its scroll view.</summary>
public class MyScrollbar : UnityEngine.UI.Scrollbar
{
	public event Action touch = () => { };

	public override void OnPointerDown(PointerEventData e)
	{
		touch();
		base.OnPointerDown(e);
	}
}
