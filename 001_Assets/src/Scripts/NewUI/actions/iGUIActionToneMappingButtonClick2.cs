/*
 * Binds a toggle button to tone mapping by polling. Update copies the setting into the button
 * every frame, and a click flips it.
 */
using UnityEngine;
using iGUI;
using aux;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionToneMappingButtonClick2 : iGUIAction
{
private iGUIToggleButtonController owner;
	
	void Awake()
	{
		owner = GetComponent<iGUIToggleButtonController>();
		if(owner == null)
		{
			DebugConsole.LogError("Invalid owner: {0}", this);
		}
	}
	void Update()
	{
		owner.CurrentState = Singleton<SettingsService>.Instance.CurrentSettings.ToneMapping ? 1 : 0;
	}
	
	public override void act (iGUIElement caller)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.ToneMapping = !Singleton<SettingsService>.Instance.CurrentSettings.ToneMapping;
	}
}
