/*
 * Of the drag calls only DragStart returns an answer; Drag and FinishDrag return nothing, so a
 * handler cannot turn down a drag after accepting it. Wheel and pinch zoom arrive as separate
 * calls.
 */
using UnityEngine;

/// <summary>
/// A receiver of the gestures GestureSystem recognizes (mouse and touch); each answers whether it took the gesture,
/// the topmost handler being asked first.
/// </summary>
public interface IGestureHandler
{
	bool BlockMouseDown(Vector2 mouse);

	bool Click(Vector2 mouse);

	bool DoubleClick(Vector2 mouse);

	bool Press(Vector2 mouse);

	bool Hover(Vector2 mouse);

	bool DragStart(Vector2 mouseFrom, Vector2 delta);

	void Drag(Vector2 mouseFrom, Vector2 delta);

	void FinishDrag();

	bool ZoomWheel(Vector2 center, float value);

	bool ZoomGesture(Vector2 center, float value);
}
