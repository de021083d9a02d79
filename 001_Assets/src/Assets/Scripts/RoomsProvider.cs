/*
 * Builds the room list for each loaded scene and answers which rooms belong to a level. When a
 * scene loads, the scene's level definitions are stored by name, and each object on the rooms
 * layer is wrapped with the level id and elevation found through its "level" description key.
 * roomsChanged is then raised with the raw room list. GetObjectsForLevel filters these wrappers
 * either by camera elevation or by level id. When a scene closes, all of this state is cleared.
 * Both scene handlers are hooked up in Awake, so the SceneLoader singleton must exist by then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using layers;
using UnityEngine;
using vim;

public partial class RoomsProvider : MonoBehaviour {
    /// <summary>
    /// Starts with an empty handler, so raising the event with no subscribers does not throw.
    /// </summary>
    public event Action<List<SceneBuilder2.ObjectColliderMem>> roomsChanged = (a) => {};

    private int roomsLayerID = -1;
    private Dictionary<string, LevelDef> levels;
    private List<RoomWrapper> roomObjects;
    
    private CameraPositionProvider cameraPositionProvider;
    
    private void Awake() {
        cameraPositionProvider = GetComponent<CameraPositionProvider>();
        levels = new Dictionary<string, LevelDef>();
        roomObjects = new List<RoomWrapper>();
        Singleton<SceneLoader>.Instance.SceneClosed += OnSceneClosed;
        Singleton<SceneLoader>.Instance.SceneLoaded += OnSceneLoaded;
    }
    
    public List<SceneBuilder2.ObjectColliderMem> GetAllRoomObjects() {
        return roomObjects.Select(room => room.ObjectLink).ToList();
    }

    public List<SceneBuilder2.ObjectColliderMem> GetObjectsForLevel(int levelID) {
        List<SceneBuilder2.ObjectColliderMem> result = new List<SceneBuilder2.ObjectColliderMem>();
        // Falls back to elevation 0 when there is no camera provider, although the -1 branch below
        // skips every room in that case.
        float currentCameraElevation = cameraPositionProvider != null ? cameraPositionProvider.GetCurrentCameraElevation() : 0f;
        foreach (var room in roomObjects) {
            // A levelID of -1 means "the camera's current level": rooms are matched by their
            // resolved level elevation against the camera elevation.
            if (levelID == -1) {
                if (cameraPositionProvider == null) continue;
                if (IsObjectMatchHeight(room.Elevation, currentCameraElevation)) {
                    result.Add(room.ObjectLink);
                }
            }
            else {
                // A LevelID of 0 or more was resolved when the scene loaded. Otherwise the level
                // name was missing, and the room's own y position is compared with the requested
                // level's elevation.
                if (room.LevelID >= 0) {
                    if (room.LevelID == levelID) {
                        result.Add(room.ObjectLink);
                    }
                }
                else {
                    if (IsObjectMatchLevel(room.ObjectLink, levelID)) {
                        result.Add(room.ObjectLink);
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Linear search over the stored levels; the first level with this id decides the result, and
    /// an unknown id gives false.
    /// </summary>
    public bool IsObjectMatchLevel(SceneBuilder2.ObjectColliderMem obj, int levelID) {
        foreach (var level in levels.Values) {
            if (level.id == levelID) {
                return IsObjectMatchHeight(obj.pos.y, level.elevation);
            }
        }
        return false;
    }
    
    public bool IsObjectMatchHeight(float objY, float height) {
        var delta = objY - height;
        // An object matches when its y is less than 9.84252 below the height and less than 3.28084
        // above it. For example, with height 10, y = 1 gives a delta of -9 and matches, while y =
        // 13.5 gives 3.5 and does not.
        const float heightErrorBelow = 9.84252f;
        const float heightErrorAbove = 3.28084f;
        return delta > -heightErrorBelow && delta < heightErrorAbove;
    }
    
    private void OnSceneLoaded(string sceneName) {
        var sceneDef = SceneBuilder2.Instance.GetSceneDef();
        roomsLayerID = Singleton<LayersTable>.Instance.GetRoomsLayerID();
        foreach (var level in sceneDef.levels) {
            // Levels are keyed by name because rooms refer to their level by name through the
            // "level" description key.
            string key = level.name; 
            if (levels.ContainsKey(key)) {
                // On duplicate names the first level is kept and later ones are only logged.
                Debug.LogError(" Level with duplicate names: " + level.name);
            }
            else {
                levels.Add(key, level);
            }
        }
        
        var rooms = SceneBuilder2.Instance.GetLayersObjectList(roomsLayerID);
        // Replaces the previous wrapper list, so wrappers are rebuilt from scratch on every load.
        roomObjects = new List<RoomWrapper>();
        foreach (var room in rooms) {
            var wrapper = new RoomWrapper(room);
            float levelElevation = 0;
            int levelID = -1;
            // A room whose level name is unknown keeps elevation 0 and LevelID -1, which sends it
            // to the position-based fallback in GetObjectsForLevel.
            if (levels.ContainsKey(wrapper.Level)) {
                levelElevation = levels[wrapper.Level].elevation;
                levelID = levels[wrapper.Level].id;
            }
            else {
                Debug.LogError(" Level is missing: " + wrapper.Level);
            }
            
            wrapper.Elevation = levelElevation;
            wrapper.LevelID = levelID;
            roomObjects.Add(wrapper);
        }
        // Subscribers receive the layer list in its original order and index their own per-room
        // data by position in it.
        roomsChanged(rooms);
    }

    private void OnSceneClosed(string sceneName) {
        levels.Clear();
        roomObjects.Clear();
        roomsLayerID = -1;
    }
    
    /// <summary>
    /// Pairs a room object with its level name (read once at construction) and the level id and
    /// elevation filled in after lookup.
    /// </summary>
    private class RoomWrapper {
        public RoomWrapper(SceneBuilder2.ObjectColliderMem room) {
            ObjectLink = room;
            Level = ObjectDescriptionHelper.GetDescriptionKeyValue(room, "level");    
        }
        
        public SceneBuilder2.ObjectColliderMem ObjectLink { get; private set; }
        public string Level { get; private set; }
        public int LevelID { get; set; }
        public float Elevation { get; set; }
    }
}
