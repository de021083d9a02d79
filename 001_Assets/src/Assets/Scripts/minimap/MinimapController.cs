/*
 * Switches the main camera between the perspective 3D view and an orthographic, slightly tilted
 * top-down map whenever the application's screen state enters or leaves the map screen. On entry
 * it saves the camera's heights, rotations and far plane, and it restores them on exit. While the
 * map is open, LateUpdate reads the mouse each frame: dragging pans the view, a short click is
 * passed to the scene, and a double click leaves the map at the clicked point. Zoom arrives from
 * the wheel event and the GUI buttons and goes through ZoomFarLevel. Selecting a level moves a
 * clipping height on the scene builder, animated or not, and places the rooms and grid to match.
 */
using System.Collections.Generic;
using System.Collections;

using UnityEngine;
using vim;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using iGUI;
using Vector3 = UnityEngine.Vector3;

// class for navigate 2d map
// example: if u wanna activate map from point "A" to point "B"
// 1) save actual camera position and rotation
// 2) switch camera control 3D to control 2D


// initial rotation X = +90 degree

// camera rotation by iso


// minimap_head
// ..minimap_camera
// -----------------	
//
// camera local pos(0,0,0) rot(5,0,0); iso(-5)
// minimap_head local pos(0,0,0) rot(90,0,0)
// head_drag  container
// camera rot = -iso



[RequireComponent(typeof(Camera))]
public class MinimapController : MonoBehaviour
{

    [SerializeField]
    Transform InteractiveCamera;
    [SerializeField]
    Transform headCamera;
    [SerializeField]
    Camera MainCamera;

    [SerializeField]
    List<MonoBehaviour> controlsToSwitch;

    [SerializeField]
    MonoBehaviour edgeEffect;

    /// <summary>
    /// Bit mask for the minimap layer, set in Start. It is OR-ed into the culling mask in 2D and
    /// removed again in 3D.
    /// </summary>
    int minimapLayer;

    bool wasDown = false;

    float firstClickTime = 0F;

    float sinIso;

    float lastLocalCameraHeight;
    float lastIntercativeCameraHeight;
    Quaternion lastCameraRotation;
    Quaternion lastInteractiveCameraRotation;

    float lastCameraFar;

    /// <summary>
    /// Squared pixels, so the pointer must move about 7.7 px before a drag starts panning.
    /// </summary>
    float dragThresholdSqr = 60f;

    Vector3 originMinimap = Vector3.zero;
    Vector3 dragOrigin = Vector3.zero;

    int dragButton = 1;

    /// <summary>
    /// Squared pixels, so the second press of a double click must land within 40 px of the first.
    /// </summary>
    float doubleClickThresholdDistanceSqr = 1600f;
    float doubleClickInterval = 0.35f;
    Vector3 doubleClickOrigin = Vector3.zero;


    bool isToneMappingWasActive = false;

    float isometricAngle = 5f;

    float Camera2dHeight = 800;
    float heightFar = 2000;

    /// <summary>
    /// Element [1,1] of InteractiveCamera's matrix, the vertical part of its up axis. It turns
    /// vertical gaps into distances along the tilted view. It is set in SwitchCameraTo2D and stays
    /// 1 until then.
    /// </summary>
    float yCos = 1f;

    float mouseWheelSensitivity = 3;

    float ORTOSIZE_MIN = 10f;

    float _zoomFar = 0;
    /// <summary>
    /// The orthographic size grows with the square of the level: size = 10 + 2 * level², so level 7
    /// gives 108. Negative values clamp to 0, which gives the minimum size of 10. The far plane and
    /// the screenshot request are updated only while the map screen is active.
    /// </summary>
    public float ZoomFarLevel {
        get {
            return _zoomFar;
        }
        set {
            _zoomFar = Mathf.Max(0f, value);

            MainCamera.orthographicSize = ORTOSIZE_MIN + 2*_zoomFar*_zoomFar ;
            if (aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.MAP_SCREEN){
                RecalculateFarClipPlane();
                RenderDisableScreenshot();
            }


        }

    }

