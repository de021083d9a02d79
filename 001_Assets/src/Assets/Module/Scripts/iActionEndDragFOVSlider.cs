/*
 * Keeps the slider and the stored field of view in step. Start shows the stored value and follows
 * FOVChanged, and act writes the slider value back.
 */
using iGUI;
using UnityEngine;

using aux;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class iActionEndDragFOVSlider : iGUIAction
{
    private iGUIFloatHorizontalSlider slider;

    // Use this for initialization
    void Start()
    {
        slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged += delegate(float value) { slider.setValue(value); };
        slider.setValue(Singleton<SettingsService>.Instance.CurrentSettings.FOV);
    }

    public override void act(iGUIElement caller)
    {
        // Only this call changes the stored FOV from this slider.
        Singleton<SettingsService>.Instance.CurrentSettings.FOV = slider.value;
    }
}
