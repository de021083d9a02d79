/*
 * Edits a date as three two-digit text fields for day, month and year after 2000. Each field takes
 * only digits and is emptied on focus. Each is also corrected as it changes: a lone digit too big
 * to start a two-digit value gets a leading zero, a value over the maximum is clamped, and 00
 * becomes 01. Refresh fills the fields from a DateTime without firing change callbacks, and
 * CurrentEnteredDate reads them back.
 */
using UnityEngine;
using iGUI;
using System;
using ui.text;

public class EditDateGUI : MonoBehaviour
{
    [SerializeField] OnelineField dayField;
    [SerializeField] OnelineField monthField;
    [SerializeField] OnelineField yearField;
    [SerializeField] Color inputsColor;

    void Awake()
    {
		ClearOnFocus(dayField);
		ClearOnFocus(monthField);
		ClearOnFocus(yearField);
		
		dayField.ShouldChangeValue += (arg1, arg2) => IsNumericOrEmpty(arg2);
        monthField.ShouldChangeValue += (arg1, arg2) => IsNumericOrEmpty(arg2);
        yearField.ShouldChangeValue += (arg1, arg2) => IsNumericOrEmpty(arg2);

		dayField.valueChangeCallback += (x) => { 
			RestrictValue(x, 3, 31);
            ChangeZeroToOne(x, 2);
        };
		monthField.valueChangeCallback += (x) => { 
			RestrictValue(x, 2, 12);
            ChangeZeroToOne(x, 2);
        };
		yearField.valueChangeCallback += (x) => { 
			// The year keeps only its first two characters, matching the two-digit form Refresh
			// writes.
			if (x.Value.Length > 2)
				x.ValueSilent = x.Value.Substring(0, 2);
            ChangeZeroToOne(x, 2);
        };
	}

    void Start()
    {
        dayField.SetDefaultColor(inputsColor);
        dayField.labelColor = inputsColor;

        monthField.SetDefaultColor(inputsColor);
        monthField.labelColor = inputsColor;

        yearField.SetDefaultColor(inputsColor);
        yearField.labelColor = inputsColor;
    }

    public void Refresh(DateTime date)
	{
        Refresh(date.Day, date.Month, date.Year);
	}

    void Refresh(int day, int month, int year)
    {
        dayField.ValueSilent = day.ToString("00");
        monthField.ValueSilent = month.ToString("00");
        yearField.ValueSilent = (year - 2000).ToString("00");
    }

    void RestrictValue(TextControl text, int maxNum, int maxValue)
	{
		if (!string.IsNullOrEmpty(text.Value))
		{
			var b = Int32.Parse(text.Value);
			// In the day field, typing 4 becomes 04 because no day starts with 4, while 45 is
			// clamped to 31. The month works the same way with 3 and 12.
			if (b > maxNum && b < 10)
				text.ValueSilent = b.ToString("00");
			else if (b > maxValue)
				text.ValueSilent = maxValue.ToString();
		}
    }

    void ChangeZeroToOne(TextControl current, int len)
    {
        if (current.Value.Length >= len)
        {
            var day = Int32.Parse(current.Value);

            // Only the last character changes, so 00 becomes 01.
            if (day == 0)
                current.ValueSilent = current.Value.Substring(0, current.Value.Length - 1) + "1";
        }
    }

	bool IsNumericOrEmpty(string str)
    {
        if (string.IsNullOrEmpty(str))
            return true;
        
        int res = 0;
        if (!Int32.TryParse(str, out res))
            return false;
        
        return true;
    }

	void ClearOnFocus(OnelineField textField)
	{
		textField.focusCallback += (text) => {
		text.Value = string.Empty;
		text.ValueSilent = string.Empty;
		};
	}

    // the date typed into the day, month and year (two digits after 2000) fields; false when it is no date
    public bool CurrentEnteredDate(out DateTime date)
    {
        date = DateTime.MinValue;
        int day = TryParse(dayField.Value, 0), month = TryParse(monthField.Value, 0), year = TryParse(yearField.Value, -1);
        // Empty or non-numeric fields fall back to values that fail here. Day 30, month 2 and year
        // 23 also fail, because DaysInMonth(2023, 2) is 28.
        if (day < 1 || month < 1 || month > 12 || year < 0 || day > DateTime.DaysInMonth(2000 + year, month))
            return false;
        date = new DateTime(2000 + year, month, day);
        return true;
    }

    int TryParse(string str, int deflt)
    {
        int res = 0;
        if (!Int32.TryParse(str, out res))
            res = deflt;
        return res;
    }
}
