/*
 * Runs the settings screen: a close area, a toggle that switches the background between opaque and
 * transparent, and a quality picker that hands off to a confirmation panel. Every change of window
 * state goes through the WindowState setter. The setter saves the state in PlayerPrefs and raises
 * OnWindowStateWasChanged, and this window's own handler keeps the toggle and the background
 * animation in step. Start restores the saved state. Switching to or from the confirmation panel
 * raises CameraDisablingNeedWasChanged.
 */
using System;
using UnityEngine;
using aux;
using ui.common;
using ui.common.services;
using application.logic;

namespace ui.screens
{	
	public sealed class SettingsWindow : ui.common.Screen
	{
		#region New Settings Window

		public event Action<SettingsWindow.WindowStateEnum> OnWindowStateWasChanged;
		public event Action<bool> CameraDisablingNeedWasChanged;

		public enum WindowStateEnum
		{
			None = -1,
			Opaque,
			Transparent,
			Closed
		}

		const string SettingsWindowTransparencyKey = "SettingsWindowTransparencyKey";
			
		[SerializeField]
		private ui.common.Area close;
		[SerializeField]
		private ui.common.ToggleButton transparency;
		[SerializeField]
		private ui.common.TransparencyAnimation backgroundTransparencyAnimation;
		[SerializeField]
		private QualityButtonsGroup qualitySettings;
		[SerializeField]
		private iGUI.iGUIElement settingsContainer;
		[SerializeField]
		private SettingsConfirmationGUI confirmationGui;		

		private SettingsWindow.WindowStateEnum _windowState;
			
		public WindowStateEnum WindowState
		{
			get { return _windowState; }
			set 
			{
				// Setting the current value again neither writes PlayerPrefs nor raises the event.
				if (_windowState == value)
					return;
					
				_windowState = value;
				PlayerPrefs.SetInt(SettingsWindowTransparencyKey, (int)_windowState);

				if (OnWindowStateWasChanged != null)
					OnWindowStateWasChanged(_windowState);
			}
		}
		
		
		protected override void Awake ()
		{	
			base.Awake ();

			close.clickCallback += Close;
			// Any state other than Opaque, such as Closed, flips to Opaque.
			transparency.clickCallback += () => WindowState = (WindowState == WindowStateEnum.Opaque? WindowStateEnum.Transparent : WindowStateEnum.Opaque);
			confirmationGui.finished += () => toggleViews(false);			
			qualitySettings.confirmQualityChange += (settings.QualityLevel q) => {	toggleViews(true);
																					confirmationGui.HandleConfirmQualityChange(q);	};
			OnWindowStateWasChanged += OnWindowStateWasChangedHandler;				
		}
		
		protected override void Start ()
		{
			base.Start ();

			// The field starts at Opaque (value 0), so the setter skips a stored Opaque and raises
			// nothing. The direct handler call below syncs the toggle and the background in every
			// case.
			WindowState = (WindowStateEnum)PlayerPrefs.GetInt (SettingsWindowTransparencyKey, (int)WindowStateEnum.Opaque);			
			OnWindowStateWasChangedHandler(WindowState);
		}
		
		protected override void ProcessStateChanging (ScreensEnum from, ScreensEnum to)
		{
			// Opening a message or modal box over this screen leaves its minimized state
			// unchanged.
			if( to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MODAL_SCREEN )
				return;
						
			Minimized = to != ScreensEnum.SETTINGS_SCREEN;

			RefreshTransparencyBtn ();
		}
		
		
		
		
		private void Close()
		{
			Singleton<FeaturesController>.Instance.RevertState();			
		}

		private void toggleViews( bool confirmation)
		{						
			Singleton<SuperTopToolbar>.Instance.forceHide = confirmation;

			settingsContainer.enabled = !confirmation;
			confirmationGui.container.enabled = confirmation;

			// True while the confirmation panel is shown or the background is transparent. It is
			// raised on every call, even when the value has not changed.
			var canCamera = !settingsContainer.enabled || backgroundTransparencyAnimation.Transparent;

			if (CameraDisablingNeedWasChanged != null)
				CameraDisablingNeedWasChanged(canCamera);
		}

		private void OnWindowStateWasChangedHandler(WindowStateEnum state)
		{			
			transparency.CurrentState = (int) state;
			backgroundTransparencyAnimation.Transparent = state == WindowStateEnum.Transparent;
		}

		private void RefreshTransparencyBtn ()
		{
			// Without a SceneBuilder2 instance the toggle is disabled and the window is forced to
			// Opaque, which the setter also saves.
			transparency.setEnabled(SceneBuilder2.Instance != null);
			if (SceneBuilder2.Instance == null)
				WindowState = WindowStateEnum.Opaque;
		}
		#endregion
	}
}
