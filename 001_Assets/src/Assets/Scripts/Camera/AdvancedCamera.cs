/*
 * Turns input messages from keyboard, gamepad, mouse, touch and a 3D mouse into camera rig motion,
 * and animates the camera to preset views of the scene bounds. The Inject and Add methods only add
 * input to per-frame fields: deltaAxis, touchDeltaAxis, deltaWheel, mouseMove and
 * spaceWareMoveEvent. Update then uses them once and clears them. In game navigation,
 * UpdateGameMode moves the rig through a character motor or controller. Otherwise
 * UpdateNonGameMode writes the transform directly. Camera2Front, Camera2Right and Camera2Top
 * derive a target pose from the scene bounding box and hand it to a coroutine, while FixedUpdate's
 * sphere test caps ConstantSpeedFactor near geometry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;

[RequireComponent(typeof (CharacterMotorAdvanced))]
public partial class AdvancedCamera : MonoBehaviour
{
    /// <summary>
    /// Chooses the non-game behavior that UpdateNonGameMode and InjectLookAxis apply when
    /// navigation is not game navigation.
    /// </summary>
    private SceneNavigationSubModeEnum _navigateSubMode;

    public SceneNavigationSubModeEnum navigateSubMode
    {
        get { return _navigateSubMode; }
        set { _navigateSubMode = value; }
    }

    /// <summary>
    /// Starts as an empty delegate so it can be invoked without a null check; it receives the rig
    /// position after fly moves, pans and collision-plane push-backs.
    /// </summary>
    public Action<Vector3> OnPositionChanged = x => { };

    /// <summary>
    /// When true, game navigation moves the rig directly through a controller; when false, the
    /// CharacterMotorAdvanced is enabled and walking and jumping go through it.
    /// </summary>
    public bool flyMode = true;
    public Camera controlledCamera;
    /// <summary>
    /// Looked up in Start; if no layer has this name, the object's own layer is used instead, so
    /// toggling ignoreCollisions then leaves the layer unchanged.
    /// </summary>
    public string ignoreCollisionsLayerName = "Ignore Collisions";
    /// <summary>
    /// Factor applied once per keyboard message while the increment or decrement key is held: two
    /// messages with the increment key take the speed factor from 1 to 1.7 to 2.89.
    /// </summary>
    public float constantSpeedIncrement = 1.7f;
    /// <summary>
    /// Bounds for _constantSpeedFactor, enforced on each game-mode frame in UpdateGameMode after
    /// key input has scaled it.
    /// </summary>
    public float minSpeedFactor = 0.001f;
    public float maxSpeedFactor = 1000;
    /// <summary>
    /// Bounds used by ClampSpeed on each per-axis fly speed after it is multiplied by
    /// ConstantSpeedFactor, in units per second before Time.deltaTime is applied.
    /// </summary>
    public float minSpeed = 1;
    public float maxSpeed = 500;
    /// <summary>
    /// If left empty, Awake fills this with every MouseLookAdvanced among the children; look input
    /// is fanned out to each entry.
    /// </summary>
    public MouseLookAdvanced[] mouseLookAdvancedContainer;
    public bool ignoreCollisions;

    /// <summary>
    /// Reads and writes the shared settings object, so a mode change made by a device button in
    /// InjectSpaceWare is seen by anything else reading those settings.
    /// </summary>
    public settings.Navigation3dConnexionModeEnum navigateSpaceWareMode
    {
        get
        {
            return Singleton<SettingsService>.Instance.CurrentSettings
                .Navigation3dConnexionMode;
        }
        set
        {
            Singleton<SettingsService>.Instance.CurrentSettings
                .Navigation3dConnexionMode = value;
        }
    }

    [Serializable]
    public class InputSettings
    {
        // buttons

        public KeyCode jumpButton = KeyCode.Space;
        /// <summary>
        /// Holding any one of these keys sets fastMovement for the frame, which selects
        /// movementFast and flySpeedFast.
        /// </summary>
        public KeyCode[] fastMovementKeys = new KeyCode[] {KeyCode.LeftShift, KeyCode.RightShift};
        public KeyCode flyUpKey = KeyCode.E;
        public KeyCode flyDownKey = KeyCode.Q;
        /// <summary>
        /// When true, fly up and down follow the camera's local up axis instead of world up.
        /// </summary>
        public bool upDirectionInLocalSpace = true;
        public bool enableConstantSpeedFactorKeys = true;

        /// <summary>
        /// These two keys are read only when enableConstantSpeedFactorKeys is true.
        /// </summary>
        public KeyCode incrementKey = KeyCode.KeypadPlus;
        public KeyCode decrementKey = KeyCode.KeypadMinus;

        // navigations keys

        public bool enableNavigationKeys = true;

        /// <summary>
        /// Each held look key adds plus or minus one on its axis before the sensitivities scale it,
        /// so opposite keys held together cancel out.
        /// </summary>
        public KeyCode lookRight = KeyCode.H;
        public KeyCode lookLeft = KeyCode.F;
        public KeyCode lookUp = KeyCode.T;
        public KeyCode lookDown = KeyCode.G;
        public float sensitivityX = 30f;
        public float sensitivityY = 30f;
    }

    [Serializable]
    public class FlySpeeds
    {
        /// <summary>
        /// Units per second before ConstantSpeedFactor and ClampSpeed; maxBackwardsSpeed is used
        /// instead of maxForwardSpeed when the forward input is negative.
        /// </summary>
        public float maxForwardSpeed = 10f;
        public float maxSidewaysSpeed = 10f;
        public float maxBackwardsSpeed = 10f;
        public float maxVerticalSpeed = 10f;
    }

    public InputSettings inputSettings;
    /// <summary>
    /// Swapped into the motor in place of the movement captured in Start while fastMovement is set.
    /// </summary>
    public CharacterMotorAdvanced.CharacterMotorMovement movementFast;
    public FlySpeeds flySpeedNormal, flySpeedFast;

    CharacterController _characterController1;

    KinematicController _characterController2;


    CharacterMotorAdvanced _characterMotor;
    Transform _transform;
    Transform _cameraTransform;
    /// <summary>
    /// Snapshot of the motor's movement settings taken in Start and used as the normal-speed
    /// profile.
    /// </summary>
    CharacterMotorAdvanced.CharacterMotorMovement _normalMovement;
    /// <summary>
    /// Multiplies every fly speed; it is kept within minSpeedFactor..maxSpeedFactor in game mode
    /// and read through ConstantSpeedFactor, which can cap it further near geometry.
    /// </summary>
    float _constantSpeedFactor = 1;
    /// <summary>
    /// These accumulators add up every message that arrives between frames; Update uses them once
    /// and resets them to zero.
    /// </summary>
    Vector3 touchDeltaAxis = Vector3.zero;
    Vector3 deltaAxis = Vector3.zero;
    Vector3 deltaWheel = Vector3.zero;
    /// <summary>
    /// Update does not reset this field, unlike the per-frame deltas; it grows with mouse motion in
    /// the NavisFly and NavisMove sub-modes and sets the ongoing speed there.
    /// </summary>
    [NonSerialized] public Vector2 normalizedMouseOffset = Vector2.zero;

    /// <summary>
    /// Reports only the vertical fly speed of the active profile, before ConstantSpeedFactor and
    /// clamping.
    /// </summary>
    public float FlySpeed()
    {
        return fastMovement ? flySpeedFast.maxVerticalSpeed : flySpeedNormal.maxVerticalSpeed;
    }

    [Serializable]
    public class CollisionPlanePoints
    {
        /// <summary>
        /// All three default points have y = 100, so the default plane is horizontal at height 100;
        /// Start records which side the rig begins on.
        /// </summary>
        public Vector3 p1 = new Vector3(10, 100, 10);
        public Vector3 p2 = new Vector3(10, 100, -10);
        public Vector3 p3 = new Vector3(-10, 100, 0);
        public bool collisionPlaneEabled = true;
        public bool showControlsInScene = true;
    }

    public CollisionPlanePoints collisionPlane;

    /// <summary>
    /// _collisionSide is set in Start from the initial position and names the side the rig is kept
    /// on.
    /// </summary>
    Plane _collisionPlane;
    bool _collisionSide;

    /// <summary>
    /// _defaultLayer is the object's layer at Start; _ignoreCollisionsLayer is swapped in while
    /// flying with ignoreCollisions set.
    /// </summary>
    int _defaultLayer, _ignoreCollisionsLayer;

    [Serializable]
    public class SuperSphereConfig
    {
        /// <summary>
        /// Written by FixedUpdate from a sphere test around the rig; true means some collider
        /// outside the excluded layers lies within sphereRadius.
        /// </summary>
        public bool isCollidesWithAny;
        public string playerLayer = "Player";
        public float sphereRadius = 5;
        /// <summary>
        /// Cap on the speed factor while the sphere overlaps geometry: with a stored factor of 10
        /// and this at 2, flying near geometry runs at factor 2.
        /// </summary>
        public float maxSpeedFactorWithCollisions = 2;
    }

    public SuperSphereConfig superSphere;
    /// <summary>
    /// Built in Start as all layers except the ignore-collisions layer and the rig's own layer, so
    /// the rig's own layer does not count as a hit.
    /// </summary>
    int _superSphereCastMask;


    public float ConstantSpeedFactor
    {
        // Returns the stored factor unless collisions are on and the sphere overlaps geometry; in
        // that case the lower cap wins, so 50 reads as 2 with the default cap.
        get
        {
            if (!ignoreCollisions && superSphere.isCollidesWithAny &&
                _constantSpeedFactor > superSphere.maxSpeedFactorWithCollisions)
                return superSphere.maxSpeedFactorWithCollisions;
            return _constantSpeedFactor;
        }
        set
        {
            if (!ignoreCollisions && superSphere.isCollidesWithAny &&
                _constantSpeedFactor > superSphere.maxSpeedFactorWithCollisions)
                superSphere.maxSpeedFactorWithCollisions = value;
            else
                _constantSpeedFactor = value;
        }
    }

    public bool fastMovement;
    bool flyUp, flyDown;

    /// <summary>
    /// Gamepad and other movement axes add into the same accumulator; x is sideways and y is
    /// forward for UpdateGameMode.
    /// </summary>
    public void InjectMovementAxisGamepad(MovementAxisGamepad message)
    {
        deltaAxis.x += message.axis.x;
        deltaAxis.y += message.axis.y;
    }

    public void InjectMovementAxis(MovementAxis message)
    {
        deltaAxis.x += message.axis.x;
        deltaAxis.y += message.axis.y;
    }

    public void InjectLookAxisGamepad(LookAxisGamepad message)
    {
        InjectLookAxis(new LookAxis() {axis = message.axis});
    }

    /// <summary>
    /// In game navigation, look input is scaled by the keyboard sensitivities; otherwise it is
    /// passed on only in the Rotate sub-mode with a fixed gain of 10 and dropped in other
    /// sub-modes.
    /// </summary>
    public void InjectLookAxis(LookAxis message)
    {
        if (mouseLookAdvancedContainer == null) return;

        var axis = message.axis;

        if (Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation) {
            axis.x *= inputSettings.sensitivityX;
            axis.y *= inputSettings.sensitivityY;

            foreach (var mouseLookAdvanced in mouseLookAdvancedContainer)
                mouseLookAdvanced.InjectLookAxisByMouse(axis);
        }
        else if (navigateSubMode == SceneNavigationSubModeEnum.Rotate) {
            axis.x *= 10f;
            axis.y *= 10f;
            foreach (var mouseLookAdvanced in mouseLookAdvancedContainer)
                mouseLookAdvanced.InjectLookAxisByMouse(axis);
        }
    }

    /// <summary>
    /// Behaves like Mathf.Clamp when min &lt;= max; used to bound the wheel step distance.
    /// </summary>
    float clamp(float f, float min, float max)
    {
        if (f < min) return min;
        if (f > max) return max;
        return f;
    }

    /// <summary>
    /// Builds a zoom step along a ray whose length scales with the distance to what lies under the
    /// cursor; steps build up in deltaWheel and are applied in Update.
    /// </summary>
    public void InjectMouseWheel(MouseWheel message)
    {
        // Fallback step per wheel unit, used when the ray hits nothing within 30 units.
        var defaultDistance = 90.0f;
        foreach (var mouseLookAdvanced in mouseLookAdvancedContainer) {
            mouseLookAdvanced.InjectMouseWheel(message);
        }

        if (Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation) {
            // In this navigation mode the zoom targets the screen center rather than the cursor;
            // with VR active, the VR ray replaces both.
            var mousePosition = NavigationManager.IsThisNavigationMode
                ? new Vector3(Screen.width / 2, Screen.height / 2, 0)
                : UnityHelpers.Camera3dMousePosition;
            var ray = UnityHelpers.Camera3d.ScreenPointToRay(mousePosition);

            if (VRManager.VRActive) {
                ray = Singleton<VRManager>.Instance.RayCast();
            }

            Vector3 position;

            if (UnityHelpers.Raycast(ray, out position, 30.0f, -1)) {
                // The step is 0.6 of the hit distance, clamped to 3..90: a hit 50 units away gives
                // 30, while a hit 2 units away gives 1.2, raised to 3.
                defaultDistance = clamp(((position - _cameraTransform.position).magnitude) * 3.0f * 0.2f, 3.0f, 90.0f);
            }
            var direction = ray.direction;
            var kk = direction * (defaultDistance * message.delta);
            deltaWheel += kk;
        }
        else if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode ==
                 settings.NavigationModeEnum.Revit ||
                 Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode ==
                 settings.NavigationModeEnum.SketchUp) {
            var mousePosition = UnityHelpers.Camera3dMousePosition;
            var ray = UnityHelpers.Camera3d.ScreenPointToRay(mousePosition);
            Vector3 position;

            if (UnityHelpers.Raycast(ray, out position, 30.0f, -1)) {
                defaultDistance = clamp(((position - _cameraTransform.position).magnitude) * 3.0f * 0.2f, 3.0f, 90.0f);
            }
            var direction = ray.direction;
            var kk = direction * (defaultDistance * message.delta);
            deltaWheel += kk;
        }
        else if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode ==
                 settings.NavigationModeEnum.Hybrid) {
            // Hybrid mode zooms toward the scene pivot instead of a raycast; the sqrMagnitude
            // check skips the step when the camera sits on the pivot, where normalizing would give
            // no direction.
            if (Scene.vimRoot != null) {
                var tmp = Scene.vimRoot.navigatePivot - _cameraTransform.position;
                if (tmp.sqrMagnitude > 0.000001f) {
                    defaultDistance = clamp(tmp.magnitude * 3.0f * 0.2f, 3.0f, 90.0f);
                    tmp.Normalize();
                    var kk = tmp * (defaultDistance * message.delta);
                    deltaWheel += kk;
                }
            }
        }
    }

    MouseMove mouseMove;

    /// <summary>
    /// Only the latest move of the frame is kept; UpdateNonGameMode uses its pixel delta and Update
    /// then clears it.
    /// </summary>
    public void InjectMouseMove(MouseMove message)
    {
        this.mouseMove = message;
    }

    /// <summary>
    /// Releasing buttons ends a held jump in walk mode; the held-button messages set it again each
    /// frame.
    /// </summary>
    public void InjectGamepadButtonsUp(GamepadButtonsUp message)
    {
        if (!Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation) return;
        if (!flyMode) {
            _characterMotor.inputJump = false;
        }
    }

    public void InjectGamepadButtonsHolded(GamepadButtonsHolded message)
    {
        var buttons = message.buttons;
        // Holding RT selects the fast profile for this frame; UpdateGameMode clears fastMovement
        // after reading it.
        fastMovement = buttons.Contains(GamepadButtons.RT);
        if (!flyMode) {
            _characterMotor.inputJump = buttons.Contains(GamepadButtons.A);
        }
        else if (InputSystem.MoveCameraInsteadOfLookingOnGamepadRight()) {
            this.flyUp = buttons.Contains(GamepadButtons.RightAxisUp);
            flyDown = buttons.Contains(GamepadButtons.RightAxisDown);
        }
    }

    public void InjectKeyboardButtonsUp(KeyboardButtonsUp message)
    {
        if (!Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation) return;
        if (!flyMode) {
            _characterMotor.inputJump = false;
        }
    }

    public void InjectKeyboardButtonsHolded(KeyboardButtonsHolded message)
    {
        if (!Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation) return;
        var buttons = message.buttons;
        // Fast movement is true if any held key appears in fastMovementKeys.
        fastMovement = buttons.Any(button => inputSettings.fastMovementKeys.Contains(button));

        if (inputSettings.enableConstantSpeedFactorKeys) {
            // Applied once per message, so the factor grows or shrinks geometrically for as long
            // as the key is held; UpdateGameMode then clamps it.
            if (buttons.Contains(inputSettings.incrementKey))
                _constantSpeedFactor *= constantSpeedIncrement;
            if (buttons.Contains(inputSettings.decrementKey))
                _constantSpeedFactor /= constantSpeedIncrement;
        }

        // Apply jumping logic
        if (!flyMode) {
            // Jump and fly come from the Input Manager buttons "Jump", "Up" and "Down", not from
            // the key list in the message.
            _characterMotor.inputJump = Input.GetButton("Jump");
        }
        else {
            flyUp = Input.GetButton("Up");
            flyDown = Input.GetButton("Down");
        }

        // nav keys
        if (mouseLookAdvancedContainer != null) {
            if (inputSettings.enableNavigationKeys) {
                // Each look controller gets its own axis vector, rebuilt from the same held keys.
                foreach (var mouseLookAdvanced in mouseLookAdvancedContainer) {
                    var axis = Vector2.zero;

                    if (buttons.Any(button => inputSettings.lookRight == button))
                        axis.x++;
                    if (buttons.Any(button => inputSettings.lookLeft == button))
                        axis.x--;
                    if (buttons.Any(button => inputSettings.lookUp == button))
                        axis.y++;
                    if (buttons.Any(button => inputSettings.lookDown == button))
                        axis.y--;

                    axis.x *= inputSettings.sensitivityX;
                    axis.y *= inputSettings.sensitivityY;

                    mouseLookAdvanced.InjectLookAxisByKeyboard(axis);
                }
            }
        }
    }

    /// <summary>
    /// Each constant is a single bit of the device button mask: int.MinValue is the sign bit, bit
    /// 31, and the others are bits 3, 5, 6, 13, 14, 15 and 16.
    /// </summary>
    const int SpaceWareButtonMenu1 = int.MinValue;
    const int SpaceWareButtonFront = 32;
    const int SpaceWareButtonRight = 64;
    const int SpaceWareButtonTop = 8;
    const int SpaceWareButtonEsc = 8192;
    const int SpaceWareButtonEnter = 16384;
    const int SpaceWareButtonRollCw = 32768;
    const int SpaceWareButtonRollCcw = 65536;

    /// <summary>
    /// Latest device event for the frame; its move part is applied in Update, which then clears it.
    /// </summary>
    SpaceWareEvent spaceWareMoveEvent;

    /// <summary>
    /// Rotation goes at once to the look controllers, while translation is stored for Update; in
    /// the same call, the button bits can trigger view presets and mode switches.
    /// </summary>
    public void InjectSpaceWare(SpaceWareEvent message)
    {
        spaceWareMoveEvent = message;
        if ((message.rotate.x != 0) || (message.rotate.y != 0)) {
            var multuultu = 100f * Time.deltaTime;
            // Device rotation around y drives the horizontal look axis and rotation around x the
            // vertical one, scaled by 100 times the frame time; Game mode inverts both.
            var axis = new Vector2(-message.rotate.y * multuultu, message.rotate.x * multuultu);

            if (navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Game) {
                axis *= -1;
            }

            if (navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Game
                || navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Target) {
                // The pivot is raycast from the screen center once at the start of each rotation
                // gesture; any event without rotation re-arms it.
                if (_updateSketchUpPivot) {
                    UpdateSketchUpPivot();
                    _updateSketchUpPivot = false;
                }
            }

            foreach (var mouseLookAdvanced in mouseLookAdvancedContainer)
                mouseLookAdvanced.InjectSpaceWare(axis);
        }
        else {
            _updateSketchUpPivot = true;
        }

        // Several bits may be set in one event; each is tested on its own, so later mode
        // assignments overwrite earlier ones.
        var pressed = (int)message.buttons;

        if ((pressed & SpaceWareButtonMenu1) != 0)
            cameraFit();
        if ((pressed & SpaceWareButtonFront) != 0)
            Camera2Front();
        if ((pressed & SpaceWareButtonRight) != 0)
            Camera2Right();
        if ((pressed & SpaceWareButtonTop) != 0)
            Camera2Top();

        if ((pressed & SpaceWareButtonEsc) != 0)
            navigateSpaceWareMode = settings.Navigation3dConnexionModeEnum.Object;
        if ((pressed & SpaceWareButtonEnter) != 0)
            navigateSpaceWareMode = settings.Navigation3dConnexionModeEnum.Camera;
        if ((pressed & SpaceWareButtonRollCw) != 0)
            navigateSpaceWareMode = settings.Navigation3dConnexionModeEnum.Target;
        if ((pressed & SpaceWareButtonRollCcw) != 0)
            navigateSpaceWareMode = settings.Navigation3dConnexionModeEnum.Helicopter;
    }

    bool _updateSketchUpPivot = true;

    /// <summary>
    /// Casts from the screen center out to the far clip plane and, on a hit, moves the scene pivot
    /// there and starts its animation; a miss leaves the pivot as it was.
    /// </summary>
    void UpdateSketchUpPivot()
    {
        if (Scene.vimRoot != null) {
            var mousePosition = new Vector3(Screen.width / 2, Screen.height / 2, 0);
            var ray = UnityHelpers.Camera3d.ScreenPointToRay(mousePosition);
            Vector3 position;
            if (UnityHelpers.Raycast(ray, out position, UnityHelpers.Camera3d.farClipPlane, -1)) {
                Scene.vimRoot.navigatePivot = position;
                Scene.vimRoot.navigatePivot_trayStartAnimate();
            }
        }
    }

    /// <summary>
    /// Frames the scene bounding box from its low-x side looking along +x, centered on the box's y
    /// and z midpoints.
    /// </summary>
    public void Camera2Front()
    {
        if ((SceneBuilder2.Instance == null) || (!SceneBuilder2.Instance.IsOpened)) {
            return;
        }

        var bvh = SceneBuilder2.Instance.GetBvhObjects();
        var bounds_min = bvh.m_bvhAabbMin;
        var bounds_max = bvh.m_bvhAabbMax;

        var size = GetMaxSide(bounds_min, bounds_max);

        Vector3 lookAtPoint = new Vector3(bounds_min.x, (bounds_min.y + bounds_max.y) / 2, (bounds_min.z + bounds_max.z) / 2);
        Vector3 direction = Vector3.right;
        var rotation2 = Quaternion.LookRotation(direction, Vector3.up);


        float vertFOV = this.controlledCamera.fieldOfView * Mathf.Deg2Rad;
        float horFOV = this.GetCameraHorisontalFOV_RAD();
        // A span fills the view at distance span / (2 tan(fov/2)), so a z span of 20 with a 90
        // degree horizontal FOV gives 10; the larger of the two fits is used so both spans fit.
        var val1 = (bounds_max.z - bounds_min.z) / (2 * Mathf.Tan(horFOV * 0.5f));
        var val2 = (bounds_max.y - bounds_min.y) / (2 * Mathf.Tan(vertFOV * 0.5f));
        // The distance is capped so that the box's largest side still falls within the far clip
        // plane; if that side exceeds the far plane, the cap becomes 0.
        var distToBB = Mathf.Min(Mathf.Max(val1, val2), Mathf.Max(0, this.controlledCamera.farClipPlane - size));
        Debug.LogWarning(distToBB);

        if (this.flyRoutine != null) {
            StopCoroutine(this.flyRoutine);
        }

        FlyCamera(lookAtPoint - direction * distToBB, rotation2);
    }

    /// <summary>
    /// Any running flight is stopped first, so a new call replaces the current flight.
    /// </summary>
    public void FlyCamera(Vector3 toPos, Quaternion toRotation)
    {
        StopCameraFlyRoutine();
        this.flyCameraRoutine = this.StartCoroutine(this.FlyCameraEnumerator(toPos, toRotation));
    }

    /// <summary>
    /// With immediately true, the camera jumps to the target in one call, using the same up-vector
    /// construction as the animation.
    /// </summary>
    public void FlyCamera(Vector3 toPos, Quaternion toRotation, bool immediately)
    {
        if (immediately) {
            this.StopCameraFlyRoutine();
            
            Vector3 forward = toRotation * Vector3.forward;
            // Crossing forward with world up and then crossing back gives an up vector
            // perpendicular to forward; it is flipped to point upward so the view has no roll.
            Vector3 plane = Vector3.Cross(forward, Vector3.up);
            Vector3 up = Vector3.Cross(plane, forward);
            if (up.y < 0) up *= -1;
            up.Normalize();

            UnityHelpers.SetCameraTransformation(toPos, forward, up);
        }
        else {
            this.FlyCamera(toPos, toRotation);
        }
    }

    public void StopCameraFlyRoutine()
    {
        if (IsCoroutineRunning()) {
            StopCoroutine(this.flyCameraRoutine);
            this.flyCameraRoutine = null;
        }
    }

    public bool IsCoroutineRunning()
    {
        return this.flyCameraRoutine != null;
    }

    /// <summary>
    /// Positive infinity tells the three-argument overload to leave the field of view as it is.
    /// </summary>
    IEnumerator FlyCameraEnumerator(Vector3 toPos, Quaternion toRotation)
    {
        var toFOV = float.PositiveInfinity;
        return FlyCameraEnumerator(toPos, toRotation, toFOV);
    }

    Coroutine flyRoutine;
    Coroutine flyCameraRoutine;

    /// <summary>
    /// Animates position with Lerp and rotation with Slerp along an ease-in-out curve, then clears
    /// flyCameraRoutine so IsCoroutineRunning reports false; with no camera set, it only clears the
    /// field.
    /// </summary>
    IEnumerator FlyCameraEnumerator(Vector3 toPos, Quaternion toRotation, float toFOV)
    {
        if (this.controlledCamera != null) {
            var cam = this.controlledCamera.transform;
            var startingPos = cam.position;
            // Duration grows slowly with distance and is clamped to 0.5..5 seconds: 100 units
            // gives 100^0.4 / 4 ≈ 1.58 s, 1 unit gives 0.25, raised to 0.5, and 10000 units gives
            // about 9.95, cut to 5.
            var travelTime = Mathf.Pow((toPos - startingPos).magnitude, 0.4f) / 4f;
            travelTime = Mathf.Min(Mathf.Max(0.5f, travelTime), 5);
            var timeLeft = travelTime;
            var startingRotation = cam.rotation;
            while (true) {
                // deltaTime is just used to decrement the time left before hitting destination
                timeLeft -= Time.deltaTime;
                // Once timeLeft goes negative the input passes 1 and the curve overshoots
                // slightly, so 1.1 gives about 1.004; Lerp and Slerp clamp it, and the fraction >=
                // 1 test ends the loop.
                var fraction = easeInOutCubic(0.0f, 1.0f, 1 - timeLeft / travelTime);
                Vector3 pos = Vector3.Lerp(startingPos, toPos, fraction);
                Quaternion rt = Quaternion.Slerp(startingRotation, toRotation, fraction);

                // When the bridge reports its mode active with a controller other than TRUE_VR,
                // only position is animated and rotation stays at its starting value.
                if (Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive &&
                    Singleton<ViewerIglooControllerBridge>.Instance.IglooController !=
                    ViewerIglooControllerEnumeration.TRUE_VR)
                    rt = startingRotation;

                if (!float.IsPositiveInfinity(toFOV)) {
                    // Interpolates from the current FOV each frame rather than the starting one,
                    // so most of the change happens early; the final frame, with fraction 1, lands
                    // exactly on toFOV.
                    var fov = Mathf.Lerp(this.controlledCamera.fieldOfView, toFOV, fraction);
                    this.controlledCamera.fieldOfView = fov;
                }

                var forward = rt * Vector3.forward;

                Vector3 plane = Vector3.Cross(forward, Vector3.up);
                Vector3 up = Vector3.Cross(plane, forward);
                if (up.y < 0) up *= -1;
                up.Normalize();

                UnityHelpers.SetCameraTransformation(pos, forward, up);

                if (fraction >= 1) break;
                yield return null;
            }
        }
        flyCameraRoutine = null;
    }

    /// <summary>
    /// Cubic ease in and out over value in 0..1: with start 0 and end 1, 0.25 maps to 0.0625, 0.5
    /// to 0.5 and 0.75 to 0.9375.
    /// </summary>
    static float easeInOutCubic(float start, float end, float value)
    {
        value /= .5f;
        end -= start;
        if (value < 1) return end / 2 * value * value * value + start;
        value -= 2;
        return end / 2 * ((value) * value * value + 2) + start;
    }

    /// <summary>
    /// Frames the box from its high-z side looking along -z, centered on the x and y midpoints,
    /// with the same fit and far-plane cap as Camera2Front.
    /// </summary>
    public void Camera2Right()
    {
        if ((SceneBuilder2.Instance == null) || (!SceneBuilder2.Instance.IsOpened)) {
            return;
        }

        var bvh = SceneBuilder2.Instance.GetBvhObjects();
        var bounds_min = bvh.m_bvhAabbMin;
        var bounds_max = bvh.m_bvhAabbMax;

        var size = GetMaxSide(bounds_min, bounds_max);

        Vector3 lookAtPoint = new Vector3((bounds_min.x + bounds_max.x) / 2, (bounds_min.y + bounds_max.y) / 2, bounds_max.z);
        Vector3 direction = Vector3.back;
        var rotation2 = Quaternion.LookRotation(direction, Vector3.up);


        float vertFOV = this.controlledCamera.fieldOfView * Mathf.Deg2Rad;
        float horFOV = this.GetCameraHorisontalFOV_RAD();
        var val1 = (bounds_max.x - bounds_min.x) / (2 * Mathf.Tan(horFOV * 0.5f));
        var val2 = (bounds_max.y - bounds_min.y) / (2 * Mathf.Tan(vertFOV * 0.5f));
        var distToBB = Mathf.Min(Mathf.Max(val1, val2), Mathf.Max(0, this.controlledCamera.farClipPlane - size));
        FlyCamera(lookAtPoint - direction * distToBB, rotation2);
    }

    /// <summary>
    /// Converts the vertical FOV through the aspect ratio: 60 degrees at 16:9 gives tan 30 ≈ 0.577
    /// times 1.778 ≈ 1.026, whose atan is about 45.7 degrees, so roughly 91.5 degrees in total.
    /// </summary>
    private float GetCameraHorisontalFOV_RAD()
    {
        return 2 * (float)Math.Atan(Mathf.Tan(this.controlledCamera.fieldOfView * Mathf.Deg2Rad / 2) * this.controlledCamera.aspect);
    }

    /// <summary>
    /// Views the box center from 60 degrees above the horizontal, keeping the camera's current
    /// horizontal bearing, at a distance that fits the largest side into the narrower FOV.
    /// </summary>
    public void Camera2Top()
    {
        if ((SceneBuilder2.Instance == null) || (!SceneBuilder2.Instance.IsOpened)) {
            return;
        }

        var bvh = SceneBuilder2.Instance.GetBvhObjects();
        var bounds_min = bvh.m_bvhAabbMin;
        var bounds_max = bvh.m_bvhAabbMax;

        var val11 = this.controlledCamera.fieldOfView * Mathf.Deg2Rad;
        var val12 = this.GetCameraHorisontalFOV_RAD();
        var val13 = Mathf.Min(val11, val12);

        var size = GetMaxSide(bounds_min, bounds_max);
        var distToBB = size / (2 * Mathf.Tan(val13 * 0.5f));
        Debug.LogWarning(distToBB);

        if (this.flyRoutine != null) {
            StopCoroutine(this.flyRoutine);
        }

        Vector3 lookAtPoint = (bounds_max + bounds_min) / 2;

        var radianAngle = 60.0f;


        // The horizontal direction from the center to the camera is normalized, its y set to tan
        // 60 ≈ 1.73 and the result negated, giving a view direction that descends 60 degrees
        // toward the center.
        var direction = this.controlledCamera.transform.position - lookAtPoint;
        direction.y = 0;
        direction.Normalize();
        direction.y = Mathf.Tan(radianAngle * Mathf.Deg2Rad);
        direction = -direction;
        var rotation2 = Quaternion.LookRotation(direction, Vector3.up);

        // up limit:
        distToBB = Mathf.Min(distToBB, Mathf.Max(0, this.controlledCamera.farClipPlane - (bounds_max.y - bounds_min.y) / 2));



        // The distance is first capped so that half the box height stays within the far plane; the
        // camera then sits that far back along the normalized view direction.
        var lookFromPoint = lookAtPoint - direction.normalized * distToBB;

        FlyCamera(lookFromPoint, rotation2);
    }

    /// <summary>
    /// Returns the largest of the box's three extents; the y extent appears in both pairs, which
    /// does not change the result.
    /// </summary>
    float GetMaxSide(Vector3 min, Vector3 max)
    {
        return Mathf.Max(Mathf.Max(max.y - min.y, max.x - min.x), Mathf.Max(max.y - min.y, max.z - min.z));
    }

    /// <summary>
    /// Moves the rig back from the box center, keeping its current view direction, until half the
    /// largest extent fits the vertical FOV; it returns early when that extent is zero or negative.
    /// </summary>
    public void cameraFit()
    {
        if ((SceneBuilder2.Instance != null) && (SceneBuilder2.Instance.IsOpened)) {
            var bvh = SceneBuilder2.Instance.GetBvhObjects();
            if (bvh != null) {
                Vector3 newPosition = (bvh.m_bvhAabbMin + bvh.m_bvhAabbMax) * 0.5f;
                Vector3 forward = _cameraTransform.forward;

                float size = bvh.m_bvhAabbMax.x - bvh.m_bvhAabbMin.x;
                float curSize = bvh.m_bvhAabbMax.y - bvh.m_bvhAabbMin.y;

                if (size < curSize)
                    size = curSize;

                curSize = bvh.m_bvhAabbMax.z - bvh.m_bvhAabbMin.z;
                if (size < curSize)
                    size = curSize;

                size *= 0.5f;

                if (size <= 0) {
                    return;
                }

                // 0.0174532 converts degrees to radians; with a 60 degree FOV, a 40-unit box gives
                // a half size of 20 and an offset of 20 / tan 30 ≈ 34.6.
                float offSet = size / (Mathf.Tan(controlledCamera.fieldOfView * 0.0174532f * 0.5f));

                newPosition += -offSet * forward;
                // Height is capped at 5000 after the offset is applied, so a very large scene may
                // not fit fully in view.
                const int MAX_HEIGHT = 5000;
                if (newPosition.y > MAX_HEIGHT)
                    newPosition.y = MAX_HEIGHT;

                // Sets the rig's local position, which equals its world position only when the rig
                // has no parent.
                _transform.localPosition = newPosition;
            }
        }
    }

    /// <summary>
    /// Links every look controller back to this camera and subscribes to settings changes; the
    /// handlers reapply the look controllers' transforms when leaving fly mode outside Game
    /// navigation, or when entering Game navigation.
    /// </summary>
    void Awake()
    {
        if (mouseLookAdvancedContainer == null || mouseLookAdvancedContainer.Length == 0) {
            mouseLookAdvancedContainer = transform.GetComponentsInChildren<MouseLookAdvanced>();
        }

        foreach (var mouseLookAdvanced in mouseLookAdvancedContainer) {
            mouseLookAdvanced.advancedCamera = this;
        }

        Singleton<SettingsService>.Instance.CurrentSettings.KeyboardSensitivityChanged +=
            value => ConstantSpeedFactor = value;
        Singleton<FeaturesHlp>.Instance.FlyModeChanged += flyMode => {
            if (flyMode)
                return;

            if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode ==
                settings.NavigationModeEnum.Game)
                return;

            foreach (var mouseLookAdvanced in mouseLookAdvancedContainer) {
                mouseLookAdvanced.ApplyTransform();
            }
        };
        Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += (from, to) => {
            if (to != settings.NavigationModeEnum.Game)
                return;

            foreach (var mouseLookAdvanced in mouseLookAdvancedContainer) {
                mouseLookAdvanced.ApplyTransform();
            }
        };
    }

    /// <summary>
    /// Caches components, layers and the collision plane; UpdateGameMode and the view presets read
    /// these fields, so they rely on Start having run.
    /// </summary>
    public void Start()
    {
        ConstantSpeedFactor = Singleton<SettingsService>.Instance.CurrentSettings.KeyboardSensitivity;

        List<string> layerNames = AdvancedCamera.GetLayerNames();

        if (!layerNames.Contains(this.ignoreCollisionsLayerName)) {
            DebugConsole.Log("Ignore collisions layer with name \"" + this.ignoreCollisionsLayerName + "\" not found!",
                new object[] { });
            this._ignoreCollisionsLayer = this.gameObject.layer;
        }
        else {
            this._ignoreCollisionsLayer = LayerMask.NameToLayer(this.ignoreCollisionsLayerName);
        }

        this._defaultLayer = this.gameObject.layer;

        if (!layerNames.Contains(superSphere.playerLayer)) {
            DebugConsole.Log("Camera layer with name \"" + superSphere.playerLayer + "\" not found!", new object[] { });
        }
        else {
            var layerName = LayerMask.LayerToName(this.gameObject.layer);
            if (layerName != this.superSphere.playerLayer) {
                DebugConsole.Log("Camera layer must be \"" + superSphere.playerLayer + "\"!", new object[] { });
            }
        }

        // Starts from all bits set, then clears the two layer bits; & 31 keeps each shift within
        // 0..31, so layer 8 clears the bit with value 256.
        _superSphereCastMask = ~0;
        _superSphereCastMask &= ~(1 << (_ignoreCollisionsLayer & 31));
        _superSphereCastMask &= ~(1 << (_defaultLayer & 31));

        this._characterController1 = this.GetComponent<CharacterController>();
        this._characterController2 = this.GetComponent<KinematicController>();
        this._characterMotor = this.GetComponent<CharacterMotorAdvanced>();
        this._transform = this.transform;
        this._normalMovement = this._characterMotor.movement;

        if (this.controlledCamera == null) {
            this.controlledCamera = this.GetComponentInChildren<Camera>();

            if (this.controlledCamera == null) {
                DebugConsole.Log("AdvancedCamera.controlledCamera not set!", new object[] { });
            }
        }

        if (this.controlledCamera != null) {
            this._cameraTransform = this.controlledCamera.transform;
        }

        // _collisionSide is taken from the starting position, so the rig is kept on whichever side
        // it starts.
        _collisionPlane = new Plane(collisionPlane.p1, collisionPlane.p2, collisionPlane.p3);
        _collisionSide = _collisionPlane.GetSide(_transform.position);
    }

    /// <summary>
    /// Collects the names of the 32 layers that have one; layers without a name return an empty
    /// string and are skipped.
    /// </summary>
    public static List<string> GetLayerNames()
    {
        List<string> res = new List<string>();

        for (int i = 0; i <= 31; i++) {
            string layerName = LayerMask.LayerToName(i);
            if (!string.IsNullOrEmpty(layerName)) {
                res.Add(LayerMask.LayerToName(i));
            }
        }

        return res;
    }

    /// <summary>
    /// Runs on the physics step; with ignoreCollisions set, the flag is forced to false so
    /// ConstantSpeedFactor is not capped.
    /// </summary>
    public void FixedUpdate()
    {
        if (this.ignoreCollisions) {
            superSphere.isCollidesWithAny = false;
            return;
        }

        superSphere.isCollidesWithAny =
            Physics.CheckSphere(_transform.position, this.superSphere.sphereRadius, _superSphereCastMask);
    }

    public void Update()
    {
        // Touch input takes priority: any touch delta this frame runs the game-mode path even
        // outside game navigation, and the regular movement axis is then ignored.
        if (touchDeltaAxis != Vector3.zero) {
            UpdateGameMode(touchDeltaAxis);
        }
        else if (Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation) {
            UpdateGameMode(deltaAxis);
        }
        else {
            UpdateNonGameMode();
        }

        // All per-frame input is cleared after one use, so messages that arrive after Update wait
        // for the next frame and none carry over past it.
        deltaAxis = Vector3.zero;
        touchDeltaAxis = Vector3.zero;
        mouseMove = null;
        this.deltaWheel = Vector3.zero;
        this.spaceWareMoveEvent = null;
    }

    /// <summary>
    /// Applies wheel zoom and device translation through the controllers, then either feeds walk
    /// input to the motor or moves the flying rig, and finally keeps the rig on its side of the
    /// collision plane.
    /// </summary>
    void UpdateGameMode(Vector3 delta)
    {
        if (deltaWheel != Vector3.zero) {
            Move(deltaWheel);
        }

        if (spaceWareMoveEvent != null) {
            // Device translation runs at 90 units per second in Helicopter mode and 30 otherwise,
            // times frame time; Helicopter moves along the rig's axes and the other modes along
            // the camera's.
            var multiplier = (navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter ? 90f : 30f) * Time.deltaTime;

            var move = new Vector3(multiplier * spaceWareMoveEvent.move.x, multiplier * spaceWareMoveEvent.move.y,
                multiplier * spaceWareMoveEvent.move.z);

            if (navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Game) {
                move *= -1;
            }

            if (navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter) {
                move = _transform.TransformDirection(move);
            }
            else {
                move = _cameraTransform.TransformDirection(move);
            }

            Move(move);
        }

        // The motor is enabled only in walk mode, and its flag is written only when the state
        // differs.
        if (!flyMode != this._characterMotor.enabled) {
            this._characterMotor.enabled = !flyMode;
        }

        // fastMovement is used up here, so input handlers must set it again each frame to keep
        // fast movement going.
        var charMotorMovement = fastMovement ? movementFast : _normalMovement;
        var flySpeed = fastMovement ? flySpeedFast : flySpeedNormal;
        fastMovement = false;

        // Update movement
        charMotorMovement.collisionFlags = this._characterMotor.movement.collisionFlags;
        // The chosen profile takes over the motor's current velocity, collision flags and hit
        // points, so switching speed profiles mid-move keeps the motion continuous.
        charMotorMovement.velocity = this._characterMotor.movement.velocity;
        charMotorMovement.frameVelocity = this._characterMotor.movement.frameVelocity;
        charMotorMovement.hitPoint = this._characterMotor.movement.hitPoint;
        charMotorMovement.lastHitPoint = this._characterMotor.movement.lastHitPoint;
        this._characterMotor.movement = charMotorMovement;

        // Update collision mode
        if (flyMode && ignoreCollisions) {
            // The ignore-collisions layer applies only while flying.
            gameObject.layer = _ignoreCollisionsLayer;
        }
        else {
            gameObject.layer = _defaultLayer;
        }

        // A factor pushed to 2000 by the increment key is brought back to 1000 here with the
        // default bounds.
        if (_constantSpeedFactor < this.minSpeedFactor) {
            _constantSpeedFactor = this.minSpeedFactor;
        }
        else if (_constantSpeedFactor > this.maxSpeedFactor) {
            _constantSpeedFactor = this.maxSpeedFactor;
        }

        if (!flyMode) {
            // Input y maps to forward z; the direction is kept while its length is capped at 1 and
            // squared, so half deflection gives quarter speed and (3, 4) gives full speed.
            var movement = new Vector3(delta.x, 0, delta.y);

            if (movement != Vector3.zero) {
                float movementMagnitude = movement.magnitude;
                movement /= movementMagnitude;
                movementMagnitude = Math.Min(1, movementMagnitude);
                movementMagnitude *= movementMagnitude;
                movement *= movementMagnitude;
            }

            _characterMotor.inputMoveDirection = _cameraTransform.rotation * movement;
        }
        else {
            var forward = _cameraTransform.forward;
            var right = _cameraTransform.right;
            var posit = Vector3.zero;
            // Each axis speed is clamped into minSpeed..maxSpeed after the factor is applied:
            // forward 10 at factor 100 would be 1000 but moves at 500 units per second.
            posit += forward * delta.y *
                     ClampSpeed((delta.y < 0 ? flySpeed.maxBackwardsSpeed : flySpeed.maxForwardSpeed) *
                                                    ConstantSpeedFactor) *
                     Time.deltaTime;
            posit += right * delta.x * ClampSpeed(flySpeed.maxSidewaysSpeed * ConstantSpeedFactor) *
                     Time.deltaTime;
            var up = Vector3.up;
            if (inputSettings.upDirectionInLocalSpace)
                up = _cameraTransform.up;

            // When the right stick flies the camera, forward and sideways motion is flattened onto
            // the horizontal plane.
            if (InputSystem.MoveCameraInsteadOfLookingOnGamepadRight())
                posit.y = 0;

            // Up wins over down, and delta.z applies along world y only when neither is set; both
            // flags are cleared afterwards, so they last one frame.
            if (this.flyUp) {
                posit += up * ClampSpeed(flySpeed.maxVerticalSpeed * ConstantSpeedFactor) * Time.deltaTime;
            } else if (this.flyDown) {
                posit -= up * ClampSpeed(flySpeed.maxVerticalSpeed * ConstantSpeedFactor) * Time.deltaTime;
            } else if (delta.z != 0) {
                posit.y += (delta.z * ClampSpeed(flySpeed.maxVerticalSpeed * ConstantSpeedFactor) *
                            Time.deltaTime);
            }

            this.flyUp = false;
            this.flyDown = false;

            // With a SceneBuilder2 instance, the KinematicController moves the rig; otherwise the
            // CharacterController does, with the same displacement.
            if (SceneBuilder2.Instance != null) {
                _characterController2.Move(posit);
            }
            else {
                _characterController1.Move(posit);
            }

            OnPositionChanged(this._transform.position);
        }

        // reset delta
        delta = Vector3.zero;

        // Check collision plane
        if (collisionPlane.collisionPlaneEabled) {
            // On crossing, the rig moves back along the normal of its original side by its
            // distance to the plane, which returns it onto the plane: with the default plane, a
            // rig that started below and reached y 103 moves 3 units down.
            var isNewSide = _collisionPlane.GetSide(_transform.position);
            if (isNewSide != this._collisionSide) {
                var normal = this._collisionSide ? _collisionPlane.normal : -_collisionPlane.normal;
                if (SceneBuilder2.Instance != null) {
                    _characterController2.Move(normal * Mathf.Abs(_collisionPlane.GetDistanceToPoint(_transform.position)));
                }
                else {
                    _characterController1.Move(normal * Mathf.Abs(_collisionPlane.GetDistanceToPoint(_transform.position)));
                }
                OnPositionChanged(this._transform.position);
            }
        }
    }

    /// <summary>
    /// Moves the rig transform directly, without the controllers, so colliders do not block these
    /// moves.
    /// </summary>
    void UpdateNonGameMode()
    {
        if (this._characterMotor.enabled) {
            this._characterMotor.enabled = false;
        }

        if (navigateSubMode == SceneNavigationSubModeEnum.Move) {
            if (mouseMove != null) {
                var beginWorldOffset = 0.1f;
                var endWorldOffset = 0.1f;

                // Starts from where the cursor was before this move, so the world point under the
                // previous cursor position is the one that gets dragged.
                var mouse = mouseMove.pixelPosition - mouseMove.pixelDelta;
                mouse.z = 0;

                var ray = UnityHelpers.Camera3d.ScreenPointToRay(mouse);

                // get distance from cam
                Vector3 worldPoint;
                // One-pixel steps in x and y, taken at the hit distance, give world units per
                // pixel; without a hit, the 0.1 defaults apply.
                if (UnityHelpers.Raycast(ray, out worldPoint, this.controlledCamera.farClipPlane, -1)) {
                    var distance = (this._cameraTransform.position - worldPoint).magnitude;

                    // get beginWorldOffset
                    ray.origin = this._cameraTransform.position;
                    var locMouse = mouse;
                    locMouse.x++;
                    var newRay = UnityHelpers.Camera3d.ScreenPointToRay(locMouse);
                    newRay.origin = this._cameraTransform.position;
                    var locWorldPoint = newRay.GetPoint(distance);
                    beginWorldOffset = (locWorldPoint - worldPoint).magnitude;

                    // get endWorldOffset
                    locMouse = mouse;
                    locMouse.y++;
                    var ray2 = UnityHelpers.Camera3d.ScreenPointToRay(locMouse);
                    ray2.origin = this._cameraTransform.position;
                    var locWorldPoint2 = ray2.GetPoint(distance);
                    endWorldOffset = (locWorldPoint2 - worldPoint).magnitude;
                }

                // The offset is negated so the scene follows the cursor: dragging right moves the
                // camera left along its own axes.
                var offset = new Vector3(-mouseMove.pixelDelta.x * beginWorldOffset,
                    -mouseMove.pixelDelta.y * endWorldOffset, 0);
                offset = this._cameraTransform.TransformDirection(offset);

                _transform.position += offset;
                OnPositionChanged(this._transform.position);
            }
        }
        else if (navigateSubMode == SceneNavigationSubModeEnum.Pivot) {
            // The Pivot sub-mode raycasts under the cursor each frame and moves the pivot on every
            // hit.
            var ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.Camera3dMousePosition);

            // get distance from cam
            Vector3 worldPoint;
            if (UnityHelpers.Raycast(ray, out worldPoint, this.controlledCamera.farClipPlane, -1)) {
                Scene.vimRoot.navigatePivot = worldPoint;
                Scene.vimRoot.navigatePivot_trayStartAnimate();
            }
        }

        // In Naviswork mode, wheel zoom from deltaWheel is not applied here; other modes apply it
        // only when its squared length exceeds 0.01, that is, a step longer than 0.1.
        if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode ==
            settings.NavigationModeEnum.Naviswork) {
            if (mouseMove != null) {
                if (navigateSubMode == SceneNavigationSubModeEnum.NavisFly ||
                    navigateSubMode == SceneNavigationSubModeEnum.NavisMove) {
                    normalizedMouseOffset.x += mouseMove.normalizedDelta.x;
                    normalizedMouseOffset.y += mouseMove.normalizedDelta.y;
                }
            }

            if (navigateSubMode == SceneNavigationSubModeEnum.NavisFly) {
                var cam = _cameraTransform.TransformDirection(Vector3.forward);
                cam.y = 0;
                cam.Normalize();
                // NavisFly moves along the camera heading, flattened to horizontal, at 70 units
                // per second per unit of accumulated vertical mouse offset.
                var offset = cam * normalizedMouseOffset.y * Time.deltaTime * 70;
                _transform.position += offset;

                OnPositionChanged(this._transform.position);
            }
            else if (navigateSubMode == SceneNavigationSubModeEnum.NavisMove) {
                // NavisMove rises or falls in world y with the vertical offset and strafes along
                // the camera's right with the horizontal offset, both at 70 units per second per
                // unit of offset.
                var offsetY = Vector3.up * normalizedMouseOffset.y * Time.deltaTime * 70;
                var offsetX = _cameraTransform.TransformDirection(Vector3.right) * normalizedMouseOffset.x *
                              Time.deltaTime * 70;
                _transform.position += offsetY + offsetX;

                OnPositionChanged(this._transform.position);
            }
        }
        else if (deltaWheel.sqrMagnitude > 0.01f) {
            _transform.position += deltaWheel;
            OnPositionChanged(this._transform.position);
        }


        if (spaceWareMoveEvent != null) {
            // Uses the same scaling and axes as UpdateGameMode, but writes the transform directly
            // rather than going through a controller.
            var multiplier = (navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter ? 90f : 30f) * Time.deltaTime;

            var move = new Vector3(multiplier * spaceWareMoveEvent.move.x, multiplier * spaceWareMoveEvent.move.y,
                multiplier * spaceWareMoveEvent.move.z);

            if (navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Game) {
                move *= -1;
            }

            if (navigateSpaceWareMode == settings.Navigation3dConnexionModeEnum.Helicopter) {
                move = _transform.TransformDirection(move);
            }
            else {
                move = _cameraTransform.TransformDirection(move);
            }

            _transform.position += move;
            OnPositionChanged(this._transform.position);
        }
    }

    /// <summary>
    /// With the defaults, 0.5 becomes 1 and 800 becomes 500.
    /// </summary>
    public float ClampSpeed(float speed)
    {
        return Mathf.Clamp(speed, minSpeed, maxSpeed);
    }

    /// <summary>
    /// Uses the same controller choice as UpdateGameMode, so collisions can stop the move.
    /// </summary>
    public void Move(Vector3 moveDelta)
    {
        if (SceneBuilder2.Instance != null) {
            _characterController2.Move(moveDelta);
        }
        else {
            _characterController1.Move(moveDelta);
        }
    }

    /// <summary>
    /// Touch deltas go to their own accumulator because a non-zero value forces the game-mode path
    /// in Update.
    /// </summary>
    public void AddTouchMovement(Vector2 delta)
    {
        touchDeltaAxis.x += delta.x;
        touchDeltaAxis.y += delta.y;
    }

    public void AddMovement(Vector2 delta)
    {
        deltaAxis.x += delta.x;
        deltaAxis.y += delta.y;
    }

    /// <summary>
    /// Lasts for one game-mode frame, since UpdateGameMode resets fastMovement.
    /// </summary>
    public void SetFastMove()
    {
        this.fastMovement = true;
    }

    /// <summary>
    /// Move, Pivot, NavisFly and NavisMove change what UpdateNonGameMode does, and Rotate lets
    /// InjectLookAxis pass look input outside game navigation.
    /// </summary>
    public enum SceneNavigationSubModeEnum
    {
        None,
        Move,
        Rotate,
        Pivot,
        NavisFly,
        NavisMove,
        Game,
        NavisOrbit
    }
}
