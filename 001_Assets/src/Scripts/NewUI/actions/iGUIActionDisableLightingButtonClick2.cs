/*
 * Ties a toggle button to the lighting setting. A click flips the setting through SettingsService,
 * LightingChanged moves the button's state, and availability changes make the button passive.
 */
using System;
using UnityEngine;
using iGUI;
using aux;
using vib.description;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionDisableLightingButtonClick2 : iGUIAction
{
	private iGUIToggleButtonController owner;
	
	void Start()
	{
		owner = GetComponent<iGUIToggleButtonController>();
		Singleton<SettingsService>.Instance.CurrentSettings.LightingChanged += (bool enabled) => Set(enabled);
		Set(Singleton<SettingsService>.Instance.CurrentSettings.Lighting);
		Singleton<SettingsService>.Instance.CurrentSettings.LightingAvailabilityChanged += (bool enabled) => {
			owner.Passive = !enabled;
		};
	}
	
	private void Set(bool enabled)
	{
		owner.CurrentState = enabled ? 1 : 0;
	}
	
	public override void act (iGUIElement caller)
	{
		// Turning lighting off always succeeds. Turning it on yields true only when Scene.vimRoot
		// exists and its lighting type isn't Exterior, so in an Exterior scene Lighting stays
		// false.
		Singleton<SettingsService>.Instance.CurrentSettings.Lighting = !Singleton<SettingsService>.Instance.CurrentSettings.Lighting 
			&& Scene.vimRoot != null && Scene.vimRoot.LightingType != vib.description.Environment.LightingType.Exterior;
	}
}
