/*
 * Lets the user place and drag a plane that clips the scene, drawn as a gizmo made of a container
 * transform, a movable handle joined to it by a cylinder, and an attach marker, all spawned once
 * in Awake. Each frame Update reads the left mouse button to pick a gizmo part, drag it, and on
 * release push the plane to the scene builder through CutByPlane. The cut transform's forward axis
 * is the plane normal, and its position sits planedelta off the surface the plane was placed on.
 * While a sheet transform is linked, click-to-reposition is blocked, and handle moves can drag the
 * sheet along with the plane. Camera navigation is switched off for as long as any drag lasts.
 */
using System;

using UnityEngine;
using iGUI;
using ui.common;

using aux;
using vim;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Screen = UnityEngine.Screen;

public class SectionCut : MonoBehaviour
{
    [SerializeField]
    private iGUIElement content;
    [SerializeField]
    private Element clearButton;
    [SerializeField]
    private Element newButton;
    [SerializeField]
    private ToggleButton2 linkSheet;

    /// <summary>
    /// Which gizmo part is being dragged: Attach re-places the plane on the surface under the
    /// mouse, and Move slides it along its own normal.
    /// </summary>
    private enum DragState
    {
        None,
        Attach,
        Move,
    };
    private DragState _dragging;
    /// <summary>
    /// The setter keeps camera navigation off while a drag is active, so assigning None is what
    /// gives navigation back.
    /// </summary>
    private DragState dragging
	{
		get { return _dragging; }
		set
		{
            _dragging = value;
            Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable = !IsDragging();
        }
    }

    /// <summary>
    /// Gap along the normal between a surface hit point and the gizmo; CutByPlane adds twice this
    /// value to the plane distance, and GetCutGizmoPosition subtracts it again.
    /// </summary>
    private float planedelta = 0.01f;
    [SerializeField]
    private float moveGizmoSize = 15;
    [SerializeField]
    private float attachGizmoSize = 15;
    [SerializeField]
    private float moveGizmoDistance = 40;
    [SerializeField]
    private float lineThickness = 2;
    [SerializeField]
    private float cutHighlightThickness = 2;

    [SerializeField]
    private Color gizmoColor = Color.green;
    [SerializeField]
    private Color gizmoColorSelected = Color.blue;

    private bool isActive = false;
    /// <summary>
    /// Root of the gizmo. The attach marker and the cylinder are parented to it, so hiding it hides
    /// them too; the move handle is not a child and is toggled separately.
    /// </summary>
    private GameObject cutContainer;
    private Transform cutTransform;

    [SerializeField]
    SectionCutMoveObject moveObjectPrefab;
    private SectionCutMoveObject moveObject;
    private Transform moveObjectTransform;

    [SerializeField]
    private GameObject cylinderPrefab;
    private GameObject cylinderObject;
    private Transform cylinderObjectTransform;
    private Material cylinderMaterial;

    [SerializeField]
    private GameObject attachObjectPrefab;
    private GameObject attachObject;
    private Transform attachObjectTransform;
    private Material attachObjectMaterial;

    /// <summary>
    /// Translucent quad clipped to the scene bounds, shown only while a drag is in progress.
    /// </summary>
    private GameObject scenePlane;
    private MeshFilter scenePlaneFilter;
    private MeshFilter scenePlaneBordersFilter;

    private Transform mainCameraTransform;

    private SceneBuilder2 builder => SceneBuilder2.Instance;
    private SceneSheet sceneSheet;

    /// <summary>
    /// layerSectionCut is a layer index used for gizmo raycasts; layerScene is a mask of every
    /// layer except the section-cut and markers layers.
    /// </summary>
    private int layerSectionCut;
    private int layerScene;

    void RenderDisableScreenshot()
    {
        if (builder != null)
            builder.renderDisableScreenshotRequest();
    }

    /// <summary>
    /// Set by OnOpen and cleared on the first CutByPlane, so one statistic is recorded per opening.
    /// </summary>
    bool waitingForStatiscticsCut = false;

