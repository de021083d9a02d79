/*
 * Models a callout markup: a rotatable text box with a two-segment leader that runs from the
 * midpoint of the box edge nearest a joint point, through that joint, to an arrowhead tip.
 * SetPosition is the one place where geometry is rebuilt, and every move, drag, resize and restore
 * ends there, often through SetPositionByArrowheadAndRectCenter, which keeps the arrowhead fixed,
 * puts the joint beside the box and resets rotation to zero. DrawSelection, the handle methods and
 * ReleaseSelection spawn, place and recycle GUI lines and handles from that geometry, while
 * Convert2Vim and UpdateRenderData export it. IsClicked records whether the box or the leader was
 * hit, and Move reads that flag to decide how to shift the shape. MPCalloutInspectorModel exposes
 * the arrow, text and background settings to the inspector by forwarding to a ShapeInspectorModel.
 */
using aux;
using markup;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;


public class MPCallout : MarkupShape {
    /// <summary>
    /// Handles 0-7 come in pairs, one pair per rectangle edge (corner, then edge midpoint). This
    /// index follows them and must stay in step with the per-edge loops in ToggleHandlesVisible and
    /// RedrawSelectionHandles.
    /// </summary>
    private const int JOINT_HANDLE_INDEX = 8;
    private const int ARROWHEAD_HANDLE_INDEX = 9;
    private const int TOTAL_HANDLES_COUNT = JOINT_HANDLE_INDEX + 2; //8 for rect and 2 for end& start of tail arrow


	/// <summary>
	/// Centre of the box, in the relative coordinates that relative2gui converts to GUI space.
	/// </summary>
	public Vector2 position;
	/// <summary>
	/// Full width and height of the box before rotation. A drag can leave a component negative
	/// until OnMouseUp makes it positive again.
	/// </summary>
	public Vector2 size;
	/// <summary>
	/// Rotated box outline, rebuilt by every SetPosition call; hit tests, handles, frame lines and
	/// bounds all read it.
	/// </summary>
	public Polygon polygon;
	/// <summary>
	/// Bend point of the leader, where the segment from the box ends and the arrow segment begins.
	/// </summary>
	public Vector2 positionJoint;
	/// <summary>
	/// Arrowhead tip. Layouts done through SetPositionByArrowheadAndRectCenter keep it fixed while
	/// the box moves or resizes.
	/// </summary>
	public Vector2 positionEnd;
    /// <summary>
    /// Midpoint of the box edge nearest positionJoint, chosen in SetPosition; the first leader
    /// segment starts here.
    /// </summary>
    public Vector2 jointStart;
	public float rotation;
	public float rotationRad;
	/// <summary>
	/// One frame line per polygon vertex, spawned lazily in DrawSelection.
	/// </summary>
	public List<iGUI.iGUIPanel> spawnedRectLines = new List<iGUI.iGUIPanel>();

	public List<MarkupHandle> spawnedHandles = new List<MarkupHandle>();
    /// <summary>
    /// Index into polygon.edges of the edge whose midpoint is jointStart. IsClicked reuses it to
    /// rebuild the first leader segment.
    /// </summary>
    private int jointEdgeIndex;
    private iGUI.iGUIPanel jointLine;
    private iGUI.iGUIPanel arrowLine;
    /// <summary>
    /// Set by IsClicked: true when the box or its outline was hit, false when a leader segment was
    /// hit. It starts true, so a Move before any click lays the box out again around the arrowhead.
    /// </summary>
    private bool lastSelectedByTextArea = true;

	public MPCallout(MarkupManager.AuxData data) : base(data) {
	}

    public override StatActionType StatisticsEvent {
        get { return StatActionType.MarkupDrawCallout; }
    }

    protected override string SavePropsKey {
        get {
            return "callout";
        }
    }

    /// <summary>
    /// Snapshots the five values SetPosition needs, so SetPositionFromData can later restore
    /// exactly this geometry.
    /// </summary>
    protected override IPositionData GetCurrentPositionData() {
        return new PositionData(position, size, rotation, positionJoint, positionEnd);
    }

