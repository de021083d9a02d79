/*
 * Reports whether text markers are active and whether one is being edited.
 */
using UnityEngine;

public class TextMarkerStatus : EventBase<TextMarkerStatus>
{
    public bool					active;		// TextMarker is active?
	public bool					edit;		// Edit current TextMarker.
}
