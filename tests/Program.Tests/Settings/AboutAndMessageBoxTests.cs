using application.logic;
using ui.common;
using ui.screens;
using UnityEngine;
using Xunit;
using static Program.Tests.Settings.ViewerHost;

namespace Program.Tests.Settings
{
	// The about window and a confirmation message box (job 33), from the start.
	[Collection("PlayerLoop")]
	public class AboutAndMessageBoxTests
	{
		[Fact]
		public void TheAboutButtonShowsTheAboutWindowWithTheVersion()
		{
			Start(NewDataFolder());

			Get<Area>(Find<SuperTopToolbar>(), "about").FireOnClick();
			PlayerLoopHost.Run(2);

			var about = Find<AboutWindow>();
			Assert.Equal(ScreensEnum.ABOUT_SCREEN, FeaturesController.Instance.CurrentState);
			Assert.False(about.Minimized);
			Assert.Equal("Version 4.0 (build 4021)", about.transform.Find("standalongGroup/version").GetComponent<Element>().Title);
			Quit();
		}

		// The settings' reset button asks for a confirmation: Cancel keeps the navigation settings, OK resets them.
		[Fact]
		public void TheResetConfirmationAnswersTheSettingsWindow()
		{
			Start(NewDataFolder());
			Get<ToggleButton>(Find<SuperTopToolbar>(), "preferences").FireOnClick();
			var current = SettingsService.Instance.CurrentSettings;
			current.MouseSensitivity = 0.9f;
			var tabs = Find<SettingsScreenAnimation>();
			var navigation = Get<System.Collections.Generic.List<iGUIElementController>>(tabs, "switchButtons")[1];
			navigation.clickCallback(navigation.container);
			PlayerLoopHost.Run(10);
			var reset = Get<Area>(tabs, "resetButton");
			var box = Find<MessageBoxWindow>();

			reset.FireOnClick();
			Assert.Equal(ScreensEnum.MEASSAGE_BOX, FeaturesController.Instance.CurrentState);
			Assert.True(box.Visible);
			Get<Element>(box, "cancelButton").FireOnClick();
			Assert.False(box.Visible);
			Assert.Equal(ScreensEnum.SETTINGS_SCREEN, FeaturesController.Instance.CurrentState);
			Assert.Equal(0.9f, current.MouseSensitivity);

			reset.FireOnClick();
			Get<Element>(box, "okButton").FireOnClick();
			Assert.Equal(SettingsService.Instance.DefaultSettings.MouseSensitivity, current.MouseSensitivity);
			Assert.NotEqual(0.9f, current.MouseSensitivity);
			Quit();
		}
	}
}
