/*
 * Dialog for editing the proxy settings held in Web.ProxySettings. Show loads the stored values
 * into the switch and the text fields. When the switch is off, OK turns the proxy off and fires
 * finish at once. Otherwise OK writes a new ProxySetting and calls Web.ApplyChangesAndCheck,
 * locking the controls and showing the indicator until OnRequestDone runs. finish fires only on
 * the off path or when the check returns ACTION_COMPLETE; any other result leaves the dialog open
 * with the error message shown.
 */
using System;
using amazon.lib;
using iGUI;
using UnityEngine;
using ui.common;
using ui.proxy;
using static vib.Utils;
using DorviLin;
using ui.text;

public class GUIProxySettings : MonoBehaviour {
	[SerializeField] iGUIContainer container;
	[SerializeField] ToggleButton useProxySettingsButton;
	[SerializeField] ProfileTextField proxyAddress;
	[SerializeField] ProfileTextField port;
	[SerializeField] ProfileTextField login;
	[SerializeField] ProfileTextField password;
	[SerializeField] Element indicator;
	[SerializeField] Element errorMessage;
	[SerializeField] Element okButton;
	public event Action finish = () => { };
	void Awake() {
		okButton.clickCallback += HandleOkCallback;
		useProxySettingsButton.clickCallback += HandleSwitchClick;
		useProxySettingsButton.CurrentStateChanged += HandleSwitchChanged;
		port.text.ShouldChangeValue += HandleShouldChangePortValue;
	}

	/// <summary>
	/// Accepts an empty second argument or one made only of digits. For example, "8080" passes,
	/// while "80a" and "-1" are rejected.
	/// </summary>
	bool HandleShouldChangePortValue(string arg1, string arg2) {
		if(string.IsNullOrEmpty(arg2))
			return true;
		return System.Text.RegularExpressions.Regex.IsMatch(arg2,"^\\d+$");
	}
	
	public void Show () {
		LoadSettings();
		container.enabled = true;
		ToggleIndicatorAndOk(true);
		errorMessage.enabled = false;
	}
	
	public void Hide () {
		container.enabled = false;
		ToggleIndicatorAndOk(true);
	}
	
	/// <summary>
	/// Turning the switch on reloads the fields from the stored settings, which discards unsaved
	/// edits. HandleSwitchChanged enables or disables the fields.
	/// </summary>
	void HandleSwitchClick () {
		useProxySettingsButton.Toggle();
		if (useProxySettingsButton.CurrentState == 1)
			LoadTextFields();
	}
	
	void HandleSwitchChanged (int enableTextFields) {
		ToggleTextFields(enableTextFields == 1);
	}
	
	void ToggleTextFields (bool enableTextFields) {
		proxyAddress.Toggle(enableTextFields);
		port.Toggle(enableTextFields);
		login.Toggle(enableTextFields);
		password.Toggle(enableTextFields);
	}
	
	/// <summary>
	/// Locks the switch and every field and clear button while a check runs, so the values cannot
	/// change during the request. OnRequestDone unlocks them.
	/// </summary>
	void ToggleControlsPassive (bool bReadonly) {
		useProxySettingsButton.Passive = bReadonly;
		proxyAddress.text.readOnly = bReadonly;
		proxyAddress.clear.Passive = bReadonly;
		port.text.readOnly = bReadonly;
		port.clear.Passive = bReadonly;
		login.text.readOnly = bReadonly;
		login.clear.Passive = bReadonly;
		password.text.readOnly = bReadonly;
		password.clear.Passive = bReadonly;
	}
	
	void HandleOkCallback () {
		errorMessage.enabled = false;
		
		// The empty callback means nothing here waits for the uploader to stop before the settings
		// change.
		if(ViewerMaster.instance != null)
			ViewerMaster.instance.RequestUploaderStop(()=>{});
		
		if (useProxySettingsButton.CurrentState == 1) {
			ToggleIndicatorAndOk(false);
			ToggleControlsPassive(true);
			// A value that fails to parse becomes port 0. That covers an empty field and a digit
			// string too large for int, such as "99999999999".
			int port;
			if (!int.TryParse(this.port.text.Value, out port))
				port = 0;
			Web.ProxySettings = new ProxySetting {
				IsOn = useProxySettingsButton.CurrentState == 1,
				host = proxyAddress.text.Value,
				port = port,
				UserName = login.text.Value,
				Password = password.text.Value
			};
			Web.ApplyChangesAndCheck(OnRequestDone);
			
		} else {
			Web.TurnProxyOff();
			finish();
		}
	}
	
	void ToggleIndicatorAndOk (bool okVisible) {
		okButton.enabled = okVisible;
		indicator.enabled = !okVisible;
	}
	
	/// <summary>
	/// Restores the OK button and unlocks the controls whatever the result. Only ACTION_COMPLETE
	/// counts as success.
	/// </summary>
	void OnRequestDone (amazon.lib.Result result) {
		bool requestSucceed = (result == amazon.lib.Result.ACTION_COMPLETE);
		
		ToggleIndicatorAndOk(true);
		ToggleControlsPassive(false);		
		if (requestSucceed)
			finish();
		else
			errorMessage.enabled = true;
	}
	
	void LoadSettings () {
		bool on = Web.ProxySettings.IsOn;
		useProxySettingsButton.CurrentState = on? 1 : 0;
		LoadTextFields();
		ToggleTextFields(on);
	}
	
	/// <summary>
	/// A null host, user name or password is shown as an empty field. The port is always written as
	/// its number, so a stored port of 0 appears as "0".
	/// </summary>
	void LoadTextFields () {
		proxyAddress.text.Value = StringOrEmpty(Web.ProxySettings.host);
		port.text.Value = Web.ProxySettings.port.ToString();
		login.text.Value = StringOrEmpty(Web.ProxySettings.UserName);
		password.text.Value = StringOrEmpty(Web.ProxySettings.Password);
	}
	
	string StringOrEmpty (string str) {
		return (str == null)? string.Empty : str;
	}
}
