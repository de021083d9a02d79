/*
 * Places the same room labels as the iGUI variant, but with uGUI RectTransforms, for use when VR
 * is active. It keeps the same index-aligned label list, room-change handling, distance and level
 * tests, and double-click detector, but the double-click action does nothing. In Oculus VR mode
 * the label's screen x is pulled toward the centre. Label and icon sizes follow a cubic curve, and
 * draw order is set through sibling indices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class RoomsInScene5 : SceneRoomsBase {
    
    [SerializeField] private RectTransform roomsContainer;
    [SerializeField] private SceneRoom5 roomLabelPrefab;
    
    /// <summary>
    /// Detection margin added to each room's radius, with the same bound formula as the iGUI
    /// variant.
    /// </summary>
    private const float detectionDist = 35f;
    private const float detectionDistSqr = detectionDist * detectionDist;

    private const float IconSizeMin = 10;
    private float IconSizeMax;
    private const float maxFontDist = 0.3f;
    private const int minFont = 6;
    private const int maxFont = 55 ;

    [NonSerialized] private List<SceneRoom5> roomsLabels = new List<SceneRoom5>();
    [NonSerialized] private List<SceneBuilder2.ObjectColliderMem> rooms;
    private IEnumerator doubleClick;
    private bool labelsEnabled;
    
    private void Awake() {
        if (roomLabelPrefab != null) {
            roomLabelPrefab.CreatePool(10);
        }
        aux.Singleton<RoomsProvider>.Instance.roomsChanged += HandleRoomsChanged;
        doubleClick = DoubleClick (DoubleClickAction);
    }
    
    private void Start() {
        // Fixed maximum icon size, in the same units as sizeDelta.
        IconSizeMax = 120;
    }
    
    public override void Show() {
        labelsEnabled = true;
    }

    public override void Hide() {
        HideAllLabels();
        labelsEnabled = false;
    }
    
    private void HideAllLabels() {
        for (int i = 0; i < roomsLabels.Count; i++) {
            RecycleLabel(i);
        }
    }

    private void HandleRoomsChanged(List<SceneBuilder2.ObjectColliderMem> rooms) {
        roomLabelPrefab.RecycleAll();
        roomsLabels.Clear();
        this.rooms = rooms;
        for (int i = 0; i < rooms.Count; i++) {
            roomsLabels.Add(null);
        }
    }

    private void Update() {
        if (labelsEnabled) {
            doubleClick.MoveNext();	
        }
    }

    private void LateUpdate() {
        if (labelsEnabled) {
            PositionRoomsLabels();
        }
    }
    
    /// <summary>
    /// Left empty, so double clicks are detected but trigger nothing here.
    /// </summary>
    private void DoubleClickAction (Vector2 mousepos) {
    }

    private bool RecycleLabel (int i) {
        if (roomsLabels[i] != null) {
            roomsLabels[i].Recycle();
            roomsLabels[i] = null;
            return true;
        }
        return false;
    }
    
    private bool SpawnLabelIfNull (int i) {
        if (roomsLabels[i] == null) {
            var room = roomLabelPrefab.Spawn(roomsContainer.transform);
            room.label.text = aux.TypeHelper.GetRoomName(rooms[i]);
            roomsLabels[i] = room;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same detector as the iGUI variant: a second click within 0.35 s and 40 units of the first
    /// fires the callback, and the timer then resets.
    /// </summary>
    IEnumerator DoubleClick (System.Action<Vector2> onDoubleClick) {
        float doubleClickThresholdDistanceSqr = 40 * 40;
        float doubleClickInterval = 0.35f;
        Vector3 doubleClickOrigin = Vector3.zero;
        float firstClickTime = 0;		
        while (true) {
            if (Input.GetMouseButtonDown(0)) {
                var dt = Time.time - firstClickTime;
                if (dt > doubleClickInterval) {
                    doubleClickOrigin = aux.UnityHelpers.Camera3dMousePosition;
                    firstClickTime = Time.time;
                }
                else {
                    firstClickTime = 0;
                    Vector3 offset = aux.UnityHelpers.Camera3dMousePosition - doubleClickOrigin;
                    if (offset.sqrMagnitude < doubleClickThresholdDistanceSqr) {
                        if (onDoubleClick != null) {
                            onDoubleClick((Vector2)doubleClickOrigin);
                        }
                    }
                }
            }
            yield return null;
        }
    }
    
    void PositionRoomsLabels() {
        if (aux.UnityHelpers.Camera3d == null) {
            return;
        }
        
        // Read once per frame and applied to every label.
        bool vrMode = VRManager.OculusVRActive;
        bool updated = false;
        Camera c3d = aux.UnityHelpers.Camera3d;
        Vector3 camPos = c3d.transform.position;
        
        float cameraHeight = aux.Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;
        float cameraHeight05 = cameraHeight - 0.5f;

        for (int i = 0; i < rooms.Count; i++) {
            SceneBuilder2.ObjectColliderMem room = rooms[i];
            
            // Check if camera and room are on the same level.
            bool isMatchHeight = aux.Singleton<RoomsProvider>.Instance.IsObjectMatchHeight(room.pos.y, camPos.y);
            
            Vector3 labelHPos = room.pos;
            labelHPos.y += cameraHeight05;
            
            // Check if camera and room are in the same area.
            Vector3 diff = labelHPos - camPos;
            isMatchHeight &= diff.sqrMagnitude < room.radius2 +
                2 * room.radius * detectionDist +
                detectionDistSqr;

            if (isMatchHeight) {
                // Ask Unity to convert from the room's world position into a screen position.
                var s = c3d.WorldToScreenPoint(labelHPos);

                if (vrMode) {
                    // convert position from 3d scene to 2d ui
                    var off = s.x - Screen.width / 2f;
                    // Works out to s.x = Screen.width/4 + s.x/2, which halves the horizontal
                    // spread around the screen's middle. With width 1920, x = 960 stays at 960 and
                    // x = 1920 becomes 1440.
                    s.x = (Screen.width + off) / 2;
                }
                    
                // When s.z > 0, the label is in front of the camera, 
                // otherwise it is behind the camera and we ignore it.
                if (s.z > 0) {
                    updated |= SpawnLabelIfNull(i);
                    
                    // Inverted compared with the iGUI variant: 1 when within 0.3 and 0 at 35, and
                    // the room radius is not subtracted. For example, distance 10 gives 1 -
                    // 9.7/34.7 ≈ 0.72.
                    float normDist = 1 - Mathf.Clamp01((diff.magnitude - maxFontDist) / (detectionDist - maxFontDist));
                    // With t ≈ 0.72, t³ ≈ 0.374, so the font is (int)(6 + 49·0.374) = 24.
                    int fontSz = (int) Lerp2(maxFont, minFont, normDist);

                    SceneRoom5 label = roomsLabels[i];
                    label.label.fontSize = fontSz;
                    
                    float iconSz = Lerp2(IconSizeMax, IconSizeMin, normDist);
                    label.icon.rectTransform.sizeDelta = new Vector2(iconSz, iconSz);
                    // The screen point is used as is, without the y flip the iGUI variant applies.
                    label.container.anchoredPosition = s;
                    // A larger font gives a lower sibling index, so a label with font 55 gets
                    // index 0 and renders before, and beneath, later siblings.
                    label.container.SetSiblingIndex(maxFont - fontSz);
                }
                else {
                    isMatchHeight = false;
                }
            }
            
            if (!isMatchHeight) {
                updated |= RecycleLabel(i);
            }
        }
    }

    /// <summary>
    /// Cubic ease from min to max. t = 0.5 gives only 0.125 of the range, so sizes stay small until
    /// the camera is close.
    /// </summary>
    private float Lerp2(float max, float min, float t) {
        return min + (max - min) * t * t * t;
    }
}
