/*
 * Lets the user place, move, scale and rotate a box whose six faces clip the 3D scene, and passes
 * the resulting plane set to SceneBuilder2. Awake builds the hidden cube, its six face planes and
 * eight corner gizmos, and wires the panel buttons. OnOpen shows the cube, either reusing the
 * current section clip or centring a new cube, and selects a mode. Each mode is an IEnumerator
 * that Update steps once per frame; it raycasts to pick a face, changes the cube transform and
 * calls CutByCube, which turns the face transforms into normal/distance pairs. The shared dragging
 * flag also switches camera navigation off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using vib;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using Screen = UnityEngine.Screen;

public class SectionCube : MonoBehaviour
{
    /// <summary>
    /// Prefab cloned once by CreateCube; its BoxCollider is used for face picking and for the
    /// camera-inside test.
    /// </summary>
    [SerializeField] private BoxCollider cubePrefab;
    /// <summary>
    /// Alpha of the translucent face fill; border alphas switch between the two values below on
    /// selection.
    /// </summary>
    private const float planeAlpha = 0.1f;
    private const float NotSelectedBorderAlpha = 0.3f;
    private const float SelectedBorderAlpha = 1;

    private GameObject cube = null;
    private BoxCollider cubeCollider;
    private Transform cubeTransform;
    /// <summary>
    /// Always six faces after CreateCube, in the order +x, -x, +y, -y, +z, -z in cube space, so
    /// indices 0/1, 2/3 and 4/5 are opposite pairs. CutByCube and CalculateSnapVectors rely on that
    /// order.
    /// </summary>
    private List<SectionPlane> cubePlanes = new List<SectionPlane>();
    [SerializeField] private GameObject snapPrefab;
    private GameObject snapContainer;
    [SerializeField] private Color snapsColor = Color.blue;
    /// <summary>
    /// Eight gizmos, one per cube corner, placed by RotationUpdate while a rotation is snapped.
    /// </summary>
    private List<GameObject> snapGizmos = new List<GameObject>();

    [SerializeField] private iGUIElement content;
    [SerializeField] private ToggleButton2 scaleOneMode;
    [SerializeField] private ToggleButton2 moveMode;
    [SerializeField] private ToggleButton2 scaleAllMode;
    [SerializeField] private ToggleButton2 rotateMode;
    [SerializeField] private Element clearButton;
    [SerializeField] private Element newButton;
    /// <summary>
    /// The four mode toggles, kept so ModeClicked can reset them all before pressing one.
    /// </summary>
    private List<ToggleButton2> modesButtons;
    private bool isActive = false;

    private int layerSectionCut;
    private int layerScene;

    /// <summary>
    /// The active mode's enumerator. It is advanced by hand in Update, not started with
    /// StartCoroutine, so its locals persist between frames until a new mode replaces it.
    /// </summary>
    private IEnumerator currentMode;
    private Transform mainCameraTransform;

    /// <summary>
    /// Set on each OnOpen so that only the first cut after opening records a statistic.
    /// </summary>
    private bool waitingForStatiscticsCut;

    /// <summary>
    /// Screen diagonal in pixels, computed once in Awake. RotationUpdate divides drag length by it
    /// so rotation speed doesn't depend on resolution.
    /// </summary>
    private float screenDiag;
    private bool _dragging;
    private bool dragging
    {
        get
        {
            return _dragging;
        }
        set
        {
            _dragging = value;
            // Every write also toggles camera navigation, so navigation is off exactly while a
            // face or the whole cube is being dragged.
            aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable = !IsDragging();
        }
    }

    /// <summary>
    /// Loads the cube from a marker's six stored cut planes. Normals and distances are negated
    /// before use. Only the normals of planes 0, 2 and 4 are read; the others supply distances
    /// alone. Markers without exactly six planes are ignored.
    /// </summary>
    public void SetSectionCube(vim.Marker marker)
    {
        if (marker == null)
            return;
        List<vim.Marker.Plane> planes = marker.Sectioncuts;
        if (planes != null && planes.Count == 6)
        {
            SetSectionCube(
                -planes[0].normal.ToV3(), -planes[0].dist, -planes[1].dist,
                -planes[2].normal.ToV3(), -planes[2].dist, -planes[3].dist,
                -planes[4].normal.ToV3(), -planes[4].dist, -planes[5].dist);
        }
    }

    public void SetSectionCube(Vector3 n0, float d0, float d1, Vector3 n2, float d2, float d3, Vector3 n4, float d4, float d5, bool silently = false)
    {
        // Each pair of distances uses the CutByCube convention d = -dot(point on plane, normal).
        // For opposite faces at centre c with extent s, d0 - d1 = -2·dot(n0, c) and |d0 + d1| = s.
        // Example: d0 = -3, d1 = 1 gives x = -2 and an extent of 2.
        float x = (d0 - d1) / 2;
        float y = (d2 - d3) / 2;
        float z = (d4 - d5) / 2;
        //find position that is equally distant from all planes
        Vector3 pos = -(x * Vector3.Cross(n2, n4) + y * Vector3.Cross(n4, n0) + z * Vector3.Cross(n0, n2)) / Vector3.Dot(n0, Vector3.Cross(n2, n4));
        cubeTransform.position = pos;
        // The rotation is built so n0 is the local forward axis and n2 the up hint. The scale
        // components below take each pair's absolute extent.
        cubeTransform.rotation = Quaternion.LookRotation(n0, n2);
        cubeTransform.localScale = new Vector3(Mathf.Abs(d4 + d5), Mathf.Abs(d2 + d3), Mathf.Abs(d0 + d1));
        // silently is passed straight through to SceneBuilder2.SetClippingCube.
        CutByCube(silently);
    }

    public bool IsActive()
    {
        return isActive;
    }

    public bool IsDragging()
    {
        return dragging;
    }

    /// <summary>
    /// Can be null; every builder call in this class is guarded.
    /// </summary>
    SceneBuilder2 builder { get { return SceneBuilder2.Instance; } }

    void RenderDisableScreenshot()
    {
        if (builder != null)
            builder.renderDisableScreenshotRequest();
    }

    // Use this for initialization
    void Awake()
    {
        // Caches screen size, layers and the camera, then hooks the mode, clear and new buttons.
        // It then creates the hidden cube and the corner gizmos and subscribes to project unload
        // and clipping-mode changes. CreateCube must run here, before any mode or OnOpen uses
        // cubeTransform or cubePlanes.
        screenDiag = Mathf.Sqrt(Screen.width * Screen.width + Screen.height * Screen.height);

        dragging = false;
        var cam3d = UnityHelpers.Camera3d;
        mainCameraTransform = (cam3d).transform;
        int layerMarkers = LayerMask.NameToLayer("markers");
        layerSectionCut = LayerMask.NameToLayer("sectionCut");
        // Raycast mask for every layer except the cube's own layer and markers.
        // PositionCubeAtScreenCenter uses it so the scene, not the cube, is hit.
        layerScene = ~((1 << layerSectionCut) | (1 << layerMarkers));

        modesButtons = new List<ToggleButton2>() { scaleOneMode, moveMode, scaleAllMode, rotateMode };
        foreach (var m in modesButtons)
        {
            // A fresh local per iteration gives each lambda its own button, whatever the
            // compiler's foreach capture rules.
            var mLocal = m;
            m.clickCallback += () => { ModeClicked(mLocal); };
        }
        clearButton.clickCallback += Clear;
        newButton.clickCallback += CreateNewSectionCube;
        CreateCube();

        // Hides the cube when a project is about to unload, so it doesn't linger over the next
        // scene.
        Singleton<ProjectOpener>.Instance.BeforeUnload += delegate(Project p, bool b)
        {
            if (cube != null)
                cube.SetActive(false);
        };

        //HelperAxis
        snapContainer = new GameObject("SectionCube snapObjects");
        // Eight corners: RotationUpdate fills them with the x, y, z = ±1 triple loop.
        for (int i = 0; i < 8; i++)
        {
            var axis = Instantiate(snapPrefab);
            axis.GetComponent<MeshRenderer>().material.color = snapsColor;
            snapGizmos.Add(axis);
            axis.transform.parent = snapContainer.transform;
        }
        snapContainer.SetActive(false);

        SceneBuilder2.ClippingModeChanged += HandleClippingModeChanged;
    }

    public void OnOpen()
    {
        // Opening the panel re-arms the one-time statistic and forces scale-one mode. ModeClicked
        // returns early if that toggle is already on, and then currentMode is kept.
        waitingForStatiscticsCut = true;
        content.setEnabled(true);
        ModeClicked(scaleOneMode);
        isActive = true;

        // An existing section-cube clip is kept and shown in editing look. Otherwise a fresh cube
        // is centred on screen.
        if (builder != null
            && builder.Clipping
            && builder.IsSectionClipping
            && builder.IsClippingCube)
        {
            cube.SetActive(true);
            cubePlanes.ForEach(p => p.ToggleMode(true));
        }
        else
            CreateNewSectionCube();

        if (builder != null)
            builder.renderDisableScreenshotRequest();
    }

    void HandleClippingModeChanged()
    {
        // Decides visibility after the panel state or the builder's clipping mode changes. While
        // the panel is active the cube is always shown. When it is inactive, the cube stays
        // visible only if a section-cube clip is applied, and then in the non-editing look
        // (ToggleMode false).
        if (cube == null)
            return;
        if (isActive)
            cube.SetActive(true);
        else if (builder != null
            && builder.Clipping
            && builder.IsSectionClipping
            && builder.IsClippingCube)
        {
            cube.SetActive(true);
            cubePlanes.ForEach(p => p.ToggleMode(false));
        }
        else
            cube.SetActive(false);
    }

    public void OnClosing()
    {
        // Ends any drag first, so navigation is turned back on before the panel closes.
        dragging = false;
        content.setEnabled(false);
        isActive = false;
        HandleClippingModeChanged();
    }

    /// <summary>
    /// Drops the current section clip and highlight, then centres the cube. No cut is sent here;
    /// clipping resumes only when a mode next calls CutByCube.
    /// </summary>
    void CreateNewSectionCube()
    {
        if (builder != null)
        {
            builder.TurnOffClippingHighlight();
            builder.DisableSectionClipping(false);
            RenderDisableScreenshot();
        }
        PositionCubeAtScreenCenter();
    }

    public void Clear()
    {
        // Resets dragging, removes the clip and hides the cube. Update then stops stepping the
        // mode until the cube is shown again.
        dragging = false;
        if (builder != null)
        {
            builder.DisableSectionClipping(false);
            RenderDisableScreenshot();
        }
        cube.SetActive(false);
    }

    void ModeClicked(ToggleButton2 m)
    {
        // Clicking the toggle that is already on keeps the running mode and its drag state.
        if (m.IsOn)
            return;
        if (m == scaleOneMode)
            currentMode = ScaleOneUpdate();
        else if (m == moveMode)
            currentMode = MoveUpdate();
        else if (m == scaleAllMode)
            currentMode = ScaleAllUpdate();
        else if (m == rotateMode)
            currentMode = RotationUpdate();
        // All toggles drop to Clicked, then only the chosen one is set to Pressed.
        modesButtons.ForEach(b => b.CurrentState = ToggleButton2.State.Clicked);
        m.CurrentState = ToggleButton2.State.Pressed;
    }

    void Update()
    {
        // Modes advance only while the panel is open and the cube is visible; a hidden cube
        // freezes the enumerator mid-state.
        if (!isActive || !cube.activeSelf)
            return;
        if (currentMode != null)
            currentMode.MoveNext();
    }

    /// <summary>
    /// Slides the whole cube along the normal of the face that was grabbed. previousHit carries the
    /// last point on that normal line across frames.
    /// </summary>
    IEnumerator MoveUpdate()
    {
        SectionPlane selectedPlane = null;
        Vector3 previousHit = Vector3.zero;
        while (true)
        {
            if (selectedPlane == null && Input.GetMouseButtonDown(0))
            {
                selectedPlane = SelectPlaneByRayCast(out previousHit);
                if (selectedPlane != null)
                    dragging = true;
            }
            if (selectedPlane != null && Input.GetMouseButton(0))
            {
                Vector3 currentHit;
                if (GetDeltaByMousePos(selectedPlane.tm, previousHit, out currentHit))
                {
                    // Only the part of the pointer movement along the face normal is used, so the
                    // cube moves on one axis.
                    var delta = Vector3.Dot(selectedPlane.tm.forward, (currentHit - previousHit));
                    cubeTransform.position += delta * selectedPlane.tm.forward;
                    previousHit = currentHit;
                }
                // The cut and screenshot-disable request are sent every held frame, even when no
                // new hit was found.
                CutByCube();
                RenderDisableScreenshot();
            }
            if (selectedPlane != null && Input.GetMouseButtonUp(0))
            {
                dragging = false;
                selectedPlane = null;
                ClearSelection();
            }
            yield return null;
        }
    }

    //scale in one dimension
    IEnumerator ScaleOneUpdate()
    {
        // Drags one face outward or inward while the opposite face stays fixed. Example: a +x face
        // dragged 2 units moves the centre 1 unit and grows the x scale by 2, so the +x face moves
        // 2 and the -x face stays put.
        SectionPlane selectedPlane = null;
        Vector3 previousHit = Vector3.zero;
        while (true)
        {
            if (selectedPlane == null && Input.GetMouseButtonDown(0))
            {
                selectedPlane = SelectPlaneByRayCast(out previousHit);
                if (selectedPlane != null)
                    dragging = true;
            }
            if (selectedPlane != null && Input.GetMouseButton(0))
            {
                Vector3 currentHit;
                if (GetDeltaByMousePos(selectedPlane.tm, previousHit, out currentHit))
                {
                    var delta = Vector3.Dot(selectedPlane.tm.forward, (currentHit - previousHit));
                    cubeTransform.position += delta / 2 * selectedPlane.tm.forward;
                    // scaleValue is the absolute face normal in cube space, such as (1,0,0) for
                    // both x faces, so only that axis's scale changes.
                    cubeTransform.localScale += delta * selectedPlane.scaleValue;
                    previousHit = currentHit;
                }
                var s = cubeTransform.localScale;
                // Each axis is clamped to at least 1. When the clamp takes effect after the centre
                // has already moved, the opposite face shifts.
                cubeTransform.localScale = new Vector3(Mathf.Max(1, s.x), Mathf.Max(1, s.y), Mathf.Max(1, s.z));
                CutByCube();
                RenderDisableScreenshot();
            }
            if (selectedPlane != null && Input.GetMouseButtonUp(0))
            {
                dragging = false;
                selectedPlane = null;
                ClearSelection();
            }
            yield return null;
        }
    }

    IEnumerator ScaleAllUpdate()
    {
        // Scales the whole cube uniformly. Drag points come from a plane through the cube centre
        // facing the camera, fixed at press time.
        Plane startPlane = new Plane();
        Vector3 previousHit = Vector3.zero;
        Vector3 currentHit = Vector3.zero;
        while (true)
        {
            //start
            if (!dragging && Input.GetMouseButtonDown(0) && IsMouseOnCube())
            {
                // A press starts only when the pointer ray hits the cube, or the camera is inside
                // its bounds (see IsMouseOnCube). This mode has no selected plane; the dragging
                // flag is its state.
                startPlane = new Plane(mainCameraTransform.forward, cubeTransform.position);
                var cam3d = UnityHelpers.Camera3d;
                var ray = cam3d.ScreenPointToRay(UnityHelpers.Camera3dMousePosition);
                float dist;
                if (startPlane.Raycast(ray, out dist))
                {
                    dragging = true;
                    previousHit = ray.origin + ray.direction * dist;
                    cubePlanes.ForEach(p => p.ToggleSelect(true));
                }
            }
            //update
            if (dragging && Input.GetMouseButton(0))
            {
                var cam3d = UnityHelpers.Camera3d;
                var ray = cam3d.ScreenPointToRay(UnityHelpers.Camera3dMousePosition);
                float dist;
                if (startPlane.Raycast(ray, out dist))
                {
                    currentHit = ray.origin + ray.direction * dist;
                    Vector3 delta = currentHit - previousHit;
                    // Positive when the pointer moves away from the cube centre and negative
                    // toward it, so an outward drag enlarges the cube.
                    float relativeVal = Vector3.Dot(delta, (currentHit - cubeTransform.position).normalized);

                    Vector3 oldScalse = cubeTransform.localScale;
                    // Gain is 0.65 × max(10, √|scale|), so at least 6.5. Example: scale (4,4,4)
                    // has magnitude ≈6.93 and root ≈2.63, so the gain is 6.5.
                    float kff = 0.65f * Mathf.Max(10, Mathf.Sqrt(cubeTransform.localScale.magnitude));
                    // Growing along the normalized scale vector keeps the axis ratios.
                    cubeTransform.localScale += kff * relativeVal * cubeTransform.localScale.normalized;

                    float newMin = Mathf.Min(new float[] { cubeTransform.localScale.x, cubeTransform.localScale.y, cubeTransform.localScale.z });
                    // If any axis would fall below 1, the old scale is divided by its smallest
                    // axis so that axis becomes exactly 1. Example: (2,4,8) becomes (1,2,4). A
                    // zero old minimum falls back to a unit cube to avoid dividing by zero.
                    if (newMin < 1f)
                    {
                        float oldMin = Mathf.Min(new float[] { oldScalse.x, oldScalse.y, oldScalse.z });
                        if (oldMin == 0)
                            cubeTransform.localScale = Vector3.one;
                        else
                            cubeTransform.localScale = oldScalse / oldMin;
                    }
                    CutByCube();
                    RenderDisableScreenshot();

                    previousHit = currentHit;
                }
            }
            //end
            if (dragging && Input.GetMouseButtonUp(0))
            {
                // Releasing the button ends the drag and turns all face highlights off, which the
                // press had turned on.
                dragging = false;
                ClearSelection();
            }
            yield return null;
        }
    }

    /// <summary>
    /// Rotates the cube about one face normal chosen from the drag direction, with snapping to 90°
    /// steps. No axis is chosen until the pointer has moved more than 15 px from the press point.
    /// </summary>
    IEnumerator RotationUpdate()
    {
        SectionPlane selectedPlane = null;
        Vector3 startHit = Vector3.zero;
        Vector2 firstTouch = Vector2.zero;
        Vector2 currentTouch = Vector2.zero;
        Vector2 previousTouch = Vector2.zero;
        // Degrees of rotation per full screen-diagonal of drag. Example: on 1920×1080 (diagonal
        // ≈2203 px) a 100 px drag rotates ≈27°.
        float sensivity = 600;
        float rotateStartTresholdPixels = 15;
        SectionPlane rotatePlane = null;
        Vector3 rotateVector = Vector3.zero;
        // Snap window in degrees. The face's right vector snaps when it is within 4° of a snap
        // vector.
        float snapAngle = 4;
        List<Vector3> snapVectors = new List<Vector3>();
        int snapAnglesIn90 = 1;
        bool snapped = false;
        while (true)
        {
            //start
            if (selectedPlane == null && Input.GetMouseButtonDown(0))
            {
                // The press must land on a cube face; the face hit point is kept to measure the
                // drag direction later.
                firstTouch = UnityHelpers.Camera3dMousePosition;
                RaycastHit hit;
                selectedPlane = RaycastOnCubeObject(firstTouch, out hit);
                if (selectedPlane != null)
                {
                    dragging = true;
                    startHit = hit.point;
                    selectedPlane.ToggleSelect(true);
                }
            }
            //update
            if (selectedPlane != null && Input.GetMouseButton(0))
            {
                // The rotation axis is picked once per drag, after the threshold is passed and the
                // pointer ray meets the grabbed face's plane.
                if (rotatePlane == null)
                {
                    Plane p = new Plane(selectedPlane.tm.forward, selectedPlane.tm.position);
                    currentTouch = UnityHelpers.Camera3dMousePosition;
                    var cam3d = UnityHelpers.Camera3d;
                    var ray = cam3d.ScreenPointToRay(currentTouch);
                    float dist;
                    if ((currentTouch - firstTouch).magnitude > rotateStartTresholdPixels && p.Raycast(ray, out dist))
                    {
                        Vector3 hit = ray.origin + ray.direction * dist;
                        Vector3 deltaDir = hit - startHit;
                        // Faces are sorted ascending by PlaneMesure, and index 4 is taken, the
                        // face with the second-highest measure of the six.
                        var sortedPlanes = SortPlanesByDot(deltaDir);

                        int maxDistPlane = 4;
                        rotatePlane = sortedPlanes[maxDistPlane];
                        // The rotation direction starts as whichever in-plane axis of the grabbed
                        // face is nearly perpendicular to the rotation axis (|dot| < 0.1). The
                        // sign test then orients it relative to the offset from the cube centre.
                        if (Mathf.Abs(Vector3.Dot(selectedPlane.tm.right, rotatePlane.tm.forward)) < 0.1)
                            rotateVector = selectedPlane.tm.right;
                        else
                            rotateVector = selectedPlane.tm.up;

                        Vector3 vec = selectedPlane.tm.position - cubeTransform.position;
                        float sign = Mathf.Sign(Vector3.Dot(rotatePlane.tm.forward, Vector3.Cross(vec, rotateVector)));
                        if (sign < 0)
                            rotateVector = -rotateVector;

                        // Converted to a screen-space vector (z dropped), so later pointer deltas
                        // can be signed by a 2D dot product.
                        rotateVector = cam3d.WorldToScreenPoint(hit + rotateVector) - cam3d.WorldToScreenPoint(hit);
                        rotateVector.z = 0;
                        previousTouch = currentTouch;
                        snapVectors = CalculateSnapVectors(rotatePlane, snapAnglesIn90);
                    }
                }
                else
                {
                    currentTouch = UnityHelpers.Camera3dMousePosition;
                    Vector2 dtouch = currentTouch - previousTouch;
                    // The angle comes from the drag length, and its sign from whether the drag
                    // follows or opposes the screen-space rotation direction.
                    float deltaRawAngle = sensivity * dtouch.magnitude / screenDiag;
                    float dirSign = Mathf.Sign(Vector2.Dot(rotateVector, dtouch));
                    float angle = deltaRawAngle * dirSign;
                    //snap rotation
                    //snapping needed?
                    //yes-> stay on snap angle while the user drag instead of returning to true rotation
                    //no -> user can continue normally the rotation without snapping
                    if (!snapped || Mathf.Abs(angle) > snapAngle)
                        cubeTransform.Rotate(rotatePlane.tm.forward, angle, Space.World);


                    // While snapped, frame angles of 4° or less are ignored and previousTouch is
                    // frozen, so drag accumulates from the snap point. The cube only leaves the
                    // snap once the pointer's total movement exceeds the window.
                    Vector3 snapVector;
                    float deltaSnap;
                    if (FindClosestSnapVector(rotatePlane.tm.right, snapVectors, snapAngle, out snapVector, out deltaSnap))
                    {
                        // FindClosestSnapVector returns an unsigned angle. The cross-product sign
                        // picks the turning direction that brings the face's right vector onto the
                        // snap vector.
                        deltaSnap *= Mathf.Sign(Vector3.Dot(Vector3.Cross(rotatePlane.tm.right, snapVector), rotatePlane.tm.forward));
                        cubeTransform.Rotate(rotatePlane.tm.forward, deltaSnap, Space.World);
                        // previousTouch is only reset on entering a snap, which starts the
                        // accumulation described above.
                        if (!snapped)
                            previousTouch = currentTouch;
                        snapContainer.SetActive(true);
                        snapped = true;
                    }
                    else
                    {
                        previousTouch = currentTouch;
                        snapped = false;
                        snapContainer.SetActive(false);
                    }
                }
                if (snapped)
                {
                    // Moves each gizmo to one corner: centre plus the rotated half-extents with
                    // every ± combination, in the same x-y-z order used when they were created.
                    var scale = cubeTransform.localScale;
                    int cnt = 0;
                    for (int x = -1; x <= 1; x += 2)
                    {
                        for (int y = -1; y <= 1; y += 2)
                        {
                            for (int z = -1; z <= 1; z += 2)
                            {
                                snapGizmos[cnt].transform.position = cubeTransform.position + cubeTransform.rotation * new Vector3(x * scale.x, y * scale.y, z * scale.z) * 0.5f;
                                SectionCut.RecalculateSize(mainCameraTransform.position, snapGizmos[cnt].transform, 0.5f);
                                cnt++;
                            }
                        }
                    }
                }
                CutByCube();
                RenderDisableScreenshot();
            }
            //end
            if (selectedPlane != null && Input.GetMouseButtonUp(0))
            {
                // On release every rotation state is reset, so the next press chooses a new face
                // and axis.
                snapContainer.SetActive(false);
                snapped = false;
                dragging = false;
                selectedPlane = null;
                rotatePlane = null;
                ClearSelection();
            }
            yield return null;
        }
    }

    /// <summary>
    /// Returns a copy of the faces sorted ascending by PlaneMesure; cubePlanes itself keeps its
    /// order.
    /// </summary>
    List<SectionPlane> SortPlanesByDot(Vector3 deltaDir)
    {
        List<SectionPlane> ret = new List<SectionPlane>();
        ret.AddRange(cubePlanes);
        ret.Sort((a, b) => PlaneMesure(a, deltaDir).CompareTo(PlaneMesure(b, deltaDir)));
        return ret;
    }
    float PlaneMesure(SectionPlane p, Vector3 deltaDir)
    {
        // Projects the drag onto the face normal, removes the part along the camera's view
        // direction, and keeps the sign of the dot. A face whose normal points into the screen
        // thus scores low even when aligned with the drag.
        float dot = Vector3.Dot(p.tm.forward, deltaDir);
        Vector3 v = p.tm.forward * dot;
        Vector3 vproj = v - mainCameraTransform.forward * Vector3.Dot(mainCameraTransform.forward, v);
        return vproj.magnitude * Mathf.Sign(dot);
    }

    /// <summary>
    /// Among faces not nearly parallel to the selected one, only faces whose normal has a positive
    /// component along the drag are considered. Each is scored by that component times √|sin| of
    /// its angle to the view direction. Both outputs stay -1 when no face qualifies.
    /// </summary>
    void GetMaxMinDistPlane(SectionPlane selectedPlane, Vector3 deltaDir, out int maxDistPlane, out int minDistPlane)
    {
        minDistPlane = -1;
        maxDistPlane = -1;
        float maxPlaneDistance = -1;
        float minPlaneDistance = float.MaxValue;
        for (int i = 0; i < cubePlanes.Count; i++)
        {
            // Faces with |dot| above 0.95 (within about 18° of parallel, either way) are skipped.
            var p = cubePlanes[i];
            //paralel
            if (Mathf.Abs(Vector3.Dot(selectedPlane.tm.forward, p.tm.forward)) > 0.95f)
                continue;

            float dist = Vector3.Dot(p.tm.forward, deltaDir);
            if (dist > 0)
            {
                float projScreen = dist * Mathf.Sqrt(Mathf.Abs(Mathf.Sin(Vector3.Angle(mainCameraTransform.forward, p.tm.forward) * Mathf.Deg2Rad)));
                if (projScreen > maxPlaneDistance)
                {
                    maxPlaneDistance = projScreen;
                    maxDistPlane = i;
                }
                if (projScreen < minPlaneDistance)
                {
                    minPlaneDistance = projScreen;
                    minDistPlane = i;
                }
            }
        }
    }

    List<Vector3> CalculateSnapVectors(SectionPlane rotatePlane, int snapsIn90 = 1)
    {
        Vector3[] nA = new Vector3[]
        //ref planes
        {
            new Vector3(1,0,0),
            new Vector3(-1,0,0),
            new Vector3(0,1,0),
            new Vector3(0,-1,0),
            new Vector3(0,0,1),
            new Vector3(0,0,-1)
        };
        // Picks the world axis least aligned with the rotation axis (smallest |dot|); nA[0] is the
        // default.
        float bestDot = 1;
        Vector3 normAOld = nA[0];
        for (int i = 0; i < nA.Length; i++)
        {
            float dot = Mathf.Abs(Vector3.Dot(rotatePlane.tm.forward, nA[i]));
            if (dot < bestDot)
            {
                bestDot = dot;
                normAOld = nA[i];
            }
        }
        List<Vector3> ret = new List<Vector3>();
        // (a × f) × f equals -(a minus its component along f), so v is the world axis flattened
        // into the rotation plane, with its sign flipped.
        Vector3 v = Vector3.Cross(Vector3.Cross(normAOld, rotatePlane.tm.forward), rotatePlane.tm.forward);
        v.Normalize();
        ret.Add(v);
        float snapAngle = 90f / snapsIn90;
        Quaternion rot = Quaternion.AngleAxis(snapAngle, rotatePlane.tm.forward);
        // With snapsIn90 = 1 this gives four vectors at 0°, 90°, 180° and 270° around the rotation
        // axis.
        int cnt = snapsIn90 * 4;
        for (int i = 0; i < cnt - 1; i++)
        {
            var vv = rot * ret[i];
            ret.Add(vv);
        }
        return ret;
    }

    bool FindClosestSnapVector(Vector3 vNormalized, List<Vector3> snapVectors, float snapDegrees, out Vector3 snapVector, out float delta)
    {
        // Returns the first snap vector within snapDegrees. With vectors 90° apart and a 4° window
        // at most one can match, so order doesn't matter.
        float cosSnap = Mathf.Cos(snapDegrees * Mathf.Deg2Rad);
        for (int i = 0; i < snapVectors.Count; i++)
        {
            var d = Vector3.Dot(snapVectors[i], vNormalized);
            if (d > cosSnap)
            {
                // The clamp keeps Acos defined when rounding pushes the dot just past 1.
                delta = Mathf.Abs(Mathf.Acos(Mathf.Clamp(d, -1f, 1f))) * Mathf.Rad2Deg;
                snapVector = snapVectors[i];
                return true;
            }
        }
        delta = 0;
        snapVector = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Rounds to the nearest multiple of 90° and reports true only when the angle is off it but
    /// within 10°. Example: 83 rounds to 90 and returns true; an angle already at 90 returns false.
    /// </summary>
    bool SnapAngle(float angle, out float snapped)
    {
        float snapAngle = 90;
        snapped = Mathf.Round(angle / snapAngle) * snapAngle;
        if (Mathf.Approximately(angle, snapped))
            return false;
        if (Mathf.Abs(angle - snapped) < 10)
            return true;
        return false;
    }

    /// <summary>
    /// Builds each face's plane as normal n with d = -dot(face position, n), so points p on the
    /// face satisfy dot(n, p) + d = 0. Only faces 0, 2 and 4 supply normals; their opposites supply
    /// the second distance of each pair. The statistic is recorded once per OnOpen, and only when a
    /// builder exists.
    /// </summary>
    void CutByCube(bool silently = false)
    {
        if (builder != null)
        {
            if (waitingForStatiscticsCut)
            {
                waitingForStatiscticsCut = false;
                Statistics.AddStat(vim.StatActionType.SectionCube, null);
            }

            builder.SetClippingCube(cubePlanes[0].tm.forward, -Vector3.Dot(cubePlanes[0].tm.position, cubePlanes[0].tm.forward),
                                    -Vector3.Dot(cubePlanes[1].tm.position, cubePlanes[1].tm.forward), cubePlanes[2].tm.forward,
                                    -Vector3.Dot(cubePlanes[2].tm.position, cubePlanes[2].tm.forward), -Vector3.Dot(cubePlanes[3].tm.position, cubePlanes[3].tm.forward),
                                    cubePlanes[4].tm.forward, -Vector3.Dot(cubePlanes[4].tm.position, cubePlanes[4].tm.forward),
                                    -Vector3.Dot(cubePlanes[5].tm.position, cubePlanes[5].tm.forward), silently);
        }
    }

    /// <summary>
    /// Finds which face the screen point lands on by casting against the cube's layer only, then
    /// matching the hit normal to the face whose forward is within about 25° (dot &gt; 0.9).
    /// </summary>
    SectionPlane RaycastOnCubeObject(Vector3 screenPos, out RaycastHit hit)
    {
        if (UnityHelpers.Camera3d == null)
        {
            hit = new RaycastHit();
            return null;
        }
        var ray = UnityHelpers.Camera3d.ScreenPointToRay(screenPos);
        //Ray is opposite direction because Collide method is called when exit the collider
        if (cubeCollider.bounds.Contains(mainCameraTransform.position))
        {
            // Unity raycasts don't report colliders the ray starts inside. When the camera is
            // inside the collider's axis-aligned bounds, the ray is cast back from the far clip
            // distance so it hits the far side of the box.
            ray.origin = ray.GetPoint(UnityHelpers.Camera3d.farClipPlane);
            ray.direction = -ray.direction;
        }
        if (Physics.Raycast(ray, out hit, UnityHelpers.Camera3d.farClipPlane, 1 << layerSectionCut))
        {
            var normal = hit.normal;
            for (int i = 0; i < cubePlanes.Count; i++)
            {
                if (Vector3.Dot(cubePlanes[i].tm.forward, normal) > 0.9)
                {
                    return cubePlanes[i];
                }
            }
            // Reached when the collider was hit but no face normal matched.
            Debug.LogError("where is the plane?");
            return null;
        }
        return null;
    }

    /// <summary>
    /// Finds the point on the line through previousHit along the face normal that is closest to the
    /// pointer ray. It does so by intersecting that line with a plane containing the ray, whose
    /// normal lies in the span of the face normal and the ray.
    /// </summary>
    private bool GetDeltaByMousePos(Transform selectedPlane, Vector3 previousHit, out Vector3 currentHit)
    {
        currentHit = Vector3.zero;
        bool error = false;
        var cam3d = UnityHelpers.Camera3d;
        Ray cr = cam3d.ScreenPointToRay(UnityHelpers.Camera3dMousePosition);
        //camPlane is in world space
        Vector3 planeNormalV3 = selectedPlane.forward;
        Vector3 planeFwdTmp = Vector3.Cross(Vector3.Cross(planeNormalV3, cr.direction), cr.direction).normalized;
        float planeFwdTmpD = -Vector3.Dot(planeFwdTmp, cr.origin);
        Plane camPlane = new Plane(planeFwdTmp, planeFwdTmpD);
        float t;
        // The line starts 1000 units behind previousHit because Plane.Raycast rejects hits behind
        // the ray origin. Backward drags still intersect unless they go beyond that distance.
        Ray r = new Ray(previousHit - 1000 * selectedPlane.forward, selectedPlane.forward);
        if (camPlane.Raycast(r, out t))
        {
            currentHit = r.origin + r.direction * t;
        }
        else
        {
            // Happens when the line never meets the plane, such as when the pointer ray runs along
            // the face normal. Callers then skip moving for that frame.
            error = true;
        }
        return !error;
    }

    void PositionCubeAtScreenCenter()
    {
        cube.SetActive(true);
        cubePlanes.ForEach(p => p.ToggleMode(true));

        Vector3 spaceHit, pointOnScreen2Space;
        var cam3d = UnityHelpers.Camera3d;
        var ray = cam3d.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f, 0));
        // The cube goes where the screen centre meets scene geometry, with the cube and marker
        // layers excluded. Without a hit it is placed 50 units along the view direction.
        if (UnityHelpers.Raycast(ray, out spaceHit, cam3d.farClipPlane, layerScene))
        {
            pointOnScreen2Space = spaceHit - mainCameraTransform.position;
        }
        else
        {
            float projectDist = 50;
            pointOnScreen2Space = projectDist * mainCameraTransform.forward;
        }
        cubeTransform.position = mainCameraTransform.position + pointOnScreen2Space;
        cubeTransform.rotation = Quaternion.identity;
        // Size grows with the square root of distance. Example: a hit 25 units away gives a
        // 15-unit cube.
        float scale = 3 * Mathf.Sqrt(pointOnScreen2Space.magnitude);
        cubeTransform.localScale = new Vector3(scale, scale, scale);
    }

    /// <summary>
    /// Clones the prefab and attaches six faces at ±0.5 in cube space. With a unit prefab the faces
    /// sit on the surface, and localScale sizes everything. The cube starts hidden.
    /// </summary>
    private void CreateCube()
    {
        cube = Instantiate(cubePrefab.gameObject) as GameObject;
        cubeCollider = cube.GetComponent<BoxCollider>();
        cubeTransform = cube.transform;
        cube.name = "SectionCube";

        List<Vector3> planesNormals = new List<Vector3>() {
            new Vector3(1, 0, 0),
            new Vector3(-1, 0, 0),
            new Vector3(0, 1, 0),
            new Vector3(0, -1, 0),
            new Vector3(0, 0, 1),
            new Vector3(0, 0, -1)
        };
        foreach (var n in planesNormals)
        {
            SectionPlane p = CreatePlaneWithBorder();
            var planeTm = p.tm;
            planeTm.parent = cubeTransform;
            planeTm.localPosition = n * 0.5f;
            planeTm.forward = n;
            // The absolute normal makes both faces of a pair scale the same axis in
            // ScaleOneUpdate.
            p.scaleValue = new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z));
            cubePlanes.Add(p);
        }

        cube.SetActive(false);
    }

    private SectionPlane CreatePlaneWithBorder()
    {
        GameObject plane = new GameObject("plane");
        var meshFilter = plane.AddComponent<MeshFilter>();
        meshFilter.mesh = SectionCut.CreatePlane();
        // Each triangle appears twice with opposite winding, so the quad renders from both sides.
        meshFilter.mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3, 3, 2, 0, 2, 1, 0 }; //visible in all angles

        var meshRenderer = plane.AddComponent<MeshRenderer>();
        meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;
        meshRenderer.material.shader = Shader.Find("Daltalia/SimpleTexture");
        Color c = Color.green;
        c.a = planeAlpha;
        meshRenderer.material.color = c;

        // The border is a clone of the filled quad, redrawn as a closed line strip over vertices
        // 0-3-0. Parenting makes it follow the face.
        GameObject planeBorder = Instantiate(plane) as GameObject;
        planeBorder.transform.parent = plane.transform;
        planeBorder.GetComponent<MeshFilter>().mesh.SetIndices(new int[] { 0, 1, 2, 3, 0 }, MeshTopology.LineStrip, 0);
        Color c2 = Color.green;
        c2.a = NotSelectedBorderAlpha;
        var meshRendererBorders = planeBorder.GetComponent<MeshRenderer>();
        meshRendererBorders.material.color = c2;

        SectionPlane ret = new SectionPlane(plane, meshRenderer, meshRendererBorders);
        return ret;
    }

    /// <summary>
    /// Returns true whenever the camera is inside the collider's bounds, wherever the pointer is,
    /// because a ray from inside wouldn't hit the box.
    /// </summary>
    private bool IsMouseOnCube()
    {
        var cam3d = UnityHelpers.Camera3d;
        if (cam3d == null)
            return false;
        var ray = cam3d.ScreenPointToRay(UnityHelpers.Camera3dMousePosition);
        if (cubeCollider.bounds.Contains(mainCameraTransform.position))
            return true;
        RaycastHit hit;
        return Physics.Raycast(ray, out hit, UnityHelpers.Camera3d.farClipPlane, 1 << layerSectionCut);
    }

    /// <summary>
    /// On a hit, highlights only the picked face; hitpoint stays zero and nothing changes when no
    /// face is hit.
    /// </summary>
    SectionPlane SelectPlaneByRayCast(out Vector3 hitpoint)
    {
        hitpoint = Vector3.zero;
        RaycastHit hit;
        SectionPlane p = RaycastOnCubeObject(UnityHelpers.Camera3dMousePosition, out hit);
        if (p != null)
        {
            hitpoint = hit.point;
            cubePlanes.ForEach(a => a.ToggleSelect(false));
            p.ToggleSelect(true);
        }
        return p;
    }

    void ClearSelection()
    {
        cubePlanes.ForEach(p => p.ToggleSelect(false));
    }

    /// <summary>
    /// One cube face: its transform (forward is the outward normal), the scale axis it drives, and
    /// the renderers for fill and border colours.
    /// </summary>
    class SectionPlane
    {
        public Transform tm;
        public Vector3 scaleValue;
        MeshRenderer meshRenderer;
        MeshRenderer meshRendererBorders;
        public SectionPlane(GameObject plane, MeshRenderer meshRenderer, MeshRenderer meshRendererBorders)
        {
            tm = plane.transform;
            this.meshRenderer = meshRenderer;
            this.meshRendererBorders = meshRendererBorders;
        }
        /// <summary>
        /// inMode true shows the fill and a green border for editing. False hides the fill and
        /// tints the border for the passive view.
        /// </summary>
        public void ToggleMode(bool inMode)
        {
            meshRenderer.enabled = inMode;
            var c = inMode ? Color.green : ColorsDef.FromInt(100, 192, 42);
            c.a = NotSelectedBorderAlpha;
            meshRendererBorders.material.color = c;
        }

        /// <summary>
        /// Selected faces get a blue fill and a fully opaque blue border. Unselected faces return
        /// to green, with the border at the lower alpha.
        /// </summary>
        public void ToggleSelect(bool select)
        {
            var c = select ? Color.blue : Color.green;
            c.a = select ? SelectedBorderAlpha : NotSelectedBorderAlpha;
            meshRendererBorders.material.color = c;

            var c2 = select ? Color.blue : Color.green;
            c2.a = planeAlpha;
            meshRenderer.material.color = c2;
        }
    }
}
