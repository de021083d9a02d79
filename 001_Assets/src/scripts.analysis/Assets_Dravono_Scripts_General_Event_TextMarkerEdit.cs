/*
 * Opens marker editing for an existing marker, or a new one when the guid is null.
 */
using System;
using UnityEngine;

public class TextMarkerEdit : EventBase<TextMarkerEdit>
{
    public Guid? guid;		// Edit current TextMarker. If value is null then edit new TextMarker.
}