    public override void SetPositionFromData(IPositionData pData) {
        var data = pData as PositionData;
        if (data != null) {
            SetPosition(data.position, data.size, data.rotation, data.positionJoint, data.positionEnd);
        }
    }

    /// <summary>
    /// Flags the render shape as changed and rebuilds all derived geometry from the five stored
    /// values.
    /// </summary>
    public void SetPosition(Vector2 position, Vector2 size, float rotation, Vector2 positionJoint, Vector2 positionEnd) {
		renderShapeChanged = true;
        this.position = position;
        this.size = size;
        this.positionJoint = positionJoint;
        this.positionEnd = positionEnd;
        this.rotation = rotation;
        rotationRad = rotation * Mathf.Deg2Rad; // 1deg = 2pi/360
        // The corners come from the half-size offsets to the top-right and bottom-right corners,
        // rotated about the centre; negating them gives the opposite corners. At zero rotation
        // with size (0.2, 0.1) the vertices are the centre plus (-0.1,-0.05), (0.1,-0.05),
        // (0.1,0.05) and (-0.1,0.05).
        var verts = new Vector2[4];
        var halfWidth = size.x / 2f;
        var halfHeight = size.y / 2f;
        var topright = new Vector2(halfWidth, halfHeight);
        var bottomright = new Vector2(halfWidth, -halfHeight);

        topright = MarkupHelper.Math2d.RotateVertex(topright, rotationRad);
        bottomright = MarkupHelper.Math2d.RotateVertex(bottomright, rotationRad);
        verts[0] = position - topright;
        verts[1] = position + bottomright;
        verts[2] = position + topright;
        verts[3] = position - bottomright;
        polygon = new Polygon(verts);

        //joint to closest edge
        jointStart = positionJoint;
        float minDistance = float.MaxValue;
        for (int i = 0; i < polygon.edges.Length; i++) {
            var edge = polygon.edges[i];
            // Squared distances keep the same ordering without a square root, and the strict
            // comparison below lets the first edge win a tie.
            float sqrDist = (positionJoint - edge.GetMiddle()).sqrMagnitude;
            if (sqrDist < minDistance) {
                minDistance = sqrDist;
                jointStart = edge.GetMiddle();
                jointEdgeIndex = i;
            }
        }
	}

    /// <summary>
    /// Lays the box out around a fixed arrowhead, using the given centre and size and resetting
    /// rotation to zero. The joint goes just outside the middle of the box side that faces the
    /// arrowhead, offset by a margin of 25 divided by imgSize.x. The larger component of the
    /// centre-to-arrowhead direction picks the side, and a tie picks the vertical side. Example:
    /// arrowhead (0.8,0.5), centre (0.5,0.5), size (0.2,0.1) and imgSize.x 500 give margin 0.05,
    /// direction (1,0), shift (-0.15,0) and joint (0.65,0.5), just right of the right edge at 0.6.
    /// </summary>
    public void SetPositionByArrowheadAndRectCenter(Vector2 arrowhead, Vector2 rectCenter, Vector2 overrideSize) {
        size = overrideSize;
        float margin = 25f / imgSize.x;
        var arrowvec = (arrowhead - rectCenter).normalized;
        Vector2 shift;
        if (Mathf.Abs(arrowvec.x) > Mathf.Abs(arrowvec.y)) {
            shift = new Vector2(-Mathf.Sign(arrowvec.x) * (margin + (size.x / 2f)), 0);
        } else {
            // Mathf.Sign returns 1 for zero. An arrowhead exactly on the centre therefore gives a
            // zero direction and places the joint on the positive-y side.
            shift = new Vector2(0, -Mathf.Sign(arrowvec.y)) * (margin + (size.y / 2f));
        }
        SetPosition(rectCenter, size, 0f, rectCenter - shift, arrowhead);
    }

