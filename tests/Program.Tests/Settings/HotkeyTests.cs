using application.logic;
using UnityEngine;
using Xunit;
using static Program.Tests.Settings.ViewerHost;

namespace Program.Tests.Settings
{
	// Hot keys: a key pressed through the host's input reaches the scene's areas through the GUI root; the
	// area whose hot key it is queues its action with the HotkeysController, which runs it: Return confirms a message
	// box, Escape closes the settings window.
	[Collection("PlayerLoop")]
	public class HotkeyTests
	{
		[Fact]
		public void ReturnConfirmsAMessageBoxAndEscapeClosesTheSettingsWindow()
		{
			using (var start = new Program.Tests.Cloud.CloudStart())
			{
				start.StartViewer();
				var login = Find<ui.screens.LoginScreen>();
				Program.Tests.Cloud.CloudStart.Type(Get<ui.text.TextControl>(login, "login"), "bo@example.org");
				Program.Tests.Cloud.CloudStart.Type(Get<ui.text.TextControl>(login, "password"), "secret");
				Program.Tests.Cloud.CloudStart.ClickAt(Get<ui.common.Element>(login, "loginButton"));
				PlayerLoopHost.Run(10);
				Assert.Equal(ScreensEnum.PROJECTS_GALLERY_SCREEN, FeaturesController.Instance.CurrentState);

				Program.Tests.Cloud.CloudStart.ClickAt(Get<ui.common.ToggleButton>(Find<SuperTopToolbar>(), "preferences"));
				PlayerLoopHost.Run(30);	// the window's opening animation (no input meanwhile)
				Assert.Equal(ScreensEnum.SETTINGS_SCREEN, FeaturesController.Instance.CurrentState);

				Program.Tests.Cloud.CloudStart.Press(KeyCode.F1);
				Assert.Equal(ScreensEnum.SETTINGS_SCREEN, FeaturesController.Instance.CurrentState);

				var current = SettingsService.Instance.CurrentSettings;
				current.MouseSensitivity = 0.9f;
				var navigation = Get<System.Collections.Generic.List<iGUIElementController>>(Find<SettingsScreenAnimation>(), "switchButtons")[1];
				Program.Tests.Cloud.CloudStart.ClickAt(navigation.container);	// the navigation tab
				PlayerLoopHost.Run(10);
				Program.Tests.Cloud.CloudStart.ClickAt(Get<ui.common.Area>(Find<SettingsScreenAnimation>(), "resetButton"));	// the navigation's reset asks for a confirmation
				Assert.Equal(ScreensEnum.MEASSAGE_BOX, FeaturesController.Instance.CurrentState);
				Program.Tests.Cloud.CloudStart.Press(KeyCode.Return);
				Assert.False(Find<MessageBoxWindow>().Visible);
				Assert.Equal(SettingsService.Instance.DefaultSettings.MouseSensitivity, current.MouseSensitivity);
				Assert.Equal(ScreensEnum.SETTINGS_SCREEN, FeaturesController.Instance.CurrentState);

				Program.Tests.Cloud.CloudStart.Press(KeyCode.Escape);
				Assert.Equal(ScreensEnum.PROJECTS_GALLERY_SCREEN, FeaturesController.Instance.CurrentState);
				Assert.True(Find<ui.screens.SettingsWindow>().Minimized);
			}
		}
	}
}
