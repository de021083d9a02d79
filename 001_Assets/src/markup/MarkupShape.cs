/*
 * Base class of every markup shape. It keeps the style, which the inspector edits through the
 * property setters; each setter marks renderShapeChanged, and with it selectionChanged, so the
 * manager knows to render the shape and redraw its outline. Subclasses supply the place, hit
 * tests, handles, render data and conversion to vim.Marker.Markup. This class gives them the
 * conversions between relative positions and container pixels, the handle search, the helpers for
 * line elements, and the style saved per kind in PlayerPrefs. A change of place goes into the
 * history by calling SavePositionData before the change and GetChangePositionData after it.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using aux;
using markup;

/// <summary>
/// A shape drawn over a screenshot or sheet (rectangle, ellipse, text, arrow, callout, polyline): its style, its
/// selection outline and handles, hit tests, and conversion to the issue model vim.Marker.Markup.
/// Positions are relative to the image: x and y (y up) in image widths. Sizes of lines, arrowheads and text are
/// kept in the same units; the inspector shows them in points (the image is widthPoints points wide).
/// </summary>
public abstract class MarkupShape
{
	/// <summary>A shape's place (each shape keeps its own kind), to move it back and forth in the history.</summary>
	public interface IPositionData
	{
	}

	/// <summary>A shape's place before and after a change.</summary>
	public class ChangePositionData
	{
		public IPositionData from;
		public IPositionData to;

		public ChangePositionData(IPositionData from, IPositionData to)
		{
			this.from = from;
			this.to = to;
		}
	}

	/// <summary>A handle of the selected shape under the mouse: its index (-1: the shape's body), cursor and offset from its centre.</summary>
	public class HandleData
	{
		public bool isValid;
		public int index = -1;
		public CursorManager.CURSOR cursor = CursorManager.CURSOR.eNONE;
		public MarkupHandle handle;
		public Vector2 offset;

		public HandleData()
		{
		}

		public HandleData(bool isValid, int index, CursorManager.CURSOR cursor, MarkupHandle handle, Vector2 offset)
		{
			this.isValid = isValid;
			this.index = index;
			this.cursor = cursor;
			this.handle = handle;
			this.offset = offset;
		}
	}

	/// <summary>
	/// Default sizes in points; the constructor divides them by widthPoints to store them in image
	/// widths. Example: 2 points on a 1000-point-wide image is 0.002.
	/// </summary>
	const float DefaultStrokePoints = 2f;
	const float DefaultTextPoints = 14f;
	const float DefaultArrowPoints = 10f;
	/// <summary>
	/// Reaches in pixels, divided by imgSize.x when they are used, so they stay the same number of
	/// container pixels at any image size.
	/// </summary>
	const float ClickThresholdPixels = 8f;
	const float HandleRadiusPixels = 12f;
	const float RotationHandlePixels = 30f;

	/// <summary>
	/// The prefabs, the container and the sizes come from the manager's AuxData; imgSize is the
	/// container size in pixels that hit tests and positions convert with.
	/// </summary>
	protected iGUIPanel linePrefab;
	protected MarkupHandle handlePrefab;
	protected Transform containerTransform;
	protected Vector2 imgSize;
	protected float widthPoints;

	/// <summary>
	/// Starts true, so the outline is drawn the first time it is asked for.
	/// </summary>
	protected bool _selectionChanged = true;
	protected bool isHandlesVisible;
	/// <summary>Angle steps (degrees) a rotation snaps to, and how near (degrees) it must come.</summary>
	protected float snapAngle = 45f;
	protected float snapRadiusDeg = 5f;

	/// <summary>
	/// Spawned on the first rotation and recycled by ClearRotationHelper.
	/// </summary>
	iGUIPanel rotationHelperLine;
	bool _renderShapeChanged = true;
	bool showSelection;
	/// <summary>
	/// The place before the current change; GetChangePositionData hands it out once and then clears
	/// it.
	/// </summary>
	IPositionData savedPosition;

	/// <summary>
	/// A new shape starts with a solid red line, no fill (white at no opacity), red left-aligned
	/// text and a head only at the arrow's end, until LoadProps or FillData replaces them.
	/// </summary>
	ColorTypeEnum _eStrokeColor = ColorTypeEnum.Red;
	LineTypeEnum _eStrokeType = LineTypeEnum.Solid;
	float _strokeThickness;
	ColorTypeEnum _eFillColor = ColorTypeEnum.White;
	OpacityTypeEnum _eOpacity = OpacityTypeEnum.None;
	ColorTypeEnum _eTextColor = ColorTypeEnum.Red;
	string _text = "";
	float _textSize;
	TextAlignmentEnum _textAlignment = TextAlignmentEnum.Left;
	float _arrowSize;
	ArrowheadTypeEnum _eArrowStart = ArrowheadTypeEnum.None;
	ArrowheadTypeEnum _eArrowEnd = ArrowheadTypeEnum.Arrow;

	/// <summary>The outline's lines or handles were added or removed: the container must lay them out again.</summary>
	public bool refreshRect;
	/// <summary>Off while the shape is dragged: it is rendered again when the drag ends.</summary>
	public bool UpdateRenderShape = true;

	protected MarkupShape(MarkupManager.AuxData data)
	{
		linePrefab = data.linePrefab;
		handlePrefab = data.handlePrefab;
		containerTransform = data.markupsContainer != null ? data.markupsContainer.transform : null;
		imgSize = data.imgSize;
		// A point width that is missing or not positive falls back to 1000, so size conversions
		// never divide by zero.
		widthPoints = data.widthPoints > 0 ? data.widthPoints : 1000f;
		_strokeThickness = DefaultStrokePoints / widthPoints;
		_textSize = DefaultTextPoints / widthPoints;
		_arrowSize = DefaultArrowPoints / widthPoints;
	}

	#region kind
	public abstract vim.StatActionType StatisticsEvent { get; }

	/// <summary>The name under which the last style of this kind of shape is saved.</summary>
	protected abstract string SavePropsKey { get; }
	#endregion

	#region state
	/// <summary>The shape changed since the renderer last took it.</summary>
	public bool renderShapeChanged
	{
		get { return _renderShapeChanged; }
		set
		{
			// Setting this to true also marks the selection for redrawing; setting it to false
			// leaves that flag alone.
			_renderShapeChanged = value;
			if (value)
			{
				_selectionChanged = true;
			}
		}
	}

	/// <summary>The selection outline must be drawn again.</summary>
	public bool selectionChanged
	{
		get { return _selectionChanged; }
	}

	public bool ShowSelection
	{
		get { return showSelection; }
		set
		{
			// An unchanged value returns early; hiding the selection also releases the outline and
			// handles.
			if (showSelection == value)
			{
				return;
			}
			showSelection = value;
			_selectionChanged = true;
			if (!value)
			{
				ReleaseSelection();
			}
		}
	}
	#endregion

	#region style
	public ColorTypeEnum eStrokeColor
	{
		get { return _eStrokeColor; }
		// Each style setter marks the shape as changed, which also marks the selection.
		set { _eStrokeColor = value; renderShapeChanged = true; }
	}

	public LineTypeEnum eStrokeType
	{
		get { return _eStrokeType; }
		set { _eStrokeType = value; renderShapeChanged = true; }
	}

	public float strokeThickness
	{
		get { return _strokeThickness; }
		// Sizes are clamped at zero.
		set { _strokeThickness = Mathf.Max(0f, value); renderShapeChanged = true; }
	}

	public ColorTypeEnum eFillColor
	{
		get { return _eFillColor; }
		set { _eFillColor = value; renderShapeChanged = true; }
	}

	public OpacityTypeEnum eOpacity
	{
		get { return _eOpacity; }
		set { _eOpacity = value; renderShapeChanged = true; }
	}

	/// <summary>The fill's opacity, 0 (no fill) to 1.</summary>
	public float opacity
	{
		get
		{
			float value;
			// An opacity missing from the manager's table gives 0, which means no fill.
			return MarkupManager.opacityValues.TryGetValue(_eOpacity, out value) ? value : 0f;
		}
	}

	public ColorTypeEnum eTextColor
	{
		get { return _eTextColor; }
		set { _eTextColor = value; renderShapeChanged = true; }
	}

	public Color textColor
	{
		get { return ToColor(_eTextColor); }
	}

	public string text
	{
		get { return _text; }
		// Null text is stored as an empty string, so GetVimText never passes null.
		set { _text = value ?? ""; renderShapeChanged = true; }
	}

	public float textSize
	{
		get { return _textSize; }
		set { _textSize = Mathf.Max(0f, value); renderShapeChanged = true; }
	}

	public TextAlignmentEnum textAlignment
	{
		get { return _textAlignment; }
		set { _textAlignment = value; renderShapeChanged = true; }
	}

	public float arrowSize
	{
		get { return _arrowSize; }
		set { _arrowSize = Mathf.Max(0f, value); renderShapeChanged = true; }
	}

	public ArrowheadTypeEnum eArrowStart
	{
		get { return _eArrowStart; }
		set { _eArrowStart = value; renderShapeChanged = true; }
	}

	public ArrowheadTypeEnum eArrowEnd
	{
		get { return _eArrowEnd; }
		set { _eArrowEnd = value; renderShapeChanged = true; }
	}

	/// <summary>How many points one unit of the shape's sizes is (the image's width in points).</summary>
	public float WidthPoints
	{
		get { return widthPoints; }
	}

	/// <summary>The colour a palette entry shows.</summary>
	public static Color ToColor(ColorTypeEnum color)
	{
		// White is the default branch, so it also covers any value not listed here.
		switch (color)
		{
			case ColorTypeEnum.Black: return new Color(0f, 0f, 0f);
			case ColorTypeEnum.Red: return new Color(0.9f, 0.1f, 0.1f);
			case ColorTypeEnum.Orange: return new Color(1f, 0.55f, 0f);
			case ColorTypeEnum.Yellow: return new Color(1f, 0.9f, 0f);
			case ColorTypeEnum.Green: return new Color(0.1f, 0.7f, 0.2f);
			case ColorTypeEnum.Blue: return new Color(0.1f, 0.4f, 0.9f);
			case ColorTypeEnum.Purple: return new Color(0.6f, 0.2f, 0.8f);
			case ColorTypeEnum.Gray: return new Color(0.5f, 0.5f, 0.5f);
			default: return new Color(1f, 1f, 1f);
		}
	}

	/// <summary>The fill colour with the fill's opacity, as the renderer takes it.</summary>
	protected int FillColorBGRA()
	{
		var color = ToColor(_eFillColor);
		// The palette colour's own alpha is replaced, so the fill's transparency comes only from
		// eOpacity.
		color.a = opacity;
		return color.ToIntBGRA();
	}

	protected void FillStrokeData(ref VectorDocumentProcessor.MarkupData data)
	{
		data.strokeColor = ToColor(_eStrokeColor).ToIntBGRA();
		data.strokeType = (int)_eStrokeType;
		// A None line renders with width 0, while GetVimStroke still stores the kept thickness.
		data.strokeWidth = _eStrokeType == LineTypeEnum.None ? 0f : _strokeThickness;
	}

	protected vim.Marker.MarkupStroke GetVimStroke()
	{
		return new vim.Marker.MarkupStroke((int)_eStrokeColor, (int)_eStrokeType, _strokeThickness);
	}

	protected vim.Marker.MarkupFill GetVimFill()
	{
		return new vim.Marker.MarkupFill((int)_eFillColor, (int)_eOpacity);
	}

	protected vim.Marker.MarkupText GetVimText()
	{
		return new vim.Marker.MarkupText(_text, (int)_eTextColor, _textSize, (int)_textAlignment);
	}

	/// <summary>Takes the style a stored markup carries (its place is set by the caller).</summary>
	public void FillData(vim.Marker.Markup markup)
	{
		// The fields are set directly, without the setters' clamping and marking, and the shape is
		// marked once at the end. A missing section keeps the current values.
		if (markup.stroke != null)
		{
			_eStrokeColor = (ColorTypeEnum)markup.stroke.color;
			_eStrokeType = (LineTypeEnum)markup.stroke.lineType;
			_strokeThickness = markup.stroke.width;
		}
		if (markup.fill != null)
		{
			_eFillColor = (ColorTypeEnum)markup.fill.color;
			_eOpacity = (OpacityTypeEnum)markup.fill.opacity;
		}
		if (markup.text != null)
		{
			_text = markup.text.text ?? "";
			_eTextColor = (ColorTypeEnum)markup.text.color;
			_textSize = markup.text.size;
			_textAlignment = (TextAlignmentEnum)markup.text.alignment;
		}
		if (markup.arrow != null)
		{
			_arrowSize = markup.arrow.size;
			_eArrowStart = (ArrowheadTypeEnum)markup.arrow.startType;
			_eArrowEnd = (ArrowheadTypeEnum)markup.arrow.endType;
		}
		renderShapeChanged = true;
	}

	string PropKey(string name)
	{
		// Example: a SavePropsKey of K gives keys such as markup.K.strokeColor, so each kind of
		// shape has its own set.
		return "markup." + SavePropsKey + "." + name;
	}

	/// <summary>Keeps this style as the one the next shape of this kind starts with.</summary>
	public void SaveProps()
	{
		PlayerPrefs.SetInt(PropKey("strokeColor"), (int)_eStrokeColor);
		PlayerPrefs.SetInt(PropKey("strokeType"), (int)_eStrokeType);
		// Sizes are saved in points, so a style keeps its look on images of other widths. Example:
		// 0.002 on a 1000-point-wide image saves as 2, which loads as 0.001 on a 2000-point-wide
		// one.
		PlayerPrefs.SetFloat(PropKey("strokePoints"), _strokeThickness * widthPoints);
		PlayerPrefs.SetInt(PropKey("fillColor"), (int)_eFillColor);
		PlayerPrefs.SetInt(PropKey("opacity"), (int)_eOpacity);
		PlayerPrefs.SetInt(PropKey("textColor"), (int)_eTextColor);
		PlayerPrefs.SetFloat(PropKey("textPoints"), _textSize * widthPoints);
		PlayerPrefs.SetInt(PropKey("textAlignment"), (int)_textAlignment);
		PlayerPrefs.SetFloat(PropKey("arrowPoints"), _arrowSize * widthPoints);
		PlayerPrefs.SetInt(PropKey("arrowStart"), (int)_eArrowStart);
		PlayerPrefs.SetInt(PropKey("arrowEnd"), (int)_eArrowEnd);
		// Writes the preferences to disk now rather than at quit.
		PlayerPrefs.Save();
	}

	/// <summary>Starts with the style last saved for this kind of shape, if any.</summary>
	public void LoadProps()
	{
		// The stroke colour key stands for the whole saved set; the fallbacks in each Get call
		// cover any single key missing from it.
		if (!PlayerPrefs.HasKey(PropKey("strokeColor")))
		{
			return;
		}
		_eStrokeColor = (ColorTypeEnum)PlayerPrefs.GetInt(PropKey("strokeColor"), (int)_eStrokeColor);
		_eStrokeType = (LineTypeEnum)PlayerPrefs.GetInt(PropKey("strokeType"), (int)_eStrokeType);
		_strokeThickness = PlayerPrefs.GetFloat(PropKey("strokePoints"), DefaultStrokePoints) / widthPoints;
		_eFillColor = (ColorTypeEnum)PlayerPrefs.GetInt(PropKey("fillColor"), (int)_eFillColor);
		_eOpacity = (OpacityTypeEnum)PlayerPrefs.GetInt(PropKey("opacity"), (int)_eOpacity);
		_eTextColor = (ColorTypeEnum)PlayerPrefs.GetInt(PropKey("textColor"), (int)_eTextColor);
		_textSize = PlayerPrefs.GetFloat(PropKey("textPoints"), DefaultTextPoints) / widthPoints;
		_textAlignment = (TextAlignmentEnum)PlayerPrefs.GetInt(PropKey("textAlignment"), (int)_textAlignment);
		_arrowSize = PlayerPrefs.GetFloat(PropKey("arrowPoints"), DefaultArrowPoints) / widthPoints;
		_eArrowStart = (ArrowheadTypeEnum)PlayerPrefs.GetInt(PropKey("arrowStart"), (int)_eArrowStart);
		_eArrowEnd = (ArrowheadTypeEnum)PlayerPrefs.GetInt(PropKey("arrowEnd"), (int)_eArrowEnd);
		renderShapeChanged = true;
	}
	#endregion

	#region place and history
	protected abstract IPositionData GetCurrentPositionData();

	public abstract void SetPositionFromData(IPositionData pData);

	/// <summary>Notes the place before a change (a drag, a new text).</summary>
	public void SavePositionData()
	{
		// A second call before GetChangePositionData overwrites the first note.
		savedPosition = GetCurrentPositionData();
	}

	/// <summary>The place noted before the change and the place now; null when none was noted.</summary>
	public ChangePositionData GetChangePositionData()
	{
		if (savedPosition == null)
		{
			return null;
		}
		var change = new ChangePositionData(savedPosition, GetCurrentPositionData());
		// Cleared so that a later call with no new note returns null instead of an old change.
		savedPosition = null;
		return change;
	}

	public void ChangeImageSize(Vector2 size)
	{
		// Relative places stay the same; only the pixel conversions differ, so the outline is
		// redrawn.
		imgSize = size;
		_selectionChanged = true;
	}

	public abstract Vector2 GetMassCenter();

	public abstract Rect GetBounds();

	public abstract void Move(Vector2 offset);

	public abstract void DragHandle(Vector2 p1, Vector2 p2, int handle);

	public virtual void OnMouseUp()
	{
		// Marks the shape for rendering again once the mouse is released.
		renderShapeChanged = true;
	}
	#endregion

	#region hit tests
	/// <summary>How near (image widths) a click must come to a line to hit it.</summary>
	protected float lineThreshold
	{
		// The larger of 8 pixels and half the line's thickness. Example: an imgSize.x of 800 gives
		// 0.01, but a thickness of 0.03 raises it to 0.015.
		get { return Mathf.Max(ClickThresholdPixels / Mathf.Max(imgSize.x, 1f), _strokeThickness / 2f); }
	}

	/// <summary>How far (image widths) the rotation handle stands off the shape.</summary>
	protected float dist2RotationHandle
	{
		get { return RotationHandlePixels / Mathf.Max(imgSize.x, 1f); }
	}

	public abstract bool IsClicked(Vector2 pos);

	public virtual bool IsClickedOnText(Vector2 pos)
	{
		return false;
	}

	public abstract HandleData GetHandle(Vector2 pos);

	/// <summary>The index of the handle nearest pos within reach (-1: none), and pos's offset from its centre.</summary>
	protected int GetHandle(List<MarkupHandle> handles, Vector2 pos, out Vector2 localPos)
	{
		localPos = Vector2.zero;
		int found = -1;
		// Squared distances avoid a square root. With <=, a later handle at an equal distance
		// wins, and null handles are skipped.
		float reach = HandleRadiusPixels / Mathf.Max(imgSize.x, 1f);
		float best = reach * reach;
		for (int i = 0; i < handles.Count; i++)
		{
			if (handles[i] == null)
			{
				continue;
			}
			// Handle positions are in container pixels, so they are turned into relative positions
			// before the comparison.
			Vector2 offset = pos - gui2relative(handles[i].getPosition());
			if (offset.sqrMagnitude <= best)
			{
				best = offset.sqrMagnitude;
				found = i;
				localPos = offset;
			}
		}
		return found;
	}
	#endregion

	#region selection drawing
	public abstract void DrawSelection();

	public abstract void ToggleHandlesVisible(bool visible);

	public virtual void ShowIfRotationHandler(int handleIndx, Vector2 mouseposRelative)
	{
	}

	/// <summary>Shows the line from the shape's centre to the pointer while the shape is turned (container positions).</summary>
	protected void DrawRotationHelper(Vector2 center, Vector2 pointer)
	{
		if (rotationHelperLine == null)
		{
			rotationHelperLine = linePrefab.Spawn(containerTransform);
			// A new line element means the container has to lay out again.
			refreshRect = true;
		}
		SetLinePosition(rotationHelperLine, center, pointer);
	}

	protected void ClearRotationHelper()
	{
		RecycleLine(ref rotationHelperLine);
	}

	/// <summary>Removes the outline and handles (subclasses recycle theirs).</summary>
	public virtual void ReleaseSelection()
	{
		// Flags the selection and the layout as changed, so the next draw starts from nothing.
		ClearRotationHelper();
		isHandlesVisible = false;
		_selectionChanged = true;
		refreshRect = true;
	}

	/// <summary>A relative position as a position in the markups container (pixels, y down).</summary>
	protected Vector2 relative2gui(Vector2 relative)
	{
		// Both axes scale by the image width, since relative units are widths, and y is flipped
		// from the bottom. Example: imgSize (1000, 600) and (0.5, 0.2) give (500, 400);
		// gui2relative turns (500, 400) back into (0.5, 0.2).
		return new Vector2(relative.x * imgSize.x, imgSize.y - relative.y * imgSize.x);
	}

	protected Vector2 gui2relative(Vector2 gui)
	{
		// Only this direction holds the width at 1 or more, so it never divides by zero.
		float width = Mathf.Max(imgSize.x, 1f);
		return new Vector2(gui.x / width, (imgSize.y - gui.y) / width);
	}

	/// <summary>Lays a line element from one container position to another.</summary>
	protected void SetLinePosition(iGUIPanel line, Vector2 from, Vector2 to)
	{
		if (line == null)
		{
			return;
		}
		Vector2 d = to - from;
		// The width is the line's length, at least 1.01 pixels. The height is kept, and the
		// rotation is the direction's angle in degrees.
		line.setPositionAndSize(new Rect(from.x, from.y, Mathf.Max(d.magnitude, 1.01f), line.positionAndSize.height));
		line.rotation = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
	}

	protected void PositionLines(Edge[] edges, List<iGUIPanel> lines)
	{
		// Stops at the shorter of the two lists, so extra edges get no line and extra lines are
		// left where they are.
		for (int i = 0; i < edges.Length && i < lines.Count; i++)
		{
			SetLinePosition(lines[i], relative2gui(edges[i].p1), relative2gui(edges[i].p2));
		}
	}

	protected void RecycleLines(List<iGUIPanel> lines)
	{
		foreach (var line in lines)
		{
			if (line != null)
			{
				line.Recycle();
			}
		}
		lines.Clear();
		refreshRect = true;
	}

	protected void RecycleLine(ref iGUIPanel line)
	{
		if (line != null)
		{
			line.Recycle();
			// Setting the caller's field to null lets the next DrawRotationHelper spawn a fresh
			// line.
			line = null;
			refreshRect = true;
		}
	}
	#endregion

	#region rendering and conversion
	public virtual void OnBeforeRender()
	{
	}

	public virtual bool IsTextElement()
	{
		return false;
	}

	/// <summary>Grows the shape to the size its text takes (in image widths).</summary>
	public virtual void RefreshWithTextExtents(float tWidth, float tHeight)
	{
	}

	public abstract void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data);

	public abstract vim.Marker.Markup Convert2Vim();

	/// <summary>Shows the inspector panel of this kind of shape, editing this one.</summary>
	public abstract IInspector CallInspector(MarkupManager manager);
	#endregion
}