    /// <summary>
    /// The arrowhead tip stands in as the shape's mass centre.
    /// </summary>
    public override Vector2 GetMassCenter() {
        return positionEnd;
    }

	/// <summary>
	/// Runs only while _selectionChanged is set, and clears it. GUI lines are spawned once, then
	/// repositioned from the current geometry on each such call.
	/// </summary>
	public override void DrawSelection() {
		if(!_selectionChanged) {
			return;
		}
		_selectionChanged = false;

		//FRAME
        if(!spawnedRectLines.Any()) {
            // The frame line count is fixed from polygon.vcount when the list is first filled.
            // refreshRect is raised whenever new GUI elements appear.
            for (int i = 0; i < polygon.vcount; i++) {
                var line = linePrefab.Spawn(containerTransform);
                spawnedRectLines.Add(line);
            }
            refreshRect = true;
        }
        if(jointLine == null) {
            jointLine = linePrefab.Spawn(containerTransform);
            refreshRect = true;
        }
        if(arrowLine == null) {
            arrowLine = linePrefab.Spawn(containerTransform);
            refreshRect = true;
        }
        // The first leader segment runs from the chosen edge midpoint to the joint; the second
        // runs from the joint to the arrowhead.
        SetLinePosition(jointLine, relative2gui(jointStart), relative2gui(positionJoint));
        SetLinePosition(arrowLine, relative2gui(positionJoint), relative2gui(positionEnd));
        PositionLines(polygon.edges, spawnedRectLines);
        if(isHandlesVisible) {
            RedrawSelectionHandles();
        }
	}

    /// <summary>
    /// After a box hit, the box is laid out again around the fixed arrowhead, so the joint follows
    /// the box and rotation is dropped. After a leader hit, the centre, joint and arrowhead shift
    /// together and rotation is kept.
    /// </summary>
    public override void Move(Vector2 offset) {
        if (lastSelectedByTextArea) {
            SetPositionByArrowheadAndRectCenter(positionEnd, position + offset, size);
        }
        else {
            SetPosition(position + offset, size, rotation, positionJoint + offset, positionEnd + offset);    
        }
    }

	/// <summary>
	/// Does nothing when visibility is unchanged. Existing handles are reused only when exactly ten
	/// are present. Otherwise they are recycled and respawned as two per edge, followed by the
	/// joint and arrowhead handles, which is the order RedrawSelectionHandles and DragHandle rely
	/// on.
	/// </summary>
	public override void ToggleHandlesVisible(bool select) {
		if(isHandlesVisible == select) {
			return;
		}
		isHandlesVisible = select;
		if(select) {
			if(spawnedHandles.Count != TOTAL_HANDLES_COUNT) {
                ClearHandles();
                for (int i = 0; i < polygon.edges.Length; i++) {
                    spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
                    spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
                }
                spawnedHandles.Add(handlePrefab.Spawn(containerTransform)); // joint
                spawnedHandles.Add(handlePrefab.Spawn(containerTransform)); // arrow
			}
            RedrawSelectionHandles();
		} else {
            ClearHandles();
		}
		refreshRect = true;
	}

    /// <summary>
    /// Even slots take each edge's start point (a corner) and odd slots take its midpoint. This
    /// needs spawnedHandles filled by ToggleHandlesVisible for the current edge count.
    /// </summary>
    private void RedrawSelectionHandles() {
            for (int i = 0; i < polygon.edges.Length; i++) {
                Edge edge = polygon.edges[i];
                var sliderHandle = spawnedHandles[2 * i];
                sliderHandle.setPosition(relative2gui(edge.p1));
                var middleHandle = spawnedHandles[2 * i + 1];
                middleHandle.setPosition(relative2gui(edge.GetMiddle()));
            }
        var jointHandle = spawnedHandles[JOINT_HANDLE_INDEX];
        jointHandle.setPosition(relative2gui(positionJoint));
        var arrowHandle = spawnedHandles[ARROWHEAD_HANDLE_INDEX];
         arrowHandle.setPosition(relative2gui(positionEnd));
	}