    SceneBuilder2 builder {
        get {
            return SceneBuilder2.Instance;
        }
    }

    void RenderDisableScreenshot()
    {
        if (builder != null)
            builder.renderDisableScreenshotRequest();
    }

    /// <summary>
    /// The world height of the view before the map opened: the interactive camera's world y plus
    /// the head's local y.
    /// </summary>
    public float LastCameraHeight()
    {
        return lastIntercativeCameraHeight + lastLocalCameraHeight;
    }

	public Quaternion LastInteractiveCameraRotation {
		get {
			return lastInteractiveCameraRotation;
		}
	}

	public float IsometricAngle {
		get {
			return isometricAngle;
		}
	}
		
	LevelDef _SelectedLevel;
	public LevelDef SelectedLevel
	{
		get { return _SelectedLevel; }
	}

    [SerializeField]
    float delta = 0.02f;

    /// <summary>
    /// Set by a double-click reposition. It is read and then cleared when the 3D view is restored.
    /// </summary>
    bool returnedByReposition = false;

    iGUIMinimap guiMinimap;
    MapRooms rooms;
    MapGrid grid;

    void Awake()
    {
        rooms = aux.Singleton<MapRooms>.Instance;
        grid = aux.Singleton<MapGrid>.Instance;
        guiMinimap = aux.Singleton<iGUIMinimap>.Instance;

        aux.Singleton<application.logic.FeaturesController>.Instance.ChangeValidators += IsLogicStateChangeValid;
        aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += LogicStateChanged;

        guiMinimap.ZoomIn += OnZoomIn;
        guiMinimap.ZoomOut += OnZoomOut;

        guiMinimap.eyeLevelOffsetChanged += HandleEyeLevelOffsetChanged;

        guiMinimap.roomsVisibilityChanged += HandleRoomsToggle;
        guiMinimap.gridVisibilityChanged += HandleGridToggle;

        guiMinimap.SelectLevelButtonClicked += HandleSelectLevelButtonClicked;
        guiMinimap.SelectCurrentLevelButtonClicked += HandleSelectCurrentLevelButtonClicked;


        // A newly loaded scene drops the clipping and the selected level.
        aux.Singleton<SceneLoader>.Instance.SceneLoaded += ((string str) => {
            if (builder != null){
                builder.DisableClipping();
            }
            _SelectedLevel = null;
        });


        Events.Subscribe<MouseWheel>(OnMouseWheel);

    }

    void HandleEyeLevelOffsetChanged()
    {
        // Reselecting the same level reapplies its elevation with the new eye-level offset.
        if (SelectedLevel != null){
            bool animate = true;
            SelectLevel(SelectedLevel, animate);
        }
    }

    void Start()
    {
        minimapLayer = 1 << LayerMask.NameToLayer("minimap");

        ZoomFarLevel = 7;

		sinIso = Mathf.Sin(isometricAngle * Mathf.PI/180f);
    }

    void HandleGridToggle(bool enabled)
    {
        if (enabled)
            grid.Create();
        else
            grid.Clear();
        RenderDisableScreenshot();
    }

    void HandleRoomsToggle(bool enabled)
    {
        if (enabled)
            rooms.Create();
        else
            rooms.Clear();
    }


    void OnMouseWheel(MouseWheel ev){
        
        if(aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState != application.logic.ScreensEnum.MAP_SCREEN)
            return;

        if (aux.Singleton<ui.common.FocusManager>.Instance.FocusedControl != null )
            return;

        // The wheel delta is negated and tripled, so a positive wheel delta lowers the zoom level
        // and zooms in around the cursor.
        ZoomBy((Vector2)aux.UnityHelpers.Camera3dMousePosition,-ev.delta*mouseWheelSensitivity);

    }

