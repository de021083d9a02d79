/*
 * Binds the Igloo settings buttons to shared settings objects in both directions. When Igloo mode
 * is active, Start wires each click to change a value on ViewerIglooControllerBridge or on the
 * current settings. It also subscribes to their change events, and those handlers set the button
 * states from the stored values. The three controller buttons form a radio group in which a
 * button's list index equals the controller enumeration value.
 */
using UnityEngine;

using aux;
using iGUI;

using settings;

public partial class SettingsIgloo : MonoBehaviour
{
    [SerializeField]
    private iGUIToggleButtonController ViewerControlerMode;
    [SerializeField]
    private iGUIToggleButtonController GyroControllerMode;
    [SerializeField]
    private iGUIToggleButtonController XBOXControllerMode;
    [SerializeField]
    private iGUIToggleButtonController followRotationBtn;
    [SerializeField]
    private iGUIToggleButtonController toggleWideBtn;

    IglooSpoutCamera3D iglooCamera = null;
    /// <summary>
    /// Order matters: Start casts each button's position in this list to
    /// ViewerIglooControllerEnumeration, so index 0 selects the enumeration value 0.
    /// </summary>
    System.Collections.Generic.List<iGUIToggleButtonController> radioGroup = new System.Collections.Generic.List<iGUIToggleButtonController>();

    /// <summary>
    /// Both properties look up the singleton on every access instead of caching it.
    /// </summary>
    ViewerIglooControllerBridge settings
    {
        get
        {
            return Singleton<ViewerIglooControllerBridge>.Instance;
        }
    }

    Paramerters wideSettings
    {
        get
        {
            return Singleton<SettingsService>.Instance.CurrentSettings;
        }
    }

    private void Start()
    {
        radioGroup.Add(ViewerControlerMode);
        radioGroup.Add(GyroControllerMode);
        radioGroup.Add(XBOXControllerMode);

        // When Igloo mode is off, no callback or handler is attached, so the buttons do nothing.
        if (settings.iglooModeIsActive)
        {
            for (int i = 0; i < radioGroup.Count; i++)
            {
                // Without this copy, every delegate would capture the same i and see its final
                // value, 3, after the loop.
                int local = i; // nie dostajesz iteratora w ClickHander w C#
                radioGroup[i].clickCallback += delegate(iGUIElement elem) { this.settings.IglooController = (ViewerIglooControllerEnumeration)local; };
            }
            followRotationBtn.clickCallback2 += followRotationBtnClick;
            toggleWideBtn.clickCallback2 += ToggleWideBtnClick;

            // The initial states come from the stored values before the change handlers are
            // subscribed.
            RefreshButtonsState();
            followRotationBtn.SetState(this.settings.IglooFollowRotation);
            toggleWideBtn.SetState(wideSettings.IglooWide);

            this.settings.OnIglooControllerChanged += OnControllerStateChanged;
            this.settings.OnIglooFollowRotationChanged += HandleIglooFollowRotationChanged;
            wideSettings.OnIglooWideChanged += HandleIglooWideChanged;
        }
    }

    public void Reset()
    {
        wideSettings.IglooWide = true;
        settings.IglooFollowRotation = false;
        settings.IglooController = ViewerIglooControllerEnumeration.ViewerControler;
    }

    void HandleIglooFollowRotationChanged(bool follow)
    {
        // Reads the stored value rather than the argument.
        followRotationBtn.SetState(settings.IglooFollowRotation);
    }

    void followRotationBtnClick(iGUIToggleButtonController obj)
    {
        // A click only flips the stored value. The button's state is set in
        // HandleIglooFollowRotationChanged.
        settings.IglooFollowRotation = !settings.IglooFollowRotation;
    }

    void HandleIglooWideChanged(bool wide)
    {
        toggleWideBtn.SetState(wideSettings.IglooWide);
    }

    void ToggleWideBtnClick(iGUIToggleButtonController obj)
    {
        wideSettings.IglooWide = !wideSettings.IglooWide;
    }

    void OnControllerStateChanged(ViewerIglooControllerEnumeration obj)
    {
        RefreshButtonsState();
    }

    void RefreshButtonsState()
    {
        ViewerIglooControllerEnumeration c = settings.IglooController;
        int current = (int)c;
        
        for (int i = 0; i < radioGroup.Count; i++)
        {			
            // Exactly one button is on when the controller value is 0, 1 or 2; any other value
            // turns all three off.
            radioGroup[i].SetState(i == current);
        }
    }
}
