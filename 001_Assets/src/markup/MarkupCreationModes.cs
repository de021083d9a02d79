/*
 * Creation modes for each kind of markup, which turn the editor's gestures into a new shape. The
 * drag modes create the shape on the first click or drag and add it to the manager, so it shows
 * while it follows the pointer, then call onFinished when the gesture ends; a kind that has no
 * click placement is cancelled on a click or on too short a drag. The polyline modes keep a point
 * list whose last entry is the point still being placed, and they rewrite the whole shape from
 * that list on every change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A creation mode that makes its shape with one drag (or a click, where the shape has a size to start with):
/// the shape follows the drag and is finished when the drag ends. Positions are the markups' relative ones.
/// </summary>
public abstract class DragMarkupCreationMode<S> : MarkupCreationMode<S> where S : MarkupShape
{
	/// <summary>Drags shorter than this (pixels) make no shape, or the default-sized one.</summary>
	protected const float MinDragPixels = 3f;

	protected DragMarkupCreationMode(MarkupManager manager, Action onFinished) : base(manager, onFinished)
	{
	}

	/// <summary>A new shape of this mode, in the last style saved for its kind.</summary>
	protected abstract S CreateShape(MarkupManager.AuxData data);

	/// <summary>Lays the shape along a drag from one relative position to another.</summary>
	protected abstract void Place(Vector2 from, Vector2 to);

	/// <summary>Lays the shape at a click; false when this kind makes no shape on a click.</summary>
	protected virtual bool PlaceAt(Vector2 at)
	{
		return false;
	}

	protected float Pixels(float pixels)
	{
		// Converts pixels to image widths; the width is held at 1 or more so nothing divides by
		// zero. Example: 150 pixels on a 1500-pixel-wide image is 0.1.
		return pixels / Mathf.Max(manager.imgWidth, 1f);
	}

	/// <summary>
	/// The drag's start in relative coordinates, kept so that every Drag lays the shape out from
	/// the same anchor.
	/// </summary>
	Vector2 dragFrom;

	void Begin()
	{
		// The saved style is loaded before the shape goes to the manager, so the shape appears in
		// that style from the start.
		shape = CreateShape(manager.GetAuxData());
		shape.LoadProps();
		manager.AddMarkup(shape);
	}

	protected void Finish()
	{
		onFinished();
	}

	public override bool Click(Vector2 mouse)
	{
		// A shape already exists while a drag is under way, so the click is taken without making
		// another.
		if (shape != null)
		{
			return true;
		}
		Begin();
		if (!PlaceAt(manager.TransformMouse(mouse)))
		{
			// A kind with no click placement cancels the shape that Begin just added and reports
			// the click as unhandled.
			Cancel();
			return false;
		}
		Finish();
		return true;
	}

	public override bool DoubleClick(Vector2 mouse)
	{
		return false;
	}

	public override bool Press(Vector2 mouse)
	{
		return true;
	}

	public override bool Hover(Vector2 mouse)
	{
		return true;
	}

	public override bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		if (shape == null)
		{
			Begin();
		}
		dragFrom = manager.TransformMouse(mouseFrom);
		Place(dragFrom, manager.TransformMouse(mouseFrom + delta));
		return true;
	}

	public override void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		if (shape != null)
		{
			Place(dragFrom, manager.TransformMouse(mouseFrom + delta));
		}
	}

	public override void FinishDrag()
	{
		if (shape == null)
		{
			return;
		}
		Rect bounds = shape.GetBounds();
		// Example: on a 1000-wide image, a drag whose box stays under 0.003 on both sides counts
		// as a click at the shape's centre; kinds without click placement cancel it.
		if (Mathf.Max(bounds.width, bounds.height) < Pixels(MinDragPixels) && !PlaceAt(shape.GetMassCenter()))
		{
			Cancel();
		}
		// onFinished runs whether the shape was kept or cancelled.
		Finish();
	}
}

/// <summary>Makes an MPRect of one kind (rectangle, ellipse, text box) by dragging its diagonal.</summary>
public abstract class RectShapeCreationMode : DragMarkupCreationMode<MPRect>
{
	readonly MPRect.eType type;

	protected RectShapeCreationMode(MarkupManager manager, Action onFinished, MPRect.eType type) : base(manager, onFinished)
	{
		this.type = type;
	}

	protected override MPRect CreateShape(MarkupManager.AuxData data)
	{
		return new MPRect(type, data);
	}

	protected override void Place(Vector2 from, Vector2 to)
	{
		// Taking absolute sizes and the midpoint gives the same box for any drag direction.
		// Example: a drag from (0.3, 0.1) to (0.1, 0.2) gives centre (0.2, 0.15) and size (0.2,
		// 0.1), with no rotation.
		var size = new Vector2(Mathf.Abs(to.x - from.x), Mathf.Abs(to.y - from.y));
		shape.SetPosition((from + to) * 0.5f, size, 0f);
	}
}

/// <summary>Makes a rectangle markup.</summary>
public class RectangleMarkupCreationMode : RectShapeCreationMode
{
	public RectangleMarkupCreationMode(MarkupManager manager, Action onFinished) : base(manager, onFinished, MPRect.eType.RECT)
	{
	}
}

/// <summary>Makes an ellipse markup (the ellipse within the dragged box).</summary>
public class EllipseMarkupCreationMode : RectShapeCreationMode
{
	public EllipseMarkupCreationMode(MarkupManager manager, Action onFinished) : base(manager, onFinished, MPRect.eType.ELLIPSE)
	{
	}
}

/// <summary>Makes a text box markup: dragged, or of a default size where clicked.</summary>
public class TextMarkupCreationMode : RectShapeCreationMode
{
	public TextMarkupCreationMode(MarkupManager manager, Action onFinished) : base(manager, onFinished, MPRect.eType.TEXT)
	{
	}

	protected override bool PlaceAt(Vector2 at)
	{
		// A box of 150 by 40 pixels, converted to image widths and centred on the click.
		shape.SetPosition(at, new Vector2(Pixels(150f), Pixels(40f)), 0f);
		return true;
	}
}

/// <summary>Makes an arrow markup from where the drag starts to where it ends.</summary>
public class ArrowMarkupCreationMode : DragMarkupCreationMode<MPArrow>
{
	public ArrowMarkupCreationMode(MarkupManager manager, Action onFinished) : base(manager, onFinished)
	{
	}

	protected override MPArrow CreateShape(MarkupManager.AuxData data)
	{
		return new MPArrow(data);
	}

	protected override void Place(Vector2 from, Vector2 to)
	{
		// Arrows keep the base class's PlaceAt, so a click, or a drag under three pixels, makes no
		// arrow.
		shape.SetPosition(from, to);
	}
}

/// <summary>Makes a callout: its arrow points where the drag starts, its text box sits where the drag ends (or beside a click).</summary>
public class CalloutMarkupCreationMode : DragMarkupCreationMode<MPCallout>
{
	public CalloutMarkupCreationMode(MarkupManager manager, Action onFinished) : base(manager, onFinished)
	{
	}

	Vector2 BoxSize
	{
		get { return new Vector2(Pixels(150f), Pixels(60f)); }
	}

	protected override MPCallout CreateShape(MarkupManager.AuxData data)
	{
		return new MPCallout(data);
	}

	protected override void Place(Vector2 from, Vector2 to)
	{
		// The arrowhead goes at the drag start, and a box of 150 by 60 pixels is centred at the
		// drag end.
		shape.SetPositionByArrowheadAndRectCenter(from, to, BoxSize);
	}

	protected override bool PlaceAt(Vector2 at)
	{
		// The box centre is offset 150 and 100 pixels from the click, in relative coordinates.
		shape.SetPositionByArrowheadAndRectCenter(at, at + new Vector2(Pixels(150f), Pixels(100f)), BoxSize);
		return true;
	}
}

/// <summary>
/// Makes a polyline (a closed polygon) point by point: each tap or click adds a point; touching the first point
/// again (or a double click) closes it. The point being placed follows the pointer.
/// </summary>
public abstract class PolylineMarkupCreationMode : MarkupCreationMode<MPPolyline>
{
	/// <summary>
	/// The reach, in pixels, within which the pointer snaps to the first point.
	/// </summary>
	const float SnapPixels = 15f;

	protected readonly List<Vector2> points = new List<Vector2>();

	protected PolylineMarkupCreationMode(MarkupManager manager, Action onFinished) : base(manager, onFinished)
	{
	}

	bool NearStart(Vector2 pos)
	{
		// More than two points means at least two fixed points besides the moving one, so closing
		// the outline gives a triangle or more.
		return points.Count > 2 && (pos - points[0]).magnitude <= SnapPixels / Mathf.Max(manager.imgWidth, 1f);
	}

	void Apply()
	{
		shape.SetPosition(points.ToArray());
	}

	/// <summary>Moves the point being placed (the last one) to pos.</summary>
	protected void Follow(Vector2 mouse)
	{
		if (shape == null || points.Count == 0)
		{
			return;
		}
		var pos = manager.TransformMouse(mouse);
		bool snap = NearStart(pos);
		shape.ToggleDrawSnapAroundStartPoint(snap);
		// While snapped, the moving point sits exactly on the first point and the shape shows its
		// snap mark.
		points[points.Count - 1] = snap ? points[0] : pos;
		Apply();
	}

	/// <summary>Fixes the point being placed and starts the next one; closes the outline at the first point.</summary>
	protected void AddPoint(Vector2 mouse)
	{
		var pos = manager.TransformMouse(mouse);
		if (shape == null)
		{
			shape = new MPPolyline(manager.GetAuxData());
			shape.LoadProps();
			points.Clear();
			// The first click puts in two equal points: the fixed first point and the moving point
			// after it. The last edge stays hidden so the outline looks open while it is being
			// drawn.
			points.Add(pos);
			points.Add(pos);
			shape.ToggleDrawLastEdge(false);
			Apply();
			manager.AddMarkup(shape);
			return;
		}
		if (NearStart(pos))
		{
			Close();
			return;
		}
		// The moving point is fixed where the click landed, and a new moving point starts on top
		// of it.
		points[points.Count - 1] = pos;
		points.Add(pos);
		Apply();
	}

	/// <summary>Ends the outline: the point being placed is dropped; fewer than three points make no shape.</summary>
	protected void Close()
	{
		if (shape == null)
		{
			return;
		}
		points.RemoveAt(points.Count - 1);
		// A double click also clicked: drop the points it put over the last one.
		float same = 1f / Mathf.Max(manager.imgWidth, 1f);
		// Example: a double click after fixing C leaves A, B, C, C2 and the moving point. The
		// moving point is removed, then C2, which lies within a pixel of C, is removed too,
		// leaving A, B, C.
		while (points.Count > 1 && (points[points.Count - 1] - points[points.Count - 2]).magnitude < same)
		{
			points.RemoveAt(points.Count - 1);
		}
		// With fewer than three points there is no polygon and the shape is cancelled; onFinished
		// runs in either case.
		if (points.Count < 3)
		{
			Cancel();
		}
		else
		{
			shape.ToggleDrawLastEdge(true);
			shape.ToggleDrawSnapAroundStartPoint(false);
			Apply();
		}
		onFinished();
	}

	public override bool Click(Vector2 mouse)
	{
		AddPoint(mouse);
		return true;
	}

	public override bool DoubleClick(Vector2 mouse)
	{
		Close();
		return true;
	}

	public override bool Press(Vector2 mouse)
	{
		return true;
	}
}

/// <summary>Polyline creation with a mouse: the point being placed follows the hovering pointer.</summary>
public class PolylineStandaloneMarkupCreationMode : PolylineMarkupCreationMode
{
	public PolylineStandaloneMarkupCreationMode(MarkupManager manager, Action onFinished) : base(manager, onFinished)
	{
	}

	public override bool Hover(Vector2 mouse)
	{
		Follow(mouse);
		return true;
	}

	public override bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		Follow(mouseFrom + delta);
		return true;
	}

	public override void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		Follow(mouseFrom + delta);
	}

	public override void FinishDrag()
	{
	}
}

/// <summary>Polyline creation by touch: there is no hover, so a finger dragged after a tap moves the point being placed.</summary>
public class PolylineTabletMarkupCreationMode : PolylineMarkupCreationMode
{
	public PolylineTabletMarkupCreationMode(MarkupManager manager, Action onFinished) : base(manager, onFinished)
	{
	}

	public override bool Hover(Vector2 mouse)
	{
		return false;
	}

	public override bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		if (shape == null)
		{
			// A drag that begins with no shape yet starts the outline where the finger went down.
			AddPoint(mouseFrom);
		}
		Follow(mouseFrom + delta);
		return true;
	}

	public override void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		Follow(mouseFrom + delta);
	}

	public override void FinishDrag()
	{
	}
}
