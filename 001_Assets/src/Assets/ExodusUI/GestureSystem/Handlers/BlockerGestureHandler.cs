/*
 * Accepts every gesture except BlockMouseDown and does nothing else, apart from clearing the
 * cursor on hover. Placed after other handlers in GestureSystem's list, it stops all gestures from
 * reaching the handlers before it.
 */
using UnityEngine;

public class BlockerGestureHandler : IGestureHandler
{
	public bool BlockMouseDown(Vector2 mouse)
	{ 
        return false;
    }

    public bool Click(Vector2 mouse)
	{
		return true;
	}

	public bool DoubleClick(Vector2 mouse)
	{ 
		return true;
	}

	public bool Press(Vector2 mouse)
	{
		return true;
	}

	public bool Hover(Vector2 mouse)
	{
        CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
		return true;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		return true;
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
	}

	public void FinishDrag()
	{
    }

    public bool ZoomWheel(Vector2 center, float value)
    {
        return true;
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return true;
    }
}
