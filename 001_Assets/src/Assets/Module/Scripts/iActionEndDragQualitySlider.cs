/*
 * Keeps an integer slider and the stored overall quality in step. Start shows the stored level and
 * follows change events, and act writes the slider's position back as a QualityLevel.
 */
using iGUI;
using UnityEngine;

using aux;
using settings;

[RequireComponent(typeof(iGUIIntHorizontalSlider))]
public class iActionEndDragQualitySlider : iGUIAction 
{
	private iGUIIntHorizontalSlider slider;

	// Use this for initialization
	void Start () 
	{
        slider = GetComponent<iGUIIntHorizontalSlider>();
        // Each level is shown by its numeric value, and act casts the number back, so slider
        // positions map one-to-one onto QualityLevel values.
        Singleton<SettingsService>.Instance.CurrentSettings.OverallQualityChanged += delegate(QualityLevel OverallQuality) { slider.setValue((int)OverallQuality); };
        slider.setValue((int)Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality);
	}
	
    public override void act(iGUIElement caller)
    {
        Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality = (QualityLevel)slider.value;
	}
}
