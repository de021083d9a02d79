/*
 * Models a rectangle, text box or ellipse markup shape as a center, a signed size and a rotation.
 * SetPosition turns these into a four-vertex polygon that hit testing, bounds and selection
 * drawing all read. Every geometric change (moving, dragging a handle, rotating, growing to fit
 * text) goes through SetPosition, which also flags the shape for re-rendering. Selection lines and
 * handles are spawned from pools once and then repositioned whenever _selectionChanged is set.
 * Handle indices follow the polygon's edges, and the last index is reserved for rotation. On mouse
 * up, a negative size left by a drag is made positive.
 */
using UnityEngine;
using iGUI;
using System.Linq;
using System.Collections.Generic;
using aux;
using markup;
using ui.markup;


public class MPRect : MarkupShape
{
    /// <summary>
    /// Index of the rotation handle. Four edges with two handles each fill indices 0 to 7, so the
    /// handle added last in ToggleHandlesVisible lands at 8.
    /// </summary>
    private const int ROTATION_HANDLE = 8;

    public eType type;
    public Vector2 position;
    /// <summary>
    /// Either component can go negative while a handle is dragged past the opposite side. OnMouseUp
    /// restores positive values, and the render and text paths use absolute values.
    /// </summary>
    public Vector2 size;
    public float rotation;
    /// <summary>
    /// Radian copy of rotation, kept in step only because SetPosition writes both together.
    /// </summary>
    public float rotationRad;
    private iGUIPanel rotationHandleLine;
    /// <summary>
    /// One line per polygon vertex, spawned on the first DrawSelection and then only repositioned.
    /// </summary>
    public List<iGUIPanel> spawnedLines = new List<iGUIPanel>();
    public List<MarkupHandle> spawnedHandles = new List<MarkupHandle>();
    public Polygon polygon;

    private bool isDrawRotationHandler;
    /// <summary>
    /// Point, in relative coordinates, that the rotation helper line is drawn toward. While the
    /// angle is snapped, it is the pointer projected onto the snapped direction.
    /// </summary>
    private Vector2 lastSnappingMousePos = Vector2.zero;

    #region drag
    /// <summary>
    /// Set on the first DragHandle call and cleared in OnMouseUp, so startDragRotation is captured
    /// once per drag and realDeltaAngle accumulates the degrees turned since then.
    /// </summary>
    private bool isDrag;
    private float startDragRotation;
    private float realDeltaAngle;
    #endregion

    public enum eType { RECT, TEXT, ELLIPSE }

    public MPRect(eType type, MarkupManager.AuxData data) : base(data)
    {
        this.type = type;
    }

    public override vim.StatActionType StatisticsEvent
    {
        get
        {
            switch (type)
            {
                case eType.RECT: return vim.StatActionType.MARKUP_RECT;
                case eType.TEXT: return vim.StatActionType.MARKUP_TEXT;
                case eType.ELLIPSE: return vim.StatActionType.MARKUP_ELLIPSE;
                default: return vim.StatActionType.MARKUP_RECT;
            }
        }
    }

    protected override string SavePropsKey
    {
        get
        {
            switch (type)
            {
                case eType.RECT: return "rect";
                case eType.TEXT: return "text";
                case eType.ELLIPSE: return "ellipse";
                default: return "rect";
            }
        }
    }

    protected override IPositionData GetCurrentPositionData()
    {
        return new PositionData(position, size, rotation);
    }

    /// <summary>
    /// Data of any other IPositionData type fails the cast and is ignored.
    /// </summary>
    public override void SetPositionFromData(IPositionData pData)
    {
        PositionData data = pData as PositionData;
        if (data != null)
        {
            SetPosition(data.position, data.size, data.rotation);
        }
    }

    /// <summary>
    /// Rebuilds the polygon from center, half-size and angle. Example: center (0,0), size (4,2),
    /// rotation 0 gives corners (-2,-1), (2,-1), (2,1), (-2,1) in that order. The order decides
    /// which corner each handle index refers to.
    /// </summary>
    public void SetPosition(Vector2 position, Vector2 pSize, float pRotation)
    {
        renderShapeChanged = true;

        this.position = position;
        size = pSize;
        // The C# remainder keeps the sign, so 370 becomes 10 while -30 stays -30.
        rotation = pRotation % 360;
        rotationRad = rotation * Mathf.Deg2Rad;

        float halfWidth = size.x / 2;
        float halfHeight = size.y / 2;
        Vector2 v1 = new Vector2(halfWidth, halfHeight);
        Vector2 v2 = new Vector2(halfWidth, -halfHeight);
        v1 = MarkupHelper.Math2d.RotateVertex(v1, rotationRad);
        v2 = MarkupHelper.Math2d.RotateVertex(v2, rotationRad);

        // Corners are built from two rotated half-diagonals and their negatives, so the result
        // stays a true rectangle at any angle.
        Vector2[] vertices = new Vector2[]
        {
            position - v1,
            position + v2,
            position + v1,
            position - v2
        };

        polygon = new Polygon(vertices);
    }

