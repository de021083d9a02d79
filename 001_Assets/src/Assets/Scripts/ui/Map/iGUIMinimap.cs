using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using vim;
using Vector2 = UnityEngine.Vector2;
using aux;

// The minimap's screen (MAP_SCREEN): zoom buttons, the grid, rooms and eye level toggles, the right panel with
// the project's levels ("Current" = the camera's height) and its toggle, and the button that leaves the map.
// MinimapController opens and closes it and listens to it; MapGrid and MapRooms put their labels into its label containers.
public class iGUIMinimap : ui.common.Screen
{
    public event Action ZoomIn;
    public event Action ZoomOut;
    public event Action eyeLevelOffsetChanged;
    public event Action<bool> roomsVisibilityChanged;
    public event Action<bool> gridVisibilityChanged;
    public event Action<LevelDef> SelectLevelButtonClicked;
    public event Action SelectCurrentLevelButtonClicked;

    public iGUIElement gridLabelsContainer;
    public iGUIElement roomsLabelsContainer;

    [SerializeField] iGUIButton zoomInButton;
    [SerializeField] iGUIButton zoomOutButton;
    [SerializeField] iGUIToggleButtonExtented gridToggle;
    [SerializeField] iGUIToggleButtonExtented roomsToggle;
    [SerializeField] iGUIToggleButtonExtented eyeLevelToggle;
    [SerializeField] iGUIToggleButton panelToggle;
    [SerializeField] ui.common.Area minimizeButton;	// leaves the map (the scene gives it a hot key)

    [SerializeField] iGUIContainer rightPanel;
    [SerializeField] iGUIContainer levelsList;
    [SerializeField] ListOfLevelsBuilder levelsBuilder;
    [SerializeField] LevelElementCurrent currentLevel;

    List<LevelElement> levels = new List<LevelElement>();

    protected override void Start()
    {
        base.Start();

        gridToggle.clickCallback += (caller) => {
            if (gridVisibilityChanged != null)
                gridVisibilityChanged(IsGridEnabled());
        };
        roomsToggle.clickCallback += (caller) => {
            if (roomsVisibilityChanged != null)
                roomsVisibilityChanged(IsRoomsEnabled());
        };
        eyeLevelToggle.clickCallback += (caller) => {
            if (eyeLevelOffsetChanged != null)
                eyeLevelOffsetChanged();
        };
        minimizeButton.clickCallback += () => {
            if (Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.MAP_SCREEN)
                Singleton<application.logic.FeaturesController>.Instance.RevertState();
        };
        currentLevel.VisibilityButtonClicked += (element) => {
            if (SelectCurrentLevelButtonClicked != null)
                SelectCurrentLevelButtonClicked();
        };
    }

    public void Open()
    {
        Minimized = false;
        BuildLevels();
    }

    public void Close()
    {
        Minimized = true;
    }

    void BuildLevels()
    {
        foreach (var level in levels)
            if (level != null)
                Destroy(level.gameObject);
        levels.Clear();

        if (SceneBuilder2.Instance == null)
            return;

        StartCoroutine(levelsBuilder.BuildItems(item => {
            item.transform.SetParent(levelsList.transform, false);
            item.VisibilityButtonClicked += (element) => {
                if (SelectLevelButtonClicked != null)
                    SelectLevelButtonClicked(element.level);
            };
            levels.Add(item);
            levels.Sort(LevelElementBase.Comparer);
            for (int i = 0; i < levels.Count; i++)
                levels[i].container.setOrder(i);
            levelsList.refreshRect();
        }));
    }

    public void ZoomIN()
    {
        if (ZoomIn != null)
            ZoomIn();
    }

    public void ZoomOUT()
    {
        if (ZoomOut != null)
            ZoomOut();
    }

    public void SelectLevel(LevelDef level)
    {
        currentLevel.Unselect();
        foreach (var element in levels)
        {
            if (element.level == level)
                element.Select();
            else
                element.Unselect();
        }
    }

    public void SelectCurrentLevel()
    {
        foreach (var element in levels)
            element.Unselect();
        currentLevel.SetHeight(Singleton<MinimapController>.Instance.LastCameraHeight());
        currentLevel.Select();
    }

    public bool IsGridEnabled()
    {
        return gridToggle.CurrentState == 1;
    }

    public bool IsRoomsEnabled()
    {
        return roomsToggle.CurrentState == 1;
    }

    public bool IsEyeLevelOffsetOn()
    {
        return eyeLevelToggle.CurrentState == 1;
    }

    public bool IsRightPanelOpen()
    {
        return rightPanel.enabled;
    }

    public void ToggleRightPanel()
    {
        rightPanel.setEnabled(!rightPanel.enabled);
    }

    // a point in screen pixels, y up (the mouse's)
    public bool IsPointOnRightPanel(Vector2 posOnScreen)
    {
        return IsRightPanelOpen() && rightPanel.getAbsoluteRect().Contains(new Vector2(posOnScreen.x, UnityEngine.Screen.height - posOnScreen.y));
    }

    // a point in GUI pixels, y down (the GUI event's)
    public bool IsClickOnButtons(Vector2 guiPosition)
    {
        foreach (iGUIElement button in new iGUIElement[] { zoomInButton, zoomOutButton, gridToggle, roomsToggle, eyeLevelToggle, panelToggle })
        {
            if (button.enabled && button.getAbsoluteRect().Contains(guiPosition))
                return true;
        }
        return IsRightPanelOpen() && rightPanel.getAbsoluteRect().Contains(guiPosition);
    }
}