    void Awake()
    {
        int layerMarkers = LayerMask.NameToLayer("markers");
        layerSectionCut = LayerMask.NameToLayer("sectionCut");
        // Example: with section-cut on layer 8 and markers on layer 9, the mask is ~(256 | 512),
        // which excludes only those two layers.
        layerScene = ~((1 << layerSectionCut) | (1 << layerMarkers));

        sceneSheet = Singleton<SceneSheet>.Instance;

        var c = aux.UnityHelpers.Camera3d;
        mainCameraTransform = c.transform;

        if (clearButton != null)
            clearButton.clickCallback += Clear;
        if (newButton != null)
            newButton.clickCallback += CreateNewClippngPlane;

        // The gizmo objects must exist before ToggleGizmosVisibility and SetDefaultGizmoColors
        // run, because both dereference them.
        CreateSectionCutObjects();
        ToggleGizmosVisibility(false);

        Singleton<ProjectOpener>.Instance.BeforeUnload += (project, b) =>
        {
            if (builder != null)
                builder.DisableSectionClipping(false);
        };

        Singleton<ApplicationQuitter>.Instance.OnQuit += AppOnQuit;
        // Switching the link toggle on snaps the scene cut onto the linked sheet's plane.
        linkSheet.clickCallback += () =>
        {
            linkSheet.Toggle();
            if (linkSheet.IsOn)
                PositionSceneCutBySheetCut();
        };

        SetDefaultGizmoColors();
    }

    /// <summary>
    /// Set by the quit event; once it is set, ClearSheet returns early and the shared sheet
    /// singleton is left alone.
    /// </summary>
    bool quitting = false;
    private void AppOnQuit()
    {
        quitting = true;
    }

    void OnEnable()
    {
        SceneBuilder2.ClippingChanging += HandleClippingChanging;
    }

    void OnDisable()
    {
        SceneBuilder2.ClippingChanging -= HandleClippingChanging;
    }

    /// <summary>
    /// Clears the sheet when clipping is turned off, when there is no builder, or when clipping is
    /// on but is not a section clip.
    /// </summary>
    void HandleClippingChanging(bool clipping)
    {
        if (!clipping || builder == null || (clipping && !builder.IsSectionClipping))
            ClearSheet();
    }

    public bool IsActive() => isActive;
    public bool IsDragging() => dragging != DragState.None;

    /// <summary>
    /// Reuses an existing single-plane section clip (not a cube clip) by showing the gizmos again;
    /// otherwise starts a fresh plane at the screen center.
    /// </summary>
    public void OnOpen()
    {
        waitingForStatiscticsCut = true;
        content.setEnabled(true);
        isActive = true;

        if (builder != null && builder.Clipping && builder.IsSectionClipping && !builder.IsClippingCube)
            ToggleGizmosVisibility(true);
        else CreateNewClippngPlane();

        UpdateButtonsVisibility();
    }
    /// <summary>
    /// Resetting dragging first gives navigation back even if the panel closes mid-drag.
    /// </summary>
    public void OnClosing()
    {
        dragging = DragState.None;
        ToggleGizmosVisibility(false);
        isActive = false;
        content.setEnabled(false);
    }
    /// <summary>
    /// Unlike OnClosing, this also removes the clip from the scene and unlinks the sheet, but it
    /// leaves the content panel enabled.
    /// </summary>
    public void Clear()
    {
        ToggleGizmosVisibility(false);

        if (builder != null)
        {
            builder.DisableSectionClipping(false);
            builder.renderDisableScreenshotRequest();
        }

        ClearSheet();

        isActive = false;
    }

    void UpdateButtonsVisibility()
    {
        var isLinked = IsLinked2Sheet();
        linkSheet.SetEnabled(isLinked);
    }

