using application.logic;
using UnityEngine;
using Xunit;
using static Program.Tests.Settings.ViewerHost;

namespace Program.Tests.Settings
{
	// Hot keys (job 33): a key pressed through the host's input reaches the scene's areas through the GUI root; the
	// area whose hot key it is queues its action with the HotkeysController, which runs it: Escape closes the
	// settings window.
	[Collection("PlayerLoop")]
	public class HotkeyTests
	{
		static void Press(KeyCode key)
		{
			Input.HostPress(key);
			PlayerLoopHost.QueueEvent(new Event { type = EventType.KeyDown, keyCode = key });
			PlayerLoopHost.Run(1);
			Input.HostRelease(key);
			PlayerLoopHost.Run(1);
		}

		[Fact]
		public void EscapeClosesTheSettingsWindow()
		{
			using (var start = new Program.Tests.Cloud.CloudStart())
			{
				start.StartViewer();
				var login = Find<ui.screens.LoginScreen>();
				Get<ui.text.TextControl>(login, "login").Value = "bo@example.org";
				Get<ui.text.TextControl>(login, "password").Value = "secret";
				Get<ui.common.Element>(login, "loginButton").FireOnClick();
				PlayerLoopHost.Run(10);
				Assert.Equal(ScreensEnum.PROJECTS_GALLERY_SCREEN, FeaturesController.Instance.CurrentState);

				Get<ui.common.ToggleButton>(Find<SuperTopToolbar>(), "preferences").FireOnClick();
				PlayerLoopHost.Run(30);	// the window's opening animation (no input meanwhile)
				Assert.Equal(ScreensEnum.SETTINGS_SCREEN, FeaturesController.Instance.CurrentState);

				Press(KeyCode.F1);
				Assert.Equal(ScreensEnum.SETTINGS_SCREEN, FeaturesController.Instance.CurrentState);

				Press(KeyCode.Escape);
				Assert.Equal(ScreensEnum.PROJECTS_GALLERY_SCREEN, FeaturesController.Instance.CurrentState);
				Assert.True(Find<ui.screens.SettingsWindow>().Minimized);
			}
		}
	}
}
