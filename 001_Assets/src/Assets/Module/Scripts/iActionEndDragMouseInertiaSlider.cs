/*
 * Keeps the slider and the stored mouse inertia in step. Start shows the stored value and follows
 * its change event, and act writes the slider value back.
 */
using iGUI;
using UnityEngine;

using aux;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class iActionEndDragMouseInertiaSlider : iGUIAction
{
    private iGUIFloatHorizontalSlider slider;

    // Use this for initialization
    void Start()
    {
        slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.MouseInertiaChanged += delegate(float value) { slider.setValue(value); };
        slider.setValue(Singleton<SettingsService>.Instance.CurrentSettings.MouseInertia);
    }

    public override void act(iGUIElement caller)
    {
        // The stored value changes only when act runs, not on each move of the slider.
        Singleton<SettingsService>.Instance.CurrentSettings.MouseInertia = slider.value;
    }
}
