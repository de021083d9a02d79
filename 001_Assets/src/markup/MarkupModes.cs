/*
 * Two small contracts of the markup editor: a gesture mode that can be cancelled, and views told
 * when the render target is resized.
 */
using UnityEngine;

/// <summary>A way the markup editor takes the gestures (editing, creating a shape, placing the marker): it can be cancelled.</summary>
public interface IMarkupMode : IGestureHandler
{
	void Cancel();

	void OnDeleteMarkup();
}

/// <summary>A view over the vector document's render target, told when that target is resized.</summary>
public interface IVDPResizable
{
	void OnResized();
}
