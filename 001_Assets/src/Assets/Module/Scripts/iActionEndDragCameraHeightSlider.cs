/*
 * Keeps the slider and the stored camera height in step. Start shows the stored value and follows
 * later changes, and act writes the slider value back.
 */
using iGUI;
using UnityEngine;

using aux;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class iActionEndDragCameraHeightSlider : iGUIAction 
{
	private iGUIFloatHorizontalSlider slider;

	// Use this for initialization
	void Start () 
	{
		slider = GetComponent<iGUIFloatHorizontalSlider>();
        Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += delegate(float value) { slider.setValue(value); };
        slider.setValue(Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight);
	}
	
    public override void act(iGUIElement caller)
    {
        // The stored setting changes only when act runs, not on every move of the slider.
        Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight = slider.value;
	}
}