    public override Vector2 GetMassCenter()
    {
        return position;
    }

    public override void DrawSelection()
    {
        // Redraws only after something set _selectionChanged, which avoids repositioning every
        // frame.
        if (!_selectionChanged) return;
        _selectionChanged = false;

        //Draw rect
        if (!spawnedLines.Any())
        {
            for (int i = 0; i < polygon.vcount; i++)
            {
                iGUIPanel line = linePrefab.Spawn(containerTransform);
                spawnedLines.Add(line);
            }
            refreshRect = true;
        }
        PositionLines(polygon.edges, spawnedLines);

        if (isHandlesVisible)
        {
            RedrawSelectionHandles();
        }
        
        if (isDrawRotationHandler)
        {
            // The helper runs from the center to the last pointer or snap point, converted to GUI
            // space.
            DrawRotationHelper(relative2gui(position), relative2gui(lastSnappingMousePos));
        }
    }

    public override void Move(Vector2 offset)
    {
        SetPosition(position + offset, size, rotation);
    }

    /// <summary>
    /// Resizes or rotates according to the handle index. Corner handles (even indices) move the
    /// center by half the pointer delta, so the opposite corner stays put. Edge handles (odd
    /// indices) change one local axis only. A negative handle means nothing was grabbed.
    /// </summary>
    public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
    {
        if (handle < 0) return;

        if (!isDrag)
        {
            startDragRotation = rotation;
            realDeltaAngle = 0;
        }
        isDrag = true;
        Vector2 delta = (p2 - p1);
        // Brings the pointer delta into the shape's unrotated frame, so width and height change
        // along the shape's own axes.
        Vector2 dRotated = MarkupHelper.Math2d.RotateVertex(delta, -rotationRad);

        switch (handle)
        {
            case 0:
                // Example: rotation 0, size (4,2), center (0,0), delta (1,0). The size becomes
                // (3,2) and the center (0.5,0), so this corner moves from x -2 to -1 while the far
                // corner stays at (2,1).
                SetPosition(position + delta / 2, size - dRotated, rotation);
                break;
            case 1:
                {
                    // Only the local y part of the drag counts. It is rotated back to world space
                    // and halved to shift the center, keeping the opposite edge fixed.
                    Vector2 posK = new Vector2(0, dRotated.y);
                    Vector2 dif = MarkupHelper.Math2d.RotateVertex(posK, rotationRad) / 2;
                    SetPosition(position + dif, size - posK, rotation);
                }
                break;
            case 2:
                SetPosition(position + delta / 2, size + new Vector2(dRotated.x, -dRotated.y), rotation);
                break;
            case 3:
                {
                    Vector2 posK = new Vector2(dRotated.x, 0);
                    Vector2 dif = MarkupHelper.Math2d.RotateVertex(posK, rotationRad) / 2;
                    SetPosition(position + dif, size + posK, rotation);
                }
                break;
            case 4:
                SetPosition(position + delta / 2, size + dRotated, rotation);
                break;
            case 5:
                {
                    Vector2 posK = new Vector2(0, dRotated.y);
                    Vector2 dif = MarkupHelper.Math2d.RotateVertex(posK, rotationRad) / 2;
                    SetPosition(position + dif, size + posK, rotation);
                }
                break;
            case 6:
                SetPosition(position + delta / 2, size + new Vector2(-dRotated.x, dRotated.y), rotation);
                break;
            case 7:
                {
                    Vector2 posK = new Vector2(dRotated.x, 0);
                    Vector2 dif = MarkupHelper.Math2d.RotateVertex(posK, rotationRad) / 2;
                    SetPosition(position + dif, size - posK, rotation);
                }
                break;
            case ROTATION_HANDLE:
                // Adds the angle swept by the pointer around the center since the previous event,
                // rather than the absolute pointer angle, so grabbing the handle causes no jump.
                float localDelta = MarkupHelper.Math2d.AngleRad((p1 - position).normalized, (p2 - position).normalized);
                realDeltaAngle += localDelta * Mathf.Rad2Deg;
                realDeltaAngle = realDeltaAngle % 360;

                float deltaAngle = (startDragRotation + realDeltaAngle);
                // Rounds to the nearest multiple of snapAngle and keeps it only within
                // snapRadiusDeg. Example: start 30 plus 14 swept gives 44; with snapAngle 45 that
                // rounds to 45, which is used if the 1-degree gap is under snapRadiusDeg.
                float snapDeltaAngle = Mathf.RoundToInt(deltaAngle / snapAngle) * snapAngle;
                if (Mathf.Abs(deltaAngle - snapDeltaAngle) < snapRadiusDeg)
                {
                    deltaAngle = snapDeltaAngle;
                    // Direction of the snapped angle. Projecting the pointer onto it makes the
                    // helper line follow the snapped axis instead of the raw cursor.
                    Vector2 lookDir = MarkupHelper.Math2d.RotateVertex(new Vector2(0, 1), snapDeltaAngle * Mathf.Deg2Rad);
                    float dotVal = Vector2.Dot(lookDir, p2 - position);
                    lastSnappingMousePos = position + lookDir * dotVal;
                }
                else
                {
                    lastSnappingMousePos = p2;
                }

                SetPosition(position, size, deltaAngle);
                break;
        }
    }

