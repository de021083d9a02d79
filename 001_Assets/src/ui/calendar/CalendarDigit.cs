/*
 * Wraps an iGUIButton whose clicks reach clickCallback; SetViewState colors it, and being selected
 * takes precedence over being today, which takes precedence over being a weekend.
 */
using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;

/// <summary>
/// A cell of the calendar pickers (DayPicker, MonthPicker): shows a day's number or a month's name, tells its
/// click, and marks today and the chosen one.
/// </summary>
public class CalendarDigit : MonoBehaviour
{
	[SerializeField]
	private iGUIButton button;

	public bool isWeekend;
	public Action clickCallback;

	static readonly Color normalColor = ColorsDef.FromInt(77, 77, 77);
	static readonly Color weekendColor = ColorsDef.FromInt(145, 145, 145);
	static readonly Color markColor = ColorsDef.FromInt(0, 122, 255);

	void Awake()
	{
		if (button == null)
			button = GetComponent<iGUIButton>();
		// The lambda reads clickCallback at click time, so the callback can be set or replaced
		// after Awake; with none set a click does nothing.
		button.clickCallback += caller => { if (clickCallback != null) clickCallback(); };
	}

	public bool Visible
	{
		set { button.setEnabled(value); }
	}

	public void SetOrder(int order)
	{
		button.order = order;
	}

	public void SetNum(int num)
	{
		SetTitle(num.ToString());
	}

	public void SetTitle(string title)
	{
		button.label.text = title;
	}

	/// <summary>Today's cell has a coloured label; the chosen one a coloured background.</summary>
	public void SetViewState(bool isToday, bool isSelected)
	{
		button.backgroundColor = isSelected ? markColor : Color.white;
		// Selected gives a white label on the blue mark; otherwise today gets a blue label, a
		// weekend gray 145 and any other day gray 77.
		button.labelColor = isSelected ? Color.white : isToday ? markColor : isWeekend ? weekendColor : normalColor;
	}
}

/// <summary>A week row of the DayPicker: its seven day cells.</summary>
[RequireComponent(typeof(iGUIElement))]
public class CalendarLine : MonoBehaviour
{
	public List<CalendarDigit> nums = new List<CalendarDigit>();
}
