/*
 * Requests a season, summer unless the sender sets type.
 */
using UnityEngine;

public class SetSeasonEvent : EventBase<SetSeasonEvent>
{
    // Get or set the season to the specified value.
    public SeasonType type = SeasonType.eSummer;
}
