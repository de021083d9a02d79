/*
 * Measuring tool that places two endpoints in the 3D scene, draws a cylinder between them and
 * shows their distance as a floating label plus per-axis fields. Ruler owns the UI, endpoint
 * creation and per-frame drawing, while the active IRulerMode (snap, normals or two-object)
 * handles input through Tick. Both sides read and write one RulerSharedData created in Awake and
 * handed to each mode by Init. Assigning currentMode swaps the mode object; Update then ticks it,
 * rebuilds labels when endpoints move and rescales gizmos by camera distance.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using iGUI;
using ui.common;
using ui.text;
using aux;
using settings;
using events;
using Marker = overrides.Marker;

// main class for setting up measurements tool
public class Ruler : MonoBehaviour
{
    /// <summary>
    /// Selects the rounding used by GetDistanceText; RULER keeps more decimals in meters than MAP.
    /// </summary>
    public enum LabelMode
    {
        RULER,
        MAP
    }

    public enum Mode
    {
        DISABLED,
        NORMALS,
        FREE,
        TWO_OBJ
    }
    /// <summary>
    /// Raised from the currentMode setter after the new mode is enabled, and only when the mode
    /// actually changes.
    /// </summary>
    public event Action<Mode> OnModeChanged;

    /// <summary>
    /// Single state object shared with the three mode components; the properties below only forward
    /// to it, so Ruler and the modes always see the same endpoints and drag selection.
    /// </summary>
    RulerSharedData data;

    /// <summary>
    /// Receives Tick every frame; null while the ruler is DISABLED.
    /// </summary>
    IRulerMode mode;

    [SerializeField]
    RulerSnapMode snapMode;
    [SerializeField]
    RulerNormalsMode normalsMode;
    [SerializeField]
    RulerTwoObjMode twoObjMode;

    #region references
    #region mode
    protected RulerEndpoint point1
    {
        get { return data.point1; }
        set { data.point1 = value; }
    }
    protected RulerEndpoint point2
    {
        get { return data.point2; }
        set { data.point2 = value; }
    }
    protected RulerEndpoint lastSelectedForDrag
    {
        get { return data.lastSelectedForDrag; }
        set { data.lastSelectedForDrag = value; }
    }
    protected RulerEndpoint selectedForDrag
    {
        get { return data.selectedForDrag; }
        set { data.selectedForDrag = value; }
    }
    protected Transform mainCameraTransform
    {
        get { return data.mainCameraTransform; }
        set { data.mainCameraTransform = value; }
    }
    protected bool infinityDistance
    {
        get { return data.infinityDistance; }
        set { data.infinityDistance = value; }
    }
    
    protected int layerRuler
    {
        get { return data.layerRuler; }
        set { data.layerRuler = value; }
    }
    protected int layerOther
    {
        get { return data.layerOther; }
        set { data.layerOther = value; }
    }
    #endregion mode

    Mode _currentMode;
    public Mode currentMode
    {
        get { return _currentMode; }
        private set
        {
            // Assigning the current mode again is a no-op, so disabling an already disabled ruler
            // does nothing and mode stays null.
            if (_currentMode == value)
                return;
            _currentMode = value;
            switch (_currentMode)
            {
                // Both endpoints are destroyed before the mode's OnDisabled runs, then the drag
                // selection and mode are cleared so Update stops ticking.
                case Mode.DISABLED:
                    sceneLabelContainer.enabled = false;
                    DestroyRulerEndpoint(point1);
                    point1 = null;
                    DestroyRulerEndpoint(point2);
                    point2 = null;
                    mode.OnDisabled();
                    selectedForDrag = null;
                    mode = null;
                    break;
                case Mode.FREE:
                    mode = snapMode;
                    break;
                case Mode.NORMALS:
                    mode = normalsMode;
                    break;
                case Mode.TWO_OBJ:
                    mode = twoObjMode;
                    break;
            }

            // Runs for every mode except DISABLED; for RulerModeBase modes OnEnabled resets
            // sendStatisticsOnMove to true.
            if (mode != null)
            {
                mode.OnEnabled();
            }

            // Forces labels to be rebuilt on the next Update even if the endpoints did not move,
            // and drops infinity-distance state and any scene highlight left from the previous
            // mode.
            forceUpdate = true;
            infinityDistance = false;
            Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();

            RenderDisableScreenshot();

            if (OnModeChanged != null)
                OnModeChanged(_currentMode);
        }
    }
    #endregion references

    #region ui
    [SerializeField]
    iGUI.iGUIElement container;
    [SerializeField]
    iGUI.iGUIElement toolbar;

    /// <summary>
    /// Palette handed to the color picker; the saved PlayerPrefs value is an index into this list,
    /// so reordering it changes what a stored choice means.
    /// </summary>
    List<Color> colors = new List<Color>() {   ColorsDef.pickerRed, 
                                                ColorsDef.pickerOrange,  
                                                ColorsDef.pickerBlue, 
                                                ColorsDef.pickerGreen, 
                                                ColorsDef.pickerViolet };
    [SerializeField]
    ToggleColor selectedColorCircle;
    [SerializeField]
    GUIColorPicker colorPicker;
    [SerializeField]
    Element colorPickerArea;

    /// <summary>
    /// PlayerPrefs key holding the selected palette index.
    /// </summary>
    string colorSaveString = "RulerColorSaveString";

    [SerializeField]
    ToggleButton2 snapButton;
    [SerializeField]
    ToggleButton2 ortogonalButton;
    [SerializeField]
    ToggleButton2 twoObjButton;
    [SerializeField]
    AddMarkerButton addMarker;

    [SerializeField]
    GameObject cylinderPrefab;
    GameObject cylinderObject;
    Transform cylinderObjectTransform;
    Material cylinderMaterial;

    [SerializeField]
    iGUILabel sceneLabel;

    [SerializeField]
    iGUIElement sceneLabelContainer;
    [SerializeField]
    iGUIElement measurementsContainer;
    [SerializeField]
    OnelineField staticLabelX;
    [SerializeField]
    OnelineField staticLabelY;
    [SerializeField]
    OnelineField staticLabelZ;

    GUIContent textContent = new GUIContent();

    [SerializeField]
    Element resetButton;
    #endregion ui

    [SerializeField]
    Camera mainCamera;

    [SerializeField]
    float gizmosSize = 2;

    [SerializeField]
    GameObject SpherePrefab;
    [SerializeField]
    GameObject ConePrefab;
    [SerializeField]
    GameObject LongConePrefab;

    [SerializeField]
    Color projectionGizmosColor = Color.white;

    /// <summary>
    /// Endpoint positions at the last label refresh; Update compares against them to skip
    /// rebuilding texts when nothing moved.
    /// </summary>
    Vector3 lastPoint1pos = Vector3.zero;
    Vector3 lastPoint2pos = Vector3.zero;
    bool forceUpdate = false;

    /// <summary>
    /// Each mode setter returns early if already in that mode, otherwise switches mode and sets the
    /// three toolbar toggles so exactly one shows as on.
    /// </summary>
    public void SetFreeMode()
    {
        if (currentMode == Mode.FREE)
            return;

        currentMode = Mode.FREE;
        snapButton.CurrentState = 1;
        ortogonalButton.CurrentState = 0;
        twoObjButton.CurrentState = 0;
    }

    public void SetNormalsMode()
    {
        if (currentMode == Mode.NORMALS)
            return;

        currentMode = Mode.NORMALS;
        snapButton.CurrentState = 0;
        ortogonalButton.CurrentState = 1;
        twoObjButton.CurrentState = 0;
    }

    public void SetTwoObjMode()
    {
        if (currentMode == Mode.TWO_OBJ)
            return;

        currentMode = Mode.TWO_OBJ;
        snapButton.CurrentState = 0;
        ortogonalButton.CurrentState = 0;
        twoObjButton.CurrentState = 1;
    }

    public void Disable()
    {
        currentMode = Mode.DISABLED;
    }

    /// <summary>
    /// Restarts the current mode by passing through DISABLED, which destroys both endpoints and
    /// runs OnDisabled then OnEnabled. The sendStatisticsOnMove flag is saved first and restored
    /// afterwards because OnEnabled would reset it. If the ruler is already disabled, both
    /// assignments are no-ops.
    /// </summary>
    public void Reset()
    {
        bool sendStatistics = true;
        if (mode != null)
        {
            sendStatistics = mode.sendStatisticsOnMove;
        }

        Mode saveModeToRestore = this.currentMode;
        Disable();
        currentMode = saveModeToRestore;

        if (mode != null)
        {
            mode.sendStatisticsOnMove = sendStatistics;
        }        
    }

    public bool IsActive()
    {
        return currentMode != Mode.DISABLED;
    }

    public bool IsDragging()
    {
        return selectedForDrag != null;
    }

    #region Unity handler

    /// <summary>
    /// Builds the shared data, resolves the camera and layers, wires buttons and the color picker,
    /// and only then hands data to each mode through Init, so modes must not be used before this
    /// runs.
    /// </summary>
    void Awake()
    {
        data = new RulerSharedData();
        data.selectedForDragChanged += HandleSelectedForDragChanged;

        if (mainCamera == null)
            mainCamera = UnityHelpers.Camera3d;
        mainCameraTransform = mainCamera.transform;

        int layerMarkers = LayerMask.NameToLayer("markers");
        layerRuler = LayerMask.NameToLayer("ruler");
        int layerCrossSection = LayerMask.NameToLayer("sectionCut");
        // Mask of every layer except ruler, markers and sectionCut, so scene raycasts ignore the
        // ruler's own gizmos; with those layers at 8, 9 and 10 the mask clears bits 0x700 and
        // keeps all others.
        layerOther = ~(1 << layerRuler | 1 << layerMarkers | 1 << layerCrossSection);

        addMarker.onCreateMarker += HandleonCreateMarker;
        CreateLineObject();

        // Any scene load turns the tool off, which also destroys the endpoints.
        Singleton<SceneLoader>.Instance.SceneLoaded += 
            (string str) => {
                Disable();
            };
        
        if (snapButton != null)
            snapButton.clickCallback += SetFreeMode;
        if (ortogonalButton != null)
            ortogonalButton.clickCallback += SetNormalsMode;
        if (twoObjButton != null)
            twoObjButton.clickCallback += SetTwoObjMode;
        if (resetButton != null)
            resetButton.clickCallback += Reset;

        selectedColorCircle.clickCallback += (t) => {
            colorPicker.Toggle();
        };
        colorPicker.onSelected += (color, index) => {
            HandleColorSelected(color, index);
        };
        colorPicker.clickedOnSelected += () => {
            colorPicker.ToggleVisible(false);
        };
        colorPickerArea.OnExternalClick += () => {
            colorPicker.ToggleVisible(false);
        };

        Singleton<SettingsService>.Instance.CurrentSettings.UnitsChanged += HandleUnitsChanged;
        snapMode.Init(data);
        normalsMode.Init(data);
        twoObjMode.Init(data);
    }

    /// <summary>
    /// Camera navigation is switched off while an endpoint is dragged and back on when the drag
    /// ends.
    /// </summary>
    void HandleSelectedForDragChanged()
    {
        Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable
            = !IsDragging();
    }

    void Start()
    {
        if (colorPicker != null)
        {
            // Restores the saved color index, 0 when none; the panel height is 56 plus 40 per
            // color, so the five colors give 256.
            int selected = PlayerPrefs.GetInt(colorSaveString, 0);
            colorPicker.Init(colors, selected);
            colorPicker.container.setHeight(56+colors.Count * 40);
        }
    }

    /// <summary>
    /// Only acts in NORMALS mode with both endpoints placed; the last dragged endpoint is moved, or
    /// point1 if none was dragged yet.
    /// </summary>
    public void TryRepositionRulerInNormalsMode(Ray ray)
    {
        if (currentMode != Mode.NORMALS)
            return;

        if (point1 == null || point2 == null)
            return;

        RulerEndpoint selectedPoint = lastSelectedForDrag != null ? lastSelectedForDrag : point1;

        (mode as RulerNormalsMode).DragByRay(ray, selectedPoint);
        RenderDisableScreenshot();
    }

    /// <summary>
    /// The line is a single cylinder instance created once and reused; its material is kept so
    /// color changes apply directly.
    /// </summary>
    void CreateLineObject()
    {
        cylinderObject = Instantiate(cylinderPrefab) as GameObject;
        cylinderObject.name = "ruler line";
        cylinderMaterial = cylinderObject.GetComponentInChildren<MeshRenderer>().material;
        cylinderObjectTransform = cylinderObject.transform;
    }
    /// <summary>
    /// Instances are listed in the order sphere, cone, long cone, which must match the
    /// RulerEndpoint.Type values used as indices; both cones are tinted with projectionGizmosColor
    /// and only the requested type stays active.
    /// </summary>
    public RulerEndpoint CreateRulerEndpoint(Vector3 pos, RulerEndpoint.Type type) 
    {
        RenderDisableScreenshot();

        GameObject sphereObj = Instantiate(SpherePrefab, pos, Quaternion.identity) as GameObject;
        GameObject smallConeObj = Instantiate(ConePrefab, pos, Quaternion.identity) as GameObject;
        GameObject LongConeObj = Instantiate(LongConePrefab, pos, Quaternion.identity) as GameObject;

        smallConeObj.GetComponentInChildren<MeshRenderer>().material.color = projectionGizmosColor;
        LongConeObj.GetComponentInChildren<MeshRenderer>().material.color = projectionGizmosColor;
        List<GameObject> objects = new List<GameObject>(new GameObject[] { sphereObj, smallConeObj, LongConeObj });
        RulerEndpoint result = new RulerEndpoint(objects);
        result.Enable(type);
        return result;
    }

    /// <summary>
    /// Null is ignored. Clearing lastSelectedForDrag keeps Update and
    /// TryRepositionRulerInNormalsMode from anchoring to a destroyed endpoint; point1 and point2
    /// are not cleared here, so callers null them.
    /// </summary>
    public void DestroyRulerEndpoint(RulerEndpoint endpoint)
    {
        RenderDisableScreenshot();
        if (endpoint != null)
        {
            if (endpoint == lastSelectedForDrag)
            {
                lastSelectedForDrag = null;
            }
            endpoint.Destroy();
        }
    }

    /// <summary>
    /// Disables the toolbar and hides visible markers so the GUI screenshot excludes them;
    /// CreateMarkerWithImage receives the captured texture.
    /// </summary>
    void HandleonCreateMarker()
    {
        toolbar.setEnabled(false);

        List<Marker> visibleMarkersCopy = Singleton<Markers2>.Instance.markers.FindAll(m => m.gameObj.IsVisible()).ConvertAll(m => m.gameObj);
        Singleton<Markers2>.Instance.ToggleMarkersVisible(visibleMarkersCopy, false);

        Singleton<ScreenBaker>.Instance.CreateGUIScreenShot(CreateMarkerWithImage);
    }

    /// <summary>
    /// Restores marker visibility, scales the screenshot down if too large and opens the markup
    /// dialog. The toolbar is re-enabled and the texture destroyed only through the OK or cancel
    /// callbacks below.
    /// </summary>
    void CreateMarkerWithImage(Texture2D texture2Markup)
    {
        Singleton<Markers2>.Instance.RefreshMarkersVisibility();

        texture2Markup = TextureHelper.Scale2FitIfLargerForIssue(texture2Markup);

        System.Action destroyTextureAct = ()=>{                        
            if (texture2Markup != null)
            {
                GameObject.Destroy(texture2Markup);
            }
        };

        System.Action restore = ()=> { toolbar.setEnabled(true); };

        System.Action<GUICreateIssueMarkup.ReturnData> okAct =
        (returnData) => {
            
            restore();
            // On OK the markup issue mode is switched on, the marker is created from the dialog's
            // data and the scene screen opens with the issue tracker before the texture is
            // destroyed.
            Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            Singleton<Markers2>.Instance.UserFinishedMarkerCreation(
                returnData.title,
                returnData.screenShotTexture,
                null,
                returnData.texture,
                null,
                returnData.vimMarkups);
            Singleton<ui.screens.SceneScreen>.Instance.OpenWithIssueTracker();
            destroyTextureAct();
        };

        System.Action cancelAct = ()=> { restore(); destroyTextureAct(); };

        GUICreateIssueMarkup.OpenData oData = new GUICreateIssueMarkup.OpenData(GUICreateIssueMarkup.OpenData.Mode.eCREATION,
            okAct, cancelAct, false);
        oData.texture = texture2Markup;

        oData.backgroundHandlers = new List<IGestureHandler>() { new EmptyGestureHandler() };

        Singleton<GUICreateIssueMarkup>.Instance.Open(oData);
    }

    /// <summary>
    /// A unit change forces label texts to be rebuilt on the next frame.
    /// </summary>
    void HandleUnitsChanged(UnitsEnum e)
    {
        forceUpdate = true;
    }

    /// <summary>
    /// The index is persisted so Start reselects it next session; the color goes to the swatch and
    /// the line material, not to the endpoints.
    /// </summary>
    void HandleColorSelected(Color col, int i)
    {
        PlayerPrefs.SetInt(colorSaveString, i);
        colorPicker.ToggleVisible(false);
        selectedColorCircle.SetData(col);
        cylinderMaterial.color = col;
        RenderDisableScreenshot();
    }

    void CreateLine(out Mesh mesh, out Material material)
    {
        mesh = new Mesh();
        Vector3[] vertices = new Vector3[2];
        vertices[0] = Vector3.zero;
        vertices[1] = Vector3.zero;
        mesh.vertices = vertices;
        mesh.SetIndices(new int[] { 0, 1 }, MeshTopology.Lines, 0);
        material = new Material(Shader.Find("Custom/SolidColor"));
        material.color = Color.red;
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Shows the line only when both endpoints exist, ticks the active mode, and rebuilds texts
    /// when an endpoint moved or forceUpdate is set. The line, label position and endpoint scale
    /// are recomputed every frame because the camera may have moved.
    /// </summary>
    void Update()
    {
        cylinderObject.SetActive(               currentMode != Mode.DISABLED &&
                                                point1 != null && 
                                                point2 != null);

        if (currentMode == Mode.DISABLED)
            return;

        mode.Tick();

        if (point1 != null && point2 != null)
        {
            bool changed = point1.transform.position != lastPoint1pos ||
                point2.transform.position != lastPoint2pos;
            if (changed || forceUpdate)
            {
                forceUpdate = false;
                lastPoint1pos = point1.transform.position;
                lastPoint2pos = point2.transform.position;
                Vector3 offset = point1.transform.position - point2.transform.position;

                // All texts show unsigned lengths, since GetLabelText drops the sign.
                sceneLabel.label.text = GetLabelText(offset.magnitude);

                staticLabelX.Value = GetLabelText(offset.x);
                // The Y field shows the world z difference and the Z field the world y difference.
                staticLabelY.Value = GetLabelText(offset.z);
                staticLabelZ.Value = GetLabelText(offset.y);

                RefreshLabelsContainerWidth();
            }

            RecalculateLine();
            // The floating label follows the last dragged endpoint, or point1 before any drag.
            RulerEndpoint anchor = (lastSelectedForDrag != null) ? (lastSelectedForDrag) : (point1);
            PositionLabel(anchor.transform.position);
        }
        else
        {
            // With fewer than two endpoints both distance displays are hidden.
            sceneLabelContainer.enabled = false;
            measurementsContainer.enabled = false;
        }

        if (point1 != null)
            CalculateScaleForRulerEndpoint(point1);
        if (point2 != null)
            CalculateScaleForRulerEndpoint(point2);
    }

    /// <summary>
    /// Sizes the per-axis panel to the widest of the three texts plus 50 pixels, never below 120:
    /// text widths 90, 60 and 75 give 140, while texts all under 70 give 120.
    /// </summary>
    void RefreshLabelsContainerWidth()
    {
        measurementsContainer.enabled = true;

        textContent.text = staticLabelX.Value;
        float x = staticLabelX.Style.CalcSize(textContent).x;
        textContent.text = staticLabelY.Value;
        float y = staticLabelY.Style.CalcSize(textContent).x;
        textContent.text = staticLabelZ.Value;
        float z = staticLabelZ.Style.CalcSize(textContent).x;

        float maxWidth = Mathf.Max(new float[] { x, y, z });
        measurementsContainer.setWidth(Mathf.Max(120, maxWidth + 50));        
    }

    void PositionLabel(Vector3 positionInWorld)
    {
        Vector3 temp = mainCamera.WorldToScreenPoint(positionInWorld);
        // z is depth in front of the camera; a point behind it, or infinityDistance, hides the
        // label.
        sceneLabelContainer.enabled = temp.z > 0 && !infinityDistance;

        temp.y = UnityEngine.Screen.height - temp.y; //make it from left-top
        // Places the label 10 pixels below the point, then makes the position relative to
        // container.
        temp.y += 10;
        sceneLabelContainer.setPosition((Vector2)temp - container.getAbsoluteRect().position);
    }

    /// <summary>
    /// Puts the cylinder at pos1 facing pos2 and stretches its z scale to the segment length.
    /// Thickness is 0.0013 per unit of distance from the camera to the nearest point on the
    /// segment, with a 0.004 floor: 10 units away gives 0.013, 2 units gives 0.004.
    /// </summary>
    void RecalculateLine()
    {
        Vector3 cameraPos = mainCameraTransform.position;
        Vector3 pos1 = point1.transform.position;
        Vector3 pos2 = point2.transform.position;

        cylinderObjectTransform.position = pos1;

        Vector3 diff = pos2 - pos1;
        // Coincident endpoints would leave no direction for forward, so the line is hidden and
        // left as is.
        if (Mathf.Approximately(diff.sqrMagnitude, 0))
        {
            cylinderObjectTransform.gameObject.SetActive(false);
            return;
        }
        else
        {
            cylinderObjectTransform.gameObject.SetActive(true);
        }

        cylinderObjectTransform.forward = diff;

        float length = diff.magnitude;
        Vector3 nearestPoint = SceneBuilder2.nearestPointInLineSegment(ref cameraPos, ref pos1, ref pos2);

        float camToNearest = (cameraPos - nearestPoint).magnitude;
        float thickness = Mathf.Max(0.004f, camToNearest * 0.0013f);

        cylinderObjectTransform.localScale = new Vector3(thickness, thickness, length);

    }

    /// <summary>
    /// Scale grows with the square root of camera distance: with gizmosSize 2, an endpoint 50 units
    /// away gets sqrt(50 * 2 / 100) = 1 and one 200 units away gets 2, so distant endpoints shrink
    /// on screen more slowly than fixed-size ones.
    /// </summary>
    void CalculateScaleForRulerEndpoint(RulerEndpoint point)
    {
        Vector3 camPos = mainCameraTransform.position;
        Vector3 sphereCenter = point.transform.position;
        Vector3 offset = (sphereCenter - camPos);
        float coeff = Mathf.Sqrt(offset.magnitude*gizmosSize/100.0f);
        point.transform.localScale = new Vector3(coeff, coeff, coeff);
    }

    /// <summary>
    /// Returns an empty string while infinityDistance is set, otherwise the unsigned distance with
    /// RULER rounding.
    /// </summary>
    string GetLabelText(float feets)
    {
        if (infinityDistance)
            return string.Empty;

        return GetDistanceText(Mathf.Abs(feets), LabelMode.RULER);
    }

    /// <summary>
    /// Formats the absolute value and prefixes a minus only for negative input.
    /// </summary>
    public static string GetDistanceTextWithSign(float feet, LabelMode mode)
    {
        string str = GetDistanceText(feet, mode);
        if (feet < 0)
            str = "-" + str;
        return str;
    }

    /// <summary>
    /// Input is in feet and its sign is ignored; the output unit follows the current settings, with
    /// feet and inches for any unit other than meters and millimeters.
    /// </summary>
    public static string GetDistanceText(float feet, LabelMode mode)
    {
        float absValue = Mathf.Abs(feet);

        if (Singleton<SettingsService>.Instance.CurrentSettings.Units == UnitsEnum.Meters)
        {
            // 3.28084 feet per meter. Values within 0.0019 m (RULER) or 0.019 m (MAP) of a whole
            // meter print without decimals: 6.562 ft is about 2.0001 m and prints "2 m", while 5
            // ft prints "1.524 m" in RULER and "1.52 m" in MAP.
            float meters = absValue / 3.28084f;
            if (mode == LabelMode.RULER)
            {
                if (Mathf.Abs(meters - Mathf.RoundToInt(meters)) < 0.0019f)
                    return string.Format("{0:0} m", meters);
                return string.Format("{0:0.000} m", meters);
            }
            else
            {
                if (Mathf.Abs(meters - Mathf.RoundToInt(meters)) < 0.019f)
                    return string.Format("{0:0} m", meters);
                return string.Format("{0:0.00} m", meters);
            }
        }
        else if (Singleton<SettingsService>.Instance.CurrentSettings.Units == UnitsEnum.Millimeters)
        {
            // Millimeters are truncated, not rounded: 1 ft is 304.8 mm and prints "304 mm".
            int mm = Mathf.FloorToInt(absValue / 3.28084f * 1000);
            return string.Format("{0} mm", mm);
        }
        else
        {
            // correct 4.99999 - > 5
            if (Mathf.FloorToInt(absValue) < Mathf.FloorToInt(absValue + 0.01f))
                absValue = Mathf.FloorToInt(absValue + 0.01f);

            // Splits into whole feet, whole inches and sixteenths of an inch, carrying a
            // rounded-up 16/16 into the inch and 12 inches into the foot. For 2.3 ft: 2 ft, 3.6
            // in, 3 whole inches and round(16 * 0.6) = 10 sixteenths.
            int feets = Mathf.FloorToInt(absValue);
            float inches = (absValue - feets) * 12.0f;
            int inchesInt = Mathf.FloorToInt(inches);
            int denumenator = 16;
            int numerator = Mathf.RoundToInt(denumenator*(inches - inchesInt));
            if (numerator == denumenator)
            {
                numerator = 0;
                ++inchesInt;
            }
            if (inchesInt == 12)
            {
                inchesInt = 0;
                ++feets;
            }

            // Halves while even, so 10/16 becomes 5/8; the numerator > 0 guard keeps the loop from
            // running on zero.
            if (numerator > 0)
            {
                while (numerator % 2 == 0)
                {
                    numerator /= 2;
                    denumenator /= 2;
                }
            }

            // Joins feet, inches and fraction, giving 2' - 3 5/8" for 2.3 ft, 3" for 0.25 ft, and
            // "0" when every part is zero.
            string str = string.Empty;
            if (feets > 0)
            {
                str = string.Format("{0}'", feets);
                if (inchesInt > 0 || numerator > 0)
                    str += " - ";
            }
            if (inchesInt > 0)
            {
                str += inchesInt.ToString();
                if (numerator > 0)
                    str += " ";
                else
                    str += "\"";
            }
            if (numerator > 0)
            {
                str += string.Format("{0}/{1}\"", numerator, denumenator);
            }
            if (str == string.Empty)
                str = "0";

            return str;
        }
    }
    #endregion Unity handler

    /// <summary>
    /// Scene builder singleton; may be null, which RenderDisableScreenshot checks.
    /// </summary>
    SceneBuilder2 builder
    {
        get { return SceneBuilder2.Instance; }
    }

    /// <summary>
    /// Called after each change to the ruler's visuals; does nothing when no scene builder instance
    /// exists.
    /// </summary>
    void RenderDisableScreenshot()
    {
        if (builder != null)
        {
            builder.renderDisableScreenshotRequest();
        }
    }
}