    /// <summary>
    /// Removes any current clip and puts the gizmo at the screen center; the scene is not clipped
    /// again until a drag or reposition calls CutByPlane.
    /// </summary>
    void CreateNewClippngPlane()
    {
        if (builder != null)
        {
            builder.TurnOffClippingHighlight();
            builder.DisableSectionClipping(false);
            builder.renderDisableScreenshotRequest();
        }
        ClearSheet();
        PositionCutAtScreenCenter();
        isActive = true;
    }

    /// <summary>
    /// Converts the transform into the plane equation n·x + d = 0 with d = -n·p, then shifts it.
    /// Example: normal (0,0,1) and position (0,0,5.01) from a surface at z=5 give d = -5.01 + 0.02
    /// = -4.99, so the plane lies planedelta behind the surface.
    /// </summary>
    void CutByPlane()
    {
        var normal = cutTransform.forward;
        if (builder != null)
        {
            if (waitingForStatiscticsCut)
            {
                waitingForStatiscticsCut = false;
                Statistics.AddStat(StatActionType.SECTION_CUT);
            }
            builder.SetClippingPlane(normal, -Vector3.Dot(cutTransform.position, normal) + 2 * planedelta);
            builder.renderDisableScreenshotRequest();
        }
    }

    /// <summary>
    /// Daltalia Api - Clears section cut.
    /// </summary>
    public void ClearSectionCut()
    {
        Clear();
    }

    /// <summary>
    /// Daltalia Api - Creates new section cut on given plane.
    /// </summary>
    /// <param name="projectGizmoPos"> Position on plane on which section cut will be created. </param>
    public void SetSectionPlane(Plane plane, Vector3 projectGizmoPos)
    {
        // Places the gizmo at the projection of projectGizmoPos onto the plane. Example: normal
        // (0,1,0) with distance -2 (y=2) and point (3,5,0) give a signed distance of 3 and
        // position (3,2,0). The builder receives plane.distance without the planedelta shift.
        cutTransform.forward = plane.normal;
        var planePos = plane.GetDistanceToPoint(projectGizmoPos);
        cutTransform.position = projectGizmoPos - planePos * plane.normal;

        if (builder != null)
        {
            builder.SetClippingPlane(plane.normal, plane.distance);
            builder.renderDisableScreenshotRequest();
        }
    }

    /// <summary>
    /// Daltalia Api - Tells whether the section cut is linked to a section sheet.
    /// </summary>
    /// <returns>True if sheet was exist when method was called.</returns>
    public bool IsLinked2Sheet() => sheet != null;

    /// <summary>
    /// Hides the attach marker so the plane cannot be re-placed onto a surface while linked. The
    /// toggle is set on only when the sheet's position lies within 0.03 of the cut plane. Passing
    /// null unlinks but leaves the marker hidden.
    /// </summary>
    public void LinkSheetPlane(Transform sheet)
    {
        this.sheet = sheet;

        if (sheet != null)
            attachObject.SetActive(false);

        UpdateButtonsVisibility();

        if (IsLinked2Sheet())
        {
            //test if sheet and plane are on the same plane
            var plane = new Plane(cutTransform.forward, cutTransform.position);
            var dist = Mathf.Abs(plane.GetDistanceToPoint(sheet.position));
            if (dist < .03f)
                linkSheet.CurrentState = 1;
            else linkSheet.CurrentState = 0;
        }
    }
    /// <summary>
    /// Shows the attach marker again and clears the shared sheet only when one is linked.
    /// </summary>
    public void ClearSheet()
    {
        if (quitting)
            return;

        if (IsLinked2Sheet())
        {
            attachObject.SetActive(true);
            Singleton<SceneSheet>.Instance.Clear();
            sheet = null;
        }

        UpdateButtonsVisibility();
    }

    private Transform sheet;

    /// <summary>
    /// Daltalia Api - Raycasts new position of plane from sent coordinates and creates new section cut in new raycast position.
    /// </summary>
    /// <param name="screenPos"> Coordinates on where to create new section cut. </param>
    public void TryRepositoinCut(Vector3 screenPos)
    {
        if (!IsActive() || IsDragging())
            return;

        if (IsLinked2Sheet())
            return;

        PositionCutByScreenPos(screenPos);
        CutByPlane();
        ClearSheet();
    }

