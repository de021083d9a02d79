/*
 * Binds a toggle button to SSAO. Update copies the setting into the button every frame, a click
 * flips it, and SSAO availability changes make the button passive.
 */
using UnityEngine;
using iGUI;
using aux;

public class iGUIActionSSAOButtonClick2 : iGUIAction
{
private iGUIToggleButtonController owner;
	
	void Awake()
	{
		owner = GetComponent<iGUIToggleButtonController>();
		if(owner == null)
		{
			DebugConsole.LogError("Invalid owner: {0}", this);
		}
		
		Singleton<SettingsService>.Instance.CurrentSettings.SSAOAvailabilityChanged += (bool enabled) => {
			owner.Passive = !enabled;
		};
	}
	void Update()
	{
		owner.CurrentState = Singleton<SettingsService>.Instance.CurrentSettings.SSAO ? 1 : 0;
	}
	
	public override void act (iGUIElement caller)
	{
		Singleton<SettingsService>.Instance.CurrentSettings.SSAO = !Singleton<SettingsService>.Instance.CurrentSettings.SSAO;
	}
}
