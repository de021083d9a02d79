/*
 * Binds a toggle button to sun shafts. A click flips the setting, and SunShaftsChanged moves the
 * button, which Start seeds from the current value.
 */
using UnityEngine;
using iGUI;
using aux;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionSunShaftsButtonClick2 : iGUIAction
{
	private iGUIToggleButtonController owner;
	
	void Start()
	{
		owner = GetComponent<iGUIToggleButtonController>();
		Singleton<SettingsService>.Instance.CurrentSettings.SunShaftsChanged += (bool enabled) => Set(enabled);
		Set(Singleton<SettingsService>.Instance.CurrentSettings.SunShafts);
	}
	
	private void Set(bool enabled)
	{
		owner.CurrentState = enabled ? 1 : 0;
	}
	
	public override void act (iGUIElement caller)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.SunShafts = !Singleton<SettingsService>.Instance.CurrentSettings.SunShafts;
	}
}
