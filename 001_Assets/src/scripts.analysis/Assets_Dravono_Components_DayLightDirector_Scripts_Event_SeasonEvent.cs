/*
 * Payload-free season notification; the event type alone is the message.
 */
using UnityEngine;

public class SeasonEvent : EventBase<SeasonEvent>
{
}