    void OnZoomIn() {
        ZoomFarLevel--;
    }

    void OnZoomOut(){
        ZoomFarLevel++;
    }

    Transform HeadCamera { get { return aux.UnityHelpers.CameraHead; } }

    /// <summary>
    /// Zooms while keeping the world point under the cursor fixed: camera = origin + ratio *
    /// (camera − origin). For example, going from level 7 to 8 changes the size from 108 to 138, so
    /// the ratio is about 1.28. With the cursor 100 units right of the center, the camera ends up
    /// 128 units left of that point, a move of 28 units. Screen y maps to the head's local z.
    /// </summary>
    public void ZoomBy(Vector2 posOnScreen, float deltaZoom){

        if (guiMinimap.IsPointOnRightPanel(posOnScreen))
            return;

        var lastOrthoSize = MainCamera.orthographicSize;
        var lastW = ((float)Screen.width) / Screen.height * MainCamera.orthographicSize;

        ZoomFarLevel += deltaZoom;

        var newW = ((float)Screen.width)/ Screen.height * MainCamera.orthographicSize;

        var originX = HeadCamera.localPosition.x + 2 * lastW * (posOnScreen.x - Screen.width/2f)/ Screen.width;
        var originZ = HeadCamera.localPosition.z + 2 * lastOrthoSize * (posOnScreen.y - Screen.height/2f)/ Screen.height;


        float cameraNewX = (newW/lastW) * (HeadCamera.localPosition.x - originX) + originX ;
        float cameraNewZ = (MainCamera.orthographicSize/lastOrthoSize) * (HeadCamera.localPosition.z - originZ) + originZ;


        HeadCamera.localPosition = new Vector3(cameraNewX,HeadCamera.localPosition.y,cameraNewZ);


    }


    void HandleSelectLevelButtonClicked(LevelDef level)
    {
        bool animate = true;

        SelectLevel(level, animate);
    }

    void HandleSelectCurrentLevelButtonClicked()
    {
        bool animate = true;
        SelectCurrentCameraClippingLevel(animate);
    }

    void SelectLevel(LevelDef level, bool animate)
    {
        _SelectedLevel = level;
        guiMinimap.SelectLevel(level);

        rooms.SetRoomsLevel(level.elevation);

        // The clipping height is the level's elevation plus the optional eye-level offset plus
        // delta.
        SetClippingLevel(LevelElevation(level) + delta, animate);
    }

    void SelectCurrentCameraClippingLevel(bool animate)
    {
        // The current-level choice clips at the height the view had before the map opened.
        var height = lastIntercativeCameraHeight + lastLocalCameraHeight;
        _SelectedLevel = null;
        guiMinimap.SelectCurrentLevel();

        rooms.SetRoomsLevel(height);

        SetClippingLevel(height, animate);
    }

    IEnumerator routine;

    void SetClippingLevel(float height, bool animate)
    {
        RenderDisableScreenshot();
        // Any running animation is stopped first, so two coroutines never write the clipping
        // height at once.
        if (routine != null)
            StopCoroutine(routine);

        if (builder != null){
            if (animate)
            {
                routine = AnimateClipping(builder.MapClippingLevel, height);
                StartCoroutine(routine);
            }
            else
                builder.SetMapClipping(height);
        }

        // The grid goes 0.1 above the clipping height even when no builder exists.
        grid.SetHeight(height + 0.1f);

    }

    /// <summary>
    /// Linear over 0.4 s. The final call sets the exact target, because the last frame's lerp
    /// fraction can stop short of 1.
    /// </summary>
    IEnumerator AnimateClipping(float from, float to) {
        float time = 0.4f;
        float timeLeft = time;
        while (timeLeft > 0) {
            if (builder != null){
                builder.SetMapClipping(Mathf.Lerp(from, to, 1 - (timeLeft / time)));

            }
            timeLeft -= Time.deltaTime;
            yield return null;
        }

        if (builder != null)
            builder.SetMapClipping(to);

    }

