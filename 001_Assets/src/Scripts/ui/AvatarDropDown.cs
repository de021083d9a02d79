/*
 * Avatar menu: clicking the avatar toggles the dropdown, and the profile and logout entries close
 * it and raise events that Awake wires to opening the profile screen and changing user.
 */
using UnityEngine;
using System;
using iGUI;
using ui.common;
using ui.text;

public class AvatarDropDown : MonoBehaviour 
{
    [SerializeField]
    private Area avatar;
    [SerializeField]
    private iGUIElement dropDown;
    [SerializeField]
    private Area profile;
    [SerializeField]
    private Area logout;
	
	public event Action onLogout;
	public event Action onGo2Profile;
	
	private void Awake () 
	{
		// Each avatar click flips the dropdown's visibility.
		avatar.clickCallback += 
		     () => { dropDown.enabled = !dropDown.enabled; };
		profile.clickCallback += Go2Profile ;
		logout.clickCallback += ChangeUser;
		// These default handlers are added in Awake, so listeners added later run after them.
		onLogout += services.AccountController.ChangeUser;
		onGo2Profile += () => { aux.Singleton<ui.screens.ProfileScreen>.Instance.Minimized = false; };
	}
	/// <summary>
	/// Hides the dropdown before raising onLogout.
	/// </summary>
	private void ChangeUser()
	{
		dropDown.enabled = false;

		if( onLogout != null )
			onLogout();
	}
	
	private void Go2Profile()
	{
		dropDown.enabled = false;
		if (onGo2Profile != null)
			onGo2Profile();
	}
}