    /// <summary>
    /// Runs every frame, even while inactive. The highlight is shown only when active, when no
    /// sheet is linked or the link toggle is off, when not dragging, and when clipping is on.
    /// Example: camera 16 units from the plane with thickness 2 gives sqrt(16)·2·0.1 = 0.8.
    /// </summary>
    void RecalculateHighlightThickness()
    {
        if (IsActive() && ((sheet == null) || linkSheet.IsOff))
        {
            if (dragging == DragState.None && builder != null && builder.Clipping)
            {
                var dist = Mathf.Abs(Vector3.Dot((mainCameraTransform.position - cutTransform.position), cutTransform.forward));
                var size = Mathf.Sqrt(dist) * cutHighlightThickness * 0.1f;
                builder.SetClippingHighlightThickness(size);
            }
            else if (builder != null)
                builder.TurnOffClippingHighlight();
        }
        else if (builder != null)
            builder.TurnOffClippingHighlight();
    }
    void ToggleGizmosVisibility(bool visible)
    {
        moveObject.gameObject.SetActive(visible);
        cutContainer.SetActive(visible);
        if (builder != null)
            builder.renderDisableScreenshotRequest();
    }

    /// <summary>
    /// In the frame the button goes down, a gizmo hit sets dragging and Drag runs at once, because
    /// GetMouseButton is already true.
    /// </summary>
    void Update()
    {
        RecalculateHighlightThickness();
        if (!isActive)
            return;

        if (dragging == DragState.None && Input.GetMouseButtonDown(0))
            SelectControlUnderMouse();
        if (dragging != DragState.None && Input.GetMouseButton(0))
            Drag();
        if (dragging != DragState.None && Input.GetMouseButtonUp(0))
            FinishDrag();
        if (dragging == DragState.None)
            KeepCutGizmoOnScreen();

        UpdateObjectsPositionAndScale();
    }

    /// <summary>
    /// Clamps the gizmo's screen point to a 40 px margin, with 48 px more at the top; on 1920×1080
    /// that is x in [40,1880] and y in [40,992]. If clamping moved the point, the gizmo slides
    /// within its own plane to the clamped ray. This is skipped when the ray and the normal are
    /// nearly perpendicular (|cos| ≤ 0.32).
    /// </summary>
    void KeepCutGizmoOnScreen()
    {
        var x = 40;
        var screenpos = aux.UnityHelpers.Camera3d.WorldToScreenPoint(cutTransform.position);
        var screenpos2 = screenpos;

        screenpos2.x = Mathf.Min(screenpos2.x, Screen.width - x);
        screenpos2.x = Mathf.Max(screenpos2.x, x);
        screenpos2.y = Mathf.Min(screenpos2.y, Screen.height - 48 - x);
        screenpos2.y = Mathf.Max(screenpos2.y, x);
        screenpos2.z = 0;

        if (screenpos2.x != screenpos.x || screenpos2.y != screenpos.y)
        {
            var ray = aux.UnityHelpers.Camera3d.ScreenPointToRay(screenpos2);
            if (Mathf.Abs(Vector3.Dot(ray.direction, cutTransform.forward)) > 0.32f)
            {
                var plane = new Plane(cutTransform.forward, cutTransform.position);
                if (plane.Raycast(ray, out var dist))
                    cutTransform.position = ray.origin + ray.direction * dist;
            }
        }
    }

    /// <summary>
    /// Starting an attach drag removes the current clip immediately; FinishDrag applies the new
    /// one.
    /// </summary>
    void SelectControlUnderMouse()
    {
        var hitObj = RaycastOnControlObject(aux.UnityHelpers.Camera3dMousePosition);
        if (hitObj != null)
        {
            SetSelectedGizmoColors();
            if (hitObj == moveObject.gameObject)
                dragging = DragState.Move;
            else if (hitObj == attachObject)
            {
                builder.DisableSectionClipping(false);
                dragging = DragState.Attach;
            }
        }
    }

