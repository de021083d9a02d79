/*
 * Base for interaction modes that create one shape of type S and receive gestures from the markup
 * manager. Subclasses implement the gesture callbacks, keep the shape being built in shape, and
 * call onFinished when done. Cancel removes an unfinished shape from the manager. Zoom gestures go
 * to ZoomWheel, which by default returns false to leave zooming to others.
 */
using UnityEngine;
using System;


public abstract class MarkupCreationMode<S> : IGestureHandler, IMarkupMode where S : MarkupShape
{
	protected Action onFinished;

	public MarkupCreationMode(MarkupManager manager, Action onFinished)
	{
        this.manager = manager;
        this.onFinished = onFinished;
	}

	public S CurrentShape { get { return shape; } }
	protected S shape;

	protected MarkupManager manager;

	public void Cancel()
	{
		// Does nothing if no shape was started. Clearing the field keeps a second Cancel from
		// removing the same markup again.
		if (shape != null)
		{
			manager.RemoveMarkup(shape);
			shape = null;
		}
	}

    public virtual void OnDeleteMarkup()
    {
    }

    public abstract bool Click(Vector2 mouse);
	public abstract bool DoubleClick(Vector2 mouse);
	public abstract bool Press(Vector2 mouse);
	public abstract bool Hover(Vector2 mouse);
	public abstract bool DragStart(Vector2 mouseFrom, Vector2 delta);
	public abstract void Drag(Vector2 mouseFrom, Vector2 delta);
	public abstract void FinishDrag();

	public virtual bool ZoomGesture(Vector2 center, float value)
	{
		return ZoomWheel(center, value);
	}

	public virtual bool ZoomWheel(Vector2 center, float value)
    {
        return false;
    }

    public virtual bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }
}