	/// <summary>
	/// Finds the handle under pos through the base GetHandle. A hit gives the drag cursor and the
	/// handle object; a miss returns a negative index, no cursor and no click.
	/// </summary>
	public override HandleData GetHandle(Vector2 pos) {
		bool hasClickedHandle = false;
		Vector2 handleClickPosition;
		int handle = GetHandle(spawnedHandles, pos, out handleClickPosition);
		CursorManager.CURSOR cursorType = CursorManager.CURSOR.eNONE;
		if(handle >= 0) {
			cursorType = CursorManager.CURSOR.eDRAG;
		}

        MarkupHandle spawnedHandle = null;
        if (handle >= 0) {
            spawnedHandle = spawnedHandles[handle];
            hasClickedHandle = true;
        }

        return new HandleData(hasClickedHandle, handle, cursorType, spawnedHandle, handleClickPosition);
	}

    /// <summary>
    /// Applies a drag from p1 to p2 to one handle. The offset is rotated by -rotationRad into the
    /// box's unrotated frame, so width and height change along the box's own axes. Every box handle
    /// lays the box out again through SetPositionByArrowheadAndRectCenter, keeping the arrowhead
    /// fixed and resetting rotation. The joint and arrowhead handles call SetPosition directly and
    /// keep rotation. Negative indices are ignored.
    /// </summary>
    public override void DragHandle(Vector2 p1, Vector2 p2, int handle) {
        if (handle < 0) {
            return;
        }
        var offset = p2 - p1;
        Vector2 handleOffsetNotRotated = MarkupHelper.Math2d.RotateVertex(offset, -rotationRad);
        // Corner cases (even indices) move the centre by half the offset so the opposite corner
        // stays put. At zero rotation, case 4 with offset (0.1,0.05) grows the size by (0.1,0.05)
        // and moves the centre by (0.05,0.025). Edge cases (odd indices) change one dimension and
        // move the centre by half the rotated one-axis offset, with signs set by the side the
        // handle sits on.
        switch (handle) {
            case 0:
                SetPositionByArrowheadAndRectCenter(positionEnd, position + offset / 2f, size - handleOffsetNotRotated);
                break;
            case 1:
                var _offsetTop = new Vector2(0f, handleOffsetNotRotated.y);
                var _vecTop = MarkupHelper.Math2d.RotateVertex(_offsetTop, rotationRad) / 2f;
                SetPositionByArrowheadAndRectCenter(positionEnd, position + _vecTop, size - _offsetTop);
                break;
            case 2:
                var offsetBR = new Vector2(handleOffsetNotRotated.x, -handleOffsetNotRotated.y);
                SetPositionByArrowheadAndRectCenter(positionEnd, position + offset / 2f, size + offsetBR);
                break;
            case 3:
                Vector2 offsetR = new Vector2(handleOffsetNotRotated.x, 0);
                Vector2 vecR = MarkupHelper.Math2d.RotateVertex(offsetR, rotationRad) / 2f;
                SetPositionByArrowheadAndRectCenter(positionEnd, position + vecR, size + offsetR);
                break;
            case 4:
                SetPositionByArrowheadAndRectCenter(positionEnd, position + offset / 2f, size + handleOffsetNotRotated);
                break;
            case 5:
                var _offsetBot = new Vector2(0f, handleOffsetNotRotated.y);
                var _vecBot = MarkupHelper.Math2d.RotateVertex(_offsetBot, rotationRad) / 2f;
                SetPositionByArrowheadAndRectCenter(positionEnd, position + _vecBot, size + _offsetBot);
                break;
            case 6:
                var offsetTL = new Vector2(-handleOffsetNotRotated.x, handleOffsetNotRotated.y);
                SetPositionByArrowheadAndRectCenter(positionEnd, position + offset / 2f, size + offsetTL);
                break;
            case 7:
                Vector2 offsetL = new Vector2(handleOffsetNotRotated.x, 0);
                Vector2 vecL = MarkupHelper.Math2d.RotateVertex(offsetL, rotationRad) / 2f;
                SetPositionByArrowheadAndRectCenter(positionEnd, position + vecL, size - offsetL);
                break;

            case JOINT_HANDLE_INDEX:
                SetPosition(position, size, rotation, positionJoint + offset, positionEnd);
                break;
            case ARROWHEAD_HANDLE_INDEX:
                SetPosition(position, size, rotation, positionJoint, positionEnd + offset);
                break;
        }
    }

