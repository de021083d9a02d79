/*
 * Switches the text marker tool on or off.
 */
using UnityEngine;

public class TextMarkerActivate : EventBase<TextMarkerActivate>
{
    public bool active;		// If true then activate marker.
}