    void SetSelectedGizmoColors()
    {
        ToggleGizmosColor(true);
    }

    void SetDefaultGizmoColors()
    {
        ToggleGizmosColor(false);
    }

    void ToggleGizmosColor(bool selected)
    {
        var col = selected ? gizmoColorSelected : gizmoColor;
        moveObject.SetColor(col);
        attachObjectMaterial.color = col;
        cylinderMaterial.color = col;
    }

    void Drag()
    {
        if (!scenePlane.activeSelf)
            scenePlane.SetActive(true);

        if (dragging == DragState.Move)
            MoveCutByMousePos();
        else if (dragging == DragState.Attach)
            PositionCutByScreenPos(aux.UnityHelpers.Camera3dMousePosition);
    }

    /// <summary>
    /// Applies the plane before resetting dragging, and the reset gives navigation back through the
    /// setter.
    /// </summary>
    void FinishDrag()
    {
        scenePlane.SetActive(false);
        CutByPlane();
        dragging = DragState.None;
        SetDefaultGizmoColors();
    }

    GameObject RaycastOnControlObject(Vector3 screenPos)
    {
        if (aux.UnityHelpers.Camera3d == null)
            return null;

        var ray = aux.UnityHelpers.Camera3d.ScreenPointToRay(screenPos);
        // Only the gizmo layer is tested, so scene geometry never blocks picking a handle.
        if (Physics.Raycast(ray, out RaycastHit hit, aux.UnityHelpers.Camera3d.farClipPlane, 1 << layerSectionCut))
            return hit.collider.gameObject;

        return null;
    }

    /// <summary>
    /// Constrains motion to the plane normal. nt_moveplane is perpendicular to the mouse ray and
    /// lies in the span of the normal and the ray, so the plane it defines contains the ray.
    /// Solving nt·(p + t·dir) + d = 0 gives the point on the handle's normal line nearest the mouse
    /// ray.
    /// </summary>
    void MoveCutByMousePos()
    {
        var ray = aux.UnityHelpers.Camera3d.ScreenPointToRay(aux.UnityHelpers.Camera3dMousePosition);
        var dir = cutTransform.forward;

        var nt_moveplane = Vector3.Cross(Vector3.Cross(dir, ray.direction), ray.direction).normalized;

        var d = -Vector3.Dot(nt_moveplane, ray.origin);
        var k = Vector3.Dot(nt_moveplane, dir);

        // When the normal is almost parallel to the view ray, the cross products vanish and t is
        // undefined, so the frame is skipped.
        if (Math.Abs(k) < 0.00001f)
        {
            Debug.LogWarning("close to zero");
            return;
        }

        var t = -(d + Vector3.Dot(nt_moveplane, moveObjectTransform.transform.position)) / k;
        Vector3 delta = t * dir;

        moveObjectTransform.position += delta;
        cutTransform.position += delta;
        // The sheet follows the plane only while the link toggle is on.
        if (IsLinked2Sheet() && linkSheet.CurrentState == 1)
            sceneSheet.MoveSheet(delta);

        RecalculatePlanePosition();

        CutByPlane();
    }

    /// <summary>
    /// Shifts the cut along its normal until the plane passes through the sheet's position. The
    /// raycast's return flag is ignored: a sheet behind the plane still gets its negative distance,
    /// and -dir·dist gives the right shift either way.
    /// </summary>
    void PositionSceneCutBySheetCut()
    {
        if (IsLinked2Sheet())
        {
            var plane = new Plane(cutTransform.forward, cutTransform.position);
            var sheetRay = new Ray(sheet.position, cutTransform.forward);
            plane.Raycast(sheetRay, out var dist);
            if (dist != 0)
            {
                var delta = -sheetRay.direction * dist;
                cutTransform.position += delta;
                moveObjectTransform.position += delta;

                RecalculatePlanePosition();
                CutByPlane();
            }
        }
    }