    /// <summary>
    /// When a drag ends, any negative size component is made positive and the box is laid out again
    /// about the same centre and arrowhead. Either axis sets the flag.
    /// </summary>
    public override void OnMouseUp() {
        base.OnMouseUp();
        Vector2 _size = size;
        bool negativeSizeX = false;
        if (_size.x < 0) {
            _size.x = -_size.x;
            negativeSizeX = true;
        }
        if (_size.y < 0) {
            _size.y = -_size.y;
            negativeSizeX = true;
        }
        if (negativeSizeX) {
            SetPositionByArrowheadAndRectCenter(positionEnd, this.position, _size);
        }
    }

    public override bool IsClickedOnText(Vector2 pos) {
        if (polygon.IsPointInside(pos)) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Tests the box interior, then the box outline within lineThreshold, then the two leader
    /// segments. Besides returning the result, it records in lastSelectedByTextArea whether the box
    /// was hit.
    /// </summary>
    public override bool IsClicked(Vector2 pos) {
        lastSelectedByTextArea = polygon.IsPointInside(pos);
        if (lastSelectedByTextArea) {
            return true;
        }
        for(int i = 0; i < polygon.edges.Length; i++) {
            if (MarkupHelper.Math2d.IsPointNearLine(polygon.edges[i], pos, lineThreshold)) {
                lastSelectedByTextArea = true;
                return true;
            }
        }
        // This local segment hides the jointLine field. It rebuilds the first leader segment from
        // the stored edge index, which matches jointStart.
        var jointLine = new Edge(polygon.edges[jointEdgeIndex].GetMiddle(), positionJoint);
        if(MarkupHelper.Math2d.IsPointNearLine(jointLine, pos, lineThreshold)) {
            return true;
        }
        var arrowLine = new Edge(positionJoint, positionEnd);
        if(MarkupHelper.Math2d.IsPointNearLine(arrowLine, pos, lineThreshold)) {
            return true;
        }
        return false;
    }

	/// <summary>
	/// Returns every handle to its pool and empties the list, so the next ToggleHandlesVisible
	/// spawns a fresh set.
	/// </summary>
	private void ClearHandles() {
		foreach(var handle in spawnedHandles) {
			handle.Recycle();
		}
		spawnedHandles.Clear();
	}

	/// <summary>
	/// Opens the shared callout inspector bound to a new model for this shape and manager, and
	/// returns that window.
	/// </summary>
	public override IInspector CallInspector(MarkupManager manager) {
		var wnd = Singleton<ui.markup.CalloutInspector>.Instance;
		wnd.Show(new MPCalloutInspectorModel(this, manager));
		return wnd;
	}

	public override void ReleaseSelection() {
        base.ReleaseSelection();

		ClearHandles();
        RecycleLines(spawnedRectLines);
        RecycleLine(ref jointLine);
        RecycleLine(ref arrowLine);
	}

	/// <summary>
	/// Bounds cover the box corners plus the joint and arrowhead. jointStart is an edge midpoint,
	/// so it already lies within the corners' box.
	/// </summary>
	public override Rect GetBounds() {
        var points = new List<Vector2>(); 
        points.Add(positionJoint);
        points.Add(positionEnd);
        points.AddRange(polygon.vertices.ToList());
        return MarkupHelper.Math2d.CalculateAABB(points.ToArray());
	}

    /// <summary>
    /// Exports the leader as an arrow from joint to arrowhead and the box as centre, size and
    /// rotation; the polygon vertex list stays null.
    /// </summary>
    public override vim.Marker.Markup Convert2Vim() {
        vim.Marker.MarkupArrow markupArrow = new vim.Marker.MarkupArrow(
            TypeHelper.ToMrkrV2(positionJoint),
            TypeHelper.ToMrkrV2(positionEnd),
            arrowSize,
            (int)eArrowStart,
            (int)eArrowEnd);
        vim.Marker.MarkupStroke strokeData = GetVimStroke();
        vim.Marker.MarkupFill fillData = GetVimFill();
        vim.Marker.MarkupRect rect = new vim.Marker.MarkupRect(
                TypeHelper.ToMrkrV2(position),
                TypeHelper.ToMrkrV2(size),
                rotation);
        vim.Marker.MarkupText textData = GetVimText();
        List<vim.Marker.Vector2> polygonVertices = null;
        vim.Marker.Markup markup = new vim.Marker.Markup(vim.Marker.MarkupType.Callout, rect, fillData, strokeData, textData, markupArrow, polygonVertices);
        return markup;
	}

    public override bool IsTextElement() {
        return true;
    }

    /// <summary>
    /// Grows the box so the text fits and never shrinks it; the approximate-equality checks stop
    /// float noise from causing a new layout. Using absolute sizes, extra height moves the centre
    /// toward smaller y by half the growth, keeping the larger-y edge in place. Extra width moves
    /// the centre toward larger x, keeping the smaller-x edge. Example: size (0.2,0.1) and text
    /// height 0.14 give height 0.14 and a centre shift of (0,-0.02). Any change lays the box out
    /// again around the arrowhead, which resets rotation.
    /// </summary>
    public override void RefreshWithTextExtents(float tWidth, float tHeight) {
        bool changed = false;
        var _size = new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y));
        var shift = Vector2.zero;
        if(!Mathf.Approximately(tHeight, _size.y) && tHeight > _size.y) {
            var shiftVec = new Vector2(0f, -(tHeight - _size.y) / 2f);
            shift += shiftVec;
            _size = Helper.SetY(_size, tHeight);
            changed = true;
        }
        if(!Mathf.Approximately(tWidth, _size.x) && tWidth > _size.x) {
            var shiftVec = new Vector2((tWidth - _size.x) / 2f, 0f);
            shift += shiftVec;
            _size = Helper.SetX(_size, tWidth);
            changed = true;
        }
        if(changed) {
            SetPositionByArrowheadAndRectCenter(positionEnd, position + shift, _size);
        }
    }
    /// <summary>
    /// Fills the render record. The box becomes left, top, width and height derived from its
    /// centre. The leader becomes start (joint), end (arrowhead) and callout point (jointStart).
    /// Fill, stroke, arrow and text settings follow, with text margins set to half the text size.
    /// </summary>
    public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data) {
        data.markupType = VectorDocumentProcessor.EMarkupType.TextPointer;
        data.left = position.x - size.x / 2f;
        data.top = position.y - size.y / 2f;
        data.width = size.x;
        data.height = size.y;
        data.rotation = rotation;
        data.startX = positionJoint.x;
        data.startY = positionJoint.y;
        data.endX = positionEnd.x;
        data.endY = positionEnd.y;
        data.calloutX = jointStart.x;
        data.calloutY = jointStart.y;
        data.fillColor = FillColorBGRA();
        FillStrokeData(ref data);
        data.arrowSize = arrowSize;
        data.startType = (int) eArrowStart;
        data.endType = (int) eArrowEnd;
        data.textString = System.Text.Encoding.UTF8.GetBytes(text);
        data.textColor = TypeHelper.ToIntBGRA(textColor);
        data.textSize = textSize;
        data.textMargins = textSize*0.5f;
        // Alignment codes: Left is 0, Right is 1, and any other value is 2.
        if (textAlignment == markup.TextAlignmentEnum.Left) {
            data.textAlignment = 0;
        } else if (textAlignment == markup.TextAlignmentEnum.Right) {
            data.textAlignment = 1;
        } else {
            data.textAlignment = 2;
        }
    }

    /// <summary>
    /// Holds callout geometry for GetCurrentPositionData and SetPositionFromData. Vector2 is a
    /// struct, so each field is copied by value.
    /// </summary>
    public class PositionData : IPositionData {
        public Vector2 position;
        public Vector2 size;
        public float rotation;
        public Vector2 positionJoint;
        public Vector2 positionEnd;

        public PositionData(Vector2 position, Vector2 size, float rotation, Vector2 positionJoint, Vector2 positionEnd) {
            this.position = position;
            this.size = size;
            this.rotation = rotation;
            this.positionJoint = positionJoint;
            this.positionEnd = positionEnd;
        }
    }
}

