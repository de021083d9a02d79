/*
 * Keeps the slider and the stored visibility distance in step. Start shows the stored value and
 * follows change events, and act writes the slider value back.
 */
using iGUI;
using UnityEngine;

using aux;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class iActionEndDragVisibilityDistanceSlider : iGUIAction
{
    private iGUIFloatHorizontalSlider slider;

    // Use this for initialization
    void Start()
    {
        slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged += delegate(float value) { slider.setValue(value); };
        slider.setValue(Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance);
    }

    public override void act(iGUIElement caller)
    {
        // The stored distance changes only when act runs, not on each move of the slider.
        Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance = slider.value;
    }
}
