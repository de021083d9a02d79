/*
 * Keeps the slider and the stored mouse sensitivity in step. Start shows the stored value and
 * follows change events, and act stores the slider's value.
 */
using iGUI;
using UnityEngine;

using aux;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class iActionEndDragMouseSensitivitySlider : iGUIAction
{
    private iGUIFloatHorizontalSlider slider;

    // Use this for initialization
    void Start()
    {
        slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.MouseSensitivityChanged += delegate(float value) { slider.setValue(value); };
        slider.setValue(Singleton<SettingsService>.Instance.CurrentSettings.MouseSensitivity);
    }

    public override void act(iGUIElement caller)
    {
        // The stored value changes only when act runs, not on each move of the slider.
        Singleton<SettingsService>.Instance.CurrentSettings.MouseSensitivity = slider.value;
    }
}
