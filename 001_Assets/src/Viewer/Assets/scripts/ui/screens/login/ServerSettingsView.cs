/*
 * Panel for entering and checking the server URL. Clicking apply or pressing Enter starts Verify.
 * Verify disables the apply button, waits 0.1 seconds and calls Web.CheckServerUrl. Apply then
 * re-enables the button and either stores the URL in the current settings and hides the panel, or
 * shows a formatted error. While the apply button is disabled, the indicator is shown and the URL
 * field is blocked; enabling the button reverses both.
 */
using System;
using amazon.lib;
using aux;
using common;
using UnityEngine;
using ui.text;

namespace ui.screens.login {
	[RequireComponent(typeof(iGUI.iGUIElement))]
	public sealed class ServerSettingsView : MonoBehaviour {
		public event Action<bool> VisibleChanged;

		[SerializeField]	TextControl serverUrl;
		[SerializeField]	ui.common.Element indicator;
		[SerializeField]	ui.common.Element errorMessage;
		[SerializeField]	ui.common.Element applyButton;
		[SerializeField]	ui.common.Element closeButton;
		
		[SerializeField]  public ui.common.Element proxyButton;        

		
		iGUI.iGUIElement holder;

		void Awake() {
			holder = GetComponent<iGUI.iGUIElement>();
			closeButton.clickCallback += () => {Visible = false;};
			applyButton.clickCallback += Check;
			serverUrl.enterKeyCallback += element => {Check();};
			proxyButton.clickCallback += Singleton<GUIProxySettings>.Instance.Show;
			Singleton<GUIProxySettings>.Instance.finish += Singleton<GUIProxySettings>.Instance.Hide;
		
			// Each time the panel is shown, it clears the error, reloads the stored URL, and
			// allows closing only when a URL is already stored.
			holder.enableCallback += e => {
				errorMessage.Title = string.Empty;
				applyButton.setEnabled(true);
				serverUrl.Title = Singleton<SettingsService>.Instance.CurrentSettings.ServerUrl;
				closeButton.setEnabled(!string.IsNullOrEmpty(serverUrl.Title));
			};
			
			applyButton.enableCallback += e => {
				indicator.setEnabled(false);
				serverUrl.Blocked = false;
			};
			
			applyButton.disableCallback += e => {
				indicator.setEnabled(true);
				errorMessage.Title = string.Empty;
				serverUrl.Blocked = true;
			};
			
			Singleton<SettingsService>.Instance.CurrentSettings.ServerUrlChanged += url => {closeButton.setEnabled(!string.IsNullOrEmpty(url));};
			errorMessage.TitleChanged += title => {
				bool needShow = !string.IsNullOrEmpty(title);
				errorMessage.setEnabled(needShow);
			};
		}

		/// <summary>
		/// Assigning the current state does nothing, so VisibleChanged fires only on a real change.
		/// </summary>
		public bool Visible {
			get { return holder.enabled; }
			set {
				if(holder.enabled == value)
					return;
				holder.setEnabled(value);
				if(VisibleChanged != null)
					VisibleChanged(value);
			}
		}

		void Check() {
			var url = serverUrl.Title;
			var proc = Verify(url);
			StartCoroutine(proc);
		}

		System.Collections.IEnumerator Verify(string url) {
			applyButton.setEnabled(false);
			float delay = 0.1f;
			yield return new WaitForSeconds(delay);
			Web.CheckServerUrl(url, Apply, 10000, false);
		}
		
		void Apply(bool result, string url) {
			applyButton.setEnabled(true);
			Debug.Log("url '" + url + "' is valid:" + result);
			// Reads the field text again instead of using the url argument. Both the stored value
			// and the error message use the current field text.
			url = serverUrl.Title;
			errorMessage.Title = result ? string.Empty : string.Format(UserText.WrongCloudServer,url);
			if( result) {
				Singleton<SettingsService>.Instance.CurrentSettings.ServerUrl = url;
				Visible = false;
			} 
		}
	}
}
