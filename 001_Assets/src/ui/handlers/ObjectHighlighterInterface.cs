/*
 * GetCurrentHightedObjects maps each highlighted object to its color; being a dictionary, it holds
 * one color per object.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Highlights scene objects in colors.
/// </summary>
public interface ObjectHighlighterInterface
{
	Dictionary<SceneBuilder2.ObjectColliderMem, Color> GetCurrentHightedObjects();

	void HighLightObject(SceneBuilder2.ObjectColliderMem obj, Color color);

	void HighLightObjects(List<SceneBuilder2.ObjectColliderMem> objects, List<Color> colors);

	void RemoveHighlighting();
}
