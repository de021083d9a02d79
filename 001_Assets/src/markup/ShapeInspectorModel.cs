using System;
using UnityEngine;
using markup;

/// <summary>
/// The style of one markup shape as the inspector panels edit it: each change goes to the shape, into the markup
/// history (so it can be undone) and out through OnModelWasChanged. Sizes are shown in points.
/// </summary>
public class ShapeInspectorModel
{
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

	int ToPoints(float size)
	{
		return Mathf.RoundToInt(size * shape.WidthPoints);
	}

	float FromPoints(float points, float min, float max)
	{
		return Mathf.Clamp(points, min, max) / shape.WidthPoints;
	}

	#region border (line)
	public ColorTypeEnum BorderColor
	{
		get { return shape.eStrokeColor; }
		set
		{
			var old = shape.eStrokeColor;
			if (old == value) return;
			shape.eStrokeColor = value;
			manager.SaveMarkupStrokeColorPropChanged(shape, old, value);
			Changed();
		}
	}

	public LineTypeEnum BorderLineType
	{
		get { return shape.eStrokeType; }
		set
		{
			var old = shape.eStrokeType;
			if (old == value) return;
			shape.eStrokeType = value;
			manager.SaveMarkupStrokeTypePropChanged(shape, old, value);
			Changed();
		}
	}

	public int BorderWeight
	{
		get { return ToPoints(shape.strokeThickness); }
		set { SetStrokeThickness(FromPoints(value, MinLinePoints, MaxLinePoints)); }
	}

	/// <summary>Thickens (speed above 0) or thins the line by speed points.</summary>
	public void ChangeBorderWeight(float speed)
	{
		SetStrokeThickness(FromPoints(shape.strokeThickness * shape.WidthPoints + speed, MinLinePoints, MaxLinePoints));
	}

	void SetStrokeThickness(float thickness)
	{
		var old = shape.strokeThickness;
		if (Mathf.Approximately(old, thickness)) return;
		shape.SavePositionData();
		shape.strokeThickness = thickness;
		manager.SaveMarkupStrokeSizeHistory(shape, shape.GetChangePositionData(), old, thickness);
		Changed();
	}
	#endregion

	#region arrowheads
	public ArrowheadTypeEnum StartArrowheadType
	{
		get { return shape.eArrowStart; }
		set
		{
			var old = shape.eArrowStart;
			if (old == value) return;
			shape.eArrowStart = value;
			manager.SaveMarkupArrowStartPropChanged(shape, old, value);
			Changed();
		}
	}

	public ArrowheadTypeEnum EndArrowheadType
	{
		get { return shape.eArrowEnd; }
		set
		{
			var old = shape.eArrowEnd;
			if (old == value) return;
			shape.eArrowEnd = value;
			manager.SaveMarkupArrowEndPropChanged(shape, old, value);
			Changed();
		}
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
		set
		{
			var old = shape.eTextColor;
			if (old == value) return;
			shape.eTextColor = value;
			manager.SaveMarkupTextColorPropChanged(shape, old, value);
			Changed();
		}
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
		var old = shape.textSize;
		if (Mathf.Approximately(old, size)) return;
		shape.SavePositionData();
		shape.textSize = size;
		manager.SaveMarkupTextSizeHistory(shape, shape.GetChangePositionData(), old, size);
		Changed();
	}

	public TextAlignmentEnum TextAlignment
	{
		get { return shape.textAlignment; }
		set
		{
			var old = shape.textAlignment;
			if (old == value) return;
			shape.textAlignment = value;
			manager.SaveMarkupTextAlignmentPropChanged(shape, old, value);
			Changed();
		}
	}
	#endregion

	#region background (fill)
	public ColorTypeEnum BackgroundColor
	{
		get { return shape.eFillColor; }
		set
		{
			var old = shape.eFillColor;
			if (old == value) return;
			shape.eFillColor = value;
			manager.SaveMarkupFillColorPropChanged(shape, old, value);
			Changed();
		}
	}

	public OpacityTypeEnum BackgroundOpacity
	{
		get { return shape.eOpacity; }
		set
		{
			var old = shape.eOpacity;
			if (old == value) return;
			shape.eOpacity = value;
			manager.SaveMarkupOpacityPropChanged(shape, old, value);
			Changed();
		}
	}
	#endregion
}
