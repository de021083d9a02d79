/*
 * Detects double clicks on a UI area from left-button click events alone and raises onDoubleClick.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>A Unity UI area that fires onDoubleClick when it is clicked twice within the double-click interval.</summary>
public class DoubleClickButton : MonoBehaviour, IPointerClickHandler
{
	[SerializeField]
	private float interval = 0.3f;

	public UnityEvent onDoubleClick = new UnityEvent();

	private float lastClickTime = float.NegativeInfinity;

	public void OnPointerClick(PointerEventData eventData)
	{
		if (eventData.button != PointerEventData.InputButton.Left)
			return;

		float now = Time.unscaledTime;
		// Either the event system's own click count or the time since the stored click decides.
		// For example, clicks at 1.0 s and 1.25 s fire, and clearing the stored time makes a third
		// click at 1.4 s start a new pair. Unscaled time keeps detection working while the time
		// scale is 0.
		if (eventData.clickCount == 2 || now - lastClickTime <= interval)
		{
			lastClickTime = float.NegativeInfinity;
			onDoubleClick.Invoke();
		}
		else
			lastClickTime = now;
	}
}
