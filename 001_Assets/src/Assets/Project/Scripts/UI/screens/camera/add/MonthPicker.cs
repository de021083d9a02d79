/*
 * Shows the twelve months of one year as a 3 by 4 grid and reports the month a user clicks. Awake
 * builds the cells once and titles them with the current culture's abbreviated month names; prev
 * and next move the viewed year. RefreshView marks the current month when the viewed year is this
 * year and the selected month when it is the selected year, and flags the arrow toward a selection
 * in another year. A click stores the 1st of that month as the selection and raises
 * yearAndMonthSelected with year and month.
 */
using System;
using System.Collections.Generic;
using ui.common;
using UnityEngine;

public class MonthPicker : MonoBehaviour
{
	[SerializeField]
	private iGUI.iGUIElement container;
	
	[SerializeField]
	private iGUI.iGUILabel yearLabel;
	
	[SerializeField]
	private ToggleButton prev;
	
	[SerializeField]
	private ToggleButton next;
	
	[SerializeField]
	private Transform linesContainer;
	
	[SerializeField]
	private iGUI.iGUIElement linePrefab;
	
	[SerializeField]
	private CalendarDigit monthPrefab;
	
	private DateTime curViewDate;
	
	private bool isSelected;
	
	private DateTime selectedDate;
	
	private CalendarDigit todayMonth = null;
	
	private CalendarDigit selectedMonth = null;
	
	private List<CalendarDigit> months = new List<CalendarDigit>();
    public event Action<int, int> yearAndMonthSelected;
	
	public bool Visible {
		set {
			container.setEnabled(value);
		}
	}
	
	/// <summary>
	/// Dates are used as given, with no time-zone conversion.
	/// </summary>
	public void SetView(DateTime viewDate)
    {
		isSelected = false;
        curViewDate = viewDate;
        RefreshView();
    }
	
	public void SetView(DateTime viewDate, DateTime selectDate)
    {
		isSelected = true;
		curViewDate = viewDate;
        selectedDate = selectDate;
        RefreshView();
    }
	
	void Awake()
	{
		aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
		
        var ci = aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.currentCulture;
		int k = 0;
		// Cell k = row * 4 + column holds month k + 1, so months[Month - 1] finds a month's cell;
		// k is copied for each cell so each click closure keeps its own index.
		for (int i=0; i < 3; i++) {
			
			var line = Instantiate(linePrefab);
			line.transform.parent = linesContainer;
			line.order = i;
			
			var tr = line.transform;
			
			for (int j=0; j < 4; j++) {
				
				var month = Instantiate(monthPrefab);
				month.transform.parent = tr;
				
				int localk = k;
				month.clickCallback += ()=>{HandleClickCallback(localk);};
				month.SetOrder(j);
				// The year only serves to build a date; the abbreviated month name doesn't depend
				// on it.
				var dt = new DateTime(2015, k + 1, 1);
				month.SetTitle(dt.ToString("MMM", ci));
				month.SetViewState(false, false);
				months.Add(month);
				k++;
			}
		}
		
		prev.clickCallback += ShowPrevMonthCallback;
		next.clickCallback += ShowNextMonthCallback;
	}
	
	void OnDestroy()
	{
		aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged -= HandleOnLanguageWasChanged;
	}
	
	void HandleOnLanguageWasChanged ()
	{
		// Runs only once Awake has built all twelve cells, and rebuilds the titles the same way
		// Awake does.
		if (months.Count != 12) {
			return;
		}
		
		var ci = aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.currentCulture;
		for (int i = 0; i < 12; i++) {
			var dt = new DateTime(2015, i + 1, 1);
			months[i].SetTitle(dt.ToString("MMM", ci));
		}
	}

	void ShowPrevMonthCallback()
	{
		// Prev and next step a whole year; only the year of curViewDate affects the display.
		curViewDate = curViewDate.AddYears(-1);
		RefreshView();
	}
	
	void ShowNextMonthCallback()
	{	
		curViewDate = curViewDate.AddYears(1);
		RefreshView();
	}
	
	void HandleClickCallback (int mIndex)
	{
		// The selection is always the 1st of the clicked month in the viewed year.
		var dt = new DateTime(curViewDate.Year, mIndex + 1, 1);
		SetView(curViewDate, dt);
		if (yearAndMonthSelected != null) {
			yearAndMonthSelected(dt.Year, dt.Month);
		}
	}
	
	void RefreshView()
	{
		yearLabel.label.text = curViewDate.Year.ToString();
		
		// Both highlights are cleared first, so at most one cell is marked as today and one as
		// selected; the same cell gets both flags when they coincide.
		if (selectedMonth != null) {
			selectedMonth.SetViewState(false, false);
			selectedMonth = null;
		}
		if (todayMonth != null) {
			todayMonth.SetViewState(false, false);
			todayMonth = null;
		}
		
		if (curViewDate.Year == DateTime.Today.Year) {
			todayMonth = months[DateTime.Today.Month - 1];
			todayMonth.SetViewState(true, false);
		}
		if (isSelected && curViewDate.Year == selectedDate.Year) {
			selectedMonth = months[selectedDate.Month - 1];
			if (selectedMonth == todayMonth) {
				selectedMonth.SetViewState(true, true);
			} else {
				selectedMonth.SetViewState(false, true);
			}
		}
		
		// An arrow gets state 1 only when the selected year lies in that direction; without a
		// selection both stay 0.
		if (isSelected) {
			prev.CurrentState = (selectedDate.Year < curViewDate.Year) ? 1 : 0;
			next.CurrentState = (selectedDate.Year > curViewDate.Year) ? 1 : 0;
		} else {
			prev.CurrentState = 0;
			next.CurrentState = 0;
		}
	}
}