    bool IsLogicStateChangeValid(application.logic.ScreensEnum from , application.logic.ScreensEnum to)
    {
        // The map can be entered only from the scene screen and only while a scene builder exists.
        if (to == application.logic.ScreensEnum.MAP_SCREEN && from != application.logic.ScreensEnum.SCENE_SCREEN)
            return false;


        if (to == application.logic.ScreensEnum.MAP_SCREEN && SceneBuilder2.Instance == null){
            Debug.LogError("cant open minimap: SceneBuilder2.Instance == null");
            return false;
        }
        return true;

    }

    void LogicStateChanged(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
    {
        // Modal and message boxes shown over the map leave the camera as it is.
        if (to == application.logic.ScreensEnum.MODAL_BOX || to == application.logic.ScreensEnum.MEASSAGE_BOX)
            return;

        if (to == application.logic.ScreensEnum.MAP_SCREEN) {
            aux.Singleton<ui.screens.RightPanel>.Instance.Child = null;

            SwitchCameraTo2D();
        }
        else{

			if( !guiMinimap.Minimized )
            	SwitchCameraTo3D();
        }
    }

    /// <summary>
    /// The current heights, rotations and far plane are saved before any of them is overwritten,
    /// because SwitchCameraTo3D restores from these fields.
    /// </summary>
    void SwitchCameraTo2D() {

        aux.Singleton<AdvancedCamera>.Instance.StopCameraFlyRoutine();

        if (builder != null)
            builder.TurnOffClippingHighlight();

        if (guiMinimap.IsGridEnabled())
            grid.Create();

        if (guiMinimap.IsRoomsEnabled())
            rooms.Create();


        MainCamera.cullingMask |= minimapLayer;

        SwitchControls(false);
        MainCamera.orthographic = true;

        lastIntercativeCameraHeight = InteractiveCamera.position.y;
		lastInteractiveCameraRotation = InteractiveCamera.rotation;

        lastLocalCameraHeight = headCamera.localPosition.y;

        lastCameraRotation = HeadCamera.localRotation;

        InteractiveCamera.rotation = Quaternion.Euler(new Vector3(-isometricAngle,180,-isometricAngle));
        HeadCamera.localRotation = Quaternion.Euler(new Vector3(90,0,0));
        HeadCamera.localPosition = Vector3.zero;


        lastCameraFar = MainCamera.farClipPlane;

        // The head faces straight down, so forward.y is negative. Scaling by 800 / forward.y makes
        // posDelta.y exactly 800, which raises the camera along its view line and keeps the same
        // point centered.
        var posDelta = (Camera2dHeight / HeadCamera.forward.y) * HeadCamera.forward;

        InteractiveCamera.position += posDelta;

        guiMinimap.Open();

        bool animate = false;
        SelectCurrentCameraClippingLevel(animate);

        MainCamera.clearFlags = CameraClearFlags.SolidColor;
        MainCamera.backgroundColor = Color.white;

        // Read after the tilt is applied, because it must match the map orientation.
        yCos = InteractiveCamera.localToWorldMatrix[1,1];

        RecalculateFarClipPlane();

        // Tone mapping is turned off while the map is shown, and the earlier value is put back on
        // exit.
        isToneMappingWasActive = aux.Singleton<SettingsService>.Instance.CurrentSettings.ToneMapping;
        aux.Singleton<SettingsService>.Instance.CurrentSettings.ToneMapping = false;
    }

    /// <summary>
    /// Linear scan for the level whose elevation, with the eye offset, is nearest to height. On a
    /// tie the earlier level is kept, and the result is null with no builder or no levels.
    /// </summary>
    LevelDef PickClosestLevel(float height)
    {
        LevelDef result = null;

        var m_currDist = float.MaxValue;

        if (builder != null){
            var sceneDef = builder.GetSceneDef();

            foreach (var level in sceneDef.levels) {

                var abs = Mathf.Abs(height - LevelElevation(level));

                if (abs < m_currDist) {
                    m_currDist = abs;
                    result = level;
                }
            }
        }

        return result;
    }



    void RecalculateFarClipPlane()
    {
        // For example, with size 108, sin 5° ≈ 0.0872 and a 16:9 screen, the extra term is 2 * 108
        // * 0.0872 * 2.78 ≈ 52, giving (2000 + 52) / yCos.
        MainCamera.farClipPlane = (heightFar + 2*MainCamera.orthographicSize*sinIso*(1+(float)Screen.width/Screen.height))/yCos;
    }

    float LevelElevation(LevelDef level)
    {
        var eyelevel = guiMinimap.IsEyeLevelOffsetOn() ? aux.Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight : 0f;

        return level.elevation + eyelevel;
    }
		

    /// <summary>
    /// Restores the state saved by SwitchCameraTo2D and clears the grid, rooms and map clipping.
    /// </summary>
    void SwitchCameraTo3D() {

        if (routine != null)
            StopCoroutine(routine);

        grid.Clear();
        rooms.Clear();

        MainCamera.cullingMask = (~minimapLayer) & (MainCamera.cullingMask);

        headCamera.localPosition = new Vector3(0, lastLocalCameraHeight, 0);

        float height;
        // After a reposition to a selected level, the interactive camera is set below that
        // elevation by the head's local height, so the eye ends up on the level.
        if (returnedByReposition && SelectedLevel != null)
            height = LevelElevation(SelectedLevel) - lastLocalCameraHeight;
        else
            height = lastIntercativeCameraHeight;
        
		// Computed while the camera is still orthographic, so the screen center projects straight
		// along the map view.
		InteractiveCamera.position = GetWorldPositionByHeightFrom2D(height, Screen.width/ 2f, Screen.height/ 2f);
		InteractiveCamera.rotation = lastInteractiveCameraRotation;

        headCamera.localRotation = lastCameraRotation;

        MainCamera.farClipPlane = lastCameraFar;
        MainCamera.orthographic = false;
        SwitchControls(true);

        guiMinimap.Close();
        MainCamera.clearFlags = CameraClearFlags.Skybox;

        if (builder != null)
            builder.DisableMapClipping();

        if (returnedByReposition) {
            aux.Singleton<FeaturesHlp>.Instance.FlyMode = true;
            aux.Singleton<FeaturesHlp>.Instance.CollisionsDetector = false;
        }

        returnedByReposition = false;


        aux.Singleton<SettingsService>.Instance.CurrentSettings.ToneMapping = isToneMappingWasActive;
    }

    void SwitchControls(bool enable) {
        controlsToSwitch.ForEach( control => control.enabled = enable);
    }
      
    void LateUpdate()
    {
        // Input is handled only on the map screen. A left press on minimap buttons skips drag,
        // click and double-click handling for that frame.
        if (aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState != application.logic.ScreensEnum.MAP_SCREEN)
            return;
        

        if (Input.GetMouseButtonDown(0) && guiMinimap.IsClickOnButtons(iGUIRoot.mainEventMousePosition) )
            return;

        Drag();
		Click();
        DoubleClick(); 

        if (guiMinimap.IsRoomsEnabled())
            rooms.RefreshLabels();

        if (guiMinimap.IsGridEnabled())
            grid.PositionLabels(); 

    }

    /// <summary>
    /// Multi-touch cancels the drag. Both button 0 and dragButton pan the view.
    /// </summary>
    void Drag()
    {
        if (Input.touches.Length > 1)
        {
            wasDown = false;
            return;
        }

        if (Input.GetMouseButtonDown(dragButton) || Input.GetMouseButtonDown(0))
        {
            wasDown = true;
            dragOrigin = aux.UnityHelpers.Camera3dMousePosition;
            originMinimap = headCamera.localPosition;
		}
		else if ((Input.GetMouseButton(dragButton) || Input.GetMouseButton(0)) 
			&& wasDown)
		{
			var drag = aux.UnityHelpers.Camera3dMousePosition - dragOrigin;

			if (drag.sqrMagnitude > dragThresholdSqr)
			{
				var lastY = headCamera.position.y;

				// The offset is measured from the press position rather than added frame by frame,
				// so the pan does not drift.
				headCamera.localPosition = originMinimap - Pixel2Unit() * new Vector3(drag.x, 0, drag.y);

				var curY = headCamera.position.y;

				var deltaY = (curY - lastY)/yCos;

				// Panning under the tilted parent changes the head's height. Its forward.y equals
				// −yCos, so moving by deltaY along forward cancels exactly that change.
				headCamera.position = headCamera.position + headCamera.forward * deltaY;
			}

		} else if (Input.GetMouseButtonUp(dragButton) || Input.GetMouseButtonUp(0))
        {
            wasDown = false;
        }
    }

    void DoubleClick() {
        if (Input.GetMouseButtonDown(0)) {

            // A press outside the 0.35 s window starts a new pair. Resetting firstClickTime to 0
            // after a second press makes a third press start a fresh pair.
            if (Time.time - firstClickTime > doubleClickInterval) {
                doubleClickOrigin = aux.UnityHelpers.Camera3dMousePosition;
                firstClickTime = Time.time;
            }
            else {
                firstClickTime = 0;
                var dist = aux.UnityHelpers.Camera3dMousePosition - doubleClickOrigin;

                if (dist.sqrMagnitude < doubleClickThresholdDistanceSqr) {
                    RepositionByMouse();
                }

            }
        }

    }

    float mouseDownTime = 0;
    bool holdingClick = false;
    Vector2 clickPos = Vector2.zero;

    void Click() {

        if (Input.GetMouseButtonDown(0)) {
            clickPos = aux.UnityHelpers.Camera3dMousePosition;
            mouseDownTime = Time.time;
            holdingClick = true;
        }

        if (holdingClick && Input.GetMouseButtonUp(0)) {

            // Only a release within 0.15 s and within 10 px of the press counts as a click, and it
            // acts at the press position.
            if (Time.time - mouseDownTime < 0.15f) {

                if (((Vector2)aux.UnityHelpers.Camera3dMousePosition - clickPos).sqrMagnitude < 10*10 ) {

                    var scene = aux.Singleton<Scene2>.Instance;

                    if (scene != null)
                        scene.InteractWithScene(clickPos);
                }
            }
            
            holdingClick = false;
            mouseDownTime = 0;

        }

    }

    void RepositionByMouse(){

        Statistics.AddStat(StatActionType.minimap_position_changed, null);

        // Places the camera under the cursor at the pre-map height. The flag it sets is read by
        // SwitchCameraTo3D when the map closes.
        InteractiveCamera.position = GetWorldPositionByHeightFrom2D(lastIntercativeCameraHeight, aux.UnityHelpers.Camera3dMousePosition.x, aux.UnityHelpers.Camera3dMousePosition.y);
        returnedByReposition = true;
        aux.Singleton<application.logic.FeaturesController>.Instance.RevertState();

    }

    /// <summary>
    /// World units per pixel. For example, size 108 on a 1080 px screen gives 0.2.
    /// </summary>
    float Pixel2Unit(){
        return 2*MainCamera.orthographicSize/Screen.height;
    }

    Vector3 GetWorldPositionByHeightFrom2D(float height, float screenX, float scrennY){
        
        // The vertical gap is divided by yCos to get the depth along the tilted view. The y value
        // is then forced to height.
        float distToCamera = (headCamera.position.y - height)/yCos;
		Vector3 worldPos = MainCamera.ScreenToWorldPoint(new Vector3(screenX, scrennY, distToCamera));
        worldPos.y = height;
        return worldPos;
    }

}
