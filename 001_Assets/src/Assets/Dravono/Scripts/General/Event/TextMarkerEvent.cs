/*
 * Message types for text markers: create one at a position with an optional collider, delete one
 * by id, fill display data, and clear all.
 */
using System;
using UnityEngine;

public class TextMarkerCreate : EventBase<TextMarkerCreate>
{
    // Position where will be TextMarker.
    public Vector3 position;
    // Use specified collider for TestMarker.
    public Collider collider;
}

public class TextMarkerDelete : EventBase<TextMarkerDelete>
{
    // Delete TextMarker with specified id.
    public Guid guid;
}

public class TextMarkerFillData : EventBase<TextMarkerFillData>
{
    public float markerHeight;		// Height of TextMarker.
    public Color textColor;			// Text color.
    public string text;				// Text of TextMarker.
    /// <summary>
    /// An integer size, while markerHeight and lineThickness are floats.
    /// </summary>
    public int fontSize;			// Font size of TextMarker's text.
    public float lineThickness;		// Line thickness of TextMarker.
}

public class TextMarkerClearAll : EventBase<TextMarkerClearAll>
{
    // TextMarkerClearAll without arguments.
}
