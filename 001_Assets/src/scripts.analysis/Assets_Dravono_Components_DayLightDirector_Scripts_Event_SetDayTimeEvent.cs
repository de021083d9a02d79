/*
 * Requests a time of day, morning unless the sender sets type.
 */
using UnityEngine;

public class SetDayTimeEvent : EventBase<SetDayTimeEvent>
{
	// Get or set the time of day to the specified value.
    public DayTimeType type = DayTimeType.eMorning;
}
