/*
 * Turns inspector edits into shape changes. Each setter reads the shape's current value and, only
 * when the new one differs, writes it, records an undoable change through the manager's Save
 * methods and raises OnModelWasChanged. Sizes are stored on the shape as fractions of its width
 * and converted to and from whole points with shape.WidthPoints, clamped to a range for each kind.
 * Text size and stroke thickness also record the shape's position data around the change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using markup;

/// <summary>
/// The style of one markup shape as the inspector panels edit it: each change goes to the shape, into the markup
/// history (so it can be undone) and out through OnModelWasChanged. Sizes are shown in points.
/// </summary>
public class ShapeInspectorModel
{
	/// <summary>
	/// The ranges in points that FromPoints clamps to; a BorderWeight of 0 becomes 1 point, and a
	/// TextSize of 200 becomes 144.
	/// </summary>
	const float MinLinePoints = 1f, MaxLinePoints = 50f;
	const float MinTextPoints = 6f, MaxTextPoints = 144f;
	const float MinArrowPoints = 2f, MaxArrowPoints = 100f;

	public event Action OnModelWasChanged;

	readonly MarkupShape shape;
	readonly MarkupManager manager;

	public ShapeInspectorModel(MarkupShape shape, MarkupManager manager)
	{
		this.shape = shape;
		this.manager = manager;
	}

	/// <summary>Keeps the shape's style as the next shape's of its kind.</summary>
	public void SaveShapeProps()
	{
		shape.SaveProps();
	}

	void Changed()
	{
		var handler = OnModelWasChanged;
		if (handler != null)
		{
			handler();
		}
	}

	/// <summary>Sets a style value that differs from old, keeps the change in the history (save) and tells.</summary>
	void Change<T>(T old, T value, Action<T> set, Action<MarkupShape, T, T> save)
	{
		// Equal values change nothing: no history entry and no event, so choosing the current
		// colour again adds nothing to the undo stack.
		if (EqualityComparer<T>.Default.Equals(old, value)) return;
		set(value);
		save(shape, old, value);
		Changed();
	}

	/// <summary>As Change, for a size, which may move the shape: its place is kept with the change.</summary>
	void ChangeSize(float old, float size, Action<float> set, Action<MarkupShape, MarkupShape.ChangePositionData, float, float> save)
	{
		if (Mathf.Approximately(old, size)) return;
		// Order matters here: the position data is saved before the size is set, and the change
		// data is read after it, with the new size in place.
		shape.SavePositionData();
		set(size);
		save(shape, shape.GetChangePositionData(), old, size);
		Changed();
	}

	int ToPoints(float size)
	{
		// Rounded, so the points read back may differ from the stored fraction; with WidthPoints
		// 500, a size of 0.0213 is 10.65 and reads as 11 points.
		return Mathf.RoundToInt(size * shape.WidthPoints);
	}

	float FromPoints(float points, float min, float max)
	{
		// Clamps in points first, then divides; with WidthPoints 500, 12 points gives 0.024.
		return Mathf.Clamp(points, min, max) / shape.WidthPoints;
	}

	#region border (line)
	public ColorTypeEnum BorderColor
	{
		get { return shape.eStrokeColor; }
		set { Change(shape.eStrokeColor, value, v => shape.eStrokeColor = v, manager.SaveMarkupStrokeColorPropChanged); }
	}

	public LineTypeEnum BorderLineType
	{
		get { return shape.eStrokeType; }
		set { Change(shape.eStrokeType, value, v => shape.eStrokeType = v, manager.SaveMarkupStrokeTypePropChanged); }
	}

	public int BorderWeight
	{
		get { return ToPoints(shape.strokeThickness); }
		set { SetStrokeThickness(FromPoints(value, MinLinePoints, MaxLinePoints)); }
	}

	/// <summary>Thickens (speed above 0) or thins the line by speed points.</summary>
	public void ChangeBorderWeight(float speed)
	{
		// Adds speed to the current thickness in points, then clamps. With WidthPoints 500, 0.004
		// is 2 points; a speed of -3 gives -1, which clamps to 1 point, so 0.002.
		SetStrokeThickness(FromPoints(shape.strokeThickness * shape.WidthPoints + speed, MinLinePoints, MaxLinePoints));
	}

	void SetStrokeThickness(float thickness)
	{
		ChangeSize(shape.strokeThickness, thickness, v => shape.strokeThickness = v, manager.SaveMarkupStrokeSizeHistory);
	}
	#endregion

	#region arrowheads
	public ArrowheadTypeEnum StartArrowheadType
	{
		get { return shape.eArrowStart; }
		set { Change(shape.eArrowStart, value, v => shape.eArrowStart = v, manager.SaveMarkupArrowStartPropChanged); }
	}

	public ArrowheadTypeEnum EndArrowheadType
	{
		get { return shape.eArrowEnd; }
		set { Change(shape.eArrowEnd, value, v => shape.eArrowEnd = v, manager.SaveMarkupArrowEndPropChanged); }
	}

	public int ArrowheadSize
	{
		get { return ToPoints(shape.arrowSize); }
		set { SetArrowSize(FromPoints(value, MinArrowPoints, MaxArrowPoints)); }
	}

	public void ChangeArrowheadSize(float modifier)
	{
		SetArrowSize(FromPoints(shape.arrowSize * shape.WidthPoints + modifier, MinArrowPoints, MaxArrowPoints));
	}

	void SetArrowSize(float size)
	{
		// Arrow size takes its own path because its history entry carries only the old and new
		// size, with no position data.
		var old = shape.arrowSize;
		if (Mathf.Approximately(old, size)) return;
		shape.arrowSize = size;
		manager.SaveMarkupArrowSizePropChanged(shape, old, size);
		Changed();
	}
	#endregion

	#region text
	public ColorTypeEnum TextColor
	{
		get { return shape.eTextColor; }
		set { Change(shape.eTextColor, value, v => shape.eTextColor = v, manager.SaveMarkupTextColorPropChanged); }
	}

	public int TextSize
	{
		get { return ToPoints(shape.textSize); }
		set { SetTextSize(FromPoints(value, MinTextPoints, MaxTextPoints)); }
	}

	public void ChangeTextSize(float modifier)
	{
		SetTextSize(FromPoints(shape.textSize * shape.WidthPoints + modifier, MinTextPoints, MaxTextPoints));
	}

	void SetTextSize(float size)
	{
		ChangeSize(shape.textSize, size, v => shape.textSize = v, manager.SaveMarkupTextSizeHistory);
	}

	public TextAlignmentEnum TextAlignment
	{
		get { return shape.textAlignment; }
		set { Change(shape.textAlignment, value, v => shape.textAlignment = v, manager.SaveMarkupTextAlignmentPropChanged); }
	}
	#endregion

	#region background (fill)
	public ColorTypeEnum BackgroundColor
	{
		get { return shape.eFillColor; }
		set { Change(shape.eFillColor, value, v => shape.eFillColor = v, manager.SaveMarkupFillColorPropChanged); }
	}

	public OpacityTypeEnum BackgroundOpacity
	{
		get { return shape.eOpacity; }
		set { Change(shape.eOpacity, value, v => shape.eOpacity = v, manager.SaveMarkupOpacityPropChanged); }
	}
	#endregion
}
