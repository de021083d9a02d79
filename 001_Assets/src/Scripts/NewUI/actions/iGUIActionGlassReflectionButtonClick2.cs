/*
 * Binds a toggle button to glass reflection. A click flips the setting, and GlassReflectionChanged
 * updates the button's state.
 */
using UnityEngine;
using iGUI;
using aux;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionGlassReflectionButtonClick2 : iGUIAction
{
private iGUIToggleButtonController owner;
	
	void Start()
	{
		owner = GetComponent<iGUIToggleButtonController>();
		Singleton<SettingsService>.Instance.CurrentSettings.GlassReflectionChanged += (bool enabled) => {
			owner.CurrentState = enabled ? 1 : 0;
		};
		// Seeds the button, since subscribing to the event does not report the current value.
		owner.CurrentState = Singleton<SettingsService>.Instance.CurrentSettings.GlassReflection ? 1 : 0;
	}
	
	public override void act (iGUIElement caller)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.GlassReflection = !Singleton<SettingsService>.Instance.CurrentSettings.GlassReflection;
	}
}
