/*
 * Shows one month as a Monday-first grid of 6 rows by 7 day cells and reports the day a user
 * clicks. Awake builds the grid once and wires each cell to its row and column. RefreshView then
 * lays out the numbers for curViewDate, titles the month in the current culture and marks today
 * and the selected day. SetView sets the month and an optional selection from outside, prev and
 * next step one month, and a language change relabels the weekdays and the view. A click on a cell
 * rebuilds the date, reselects it and raises OnDaySelected; a click on the month title raises
 * OnMonthClicked.
 */
using UnityEngine;
using System.Collections.Generic;
using ui.common;
using System;

public class DayPicker : MonoBehaviour
{
	
	[SerializeField]
	private iGUI.iGUIElement container;
	
    [SerializeField]
	private iGUIElementController monthBtn;
	
	[SerializeField]
	private WidthByLabel monthLabel;
	
    [SerializeField]
	private ToggleButton prev;
	
	[SerializeField]
	private ToggleButton next;
	
	[SerializeField]
	private List<iGUI.iGUIElement> weekLabels;
	
	[SerializeField]
	private Transform linesContainer;
	
	[SerializeField]
	private CalendarLine linePrefab;
	
	[SerializeField]
	private CalendarDigit digitPrefab;
	
	/// <summary>
	/// Column of the 1st of the viewed month (0 is Monday, 6 is Sunday); SetNumbers sets it, and
	/// click handling and GetDigitByDate read it.
	/// </summary>
	private int _fromWeekDay;
	
	private List<CalendarLine> lines = new List<CalendarLine>();
	
	private DateTime curViewDate;
	
	private bool isSelected;
	
	private DateTime selectedDay;
	
	private CalendarDigit selectedToday = null;
	
	private CalendarDigit selectedByUser = null;
	
	private Color normalDigitColor = ColorsDef.FromInt(77, 77, 77);
    public event Action<DateTime> OnDaySelected;
    public event Action<DateTime> OnMonthClicked;
	
	public bool Visible {
		set {
			container.setEnabled(value);	
		}
	}
	
    /// <summary>
    /// ToLocalTime treats values of Unspecified kind as UTC and leaves Local ones unchanged.
    /// </summary>
    public void SetView(DateTime monthAndYear, DateTime selected)
    {
		isSelected = true;
		selectedDay = selected.ToLocalTime();
        curViewDate = monthAndYear.ToLocalTime();
        RefreshView();
    }
	
	public void SetView(DateTime monthAndYear)
    {
		isSelected = false;
        curViewDate = monthAndYear.ToLocalTime();
        RefreshView();
    }
	
	void Awake()
	{
		aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
		
		RefreshWeekLabels();
		
		// Six rows cover the longest layout: a 31-day month starting on Sunday needs 6 + 31 = 37
		// cells. Columns 5 and 6 are Saturday and Sunday and are marked as weekend.
		for (int row = 0; row < 6; row++) {
			
			var line = Instantiate(linePrefab);
			line.transform.parent = linesContainer;
			line.GetComponent<iGUI.iGUIElement>().order = row;
			var tr = line.transform;
			lines.Add(line);
			
			for(int col = 0; col < 7; col++) {
				
				var num = Instantiate(digitPrefab);
				num.transform.parent = tr;
				
				// The copies give each closure its own cell; otherwise every closure would see the
				// shared loop variables' final values.
				var innerRow = row;
				var innerCol = col;
				num.isWeekend = col >= 5;
				num.clickCallback += ()=>{HandleClickCallback(innerRow, innerCol);};
				num.SetOrder(col);
				num.SetViewState(false, false);
				
				line.nums.Add(num);
			}
		}
		
		monthBtn.clickCallback2 += HandleMonthClicked;
		prev.clickCallback += ShowPrevMonthCallback;
		next.clickCallback += ShowNextMonthCallback;
	}
	
	void OnDestroy()
	{
		aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged -= HandleOnLanguageWasChanged;
	}
	
	void RefreshWeekLabels ()
	{
		System.Globalization.CultureInfo ci = aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.currentCulture;
		// AbbreviatedDayNames starts at Sunday, so label i takes name i+1, with 7 wrapping to 0,
		// giving Monday first; the five weekday labels are black and the weekend ones use
		// normalDigitColor.
		for (int i = 0; i < weekLabels.Count; i++) {
			int j = i + 1;
			if (j == 7) {
				j = 0;
			}
			weekLabels[i].label.text = ci.DateTimeFormat.AbbreviatedDayNames[j];
			weekLabels[i].labelColor = i < 5 ? Color.black : normalDigitColor;
		}
	}
	