    public override void OnMouseUp()
    {
        base.OnMouseUp();
        // Ends the drag, so the next DragHandle call captures a fresh starting rotation.
        isDrag = false;
        if (isDrawRotationHandler)
        {
            isDrawRotationHandler = false;
            ClearRotationHelper();
            _selectionChanged = true;
        }
        float rotationAngle = 0;
        Vector2 rectSize = size;
        bool isInversed = false;
        // With a negative size, SetPosition yields the same four corners in another order: size
        // (-4,2) gives (2,-1), (-2,-1), (-2,1), (2,1). Making the size positive restores the
        // standard order that handle indices rely on.
        if (rectSize.x < 0)
        {
            rectSize.x = -rectSize.x;
            isInversed = true;
        }
        if (rectSize.y < 0)
        {
            rectSize.y = -rectSize.y;
            isInversed = true;
        }
        if (isInversed) SetPosition(position, rectSize, rotation + rotationAngle);
    }

    public override void ShowIfRotationHandler(int handleIndx, Vector2 mouseposRelative)
    {
        if (handleIndx == ROTATION_HANDLE)
        {
            isDrawRotationHandler = true;
            _selectionChanged = true;
            lastSnappingMousePos = mouseposRelative;
        }
    }

    public override void ToggleHandlesVisible(bool select)
    {
        // Repeated calls with the same value do nothing, so existing handles are not respawned.
        if (isHandlesVisible == select) return;
        isHandlesVisible = select;

        if (select)
        {
            // Создаем 2 оффсета на каждую ребро + 1 хендлер для вращения
            if (spawnedHandles.Count != polygon.edges.Length * 2 + 1)
            {
                // Respawns when the handle count does not match the edge count.
                ClearHandles();
                for (int i = 0; i < polygon.edges.Length; i++)
                {
                    spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
                    spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
                }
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

    private void RedrawSelectionHandles()
    {
        for (int i = 0; i < polygon.edges.Length; i++)
        {
            Edge curEdge = polygon.edges[i];

            // Even indices sit on an edge's p1 and odd ones on its middle. DragHandle's cases
            // depend on this mapping.
            MarkupHandle off1 = spawnedHandles[2 * i];
            off1.setPosition(relative2gui(curEdge.p1));

            MarkupHandle off2 = spawnedHandles[2 * i + 1];
            off2.setPosition(relative2gui(curEdge.GetMiddle()));
        }

        MarkupHandle onHandle = spawnedHandles.Last();
        // The rotation handle and its connecting line extend outward from the middle of edges[2],
        // away from the center, by dist2RotationHandle.
        Edge centerEdge = polygon.edges[2];
        Vector2 middle = centerEdge.GetMiddle();
        Vector2 lookDir = (middle - position).normalized;
        if (rotationHandleLine == null)
        {
            rotationHandleLine = linePrefab.Spawn(containerTransform);
        }
        Vector2 onLine = middle + lookDir * dist2RotationHandle;
        SetLinePosition(rotationHandleLine, relative2gui(middle), relative2gui(onLine));
        onHandle.setPosition(relative2gui(onLine));
    }

    public override HandleData GetHandle(Vector2 pos)
    {
        bool selected = false;
        Vector2 localPos;
        int handleID = GetHandle(spawnedHandles, pos, out localPos);

        CursorManager.CURSOR cursor = CursorManager.CURSOR.eNONE;
        // Indices 0 to 7 resize and the rotation index rotates. With no handle hit, a hit on the
        // body itself gives the move cursor.
        if (0 <= handleID && handleID < ROTATION_HANDLE)
            cursor = CursorManager.CURSOR.eDRAG;
        else if (handleID == ROTATION_HANDLE)
            cursor = CursorManager.CURSOR.eROTATE;

        MarkupHandle handleTransform = null;
        if (handleID >= 0)
        {
            handleTransform = spawnedHandles[handleID];
            selected = true;
        }
        else if (IsClicked(pos))
        {
            cursor = CursorManager.CURSOR.eMOVE;
            selected = true;
        }
        return new HandleData(selected, handleID, cursor, handleTransform, localPos);
    }

    public override bool IsClickedOnText(Vector2 pos)
    {
        if (type != eType.TEXT)
            return false;

        return IsClicked(pos);
    }

    public override bool IsClicked(Vector2 pos)
    {
        if (type == eType.ELLIPSE && ShowSelection == false)
        {
            // Tests the pointer in the ellipse's local frame with x²/a² + y²/b². Semi-axes grown
            // by half the line threshold form the outer limit and shrunk ones the inner.
            Vector2 p0 = pos - position;
            Vector2 pRotated = MarkupHelper.Math2d.RotateVertex(p0, -rotationRad);
            float half = lineThreshold / 2;
            Vector2 halfSize = new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y)) * 0.5f;
            float xPow = pRotated.x * pRotated.x;
            float yPow = pRotated.y * pRotated.y;

            // Example: size (10,4), lineThreshold 2 gives outer semi-axes 6 and 3. The local point
            // (5.5,0) scores 30.25/36 ≈ 0.84, so it is not rejected here.
            float selBorder = xPow / ((halfSize.x + half) * (halfSize.x + half)) + yPow / ((halfSize.y + half) * (halfSize.y + half));
            if (selBorder > 1) return false; // глубоко снаружи эллипса не кликнулось

            // A fully transparent ellipse reacts only on its outline. With inner semi-axes 4 and
            // 1, (5.5,0) scores about 1.89 and hits, while the center scores 0 and misses.
            if (opacity == 0)
            {
                float innerBorder = xPow / ((halfSize.x - half) * (halfSize.x - half)) + yPow / ((halfSize.y - half) * (halfSize.y - half));
                if (innerBorder < 1) return false; // глубоко внутри эллипса тоже
            }
            return true;
        }

        #region polygon clicking
        // Any edge within lineThreshold of the pointer counts as a hit, whether or not the shape
        // is filled.
        for (int i = 0; i < polygon.edges.Length; i++)
        {
            if (MarkupHelper.Math2d.IsPointNearLine(polygon.edges[i], pos, lineThreshold))
                return true;
        }
        // The interior counts only for text, filled shapes, or while selection is shown. Otherwise
        // a transparent rectangle is hit only on its outline.
        if (type == eType.TEXT || opacity > 0 || ShowSelection)
        {
            if (polygon.IsPointInside(pos))
                return true;
        }
        return false;
        #endregion
    }

    void ClearHandles()
    {
        // Returns every handle and the rotation line to their pools and forgets them, so
        // ToggleHandlesVisible must respawn them before any redraw.
        foreach (MarkupHandle off in spawnedHandles)
        {
            off.Recycle();
        }
        spawnedHandles.Clear();
        if (rotationHandleLine != null) rotationHandleLine.Recycle();
        rotationHandleLine = null;
    }

    public override void ReleaseSelection()
    {
        base.ReleaseSelection();
        ClearHandles();
        RecycleLines(spawnedLines);
        RecycleLine(ref rotationHandleLine);
    }

    public override vim.Marker.Markup Convert2Vim()
    {
        vim.Marker.MarkupArrow mArrow = null;

        vim.Marker.MarkupStroke mStroke = GetVimStroke();
        vim.Marker.MarkupFill mFill = GetVimFill();
        // Exports the center, the size with its current sign, and the rotation in degrees.
        // Rect-based shapes carry no arrow and no point list.
        vim.Marker.MarkupRect mRect = new vim.Marker.MarkupRect(position.ToMrkrV2(), size.ToMrkrV2(), rotation);
        vim.Marker.MarkupText mText = GetVimText();

        List<vim.Marker.Vector2> mPoints = null;

        vim.Marker.MarkupType mType;
        if (type == eType.ELLIPSE)
            mType = vim.Marker.MarkupType.ELLIPSE;
        else if (type == eType.TEXT)
            mType = vim.Marker.MarkupType.TEXT;
        else
            mType = vim.Marker.MarkupType.RECT;

        vim.Marker.Markup markup = new vim.Marker.Markup(mType, mRect, mFill, mStroke, mText, mArrow, mPoints);
        return markup;
    }

    /// <summary>
    /// Each type is shown by a shared singleton inspector. Text gets the text model, while ellipses
    /// and rectangles share MPRectInspectorModel.
    /// </summary>
    public override IInspector CallInspector(MarkupManager manager)
    {
        if (type == eType.TEXT)
        {
            TextInspector insp = Singleton<TextInspector>.Instance;
            insp.Show(new MPRTextInspectorModel(this, manager));
            return insp;
        }
        else if (type == eType.ELLIPSE)
        {
            ElipseleInspector insp = Singleton<ElipseleInspector>.Instance;
            insp.Show(new MPRectInspectorModel(this, manager));
            return insp;
        }
        else
        {
            RectangleInspector insp = Singleton<RectangleInspector>.Instance;
            insp.Show(new MPRectInspectorModel(this, manager));
            return insp;
        }
    }

    public override Rect GetBounds()
    {
        // Axis-aligned box around the rotated corners, so it grows with the rotation angle.
        return MarkupHelper.Math2d.CalculateAABB(polygon.vertices);
    }

    public override bool IsTextElement()
    {
        return type == eType.TEXT;
    }

	/// <summary>
	/// Only grows the text box to fit its text and never shrinks it. Height is added toward local
	/// -y and width toward local +x, so the opposite edges stay fixed.
	/// </summary>
	public override void RefreshWithTextExtents(float tWidth, float tHeight)
	{
		if (IsTextElement())
		{
            bool changed = false;
            Vector2 newSize = new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y));
            Vector2 posOffset = Vector2.zero;

            // Увеличиваем по вертикали
			if (!Mathf.Approximately(tHeight, newSize.y) && tHeight > newSize.y)
			{
                // Example: height 4, text height 8. The center moves 2 along local -y, so the
                // local extent goes from [-2,2] to [-6,2], keeping the +y edge fixed.
                Vector2 deltaS = new Vector2(0, -(tHeight - newSize.y) / 2);
                Vector2 rotS = MarkupHelper.Math2d.RotateVertex(deltaS, rotationRad);
                posOffset += rotS;
                newSize = newSize.SetY(tHeight);
                changed = true;
            }

            // Увеличиваем по горизонтали
            if (!Mathf.Approximately(tWidth, newSize.x) && tWidth > newSize.x)
            {
                Vector2 deltaS = new Vector2((tWidth - newSize.x) / 2, 0);
                Vector2 rotS = MarkupHelper.Math2d.RotateVertex(deltaS, rotationRad);
                posOffset += rotS;
                newSize = newSize.SetX(tWidth);
                changed = true;
            }
            
            if (changed) SetPosition(position + posOffset, newSize, rotation);
        }	
	}

	public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
    {
        if (type == eType.ELLIPSE)
            data.markupType = VectorDocumentProcessor.EMarkupType.Ellipse;
        else if (type == eType.TEXT)
            data.markupType = VectorDocumentProcessor.EMarkupType.Text;
        else
            data.markupType = VectorDocumentProcessor.EMarkupType.Rect;

        // The renderer gets an unrotated top-left box from the center and the absolute size, plus
        // the rotation as a separate value.
        Vector2 realSize = new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y));
        data.left = position.x - realSize.x / 2;
        data.top = position.y - realSize.y / 2;
        data.width = realSize.x;
        data.height = realSize.y;
        data.rotation = rotation;
        data.fillColor = FillColorBGRA();
        FillStrokeData(ref data);

        if (type == eType.TEXT)
            data.textString = System.Text.Encoding.UTF8.GetBytes(text);
        else
            data.textString = null;
        data.textColor = textColor.ToIntBGRA();
        data.textSize = textSize;
        data.textMargins = textSize * 0.5f;
        // Left maps to 0 and Right to 1. Every other alignment, including any added later, maps to
        // 2.
        switch (textAlignment)
        {
            case TextAlignmentEnum.Left: data.textAlignment = 0; break;
            case TextAlignmentEnum.Right: data.textAlignment = 1; break;
            default: data.textAlignment = 2; break;
        }
    }

    /// <summary>
    /// Snapshot of center, size and rotation, consumed by SetPositionFromData. The constructor
    /// leaves positionJoint and positionEnd at their defaults.
    /// </summary>
    public class PositionData : IPositionData
    {
        public Vector2 position;
        public Vector2 size;
        public float rotation;
        public Vector2 positionJoint;
        public Vector2 positionEnd;

        public PositionData(Vector2 position, Vector2 size, float rotation)
        {
            this.position = position;
            this.size = size;
            this.rotation = rotation;
        }
    }
}
