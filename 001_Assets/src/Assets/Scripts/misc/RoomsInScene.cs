/*
 * Draws floating name labels over rooms in the 3D view using iGUI elements. Rooms arrive through
 * RoomsProvider.roomsChanged, and a parallel list holds one pooled label per room, or null where
 * none is shown. Each LateUpdate spawns, sizes and places labels for rooms that are on the
 * camera's level, near enough and in front of the camera, and recycles the rest. Update steps a
 * double-click detector; a double click on labels picks the room under the largest one for the
 * tooltip and clears the selection in the rooms or layer items window. Show and Hide switch both
 * per-frame passes on and off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using iGUI;

public class RoomsInScene : SceneRoomsBase {

    [SerializeField] private iGUIElement roomsContainer;
    [SerializeField] private SceneRoom roomLabelPrefab;
    
    private const float distOpaque = 12f;
    /// <summary>
    /// Distance margin added to each room's radius when deciding whether its label is near enough
    /// to show.
    /// </summary>
    private const float detectionDist = 28f;
    private const float detectionDiff = 16f;
    private const float distOpaqueSqr = distOpaque * distOpaque;
    private const float detectionDistSqr = detectionDist * detectionDist;

    private const float IconSizeMin = 10;
    /// <summary>
    /// Taken from the prefab's container width in Start and used as the icon size for the nearest
    /// labels.
    /// </summary>
    private float IconSizeMax;
    private const float maxFontDist = 3;
    private const int minFont = 8;
    private const int maxFont = 24;

    /// <summary>
    /// Index-aligned with rooms: entry i is the label for rooms[i], or null while that room has no
    /// visible label.
    /// </summary>
    [NonSerialized] private List<SceneRoom> roomsLabels = new List<SceneRoom>();
    [NonSerialized] private List<SceneBuilder2.ObjectColliderMem> rooms;
    private IEnumerator doubleClick;
    private bool labelsEnabled;
    
    private void Awake() {
        if (roomLabelPrefab != null) {
            roomLabelPrefab.CreatePool(10);
        }
        aux.Singleton<RoomsProvider>.Instance.roomsChanged += HandleRoomsChanged;
        // The enumerator is created once and stepped by hand in Update, so clicks made while
        // labels are disabled are never seen.
        doubleClick = DoubleClick (DoubleClickAction);
    }

    private void Start() {
        IconSizeMax = roomLabelPrefab.container.positionAndSize.width;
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
        roomsContainer.refreshRect();
    }

    private void HandleRoomsChanged(List<SceneBuilder2.ObjectColliderMem> rooms) {
        // Returns every pooled label and refills the list with nulls, so it matches the new room
        // list index for index.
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
    
    private void DoubleClickAction (Vector2 mousepos) {
        // Flips y so the mouse position is measured from the top of the screen, like the iGUI
        // rects it is tested against.
        mousepos.y = Screen.height - mousepos.y;
        List<SceneRoomWrapper> labelsUnderMouse = new List<SceneRoomWrapper>();
        for (int i = 0; i < roomsLabels.Count; i++) {
            SceneRoom r = roomsLabels[i];
            if (r != null) {
                Rect rect = r.container.getAbsoluteRect();
                if (rect.Contains(mousepos)) {
                    labelsUnderMouse.Add(new SceneRoomWrapper() {
                        room = r, index = i 
                    });
                }
            }
        }

        if (labelsUnderMouse.Count > 0) {
            // Sorts overlapping labels by font size, largest first. Font size grows as the camera
            // gets closer, so the nearest room's label wins.
            labelsUnderMouse.Sort((a, b) => b.room.label.style.fontSize.CompareTo(a.room.label.style.fontSize));
            SceneBuilder2.ObjectColliderMem room = rooms[labelsUnderMouse[0].index];
            aux.Singleton<ToolTip>.Instance.SceneObject = room;
            aux.Singleton<ToolTip>.Instance.NotifySelectedObjectChanged(room);

            var roomsWindow = aux.Singleton<layers.RoomsWindow>.Instance;
            // If the rooms window is open, only its selection is cleared; otherwise the layer
            // items window's selection is cleared when it is open and has one.
            if (roomsWindow.Visible) {
                if (roomsWindow.HasSelectedItem()) {
                    roomsWindow.UnselectCurrentItem();
                }
            }
            else {
                var itemsWindow = aux.Singleton<layers.LayerItemsWindow>.Instance;
                if (itemsWindow.Visible && itemsWindow.HasSelectedItem()) {
                    itemsWindow.UnselectCurrentItem();
                }
            }
        }
    }

    class SceneRoomWrapper {
        public SceneRoom room;
        public int index;        
    }

    /// <summary>
    /// Returns true only when a label was actually returned to the pool, letting callers know a
    /// container refresh is needed.
    /// </summary>
    private bool RecycleLabel (int i) {
        if (roomsLabels[i] != null) {
            roomsLabels[i].Recycle();
            roomsLabels[i] = null;
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// Spawns a pooled label under the container and sets its text to the room name; returns true
    /// only when it created one.
    /// </summary>
    private bool SpawnLabelIfNull (int i) {
        if (roomsLabels[i] == null) {
            var room = roomLabelPrefab.Spawn(roomsContainer.transform);
            room.label.label.text = aux.TypeHelper.GetRoomName(rooms[i]);
            roomsLabels[i] = room;
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// A click records its position and time. A second click within 0.35 s whose 3D-camera mouse
    /// position is within 40 units (1600 squared) of the first fires the callback with the first
    /// click's position. Resetting the time to 0 makes a third click start a new pair. For example,
    /// clicks at 5.00 s and 5.20 s give dt = 0.2 and fire.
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
        
        bool updated = false;
        Camera c3d = aux.UnityHelpers.Camera3d;
        Vector3 camPos = c3d.transform.position;
        
        float cameraHeight = aux.Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;
        // Labels float cameraHeight - 0.5 above the room's position.
        float cameraHeight05 = cameraHeight - 0.5f;

        for (int i = 0; i < rooms.Count; i++) {
            SceneBuilder2.ObjectColliderMem room = rooms[i];
            
            // Check if camera and room are on the same level.
            bool isMatchHeight = aux.Singleton<RoomsProvider>.Instance.IsObjectMatchHeight(room.pos.y, camPos.y);
            
            Vector3 labelHPos = room.pos;
            labelHPos.y += cameraHeight05;
            
            // Check if camera and room are in the same area.
            Vector3 diff = labelHPos - camPos;
            // Compares squared distance with radius2 + 2·radius·28 + 784. For a room with radius 5
            // and radius2 25, that is 1089, so the label shows within 33 units.
            isMatchHeight &= diff.sqrMagnitude < room.radius2 +
                2 * room.radius * detectionDist +
                detectionDistSqr;

            if (isMatchHeight) {
                // Ask Unity to convert from the room's world position into a screen position.
                var s = c3d.WorldToScreenPoint(labelHPos);
                // When s.z > 0, the label is in front of the camera, 
                // otherwise it is behind the camera and we ignore it.
                if (s.z > 0) {
                    updated |= SpawnLabelIfNull(i);
                    
                    // WorldToScreenPoint measures y from the bottom, while iGUI positions measure
                    // it from the top.
                    s.y = Screen.height - s.y;
                    
                    // 0 when the distance to the room's edge is 3 or less, and 1 at 28. For
                    // example, distance 20 with radius 5 gives (20-5-3)/25 = 0.48, so the font is
                    // (int)Lerp(24, 8, 0.48) = 16.
                    float normDist = Mathf.Clamp01((diff.magnitude - room.radius - maxFontDist) / 
                                                   (detectionDist - maxFontDist));
                    int fontSz = (int) Mathf.Lerp(maxFont, minFont, normDist);

                    SceneRoom label = roomsLabels[i];
                    label.label.style.fontSize = fontSz;
                    
                    // The icon shrinks from IconSizeMax to 10 on the same curve, truncated to
                    // whole pixels.
                    float iconSz = (int)Mathf.Lerp(IconSizeMax, IconSizeMin, normDist);
                    label.icon.setPositionAndSize(new Rect(0.5f, 0.5f, iconSz, iconSz));
                    label.container.setPosition(s);
                    // Uses the font size as the draw order, so labels are ordered by nearness.
                    label.container.order = fontSz;
                }
                else {
                    // Rooms behind the camera are treated as not matching, so their labels are
                    // recycled below.
                    isMatchHeight = false;
                }
            }
            
            if (!isMatchHeight) {
                updated |= RecycleLabel(i);
            }
        }
        
        // The container rect is refreshed only when a label was spawned or recycled this frame.
        if (updated) {
            // roomsContainer seems not to update it's own rect so we told it to do that!!!
            roomsContainer.refreshRect();
        }
    }
}
