/*
 * Stores an arrow markup as one edge between two endpoints in relative coordinates and keeps its
 * on-screen pieces in step with it. These pieces are a line panel and, while handles are visible,
 * two end handles. relative2gui converts the endpoints whenever these pieces are placed. Handle 0
 * always stands for the start point and handle 1 for the end point. The same edge is exported to
 * the Vim markup form, to vector render data and to a PositionData snapshot.
 */
using UnityEngine;
using System.Collections.Generic;
using vim;
using Vector2 = UnityEngine.Vector2;
using aux;
using ui.markup;

/// <summary>Object of this class stores data of the arrow shape.</summary>
public class MPArrow : MarkupShape
{
	/// <summary>
	/// All of the arrow's geometry comes from this edge; its points are relative coordinates, not
	/// GUI pixels.
	/// </summary>
	private Edge position; //!< Position of the arrow.
	public iGUI.iGUIPanel spawnedLine; //!< Line object.
	public List<MarkupHandle> spawnedHandles = new List<MarkupHandle>(); //!< Spawned handles of the arrow ends.

    public MPArrow(MarkupManager.AuxData data) : base(data){
    }

    public override StatActionType StatisticsEvent {
		get { return StatActionType.eADD_MARK_UP_ARROW; }
	}

	protected override string SavePropsKey {
		get { return "arrow"; }
	}

	protected override IPositionData GetCurrentPositionData()
	{
		return new PositionData(position);
	}

	public override void SetPositionFromData(IPositionData pData)
	{
		PositionData data = pData as PositionData;
		// A snapshot of any other type is ignored and the position stays unchanged.
		if (data != null)
		{
			SetPosition(data.position.p1, data.position.p2);
		}
	}

    /// <summary>Draws line of the shape.</summary>
    public override void DrawSelection()
	{
		// Redraws only after a change has been flagged; the flag is reset first, so repeated calls
		// do nothing until the next change.
		if (!_selectionChanged)
		{
			return;
		}
		_selectionChanged = false;
		if (spawnedLine == null)
		{
			// The line is spawned once and reused on later redraws; refreshRect is set whenever a
			// piece is spawned or removed.
			spawnedLine = linePrefab.Spawn(containerTransform);
			refreshRect = true;
		}
		SetLinePosition(spawnedLine, relative2gui(position.p1), relative2gui(position.p2));

		if (isHandlesVisible)
		{
			RedrawSelectionHandles();
		}
	}

	/// <summary>Gives new value to <CODE>position</CODE>.</summary>
	/// <param name="start"> </param>
	/// <param name="end"> </param>
	public void SetPosition(Vector2 start, Vector2 end)
	{
		// Every position change, including Move and DragHandle, flags the rendered shape for
		// rebuilding.
		renderShapeChanged = true;
		position = new Edge(start, end);
	}

	/// <summary>Finds shape mass center and returns its point.</summary>
	public override Vector2 GetMassCenter()
	{
		return position.GetMiddle();
	}

	/// <summary>Returns bounds of the shape.</summary>
	/// <return>Bounds of the shape</return>
	public override Rect GetBounds()
	{
		List<Vector2> arr = new List<Vector2>();
		arr.Add(position.p1);
		arr.Add(position.p2);
		return MarkupHelper.Math2d.CalculateAABB(arr.ToArray());
	}

	/// <summary>Moves the shape by <CODE>offset</CODE>.</summary>
	public override void Move(Vector2 offset)
	{
		SetPosition(position.p1 + offset, position.p2 + offset);
	}

	/// <summary>Searches for handle in area of the pos and returns its data.</summary>
	/// <param name="pos"> Positions.</param>
	/// <return>Handle data</return>
	public override HandleData GetHandle(Vector2 pos)
	{
		bool isCanDrag = false;
		Vector2 center;
		// Gets -1 when no handle is near pos; the result then cannot be dragged, has no handle and
		// keeps the default cursor.
		int handleIndx = GetHandle(spawnedHandles, pos, out center);
		CursorManager.CURSOR cursor = CursorManager.CURSOR.eNONE;
        if (handleIndx >= 0)
        {
            cursor = CursorManager.CURSOR.eDRAG;
        }
		MarkupHandle h = null;
		if (handleIndx >= 0)
		{
			h = spawnedHandles[handleIndx];
			isCanDrag = true;
		}
		return new HandleData(isCanDrag, handleIndx, cursor, h, center);
	}

	/// <summary>Moves the arrow end with index <CODE>handle</CODE> by the offset from <CODE>p1</CODE> to <CODE>p2</CODE>.</summary>
	/// <param name="p1"> First position.</param>
	/// <param name="p2"> Second position.</param>
	/// <param name="handle"> Index of the handle.</param>
	public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
	{
        if (handle < 0)
        {
			return;
		}
		// Example: dragging handle 1 from (10,10) to (15,12) moves only the end point, by (5,2).
		// Indices other than 0 and 1 change nothing.
		Vector2 offset = p2-p1;
		switch (handle)
		{
			case 0:
				SetPosition(position.p1 + offset, position.p2);
				break;
			case 1:
				SetPosition(position.p1, position.p2 + offset);
				break;
		}

	}

