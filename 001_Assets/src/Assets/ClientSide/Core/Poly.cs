/*
 * Models a polyline markup as a vertex array wrapped in a Polygon. SetPosition stores the array
 * and rebuilds the polygon; Move and DragHandle edit the array in place and then call SetPosition
 * again. Before rendering, OnBeforeRender reverses the vertex order when needed, so the
 * quarter-turned direction of the first edge points inside. DrawSelection draws the edges, with or
 * without the closing edge, plus a snap marker on the first vertex, and one handle per vertex lets
 * each point be dragged. Convert2Vim and UpdateRenderData export the vertices with stroke and
 * fill.
 */
using aux;
using iGUI;
using markup;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class MPPolyline : MarkupShape {

	public Vector2 position;
	public Vector2 size;
	public Polygon polygon;
	public List<iGUIPanel> spawnedLines = new List<iGUIPanel>();
    /// <summary>
    /// This array is shared with the polygon built from it. Edits happen in place and are followed
    /// by SetPosition.
    /// </summary>
    private Vector2[] vertices;
	public List<MarkupHandle> spawnedHandles = new List<MarkupHandle>();
    /// <summary>
    /// Prefab for the marker shown at the first vertex while drawSnap is on.
    /// </summary>
    private iGUIPanel snappingPrefab;
    private iGUIPanel spawnedSnap;
    /// <summary>
    /// When false, the selection leaves out the edge that closes the shape back to the first
    /// vertex.
    /// </summary>
    private bool drawLastEdge = true;
    private bool drawSnap;

    public MPPolyline(MarkupManager.AuxData data) : base(data) {
        snappingPrefab = data.snapPrefab;
    }

    public override StatActionType StatisticsEvent {
        get { return StatActionType.MarkupDrawPoly; }
    }

    protected override string SavePropsKey {
        get {
            return "polyline";
        }
    }

    protected override IPositionData GetCurrentPositionData() {
        return new PositionData(vertices);
    }

    public override void SetPositionFromData(IPositionData pData) {
        var data = pData as PositionData;
        if (data != null) {
            SetPosition(data.vertices);
        }
    }

    /// <summary>
    /// Keeps the caller's array rather than a copy, so later in-place edits through Move or
    /// DragHandle change it as well.
    /// </summary>
    public void SetPosition(Vector2[] vertices) {
		renderShapeChanged = true;
        this.vertices = vertices;
        polygon = new Polygon(vertices);
    }
    /// <summary>
    /// Checks winding from the first edge. The vector (y, -x) is the edge direction turned a
    /// quarter turn, and a point 0.001 from the edge midpoint along it must lie inside. For an edge
    /// from (0,0) to (1,0) the test point is (0.5,-0.001); if the polygon lies at positive y, that
    /// point is outside and the vertex order is reversed. This needs at least one edge.
    /// </summary>
    public override void OnBeforeRender() {
        var edge = polygon.edges[0].p2 - polygon.edges[0].p1;
        var inwardVector = new Vector2(edge.y, -edge.x);
        if (!polygon.IsPointInside(polygon.edges[0].GetMiddle() + inwardVector.normalized * 0.001f)) {
            SetPosition(vertices.Reverse().ToArray());
        }
    }

    /// <summary>
    /// Changing the flag marks the selection as changed so the next DrawSelection redraws.
    /// </summary>
    public void ToggleDrawLastEdge(bool drawLastEdge) {
        if(this.drawLastEdge != drawLastEdge) {
            this.drawLastEdge = drawLastEdge;
            _selectionChanged = true;
        }
    }

    public void ToggleDrawSnapAroundStartPoint(bool drawSnap) {
        if(this.drawSnap != drawSnap) {
            this.drawSnap = drawSnap;
            _selectionChanged = true;
            // Turning the snap off recycles the marker right away instead of waiting for
            // DrawSelection.
            if(!drawSnap && spawnedSnap != null) {
                RecycleLine(ref spawnedSnap);
            }
        }
    }

    public override Vector2 GetMassCenter() {
        return aux.MarkupHelper.Math2d.GetMassCenter(vertices);
    }

	public override void DrawSelection() {
		if(!_selectionChanged) {
			return;
		}
		_selectionChanged = false;
        // Without the last edge the selection shows an open path. Lines are respawned only when
        // the number of drawn edges changes.
        Edge[] edgesToDraw = new Edge[drawLastEdge ? polygon.edges.Length : polygon.edges.Length - 1];
        for (int i = 0; i < edgesToDraw.Length; i++) {
            edgesToDraw[i] = polygon.edges[i];
        }

        if (spawnedLines.Count != edgesToDraw.Length) {
            foreach (var spawn in spawnedLines) {
                spawn.Recycle();
            }
            spawnedLines.Clear();
            for (int i = 0; i < edgesToDraw.Length; i++) {
                var line = linePrefab.Spawn(containerTransform);
                spawnedLines.Add(line);
            }
            refreshRect = true;
        }
        if(drawSnap && spawnedSnap == null) {
            spawnedSnap = snappingPrefab.Spawn(containerTransform);
        } else if (!drawSnap && spawnedSnap != null) {
            RecycleLine(ref spawnedSnap);
        }
        // The marker follows the first vertex on every redraw.
        if(drawSnap && polygon != null && polygon.vertices.Length > 0) {
            spawnedSnap.setPosition(relative2gui(polygon.vertices[0]));
        }
        PositionLines(edgesToDraw, spawnedLines);
        if(isHandlesVisible) {
            RedrawSelectionHandles();
        }
	}

    public override void Move(Vector2 offset) {
        MarkupHelper.Math2d.ShiftVertices(vertices, offset);
        SetPosition(vertices);
    }

    /// <summary>
    /// The handle index equals the vertex index. Out-of-range indices are ignored, and the chosen
    /// vertex moves by the full drag offset.
    /// </summary>
    public override void DragHandle(Vector2 p1, Vector2 p2, int handle) {
        if (handle < 0 || handle >= vertices.Length) {
            return;
        }
        var offset = p2 - p1;
        vertices[handle] += offset;
        SetPosition(vertices);
    }

    /// <summary>
    /// One handle per vertex; existing handles are reused while their count still matches.
    /// </summary>
    public override void ToggleHandlesVisible(bool select) {
		if(isHandlesVisible == select) {
			return;
		}
		isHandlesVisible = select;
		if(select) {
			if(spawnedHandles.Count != polygon.vertices.Length) {
                ClearHandles();
                for (int i = 0; i < polygon.vertices.Length; i++) {
                    spawnedHandles.Add(handlePrefab.Spawn(containerTransform));
                }
			}
            RedrawSelectionHandles();
		} else {
            ClearHandles();
		}
		refreshRect = true;
	}

    private void RedrawSelectionHandles() {
        for (int i = 0; i < polygon.vertices.Length; i++) {
            Vector2 v = polygon.vertices[i];
            var sliderHandle = spawnedHandles[i];
            sliderHandle.setPosition(relative2gui(v));
        }
	}

	/// <summary>
	/// When no handle is hit but the shape is, the result still counts as a click, with a negative
	/// handle index and the move cursor.
	/// </summary>
	public override HandleData GetHandle(Vector2 pos) {
		bool hasClickedHandle = false;
        CursorManager.CURSOR cursorType = CursorManager.CURSOR.eNONE;

        Vector2 handleClickPosition;
		int handle = GetHandle(spawnedHandles, pos, out handleClickPosition);
		if(handle >= 0) {
			cursorType = CursorManager.CURSOR.eDRAG;
		}

        MarkupHandle spawnedHandle = null;
        if (handle >= 0) {
            spawnedHandle = spawnedHandles[handle];
            hasClickedHandle = true;
        } else if(IsClicked(pos)) {
            cursorType = CursorManager.CURSOR.eMOVE;
            hasClickedHandle = true;
        }
        return new HandleData(hasClickedHandle, handle, cursorType, spawnedHandle, handleClickPosition);
	}

    /// <summary>
    /// The interior counts only while the selection is shown or the fill has opacity. Otherwise
    /// only points within lineThreshold of an edge count, the closing edge included.
    /// </summary>
    public override bool IsClicked(Vector2 pos) {
        if(ShowSelection || opacity > 0f) {
            if (polygon.IsPointInside(pos)) {
                return true;
            }
        }
        for(int i = 0; i < polygon.edges.Length; i++) {
            if (MarkupHelper.Math2d.IsPointNearLine(polygon.edges[i], pos, lineThreshold)) {
                return true;
            }
        }
        return false;
    }

	private void ClearHandles() {
		foreach(var handle in spawnedHandles) {
			handle.Recycle();
		}
		spawnedHandles.Clear();
	}

	public override void ReleaseSelection() {
        base.ReleaseSelection();

		ClearHandles();
        RecycleLines(spawnedLines);
        RecycleLine(ref spawnedSnap);
	}

	public override Rect GetBounds() {
        return MarkupHelper.Math2d.CalculateAABB(this.polygon.vertices);
	}

    /// <summary>
    /// Only vertices, stroke and fill are exported; the rect, text and arrow parts stay null.
    /// </summary>
    public override vim.Marker.Markup Convert2Vim() {
        vim.Marker.MarkupArrow markupArrow = null;
        vim.Marker.MarkupStroke strokeData = GetVimStroke();
        vim.Marker.MarkupFill fillData = GetVimFill();
        vim.Marker.MarkupRect rect = null;
        vim.Marker.MarkupText textData = null;
        var polygonVertices = new List<vim.Marker.Vector2>();
        for (int i = 0; i < this.polygon.vertices.Length; i++) {
            polygonVertices.Add(new Marker.Vector2 { x = this.polygon.vertices[i].x, y = this.polygon.vertices[i].y });
        }
        vim.Marker.Markup markup = new vim.Marker.Markup(vim.Marker.MarkupType.Polyline, rect, fillData, strokeData, textData, markupArrow, polygonVertices);
        return markup;
    }
    public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data) {
        data.markupType = VectorDocumentProcessor.EMarkupType.Poly;
        data.fillColor = FillColorBGRA();
        FillStrokeData(ref data);
        // Points are stored as interleaved x, y pairs: three vertices give six floats, x0, y0, x1,
        // y1, x2, y2.
        data.points = new float[this.polygon.vertices.Length * 2];
        for (int i = 0; i < polygon.vertices.Length; i++) {
            data.points[2 * i] = this.polygon.vertices[i].x;
            data.points[2 * i + 1] = this.polygon.vertices[i].y;
        }
    }

    public override IInspector CallInspector(MarkupManager manager) {
        var wnd = Singleton<ui.markup.PolylineInspector>.Instance;
        wnd.Show(new MPRectInspectorModel(this, manager));
        return wnd;
    }

    /// <summary>
    /// Copies the vertex array element by element, so the snapshot is not altered by later in-place
    /// edits to the live array.
    /// </summary>
    public class PositionData : IPositionData {
        public Vector2[] vertices;

        public PositionData(Vector2[] pvertices) {
            vertices = new Vector2[pvertices.Length];
            for(int i = 0; i < pvertices.Length; i++) {
                vertices[i] = pvertices[i];
            }
        }
    }
}
