/*
 * Tells listeners whether the big map is being dragged or has stopped.
 */
using UnityEngine;

// Send when start, stop big map and when drag it
public class BigMapDragEvent : EventBase<BigMapDragEvent>
{
	public bool drag;
}
