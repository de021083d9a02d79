/*
 * Keeps track of which scene objects are backlit and in what colour, and tells listeners whenever
 * that set changes. Every public highlight call first clears whatever is lit, so the dictionary
 * only ever holds the most recent request. The private overload does the actual lighting and
 * recording. The list version suppresses its per-object notification so listeners get one event
 * for the whole batch.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

public partial class ObjectHighlighter : MonoBehaviour, ObjectHighlighterInterface
{
    /// <summary>
    /// Starts as an empty delegate so it can be invoked without a null check; listeners add
    /// themselves with +=.
    /// </summary>
    public Action HighlightingChanged = () => { };

    /// <summary>
    /// Maps each backlit object to the colour it was lit with; the backlight and this map are
    /// turned on and off together.
    /// </summary>
    private readonly Dictionary<SceneBuilder2.ObjectColliderMem, Color> CurrentHighlightedObjects = new Dictionary<SceneBuilder2.ObjectColliderMem, Color>();

    /// <summary>
    /// Returns the live dictionary rather than a copy, so any change a caller makes alters the
    /// highlighter's own state.
    /// </summary>
    public Dictionary<SceneBuilder2.ObjectColliderMem, Color> GetCurrentHightedObjects()
    {
        return CurrentHighlightedObjects;
    }

    public void HighLightObject(SceneBuilder2.ObjectColliderMem obj, Color color)
    {
        // Clearing first means a single call replaces all earlier highlights. RemoveHighlighting
        // raises HighlightingChanged itself, so listeners may be told twice: once for the clear
        // and once for the new object.
        if (CurrentHighlightedObjects.Count > 0)
        { // if there are some objects we have in the highlights, we need to remove them all
            RemoveHighlighting();
        }

        HighLightObject(obj, color, true);
    }

    private void HighLightObject(SceneBuilder2.ObjectColliderMem obj, Color color, bool callback)
    {
        if (obj == null)
        {
            return;
        }

        obj.BackLightWithColor(true, color);
        // The indexer overwrites the colour when the same object is lit twice, so duplicates leave
        // one entry.
        CurrentHighlightedObjects[obj] = color;

        if (callback)
        {
            HighlightingChanged();
        }
    }

    private void RemoveHighLighting(SceneBuilder2.ObjectColliderMem obj)
    {
        if (obj == null)
        {
            return;
        }

        obj.BackLightWithColor(false, Color.blue);
    }

    public void HighLightObjects(List<SceneBuilder2.ObjectColliderMem> objects, List<Color> colors)
    {
        // An empty or null list on either side returns before anything is cleared, so existing
        // highlights stay as they were.
        if (objects == null || objects.Count == 0 || colors == null || colors.Count == 0)
        {
            Debug.LogWarning("HighLightObjects with empty lists will do nothing");
            return;
        }

        // Objects and colours are paired by index, so unequal counts are rejected instead of being
        // half applied.
        if (objects.Count != colors.Count)
        {
            Debug.LogWarning("HighLightObjects objects list length must match color list length");
            return;
        }

        if (CurrentHighlightedObjects.Count > 0)
        { // if there are some objects we have in the highlights, we need to remove them all
            RemoveHighlighting();
        }

        for (int idx = 0; idx < objects.Count; idx++)
        {
            var obj = objects[idx];
            var color = colors[idx];
            // Passes false so that a batch of N objects raises one HighlightingChanged after the
            // loop instead of N events.
            this.HighLightObject(obj, color, false);
        }

        HighlightingChanged();
    }

    public void RemoveHighlighting()
    {
        if (CurrentHighlightedObjects.Count == 0)
        {
            return;
        }

        // The dictionary is only enumerated here and cleared afterwards, so it is not modified
        // while the loop runs over its keys.
        foreach (var highlightedObj in CurrentHighlightedObjects.Keys)
        {
            this.RemoveHighLighting(highlightedObj);
        }

        CurrentHighlightedObjects.Clear();
        HighlightingChanged();
    }
}
