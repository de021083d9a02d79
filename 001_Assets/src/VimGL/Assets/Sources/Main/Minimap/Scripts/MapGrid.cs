/*
 * Draws the scene's named grid lines on the minimap and keeps two name labels per grid inside the
 * visible screen area. Create reads the grids from the scene definition and builds one line mesh
 * per grid under a shared container, whose height SetHeight controls. PositionLabels projects each
 * grid's end points to the screen, clips them to a bordered area, and spawns, moves or recycles
 * pooled labels. The labels list stays index-aligned with gridData: entries 2i and 2i+1 belong to
 * grid i.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;
using vim;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public partial class MapGrid : MonoBehaviour
{   
    /// <summary>
    /// These values are compared with the camera's orthographicSize. Above 180 every label is
    /// hidden; from 30 to 180 the font shrinks from MaxLabelSize to MinLabelSize.
    /// </summary>
    const float MaxZoom = 30f;
    const float MinZoom = 180f;

    const int MinLabelSize = 10;
    const int MaxLabelSize = 15;

    GameObject gridContainerObj;
    Transform gridContainer;

    Camera MainCamera;

    iGUIMinimap guiMinimap;

    [SerializeField] iGUIElement container;
    [SerializeField] iGUILabel labelPrefab;

    /// <summary>
    /// Null entries are slots whose label is not spawned, or has been returned to the pool.
    /// </summary>
    List<iGUILabel> labels = new List<iGUILabel>();
    List<GameObject> lines = new List<GameObject>();

    List<GridDef> gridData;

	/// <summary>
	/// Ten labels are pooled up front. The grid stays hidden until Create finds grid data.
	/// </summary>
	void Awake()
	{        
        guiMinimap = aux.Singleton<iGUIMinimap>.Instance;
        MainCamera = aux.UnityHelpers.Camera3d;
        
        gridContainerObj = new GameObject("Grid container");
        gridContainer = gridContainerObj.transform;
        
        if (labelPrefab != null)
            labelPrefab.CreatePool(10);

        ToggleVisible(false);
    }

    void ToggleVisible(bool visible)
    {
        gridContainerObj.SetActive(visible);
        guiMinimap.gridLabelsContainer.setEnabled(visible);
    }

    /// <summary>
    /// Recycles every pooled label and destroys every line, so a later Create starts from empty
    /// lists.
    /// </summary>
    public void Clear()
    {
        foreach (var line in lines)
        {
            Destroy(line);
        }

        lines.Clear();

        labelPrefab.RecycleAll();
        labels.Clear();

        gridData = null;

        ToggleVisible(false);
    }

    public void Create()
    {
        // Clearing first keeps Create repeatable without leaving duplicate lines or stale label
        // slots.
        Clear();

	    if (SceneBuilder2.Instance == null) return;

        SceneDef sceneDef = SceneBuilder2.Instance.GetSceneDef();

        gridData = sceneDef.grids;

        if (gridData == null)
            return;

        for (int i = 0; i < gridData.Count; i++)
        {
            var grid = gridData[i];

            // Two empty slots per grid, one for the start label and one for the end label, so that
            // index 2i and 2i+1 map back to grid i.
            labels.Add(null); 
            labels.Add(null);

            var line = CreateLine(
                new Vector2(grid.start.x, grid.start.z), 
                new Vector2(grid.dir.x, grid.dir.z), 
                grid.length);

            // Lines are built at local height 0 under the container, so SetHeight moves the whole
            // grid vertically.
            line.transform.parent = gridContainer;
            line.transform.localPosition = Vector3.zero;
            lines.Add(line);
        }

        ToggleVisible(true);
    }

    public void SetHeight(float h)
    {
        gridContainer.position = new Vector3(gridContainer.position.x, h, gridContainer.position.z);
    }

    /// <summary>
    /// Returns true only when a label was actually returned to the pool, which tells PositionLabels
    /// the container layout changed.
    /// </summary>
    bool RecycleLabel(int i)
    {
        if (labels[i] != null)
        {
            labels[i].Recycle();
            labels[i] = null;
            return true;
        }

        return false;
    }

    bool SpawnLabelIfNull(int i)
    {
        if (labels[i] == null)
        {
            var label = labelPrefab.Spawn(guiMinimap.gridLabelsContainer.transform);
            // Slot i belongs to grid floor(i/2); for example, slots 6 and 7 both take the name of
            // grid 3.
            label.label.text = gridData[Mathf.FloorToInt(i/2f)].name;
            label.labelColor = new Color(0f, 1f, 0f);

            labels[i] = label;
            return true;
        }

        return false;
    }

    Vector2 containerOffset;
    Rect areaRectBorders = new Rect();
    Rect areaRectNoBorders = new Rect();
    
    /// <summary>
    /// kffSide pushes each label along the line beyond its end point, scaled by sqrt(fontSize).
    /// kffPpdcular lifts it sideways by a fraction of the font size. xOffset and yOffset are the
    /// screen margins of the bordered area.
    /// </summary>
    float kffSide = -0.5f, kffPpdcular = 0.6f;
    float xOffset = 10, yOffset = 15;
    
    List<Vector2> intersections = new List<Vector2>();
    
    /// <summary>
    /// Call after the camera or panels change. Labels move every call, but refreshRect runs only
    /// when a label was spawned or recycled.
    /// </summary>
    public void PositionLabels()
    {
        if (gridData == null)
            return;

        containerOffset = container.getAbsoluteRect().position;

        var guiMinimapOffsetHorizontal = guiMinimap.IsRightPanelOpen() ? 256 : 0;

        // The bordered area is inset by 10 and 15 pixels and excludes a 48-pixel strip, the
        // container's vertical offset and, when the right panel is open, its 256-pixel width.
        areaRectBorders = new Rect(xOffset, yOffset, Screen.width - 2 * xOffset - guiMinimapOffsetHorizontal, Screen.height - 48 - 2 * yOffset - containerOffset.y);
        areaRectNoBorders = new Rect(0, 0, Screen.width - guiMinimapOffsetHorizontal, Screen.height - 48);

        bool dirty = false;

        if (MainCamera.orthographicSize > MinZoom || !guiMinimap.IsGridEnabled())
        {
            for (int i = 0; i < labels.Count; i++)
            {
                dirty |= RecycleLabel(i);
            }
        }
        else
        {
            // Example: orthographicSize 105 gives k = 75/150 = 0.5, Lerp(15, 10, 0.5) = 12.5, so
            // the font size is 12 after truncation.
            float k = Mathf.Clamp01((MainCamera.orthographicSize - MaxZoom)/(MinZoom - MaxZoom));
            int fontSize = (int)Mathf.Lerp(MaxLabelSize, MinLabelSize, k);

            float kff = Mathf.Sqrt(fontSize);

            for (int i = 0; i < gridData.Count; i++)
            {
                var grid = gridData[i];

                var start = grid.start.toUnity2();
                var dir = grid.dir.toUnity2().normalized;

                // ddd is the negated grid direction in screen axes. nrm is its perpendicular,
                // flipped so that its y is never negative, so labels sit on the upper side of the
                // line.
                var ddd = - new Vector3(dir.x, dir.z, 0f);

                var startP = start + new Vector3(0f, gridContainer.position.y, 0f);
                var endP = start + dir * grid.length + new Vector3(0f, gridContainer.position.y, 0f);

                var nrm = new Vector3(ddd.y, -ddd.x, 0f);

                if (nrm.y < 0f)
                    nrm = -nrm;

                // For font size 12, kff is about 3.46. Each label shifts about 1.73 units along
                // the line outward from its end point and 7.2 units along nrm. The start label
                // takes the opposite along-line sign from the end label.
                Vector3 screenPos1 = MainCamera.WorldToScreenPoint(startP) - (kffSide * kff) * ddd + (fontSize * kffPpdcular) * nrm;
                Vector3 screenPos2 = MainCamera.WorldToScreenPoint(endP) + (kffSide * kff) * ddd + (fontSize * kffPpdcular) * nrm;

//bringing pos to screen area, preventing from overlap over the panels

                if (areaRectNoBorders.Contains(screenPos1))
                {
                    // Only points already on screen are clamped into the bordered area. Off-screen
                    // points keep their position and are handled below by crossings with the area
                    // edges.
                    screenPos1.x = Mathf.Min(screenPos1.x, areaRectBorders.xMax);
                    screenPos1.x = Mathf.Max(screenPos1.x, areaRectBorders.xMin);

                    screenPos1.y = Mathf.Min(screenPos1.y, areaRectBorders.yMax);
                    screenPos1.y = Mathf.Max(screenPos1.y, areaRectBorders.yMin);
                }

                if (areaRectNoBorders.Contains(screenPos2))
                {

                    screenPos2.x = Mathf.Min(screenPos2.x, areaRectBorders.xMax);
                    screenPos2.x = Mathf.Max(screenPos2.x, areaRectBorders.xMin);

                    screenPos2.y = Mathf.Min(screenPos2.y, areaRectBorders.yMax);
                    screenPos2.y = Mathf.Max(screenPos2.y, areaRectBorders.yMin);
                }

                // These checks use the bordered area, so a clamped point always counts as inside.
                var p1InRect = areaRectBorders.Contains(screenPos1);
                var p2InRect = areaRectBorders.Contains(screenPos2);

                var drawed = p1InRect || p2InRect;

                if (p1InRect  && p2InRect)
                {
                    dirty |= DrawLabel(screenPos1, fontSize, 2 * i);
                    dirty |= DrawLabel(screenPos2, fontSize, 2 * i + 1);
                }
                else
                {
                    // Collects where the segment between the two label points crosses the left,
                    // bottom, right and top edges of the bordered area.
                    intersections.Clear();

                    Vector2 ip;

                    if (Intersection(new Vector2(areaRectBorders.xMin, areaRectBorders.yMin), new Vector2(areaRectBorders.xMin, areaRectBorders.yMax), screenPos1, screenPos2, out ip))
                    {
                        intersections.Add(ip);
                    }

                    if (Intersection(new Vector2(areaRectBorders.xMin, areaRectBorders.yMin), new Vector2(areaRectBorders.xMax, areaRectBorders.yMin), screenPos1, screenPos2, out ip))
                    {
                        intersections.Add(ip);
                    }

                    if (Intersection(new Vector2(areaRectBorders.xMax, areaRectBorders.yMin), new Vector2(areaRectBorders.xMax, areaRectBorders.yMax), screenPos1, screenPos2, out ip))
                    {
                        intersections.Add(ip);
                    }

                    if (Intersection(new Vector2(areaRectBorders.xMin, areaRectBorders.yMax), new Vector2(areaRectBorders.xMax, areaRectBorders.yMax), screenPos1, screenPos2, out ip))
                    {
                        intersections.Add(ip);
                    }

                    if (intersections.Count != 0)
                    {
                        // With one end inside and a single crossing, the outside end's label moves
                        // to that crossing point.
                        if (intersections.Count == 1 && (p1InRect || p2InRect))
                        {
                            //drawing label on intersection
                            if (!p1InRect)
                            {
                                drawed = true;

                                dirty |= DrawLabel(intersections[0], fontSize, 2 * i);
                                dirty |= DrawLabel(screenPos2, fontSize, 2 * i + 1);
                            }
                            else if (!p2InRect)
                            {
                                drawed = true;

                                dirty |= DrawLabel(screenPos1, fontSize, 2 * i);
                                dirty |= DrawLabel(intersections[0], fontSize, 2 * i + 1);
                            }
                        }
                        else
                        {
                            // With both ends outside, labels are placed only when the segment
                            // crosses the area exactly twice, at the two crossings.
                            if (intersections.Count == 2 && (!p1InRect && !p2InRect))
                            {
                                drawed = true;

                                dirty |= DrawLabel(intersections[0], fontSize, 2 * i);
                                dirty |= DrawLabel(intersections[1], fontSize, 2 * i + 1);
                            }
                        }
                    }
                }

                // Grids with neither end placed get both labels recycled, so no stale label stays
                // on screen.
                if (!drawed)
                {
                    dirty |= RecycleLabel(2 * i);
                    dirty |= RecycleLabel(2 * i + 1);
                }
            }   
        }

        if (dirty)
        {
            guiMinimap.gridLabelsContainer.refreshRect();
        }
    }

    bool DrawLabel(Vector3 screenPos, int fontSize, int indx)
    {
        // WorldToScreenPoint measures y from the bottom, while label positions measure from the
        // top and relative to the container, hence the flip and the offset subtraction.
        screenPos.y = Screen.height - screenPos.y;

        bool dirty = false;
        dirty |= SpawnLabelIfNull(indx);

        labels[indx].setPosition((Vector2)screenPos - containerOffset);
        labels[indx].style.fontSize = fontSize;

        return dirty;
    }

    /// <summary>
    /// Builds a single green segment as a two-vertex mesh with Lines topology, lying in the XZ
    /// plane at local y 0.
    /// </summary>
    GameObject CreateLine(Vector2 pos, Vector2 dir, float length)
    {
        var gameObject = new GameObject("line");

        var meshRenderer = gameObject.AddComponent<MeshRenderer>();
        meshRenderer.material = new Material(Shader.Find("Custom/SolidColor")); 
        meshRenderer.material.color = Color.green;

        var meshFilter = gameObject.AddComponent<MeshFilter>();
        var mesh = new Mesh();
        meshFilter.mesh = mesh;

        var v1 = pos;
        var v2= pos + dir.normalized * length;

        mesh.vertices = new Vector3[]{new Vector3(v1.x, 0f, v1.y), new Vector3(v2.x, 0f, v2.y)};
        mesh.SetIndices(new[]{0, 1}, MeshTopology.Lines, 0);
        mesh.RecalculateBounds(); 

        return gameObject;
    }
}