    /// <summary>
    /// Rewrites the fill and border meshes to the plane's section of the scene bounding box; the
    /// bounds are recalculated so the changed quad is not culled at stale bounds.
    /// </summary>
    void RecalculatePlanePosition()
    {
        var bvh = builder.GetBvhObjects();
        var v = CalculatePlane(cutTransform.position, cutTransform.forward, bvh.m_bvhAabbMin, bvh.m_bvhAabbMax);
        scenePlaneFilter.mesh.vertices = v;
        scenePlaneBordersFilter.mesh.vertices = v;
        scenePlaneFilter.mesh.RecalculateBounds();
        scenePlaneBordersFilter.mesh.RecalculateBounds();
    }

    /// <summary>
    /// A backface hit flips the normal, so the cut always faces the side the ray came from. Returns
    /// false, and leaves the transform unchanged, when there is no camera or the ray misses.
    /// </summary>
    bool PositionCutByScreenPos(Vector3 screenPos)
    {
        if (aux.UnityHelpers.Camera3d == null)
            return false;

        var ray = aux.UnityHelpers.Camera3d.ScreenPointToRay(screenPos);
        var hit = builder.Raycast_noCheckForTransparency(ray, out var hitpoint, aux.UnityHelpers.Camera3d.farClipPlane, layerScene);
        if (hit)
        {
            int side = hitpoint.backface ? -1 : 1;
            var normal = hitpoint.normal * side;
            cutTransform.forward = normal;
            cutTransform.position = cutTransform.forward * planedelta + hitpoint.point;
            RecalculatePlanePosition();

            builder.renderDisableScreenshotRequest();
        }

        return hit;
    }
    /// <summary>
    /// Takes its orientation from the builder's current clipping plane and inverts
    /// GetCutGizmoPosition. It does not reapply the cut or rebuild the scene plane.
    /// </summary>
    public void ChangeCutGizmoPosition(Vector3 pos)
    {
        cutTransform.forward = builder.ClippingPlane.normal;
        cutTransform.position = cutTransform.forward * planedelta + pos;
    }
    public Vector3 GetCutGizmoPosition() => cutTransform.position - cutTransform.forward * planedelta;

