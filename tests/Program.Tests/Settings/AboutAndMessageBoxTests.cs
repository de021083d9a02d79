using application.logic;
using ui.common;
using ui.screens;
using UnityEngine;
using Xunit;
using Program.Tests.Cloud;
using static Program.Tests.Settings.ViewerHost;

namespace Program.Tests.Settings
{
	// The about window and a confirmation message box, from the start, with the mouse at each element.
	[Collection("PlayerLoop")]
	public class AboutAndMessageBoxTests
	{
		[Fact]
		public void TheAboutButtonShowsTheAboutWindowWithTheVersion()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");	// signed in (the login screen takes the clicks before)
				CloudStart.ClickAt(Get<Area>(Find<SuperTopToolbar>(), "about"));

				var about = Find<AboutWindow>();
				Assert.Equal(ScreensEnum.ABOUT_SCREEN, FeaturesController.Instance.CurrentState);
				Assert.False(about.Minimized);
				Assert.Equal("Version 4.0 (build 4021)", about.transform.Find("standalongGroup/version").GetComponent<Element>().Title);
				CloudStart.ClickAt(Get<Element>(about, "closeButton"));
				Assert.Equal(ScreensEnum.PROJECTS_GALLERY_SCREEN, FeaturesController.Instance.CurrentState);
			}
		}

		// The settings' reset button asks for a confirmation: Cancel keeps the navigation settings, OK resets them.
		[Fact]
		public void TheResetConfirmationAnswersTheSettingsWindow()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				CloudStart.ClickAt(Get<ToggleButton>(Find<SuperTopToolbar>(), "preferences"));
				PlayerLoopHost.Run(30);	// the window's opening animation
				var current = SettingsService.Instance.CurrentSettings;
				current.MouseSensitivity = 0.9f;
				var tabs = Find<SettingsScreenAnimation>();
				CloudStart.ClickAt(Get<System.Collections.Generic.List<iGUIElementController>>(tabs, "switchButtons")[1].container);	// the navigation tab
				PlayerLoopHost.Run(10);
				var reset = Get<Area>(tabs, "resetButton");
				var box = Find<MessageBoxWindow>();

				CloudStart.ClickAt(reset);
				Assert.Equal(ScreensEnum.MEASSAGE_BOX, FeaturesController.Instance.CurrentState);
				Assert.True(box.Visible);
				CloudStart.ClickAt(Get<Element>(box, "cancelButton"));
				Assert.False(box.Visible);
				Assert.Equal(ScreensEnum.SETTINGS_SCREEN, FeaturesController.Instance.CurrentState);
				Assert.Equal(0.9f, current.MouseSensitivity);

				CloudStart.ClickAt(reset);
				CloudStart.ClickAt(Get<Element>(box, "okButton"));
				Assert.Equal(SettingsService.Instance.DefaultSettings.MouseSensitivity, current.MouseSensitivity);
				Assert.NotEqual(0.9f, current.MouseSensitivity);
			}
		}
	}
}
