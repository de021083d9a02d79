/*
 * Declines every gesture, so GestureSystem passes each one on to the handlers before it in the
 * list. Its only side effect is that hover resets the cursor to none.
 */
using UnityEngine;


public class EmptyGestureHandler : IGestureHandler
{ 
	public bool BlockMouseDown(Vector2 mouse)
	{ 
        return false;
    }

    public bool Click(Vector2 mouse)
	{ 
		return false;
	}

	public bool DoubleClick(Vector2 mouse)
	{ 
		return false;
	}

	public bool Press(Vector2 mouse)
	{
		return false;
	}

	public bool Hover(Vector2 mouse)
	{
        CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
		return false;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		return false;
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
	}

	public void FinishDrag()
	{
    }

    public bool ZoomWheel(Vector2 center, float value)
    {
        return false;
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return false;
    }
}
