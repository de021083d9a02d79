/*
 * Shows pooled room-name labels on the minimap. Labels appear only for rooms at the current rooms
 * level, only when zoomed in and only near the screen. RoomsProvider pushes a new room list
 * through roomsChanged, which resets the label slots to one per room. Create and Clear switch the
 * labels on or off through isActive, and RefreshLabels spawns, places, sizes or recycles them on
 * each call.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class MapRooms : MonoBehaviour
{
    /// <summary>
    /// Compared with orthographicSize: above 80 all room labels are hidden; from 30 to 80 the font
    /// shrinks from 14 to 8.
    /// </summary>
    const float MaxRoomsZoom = 30f;
    const float MinRoomsZoom = 80f;

    const int MinLabelSize = 8;
    const int MaxLabelSize = 14;

    Camera MainCamera;

    iGUIMinimap guiMinimap;

    [SerializeField] iGUIElement container;
    [SerializeField] iGUILabel roomLabelPrefab;
    [NonSerialized] float roomsLevel;

    [NonSerialized]
    List<iGUILabel> roomsLabels = new List<iGUILabel>();
    [NonSerialized]
    List<SceneBuilder2.ObjectColliderMem> rooms;

    bool isActive;

	void Awake()
	{
        guiMinimap = aux.Singleton<iGUIMinimap>.Instance;
        MainCamera = aux.UnityHelpers.Camera3d;

        // Subscribed once in Awake; rooms and roomsLabels stay empty until the first roomsChanged
        // event.
        RoomsProvider.Instance.roomsChanged += HandleRoomsChanged;

        if (roomLabelPrefab != null)
            roomLabelPrefab.CreatePool(10);
    }

    public void SetRoomsLevel(float height)
    {
        roomsLevel = height;
    }

    public void Create()
    {
        ToggleEnabled(true);
    }

    public void Clear()
    {
        ToggleEnabled(false);
    }

    /// <summary>
    /// isActive must be set before RefreshLabels reads it, so Clear recycles every label and Create
    /// places them.
    /// </summary>
    void ToggleEnabled(bool enabled)
    {
        isActive = enabled;
        RefreshLabels();

        guiMinimap.roomsLabelsContainer.setEnabled(enabled);
        guiMinimap.roomsLabelsContainer.refreshRect();
    }

    /// <summary>
    /// Recycles all labels and rebuilds one null slot per room, keeping roomsLabels the same length
    /// as rooms, which RefreshLabels indexes in parallel.
    /// </summary>
    void HandleRoomsChanged(List<SceneBuilder2.ObjectColliderMem> rooms)
    {
        roomLabelPrefab.RecycleAll();

        roomsLabels.Clear();

        this.rooms = rooms;
        for (int i = 0; i < rooms.Count; i++)
        {
            roomsLabels.Add(null); 
        }
    }

    bool RecycleLabel(int i)
    {
        if (roomsLabels[i] != null)
        {
            roomsLabels[i].Recycle();
            roomsLabels[i] = null;
            return true;
        }

        return false;
    }

    bool SpawnLabelIfNull(int i)
    {
        if (roomsLabels[i] == null)
        {
            var label = roomLabelPrefab.Spawn(guiMinimap.roomsLabelsContainer.transform);
            label.label.text = rooms[i].GetRoomName();

            roomsLabels[i] = label;

            return true;
        }

        return false;
    }

    public void RefreshLabels()
    {
        Vector2 containerOffset = container.getAbsoluteRect().position;

        bool dirty = false;

        if (MainCamera.orthographicSize > MinRoomsZoom || !isActive)
        {
            for (int i = 0; i < roomsLabels.Count; i++)
            {
                dirty |= RecycleLabel(i);
            }
        }
        else
        {
            for (int i = 0; i < roomsLabels.Count; i++)
            {
                var room = rooms[i];

                // Only rooms whose height matches the current rooms level are labelled; the others
                // are recycled below.
                bool drawed = RoomsProvider.Instance.IsObjectMatchHeight(room.pos.y, roomsLevel);

                if (drawed)
                {
                    var screenPoint = (Vector2)MainCamera.WorldToScreenPoint(room.pos);
                    // The flipped y is measured from the top. Labels are kept within 20 pixels
                    // above or below the screen and 100 pixels left or right of it.
                    screenPoint.y = Screen.height - screenPoint.y;

                    //0 is top
                    drawed &= screenPoint.y < Screen.height + 20 && screenPoint.y > -20f && screenPoint.x > -100f && screenPoint.x < Screen.width + 100;
                    screenPoint -= containerOffset;

                    if (drawed)
                    {
                        dirty |= SpawnLabelIfNull(i);
                        roomsLabels[i].setPosition(screenPoint);

                        // Example: orthographicSize 55 gives k = 25/50 = 0.5, and Lerp(14, 8, 0.5)
                        // = 11 is the font size.
                        float k = Mathf.Clamp01((MainCamera.orthographicSize - MaxRoomsZoom)/(MinRoomsZoom - MaxRoomsZoom));
                        roomsLabels[i].style.fontSize = (int)Mathf.Lerp(MaxLabelSize, MinLabelSize, k);
                    }
                }

                if (!drawed)
                {
                    dirty |= RecycleLabel(i);
                }
            }
        }

        // refreshRect runs only when a label was spawned or recycled; moving an existing label
        // does not trigger it.
        if (dirty)
        {
            guiMinimap.roomsLabelsContainer.refreshRect();
        }
    }
}
