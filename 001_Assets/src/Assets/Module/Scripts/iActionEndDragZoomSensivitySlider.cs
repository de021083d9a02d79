/*
 * Keeps the slider and the stored zoom sensitivity in step. Start shows the stored value and
 * follows change events, and act writes the slider value back.
 */
using iGUI;
using UnityEngine;

using aux;
using settings;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class iActionEndDragZoomSensivitySlider : iGUIAction
{
	private iGUIFloatHorizontalSlider slider;

	// Use this for initialization
	void Start()
	{
        slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivityChanged += delegate(float value) { slider.setValue(value); };
        slider.setValue(Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivity);
	}

    public override void act(iGUIElement caller)
    {
        // The stored value changes only when act runs, not on each move of the slider.
        Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivity = slider.value;
	}
}
