/*
 * Payload-free daytime notification; the event type alone is the message.
 */
using UnityEngine;

public class DayTimeEvent : EventBase<DayTimeEvent>
{
}
