/*
 * Binds a toggle button to one axis of mouse inversion, chosen by the Vertical flag. A click flips
 * that axis in SettingsService, and the matching change event updates the button.
 */
using System;
using UnityEngine;
using iGUI;
using aux;

[RequireComponent(typeof(iGUIToggleButtonController))]
public class iGUIActionInvertmouseButtonClick2 : iGUIAction
{
	public bool Vertical = false;
	private iGUIToggleButtonController button;
	
	void Start()
	{
		button = GetComponent<iGUIToggleButtonController>();
		Action<bool> action = (bool enabled) => button.CurrentState = enabled ? 1 : 0;
		// The event to follow is picked once here, so Vertical must be set before Start. Changing
		// it later redirects clicks and InvertionEnabled but not the subscription.
		if(Vertical)
		{
			Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionVerticalChanged += action;
		}
		else
		{
			Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionHorizontalChanged += action;
		}
		button.CurrentState = InvertionEnabled ? 1 : 0;
	}
	
	public override void act (iGUIElement caller)
	{
		if(Vertical)
		{
			Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionVertical = !Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionVertical;
		}
		else
		{
			Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionHorizontal = !Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionHorizontal;
		}
	}
	
	/// <summary>
	/// Reads whichever axis Vertical selects; it is used only to seed the button in Start.
	/// </summary>
	private bool InvertionEnabled
	{
		get
		{
			return Vertical ? Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionVertical :
				Singleton<SettingsService>.Instance.CurrentSettings.MouseInvertionHorizontal;
		}
	}
}
