using UnityEngine;
using iGUI;

/// <summary>
/// The markup editor's mode that places the marker on the image: a pin the user clicks or drags into
/// place. Its position is relative to the image (x and y, y up, in image widths) as the markups' are.
/// </summary>
public class SetMarkupPositionMode : MonoBehaviour, IMarkupMode
{
	[SerializeField]
	MarkupManager manager;
	[SerializeField]
	iGUIElement pin;

	Vector2 position = new Vector2(0.5f, 0.5f);
	Vector2 imgSize = Vector2.one;
	bool active;

	public void EnterMode(Vector2 relativePosition)
	{
		active = true;
		position = relativePosition;
		if (pin != null)
		{
			pin.setEnabled(true);
		}
		PlacePin();
	}

	/// <summary>Leaves the mode and gives the place chosen.</summary>
	public Vector2 ExitMode()
	{
		active = false;
		if (pin != null)
		{
			pin.setEnabled(false);
		}
		return position;
	}

	public void ChangeImageSize(Vector2 size)
	{
		imgSize = size;
		PlacePin();
	}

	void PlacePin()
	{
		if (pin == null)
		{
			return;
		}
		var gui = new Vector2(position.x * imgSize.x, imgSize.y - position.y * imgSize.x);
		pin.setPosition(gui - pin.positionAndSize.size * 0.5f);
	}

	void MoveTo(Vector2 mouse)
	{
		if (!active || manager == null)
		{
			return;
		}
		position = manager.TransformMouse(mouse);
		PlacePin();
	}

	#region IMarkupMode
	public void Cancel()
	{
		if (active)
		{
			ExitMode();
		}
	}

	public void OnDeleteMarkup()
	{
	}

	public bool BlockMouseDown(Vector2 mouse)
	{
		return false;
	}

	public bool Click(Vector2 mouse)
	{
		MoveTo(mouse);
		return active;
	}

	public bool DoubleClick(Vector2 mouse)
	{
		return Click(mouse);
	}

	public bool Press(Vector2 mouse)
	{
		return active;
	}

	public bool Hover(Vector2 mouse)
	{
		return false;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		MoveTo(mouseFrom + delta);
		return active;
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		MoveTo(mouseFrom + delta);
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
	#endregion
}
