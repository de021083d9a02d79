/*
 * Binds a toggle button to the fog setting. A click flips Fog in SettingsService, and the
 * FogChanged event moves the button, not the click itself.
 */
using UnityEngine;
using iGUI;
using aux;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionFogButtonClick2 : iGUIAction
{
	private iGUIToggleButtonController owner;
	
	void Start()
	{
		owner = GetComponent<iGUIToggleButtonController>();
		Singleton<SettingsService>.Instance.CurrentSettings.FogChanged += (bool enabled) => Set(enabled);
		// Subscribing does not report the current value, so the button is seeded here.
		Set(Singleton<SettingsService>.Instance.CurrentSettings.Fog);
	}
	
	private void Set(bool enabled)
	{
		owner.CurrentState = enabled ? 1 : 0;
	}
	
	public override void act (iGUIElement caller)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.Fog = !Singleton<SettingsService>.Instance.CurrentSettings.Fog;
	}
}
