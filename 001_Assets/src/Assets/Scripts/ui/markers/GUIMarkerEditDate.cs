/*
 * Edits a deadline by switching between a day grid and a month grid. The chosen date is held in
 * currentDeadline, and whether one is chosen is held in deadlineSelected. Awake subscribes to the
 * pickers, the buttons and language changes. Refresh loads a date, and picking a day updates the
 * state and the label. Done or ForceClose then report the pair through onDone. Reset reports
 * (true, DateTime.MinValue) instead of the held state. Restore only raises onRestore, and its
 * button is hidden in single view.
 */
using System;
using UnityEngine;
using Daltalia.Localization;
using aux;
using iGUI;
using ui.common;

[RequireComponent(typeof(iGUIElement))]
public class GUIMarkerEditDate : MonoBehaviour, IToggleVisibilty, iEditInfo
{
    public event Action<bool, DateTime> onDone;
    public event Action onRestore;

    [NonSerialized]
    public iGUIElement container;

    [SerializeField] Element doneButton;
    [SerializeField] Element resetDeadline;
    [SerializeField] Element restoreButton;
    [SerializeField] DayPicker dayPicker;
    [SerializeField] MonthPicker monthPicker;
    [SerializeField] iGUILabel deadlineLabel;

    /// <summary>
    /// When false there is no deadline, yet currentDeadline keeps the date Refresh was given and
    /// OnDoneClicked still sends it.
    /// </summary>
    bool deadlineSelected;
    DateTime currentDeadline;

    public bool IsOpen()
    {
        return container.enabled;
    }

    public void ToggleView(bool single)
    {
        restoreButton.setEnabled(!single);
    }

    void Awake()
    {
        Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;

        container = GetComponent<iGUIElement>();
        doneButton.clickCallback += OnDoneClicked;
        dayPicker.OnDaySelected += HandleDaySelected;
        dayPicker.OnMonthClicked += HandleOnMonthClicked;
        monthPicker.yearAndMonthSelected += HandleYearAndMonthSelected;
        resetDeadline.clickCallback += OnResetClicked;
        restoreButton.clickCallback += OnRestoreClicked;
    }

    private void HandleOnLanguageWasChanged()
    {
        RefreshDeadlineLabel();
    }

    /// <summary>
    /// Choosing a month returns to the day grid at the first of that month; the current deadline is
    /// passed to SetView only when one is selected.
    /// </summary>
    private void HandleYearAndMonthSelected(int year, int month)
    {
        dayPicker.Visible = true;
        monthPicker.Visible = false;

        var day = new DateTime(year, month, 1);

        if (deadlineSelected)
        {
            dayPicker.SetView(day, currentDeadline);
        }
        else
        {
            dayPicker.SetView(day);
        }
    }

    /// <summary>
    /// Mirrors the month switch: the day grid is hidden and the month grid shown, with the deadline
    /// passed only when selected.
    /// </summary>
    private void HandleOnMonthClicked(DateTime day)
    {
        dayPicker.Visible = false;
        monthPicker.Visible = true;

        if (deadlineSelected)
        {
            monthPicker.SetView(day, currentDeadline);
        }
        else
        {
            monthPicker.SetView(day);
        }
    }

    private void HandleDaySelected(DateTime day)
    {
        deadlineSelected = true;
        currentDeadline = day;
        RefreshDeadlineLabel();
    }

    /// <summary>
    /// Reset bypasses the held state: it reports a selected deadline of DateTime.MinValue and
    /// leaves deadlineSelected and currentDeadline unchanged.
    /// </summary>
    void OnResetClicked()
    {
        if (onDone != null)
        {
            onDone(true, DateTime.MinValue);
        }
    }

    private void OnRestoreClicked()
    {
        if (onRestore != null)
        {
            onRestore();
        }
    }

    /// <summary>
    /// Always reopens on the day grid; a date that TypeHelper.IsDeadlineNone accepts clears the
    /// selection and shows today's month, while any other date is both shown and selected.
    /// </summary>
    public void Refresh(DateTime date)
    {
        currentDeadline = date;
        dayPicker.Visible = true;
        monthPicker.Visible = false;

        if (TypeHelper.IsDeadlineNone(date))
        {
            deadlineSelected = false;
            dayPicker.SetView(DateTime.Today);
        }
        else
        {
            deadlineSelected = true;
            dayPicker.SetView(date, date);
        }

        RefreshDeadlineLabel();
    }

    public void ToggleVisible(bool visible)
    {
        container.setEnabled(visible);
    }

    public void ForceClose()
    {
        OnDoneClicked();
    }

    void OnDoneClicked()
    {
        if (onDone != null)
        {
            onDone(deadlineSelected, currentDeadline);
        }
    }

    void RefreshDeadlineLabel()
    {
        if (deadlineSelected)
        {
            deadlineLabel.label.text = GetDateString(currentDeadline);
        }
        else
        {
            deadlineLabel.label.text = "None";
        }
    }

    /// <summary>
    /// The date is converted to local time before its calendar day is compared with today's local
    /// date.
    /// </summary>
    string GetDateString(DateTime date)
    {
        var l = Singleton<LocalizationImpl>.Instance;

        date = date.ToLocalTime();
        var day = date.Date;
        var today = DateTime.Now.Date;

        // (today - day).Days is 0 for today and -1 for tomorrow; a deadline two days ahead gives
        // -2 and falls through to a dd/MMM/yyyy string in the current culture.
        int daysFromToday = (today - day).Days;
        if (daysFromToday == 0)
        {
            return l.Localize("Today");
        }
        if (daysFromToday == -1)
        {
            return l.Localize("Tomorrow");
        }
        System.Globalization.CultureInfo cultureInfo = l.currentCulture;

        return date.ToString("dd/MMM/yyyy", cultureInfo);
    }
}