/// <summary>
/// Adapts a ShapeInspectorModel to the arrow and callout inspector interfaces. Every member
/// forwards to that model, and the arrow's line settings map onto its border settings.
/// </summary>
public class MPCalloutInspectorModel : IInspectorModel, IArrowInspectorModel, ICalloutInspectorModel {
    private ShapeInspectorModel model;

    public MPCalloutInspectorModel(MarkupShape shape, MarkupManager manager) {
        model = new ShapeInspectorModel(shape, manager);
    }

    #region IInspectorModel Members

    /// <summary>
    /// Subscriptions pass straight to the wrapped model's event.
    /// </summary>
    public event Action OnModelWasChanged {
        add { model.OnModelWasChanged += value; }
        remove { model.OnModelWasChanged -= value; }
    }

    public void SaveShapeProps() {
        if(model != null) {
            model.SaveShapeProps();
        }
    }

    #endregion

    #region IArrowInspectorModel Members

    /// <summary>
    /// The leader line colour is stored as the shape's border colour; LineType and LineWeight map
    /// the same way.
    /// </summary>
    public markup.ColorTypeEnum LineColor {
        get { return model.BorderColor; }
        set { model.BorderColor = value; }
    }


    public markup.LineTypeEnum LineType {
        get { return model.BorderLineType; }
        set { model.BorderLineType = value; }
    }