	void HandleOnLanguageWasChanged ()
	{
		RefreshWeekLabels();
		RefreshView();
	}

	void HandleMonthClicked ()
	{
        if (OnMonthClicked != null) {
            OnMonthClicked(curViewDate);
        }
	}
	
	void ShowPrevMonthCallback()
	{
		curViewDate = curViewDate.AddMonths(-1);
		RefreshView();
	}
	
	void ShowNextMonthCallback()
	{	
		curViewDate = curViewDate.AddMonths(1);
		RefreshView();
	}
	
	void HandleClickCallback (int row, int column)
	{
		// Inverse of SetNumbers: with the 1st in column 2, row 1 column 4 gives 1 + 7 + 4 - 2 =
		// 10. The day must fall within the month or the DateTime constructor throws; SetNumbers
		// hides cells outside it. Kind Local keeps ToLocalTime in SetView from shifting the value.
		selectedDay = new DateTime(curViewDate.Year, curViewDate.Month, 1 + row * 7 + column - _fromWeekDay, 12, 0, 0);
		selectedDay = DateTime.SpecifyKind(selectedDay, DateTimeKind.Local);
		
		SetView(curViewDate, selectedDay);
		if (OnDaySelected != null) {
			OnDaySelected(selectedDay);
		}
	}
	
	void RefreshView()
	{
		DateTime d = curViewDate;
		
		DateTime t = d;
		t = t.AddDays(-t.Day + 1);
		// Converts DayOfWeek (Sunday is 0) to a Monday-first column: Wednesday 3 becomes 2, and
		// Sunday 0 wraps to 6.
		int i = (int)t.DayOfWeek - 1;
		if (i == -1) {
			i = 6;
		}
		
		int daysInMonth = System.DateTime.DaysInMonth(d.Year, d.Month);
		SetNumbers(i, daysInMonth);
		
		var ci = aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.currentCulture;
		string month = d.ToString("MMMM", ci);
		monthLabel.Refresh(string.Format("{0} {1}", month, d.Year));
		
		// Must follow SetNumbers, since cell lookup uses the _fromWeekDay it just stored.
		RefreshSelected();
		
		// An arrow gets state 1 when the selected day lies in an earlier or later month than the
		// one shown; viewing two months after the selection flags only prev.
		if (isSelected) {
			prev.CurrentState = (selectedDay.Year < d.Year || (selectedDay.Year == d.Year && selectedDay.Month < d.Month)) ? 1 : 0;
			next.CurrentState = (selectedDay.Year > d.Year || (selectedDay.Year == d.Year && selectedDay.Month > d.Month)) ? 1 : 0;
		} else {
			prev.CurrentState = 0;
			next.CurrentState = 0;
		}
	}
	
	void RefreshSelected ()
	{
		// Old highlights are cleared first so at most one today cell and one selected cell are
		// marked; when both are the same cell it gets both flags.
		if (selectedToday != null) {
			selectedToday.SetViewState(false, false);
			selectedToday = null;	
		}
		if (selectedByUser != null) {
			selectedByUser.SetViewState(false, false);
			selectedByUser = null;	
		}
		
		if (isSameMonth(DateTime.Today, curViewDate)) {
			selectedToday = GetDigitByDate(DateTime.Today);
			selectedToday.SetViewState(true, false);
		}
		if (isSelected && isSameMonth(selectedDay, curViewDate)) {
			selectedByUser = GetDigitByDate(selectedDay);
			if (selectedToday == selectedByUser) {
				selectedToday.SetViewState(true, true);
			} else {
				selectedByUser.SetViewState(false, true);
			}
		}
	}
	
	private CalendarDigit GetDigitByDate(DateTime date) {
		// The cell index is the 1st's column plus the day offset: column 2 and day 10 give 11,
		// which is row 1, column 4.
		var num = _fromWeekDay + date.Day - 1;
		var rowIndex = num / 7;
		var numIndex = num % 7;
		return lines[rowIndex].nums[numIndex];
	}
	
	bool isSameMonth(DateTime a, DateTime b) {
		return a.Year == b.Year && a.Month == b.Month;
	}
	
	void SetNumbers (int fromWeekDay, int daysInMonth)
	{
		_fromWeekDay = fromWeekDay;
		for (int i=0; i < lines.Count; i++) {
			for (int j=0; j < 7; j++) {
				var num = lines[i].nums[j];
				// Cells before the 1st or past the last day get numbers outside 1..daysInMonth and
				// are hidden.
				int n = 1 + i * 7 + j - fromWeekDay;
				num.Visible = n >= 1 && n <= daysInMonth;
				num.SetNum(n);
			}
		}
	}
}
