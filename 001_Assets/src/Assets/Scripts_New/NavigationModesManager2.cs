/*
 * Keeps the navigation mode buttons and the settings' navigation mode in step in both directions.
 * A button click or a held F5 to F9 key writes the setting. The setting's change event then sets
 * which button is pressed and whether the game-mode panel shows. Button i in modes stands for
 * NavigationModeEnum value i throughout, and fly-mode changes also show or hide that panel.
 */
using UnityEngine;
using System.Linq;
using settings;
using iGUI;

using app.logic;
using application.logic;

public class NavigationModesManager2 : MonoBehaviour {
    [SerializeField]
    private iGUIToggleButtonController[] modes = null;
    [SerializeField]
    private iGUIElement gameModeAdditionalSettingPanel = null;

    /// <summary>
    /// Checked in this order every frame; when several are held, the first one listed wins.
    /// </summary>
    private KeyCode gameModeHotKey = KeyCode.F5;
    private KeyCode revitModeHotKey = KeyCode.F6;
    private KeyCode sketchUpModeHotKey = KeyCode.F7;
    private KeyCode hybridModeHotKey = KeyCode.F8;
    private KeyCode navisworkModeHotKey = KeyCode.F9;

    public bool Active
    {
        get
        {
            // Hot keys act only on these screens.
            return FeaturesController.Instance.CurrentState == ScreensEnum.SCENE_SCREEN ||
                FeaturesController.Instance.CurrentState == ScreensEnum.TRACK_RECORDER_SCREEN ||
                FeaturesController.Instance.CurrentState == ScreensEnum.SETTINGS_SCREEN ||
                FeaturesController.Instance.CurrentState == ScreensEnum.SECTION_CUT ||
                FeaturesController.Instance.CurrentState == ScreensEnum.RULER_SCREEN;
        }
    }

    private void Start()
    {
        for(int i = 0; i < this.modes.Length; ++i)
        {
            var toggleButton = this.modes[i];            
            toggleButton.Passive = !this.enabled;

            // A fresh local on each pass, so each click handler keeps its own mode; capturing i
            // would give every handler the final loop value.
            var buttonMode = (NavigationModeEnum)i;
            toggleButton.clickCallback += element => SettingsService.Instance.CurrentSettings.NavigationMode = buttonMode;
            // Pressed (1) only for the button of the mode already set.
            toggleButton.CurrentState = buttonMode == SettingsService.Instance.CurrentSettings.NavigationMode ? 1 : 0;
        }

        if(gameModeAdditionalSettingPanel != null)
        {
            gameModeAdditionalSettingPanel.setEnabled(SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Game);
        }
    }

    void OnEnable()
    {
        // Subscribed while enabled and dropped in OnDisable, which checks the singletons for null
        // first.
        SettingsService.Instance.CurrentSettings.NavigationModeChanged += this.NavigationModeChangedHandler;
        FeaturesHlp.Instance.FlyModeChanged += FlyModeChanged;
    }

    void OnDisable()
    {
        if (SettingsService.Instance != null)
            SettingsService.Instance.CurrentSettings.NavigationModeChanged -= this.NavigationModeChangedHandler;

        if (FeaturesHlp.Instance != null)
            FeaturesHlp.Instance.FlyModeChanged -= FlyModeChanged;
    }

    private void Update()
    {
        this.UpdateNavigationMode();
    }

    void NavigationModeChangedHandler(NavigationModeEnum from, NavigationModeEnum to)
    {
        if(gameModeAdditionalSettingPanel != null)
        {
            // The panel shows only in Game mode; its container's rect is refreshed so the layout
            // follows.
            gameModeAdditionalSettingPanel.setEnabled(to == NavigationModeEnum.Game);
            gameModeAdditionalSettingPanel.container.refreshRect();
        }
        
        for(int i = 0; i < this.modes.Length; ++i)
        {
            iGUIToggleButtonController toggleButton = this.modes[i];
            var mode = (NavigationModeEnum)i;
            toggleButton.CurrentState = mode == to ? 1 : 0;
        }
    }

    void UpdateNavigationMode()
    {
        if (!this.Active)
            return;

        // GetKey is true on every frame the key is held, so the mode is written again each frame,
        // not just once.
        if(Input.GetKey(this.gameModeHotKey))
        {
            SettingsService.Instance.CurrentSettings.NavigationMode = settings.NavigationModeEnum.Game;
        }
        else if(Input.GetKey(this.revitModeHotKey))
        {
            SettingsService.Instance.CurrentSettings.NavigationMode = settings.NavigationModeEnum.Revit;
        }
        else if(Input.GetKey(this.sketchUpModeHotKey))
        {
            SettingsService.Instance.CurrentSettings.NavigationMode = settings.NavigationModeEnum.SketchUp;
        }
        else if(Input.GetKey(this.hybridModeHotKey))
        {
            SettingsService.Instance.CurrentSettings.NavigationMode = settings.NavigationModeEnum.Hybrid;
        }
        else if(Input.GetKey(this.navisworkModeHotKey))
        {
            SettingsService.Instance.CurrentSettings.NavigationMode = settings.NavigationModeEnum.Naviswork;
        }
    }

    void FlyModeChanged(bool flyMode)
    {
        if(SettingsService.Instance == null)
            return;

        if(this.gameModeAdditionalSettingPanel == null)
            return;

        // With fly mode off the panel is enabled in any mode; with it on, only in Game mode.
        this.gameModeAdditionalSettingPanel.setEnabled(!flyMode || SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Game);
        this.gameModeAdditionalSettingPanel.container.refreshRect();
    }
}
