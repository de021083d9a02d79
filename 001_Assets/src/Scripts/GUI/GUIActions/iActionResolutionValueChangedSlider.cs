/*
 * Keeps an int slider and an info label in step with the video resolution setting in both
 * directions. Moving the slider writes the setting, and the setting's change event, plus one call
 * in Start, moves the slider and rewrites the label.
 */
using UnityEngine;
using iGUI;
using settings;
using static settings.Paramerters;
using aux;

[RequireComponent(typeof(iGUIIntHorizontalSlider))]
public class iActionResolutionValueChangedSlider : iGUIAction
{
	
	public iGUILabel info;
	private iGUIIntHorizontalSlider slider;
	
	private void Start()
	{
		slider = GetComponent<iGUIIntHorizontalSlider>();
		// Subscribed here and removed in OnDestroy, so a destroyed slider is not refreshed.
		Singleton< SettingsService >.Instance.CurrentSettings.VideoResulutionChanged += Refresh;
		
		Refresh(Singleton< SettingsService >.Instance.CurrentSettings.VideoResolution);
	}
	
	private void OnDestroy()
	{
		Singleton< SettingsService >.Instance.CurrentSettings.VideoResulutionChanged -= Refresh;
	}
	
	public override void act(iGUIElement caller)
	{
		// The slider value is cast straight to the enum, so slider positions must match the enum's
		// numeric values.
		Singleton< SettingsService >.Instance.CurrentSettings.VideoResolution = (VideoResolutionEnum)(slider.value);
	}
	
	private void Refresh(VideoResolutionEnum value)
	{
		int i = (int)value;
		// Only moves the slider when it differs from the setting.
		if (i != slider.value)
		{
			slider.setValue(i);
		}
		
		string infoString = string.Empty;
		switch (value)
		{
			// Values without their own case fall through to the 640 x 360 text.
			case VideoResolutionEnum.P360:
			default:
				infoString = "640 x 360";
				break;
			case VideoResolutionEnum.P480:
				infoString = "854 x 480";
				break;
			case VideoResolutionEnum.P540:
				infoString = "960 x 540";
				break;
			case VideoResolutionEnum.P720:
				infoString = "1280 x 720";
				break;
			case VideoResolutionEnum.P1080:
				infoString = "1920 x 1080";
				break;
		}
		
		if (info != null)
		{
			info.label.text = infoString;
		}
	}
	
}
