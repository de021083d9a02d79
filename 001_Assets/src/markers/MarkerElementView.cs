/*
 * Fills one pooled list row from whichever issue Show gives it, and routes clicks and double
 * clicks on its area to that issue's callbacks or to its selection. The handlers are subscribed
 * once in Awake and read the element property at click time, so a recycled row serves its new
 * issue without subscribing again, and ResetEvents makes the row ignore clicks while it waits.
 * IsDeadline is also the test behind the overdue list filter.
 */
using System;
using iGUI;
using UnityEngine;

/// <summary>
/// The row that shows one issue in the issue tracker's list (pooled: ListViewBuilder hands it from issue to issue
/// while the list scrolls): its number, title, status color, due date (red when overdue) and highlight. A click on
/// it, or a double click, is the shown issue's; in the list's selection modes a click picks it.
/// </summary>
public class MarkerElementView : MonoBehaviour, IView
{
	[SerializeField]
	private iGUIAreaButton area;
	[SerializeField]
	private iGUILabel idLabel;
	[SerializeField]
	private iGUILabel titleLabel;
	[SerializeField]
	private iGUILabel deadlineLabel;
	[SerializeField]
	private iGUIElement statusMark;

	/// <summary>
	/// Red for the due date of an overdue issue; every other due date is shown in white.
	/// </summary>
	private static readonly Color overdueColor = new Color(0.9f, 0.2f, 0.2f);

	/// <summary>The issue shown now (null while the row waits in the pool).</summary>
	public MarkerElement2 element { get; private set; }

	public GameObject gObject
	{
		get { return gameObject; }
	}

	void Awake()
	{
		area.clickCallback += c =>
		{
			if (element == null)
				return;
			// in the list's delete, export and multi-select modes a click picks the issue or drops it (with Shift: the
			// issues from the selected one to it)
			if (element.state != MarkerElement2.State.NORMAL)
			{
				// The range is worked out by the issue's callback, which is handed only the
				// clicked issue.
				if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
				{
					if (element.onAreaSelectShiftClicked != null)
						element.onAreaSelectShiftClicked(element);
				}
				else
					element.Select(!element.IsSelected());
			}
			else if (element.onAreaClicked != null)
				element.onAreaClicked(element);
		};
		area.doubleClickCallback += c => { if (element != null && element.onAreaDoubleClicked != null) element.onAreaDoubleClicked(element); };
	}

	public void ResetEvents()
	{
		element = null;
	}

	public void SetY(float y)
	{
		if (area != null)
			area.setY(y);
	}

	/// <summary>Shows the issue (again, after it changed).</summary>
	public void Show(MarkerElement2 element)
	{
		this.element = element;
		var marker = element.markerComponent.data;
		if (idLabel != null)
			idLabel.label.text = "#" + marker.Id;
		if (titleLabel != null)
			titleLabel.label.text = marker.Title ?? string.Empty;
		if (statusMark != null)
			statusMark.backgroundColor = MarkerElement2.statuses[marker.Status].color;
		if (deadlineLabel != null)
		{
			// DateTime.MinValue means no due date and leaves the label empty; any other date shows
			// in local time in the current culture's short date pattern.
			deadlineLabel.label.text = marker.Deadline == DateTime.MinValue ? string.Empty : marker.Deadline.ToLocalTime().ToString("d");
			deadlineLabel.labelColor = IsDeadline(marker) ? overdueColor : Color.white;
		}
		if (area != null)
			area.opacity = element.highlight == MarkerElement2.eHighlight.NONE ? 1f : element.highlight == MarkerElement2.eHighlight.WEAK ? 0.8f : 0.6f;
	}

	/// <summary>The issue is overdue: its due date has passed and it is not validated yet.</summary>
	public static bool IsDeadline(vim.Marker marker)
	{
		// The comparison is in UTC against the current time with a strict less-than, so a due date
		// equal to now is not yet overdue.
		return marker.Deadline != DateTime.MinValue && marker.Deadline.ToUniversalTime() < DateTime.UtcNow
			&& marker.Status != vim.Marker.StatusEnum.VALIDATED;
	}
}