    public int LineWeight {
        get { return model.BorderWeight; }
        set { model.BorderWeight = value; }
    }

    public void ChangeLineWeight(float speed) {
        model.ChangeBorderWeight(speed);
    }

    public markup.ArrowheadTypeEnum StartArrowheadType {
        get { return model.StartArrowheadType; }
        set { model.StartArrowheadType = value; }
    }

    public markup.ArrowheadTypeEnum EndArrowheadType {
        get { return model.EndArrowheadType; }
        set { model.EndArrowheadType = value; }
    }

    public int ArrowheadSize {
        get { return model.ArrowheadSize; }
        set { model.ArrowheadSize = value; }
    }

    public void ChangeArrowheadSize(float modifier) {
        model.ChangeArrowheadSize(modifier);
    }

    #endregion

    #region ICalloutInspectorModel Members

    public markup.ColorTypeEnum TextColor {
        get { return model.TextColor; }
        set { model.TextColor = value; }
    }

    public int TextSize {
        get { return model.TextSize; }
        set { model.TextSize = value; }
    }

    public void ChangeTextSize(float modifier) {
        model.ChangeTextSize(modifier);
    }

    public markup.TextAlignmentEnum TextAlignment {
        get { return model.TextAlignment; }
        set { model.TextAlignment = value; }
    }

    public markup.ColorTypeEnum BackgroundColor {
        get { return model.BackgroundColor; }
        set { model.BackgroundColor = value; }
    }

    public markup.OpacityTypeEnum BackgroundOpacity {
        get { return model.BackgroundOpacity; }
        set { model.BackgroundOpacity = value; }
    }

    #endregion
}
