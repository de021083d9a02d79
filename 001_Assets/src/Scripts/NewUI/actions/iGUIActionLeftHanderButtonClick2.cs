/*
 * Binds a toggle button to the left-hander setting. A click flips it, and LeftHanderChanged
 * updates the button, which is seeded from the current value in Start.
 */
using UnityEngine;
using iGUI;
using aux;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionLeftHanderButtonClick2 : iGUIAction
{
	private iGUIToggleButtonController button;
	
	void Start()
	{
		button = GetComponent<iGUIToggleButtonController>();
		Singleton<SettingsService>.Instance.CurrentSettings.LeftHanderChanged += (bool enabled) => button.CurrentState = enabled ? 1 : 0;
		button.CurrentState = Singleton<SettingsService>.Instance.CurrentSettings.LeftHander ? 1 : 0;
	}
	
	public override void act (iGUIElement caller)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.LeftHander = !Singleton<SettingsService>.Instance.CurrentSettings.LeftHander;
	}
}