    /// <summary>
    /// Puts the gizmo two thirds of the way from the camera to the surface at the screen center, or
    /// 14 units straight ahead if nothing is hit. LookAt(position + up) makes world up the normal,
    /// giving a horizontal cut.
    /// </summary>
    void PositionCutAtScreenCenter()
    {
        ToggleGizmosVisibility(true);

        Vector3 delta;
        var ray = aux.UnityHelpers.Camera3d.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f, 0));
        if (aux.UnityHelpers.Raycast(ray, out var hitPoint, aux.UnityHelpers.Camera3d.farClipPlane, layerScene))
            delta = (hitPoint - mainCameraTransform.position) * (2 / 3f);
        else
        {
            float someDistance = 14;
            delta = someDistance * mainCameraTransform.forward;
        }

        cutTransform.position = mainCameraTransform.position + delta;
        var dir = Vector3.up;
        cutTransform.LookAt(cutTransform.position + dir);

        RecalculatePlanePosition();
    }

    /// <summary>
    /// Places the handle at sqrt(camDist·moveGizmoDistance/100) along the normal, so with the
    /// default 40 and a camera 10 away the offset is 2. camDist uses the handle's position from the
    /// previous frame. The cylinder's z scale spans from the cut to the right cone, and its width
    /// grows with camDist.
    /// </summary>
    void UpdateObjectsPositionAndScale()
    {
        if (moveObject.gameObject.activeSelf)
        {
            RecalculateSize(mainCameraTransform.position, moveObjectTransform, moveGizmoSize);
            var dist = (moveObjectTransform.position - mainCameraTransform.position).magnitude;
            moveObjectTransform.position = cutTransform.position + cutTransform.forward * Mathf.Sqrt(dist * moveGizmoDistance / 100f);
            moveObjectTransform.LookAt(cutTransform.position);

            float dist2 = (cutTransform.position - moveObject.rightConeTransform.position).magnitude;
            var si = dist * (lineThickness / 100f) * 0.01f;
            cylinderObjectTransform.localScale = new Vector3(si, si, dist2);
        }
        if (attachObject.activeSelf)
            RecalculateSize(mainCameraTransform.position, attachObjectTransform, attachGizmoSize);
    }

    void SetColorsOnMoving(Vector3 delta)
    {
    }

    /// <summary>
    /// Uniform scale of sqrt(dist·sizeKoeff/100); for example, 100 units away with 15 gives about
    /// 3.87. The gizmo keeps a readable screen size without growing linearly with distance.
    /// </summary>
    public static void RecalculateSize(Vector3 camPos, Transform obj, float sizeKoeff)
    {
        var dist = (obj.position - camPos).magnitude;
        var si = Mathf.Sqrt(dist * sizeKoeff / 100f);
        obj.localScale = new Vector3(si, si, si);
    }

    void CreateSectionCutObjects()
    {
        cutContainer = new GameObject("SectionCutContainer");
        cutTransform = cutContainer.transform;

        moveObject = UnityEngine.Object.Instantiate(moveObjectPrefab.gameObject).GetComponent<SectionCutMoveObject>();
        moveObjectTransform = moveObject.gameObject.transform;
        moveObject.gameObject.layer = layerSectionCut;

        attachObject = UnityEngine.Object.Instantiate(attachObjectPrefab);
        attachObject.layer = layerSectionCut;
        attachObjectTransform = attachObject.transform;
        attachObjectTransform.parent = cutTransform;
        attachObjectTransform.localPosition = Vector3.zero;
        attachObjectTransform.localRotation = Quaternion.identity;
        var rend = attachObject.GetComponentInChildren<MeshRenderer>();
        attachObjectMaterial = rend.material;

        scenePlane = new GameObject("SectionCutPlane");
        scenePlaneFilter = scenePlane.AddComponent<MeshFilter>();
        scenePlaneFilter.mesh = CreatePlane();
        // Lists both windings, so the quad renders from either side.
        scenePlaneFilter.mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3, 3, 2, 0, 2, 1, 0 };
        var meshRenderer = scenePlane.AddComponent<MeshRenderer>();
        meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;
        meshRenderer.material.shader = Shader.Find("Daltalia/SimpleTexture");
        Color color = Color.blue;
        // Low alpha keeps the fill translucent; the borders use 0.8 and stand out.
        color.a = 0.1f;
        meshRenderer.material.color = color;

        // The borders are a child of scenePlane and are shown and hidden with it; their indices
        // become a closed line strip 0-1-2-3-0.
        var borders = UnityEngine.Object.Instantiate(scenePlane);
        scenePlaneBordersFilter = borders.GetComponent<MeshFilter>();
        borders.transform.parent = scenePlane.transform;
        borders.GetComponent<MeshFilter>().mesh.SetIndices(new int[] { 0, 1, 2, 3, 0 }, MeshTopology.LineStrip, 0);
        var bordersRenderer = borders.GetComponent<MeshRenderer>();
        Color color2 = Color.blue;
        color2.a = 0.8f;
        bordersRenderer.material.color = color2;

        scenePlane.SetActive(false);

        cylinderObject = UnityEngine.Object.Instantiate(cylinderPrefab);
        cylinderMaterial = cylinderObject.GetComponentInChildren<MeshRenderer>().material;
        cylinderObjectTransform = cylinderObject.transform;
        cylinderObjectTransform.parent = cutTransform;
    }

    /// <summary>
    /// Unit quad centered on the origin in the XY plane; RecalculatePlanePosition later replaces
    /// its vertices.
    /// </summary>
    public static Mesh CreatePlane()
    {
        var planeSize = .5f;
        Mesh m = new Mesh();
        m.vertices = new Vector3[]{
            new Vector3(-planeSize, -planeSize, 0),
            new Vector3(planeSize, -planeSize, 0),
            new Vector3(planeSize, planeSize, 0),
            new Vector3(-planeSize, planeSize, 0)
        };
        m.uv = new Vector2[]{
            new Vector2 (0, 0),
            new Vector2 (0, 1),
            new Vector2(1, 1),
            new Vector2 (1, 0)
        };
        m.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
        m.RecalculateNormals();
        return m;
    }

    private Mesh CreateBorders()
    {
        var planeSize = .5f;
        Mesh m = new Mesh();
        m.vertices = new Vector3[]{
                new Vector3(-planeSize, -planeSize, 0),
                new Vector3(planeSize, -planeSize, 0),
                new Vector3(planeSize, planeSize, 0),
                new Vector3(-planeSize, planeSize, 0)
        };
        m.uv = new Vector2[]{
                new Vector2 (0, 0),
                new Vector2 (0, 1),
                new Vector2(1, 1),
                new Vector2 (1, 0)
        };

        m.SetIndices(new int[] { 0, 1, 2, 3, 0 }, MeshTopology.LineStrip, 0);
        return m;
    }

    /// <summary>
    /// Builds a parallelogram lying in the plane that covers the scene's bounding box; the corners
    /// are pos, pos+X1, pos+X1+X2 and pos+X2. Example: normal (0,0,1) with size (10,4,6) gives
    /// X1=(0,4,0) and X2=(10,0,0), a 10×4 rectangle centered on the box and then moved to
    /// planePosition's depth.
    /// </summary>
    Vector3[] CalculatePlane(Vector3 planePosition, Vector3 planeNormal, Vector3 min, Vector3 max)
    {
        var size = max - min;
        var a = minIntersection(planeNormal.y, planeNormal.z, size.y, size.z);
        var v1 = new Vector3(0, a.x, a.y);
        var b = minIntersection(planeNormal.x, planeNormal.z, size.x, size.z);
        var v2 = new Vector3(b.x, 0, b.y);
        var c = minIntersection(planeNormal.x, planeNormal.y, size.x, size.y);
        var v3 = new Vector3(c.x, c.y, 0);
        // A normal along y makes both xz candidates NaN (0/0), so the xy vector stands in.
        if (float.IsNaN(b.x) || float.IsNaN(b.y))
            v2 = v3;

        Vector3 X1, X2;
        // Uses the first pair unless the two edges are within 60° of each other (|cos| ≥ 0.5),
        // which would give a degenerate sliver.
        if (Mathf.Abs(Vector3.Dot(v1.normalized, v2.normalized)) < 0.5)
        {
            X1 = v1;
            X2 = v2;
        }
        else
        {
            X1 = v2;
            X2 = v3;
        }
        var X3 = X1 + X2;

        var halfOffset = (max + min) / 2;
        var pos = halfOffset - X3 / 2;
        // Moves the centered quad along the normal by the signed distance from the box center to
        // planePosition, so the quad passes through the gizmo.
        pos = pos + planeNormal * Vector3.Dot(planePosition - (max + min) / 2, planeNormal);

        var plane = new[] { Vector3.zero + pos, X1 + pos, X3 + pos, X2 + pos };

        return plane;
    }

    /// <summary>
    /// Both candidates satisfy A·x + B·y = 0, so they lie in the plane: the first spans the box
    /// along the first axis, and the second spans it along the second. The shorter one is returned;
    /// a zero divisor gives infinity, which loses, or NaN, which makes the comparison false and
    /// returns v2.
    /// </summary>
    Vector2 minIntersection(float A, float B, float boxA, float boxB)
    {
        var v1 = new Vector2(boxA, -A * boxA / B);
        var v2 = new Vector2(-B * boxB / A, boxB);
        if (v1.sqrMagnitude < v2.sqrMagnitude)
            return v1;
        return v2;
    }
}