    /// <summary>Shows the two end handles or removes them depending on <CODE>visible</CODE>.</summary>
    /// <param name="visible"> Whether the handles are shown.</param>
    public override void ToggleHandlesVisible(bool visible)
	{
		// A call with the current state returns early, so handles are never spawned or recycled
		// twice.
		if (isHandlesVisible == visible)
        {
			return;
		}
		isHandlesVisible = visible;

		if (visible)
		{
			// Any set that is not exactly two handles is recycled and rebuilt, because
			// RedrawSelectionHandles indexes 0 and 1 directly.
			if (spawnedHandles.Count != 2)
			{
				ClearHandles();
				spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
				spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
			}

			RedrawSelectionHandles();
		}
		else
		{
			ClearHandles();
		}
		refreshRect = true;
	}

	/// <summary>Sets positions of the handles.</summary>
	private void RedrawSelectionHandles()
	{
		// Needs both handles to exist; it is only reached while handles are visible.
		spawnedHandles[0].setPosition(relative2gui(position.p1));
		spawnedHandles[1].setPosition(relative2gui(position.p2));
	}

	/// <summary>Checks whether the position is near the arrow line.</summary>
	/// <param name="pos"> Position</param>
	/// <return>True if the position is near the line.</return>
	public override bool IsClicked(Vector2 pos)
	{
		// True when pos lies within lineThreshold of the edge.
		var result = MarkupHelper.Math2d.IsPointNearLine(position, pos, lineThreshold);
		return result;
	}

    /// <summary>Recycles <CODE>spawnedHandles</CODE> and clears the list.</summary>
    private void ClearHandles()
	{
		foreach (var spawnedHandle in spawnedHandles)
		{
            spawnedHandle.Recycle();
		}
		spawnedHandles.Clear();
	}

    /// <summary>Releases selection of the arrow.</summary>
    public override void ReleaseSelection()
	{
		base.ReleaseSelection();
		// After the base release, both end handles and the line panel are recycled.
		ClearHandles();
        RecycleLine(ref spawnedLine);
    }

	/// <summary>Calls shape inspector and passes this data to it.</summary>
	/// <param name="manager"> Markup manager if this scene.</param>
	/// <return>The shown inspector.</return>
	public override markup.IInspector CallInspector(MarkupManager manager)
	{
		ArrowInspector inspector = Singleton<ArrowInspector>.Instance;
		// A new model is built on every call and shown in the shared ArrowInspector instance.
		inspector.Show(new MPArrowInspectorModel(this, manager));
		return inspector;
	}

	/// <summary>Converts shape from Exodus to Vim form to display it in Viewer.</summary>
	/// <return>Converted shape.</return>
	public override vim.Marker.Markup Convert2Vim()
	{
		// Only the arrow geometry and the stroke are set; rect, fill, text and the point list stay
		// null for this markup type. Arrowhead types are passed as integers.
		vim.Marker.MarkupArrow arrow = new vim.Marker.MarkupArrow(TypeHelper.ToMrkrV2(position.p1), TypeHelper.ToMrkrV2(position.p2), arrowSize, (int)eArrowStart, (int)eArrowEnd);
		vim.Marker.MarkupStroke stroke = GetVimStroke();
		vim.Marker.MarkupFill fill = null;
		vim.Marker.MarkupRect rect = null;
		vim.Marker.MarkupText text = null;
		List<vim.Marker.Vector2> points = null;
		vim.Marker.Markup markup = new vim.Marker.Markup(vim.Marker.MarkupType.eArrow, rect, fill, stroke, text, arrow, points);
		return markup;
	}

	/// <summary>Fills the render data with the arrow's position and style.</summary>
	/// <param name="data"> Render data to fill.</param>
	public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
	{
		// Drawn as a line primitive whose arrowheads come from arrowSize and the start and end
		// types. The stroke comes from FillStrokeData and the fill color is set to 0.
		data.markupType = VectorDocumentProcessor.EMarkupType.Line;
		data.startX = position.p1.x;
		data.startY = position.p1.y;
		data.endX = position.p2.x;
		data.endY = position.p2.y;
		FillStrokeData(ref data);
		data.arrowSize = arrowSize;
		data.startType = (int)eArrowStart;
		data.endType = (int)eArrowEnd;
		data.fillColor = 0;
	}


	/// <summary>
	/// Snapshot built by GetCurrentPositionData and read back by SetPositionFromData.
	/// </summary>
	public class PositionData : MarkupShape.IPositionData
	{
		public Edge position;

		public PositionData(Edge position)
		{
			this.position = position;
		}
	}
}
