using System.Linq;
using application.logic;
using iGUI;
using ui.common;
using ui.screens;
using UnityEngine;
using Xunit;
using static Program.Tests.Settings.ViewerHost;

namespace Program.Tests.Settings
{
	// The app settings: the top toolbar's preferences button opens the settings window; quality, mouse
	// sensitivity, language and units changed there (the mouse at each element) apply and are what the next start
	// reads back; its close closes it, as the about window's closes that window.
	[Collection("PlayerLoop")]
	public class AppSettingsTests
	{
		[Fact]
		public void SettingsChangedInTheWindowApplyAndAreReadBackAtTheNextStart()
		{
			using (var start = new Program.Tests.Cloud.CloudStart())
			{
				start.StartViewer();
				Program.Tests.Cloud.CloudStart.LogIn("bo@example.org", "secret");	// signed in (the login screen takes the clicks before)
				Program.Tests.Cloud.CloudStart.ClickAt(Get<ToggleButton>(Find<SuperTopToolbar>(), "preferences"));
				PlayerLoopHost.Run(30);	// the window's opening animation
				var window = Find<SettingsWindow>();
				Assert.Equal(ScreensEnum.SETTINGS_SCREEN, FeaturesController.Instance.CurrentState);
				Assert.False(window.Minimized);
				Program.Tests.Tools.ObjectInfoTests.Click(new Vector3(100, 300, 0), 1);	// beside the settings: nothing closes
				Assert.Equal(ScreensEnum.SETTINGS_SCREEN, FeaturesController.Instance.CurrentState);

				// quality: a quality button, then the confirmation's OK
				var quality = Get<System.Collections.Generic.List<iGUIToggleButtonController>>(Get<QualityButtonsGroup>(window, "qualitySettings"), "qualityRadioButtons");
				Program.Tests.Cloud.CloudStart.ClickAt(quality[1].area);
				var confirmation = Get<SettingsConfirmationGUI>(window, "confirmationGui");
				Assert.True(confirmation.container.enabled);
				Program.Tests.Cloud.CloudStart.ClickAt(Get<Element>(confirmation, "ok"));
				Assert.False(confirmation.container.enabled);

				// mouse sensitivity: the slider clicked at 0.7 of its length
				var slider = window.transform.Find("settingsContainer/mouseSensitivity").GetComponent<iGUIFloatHorizontalSlider>();
				var place = slider.getAbsoluteRect();
				Program.Tests.Tools.ObjectInfoTests.Click(new Vector3(place.x + 0.7f * place.width, UnityEngine.Screen.height - place.center.y, 0), 1);

				// language and units: each box folded out, an item of its list
				var general = window.GetComponentInChildren<GeneralSettingsControler>();
				foreach (var pick in new[] { new { box = "languagesComboBox", id = (int)settings.SupportedLanguageEnum.German }, new { box = "measureUnitsComboBox", id = (int)settings.UnitsEnum.Millimeters } })
				{
					var box = Get<ExpandableComboBox>(general, pick.box);
					Program.Tests.Cloud.CloudStart.ClickAt(box.ToggleButon);
					Assert.True(box.Expanded);
					Program.Tests.Cloud.CloudStart.ClickAt(box.Items.Find(pick.id).holder);
					Assert.False(box.Expanded);
			}

			var current = SettingsService.Instance.CurrentSettings;
			Assert.Equal(settings.QualityLevel.Fast, current.OverallQuality);
			Assert.Equal(1, QualitySettings.GetQualityLevel());
			Assert.Equal(0.7f, current.MouseSensitivity, 2);
			Assert.Equal(settings.SupportedLanguageEnum.German, current.CurrentLanguage);
			Assert.Equal("Deutsch", LocalizationImpl().currentCulture.NativeName);
			Assert.Equal(settings.UnitsEnum.Millimeters, current.Units);

			// the close closes the window; the about window's closes the about window
			Program.Tests.Cloud.CloudStart.ClickAt(Get<Area>(window, "close"));
			Assert.Equal(ScreensEnum.PROJECTS_GALLERY_SCREEN, FeaturesController.Instance.CurrentState);
			Assert.True(window.Minimized);
			Program.Tests.Cloud.CloudStart.ClickAt(Get<Area>(Find<SuperTopToolbar>(), "about"));
			Assert.Equal(ScreensEnum.ABOUT_SCREEN, FeaturesController.Instance.CurrentState);
			Program.Tests.Tools.ObjectInfoTests.Click(new Vector3(100, 300, 0), 1);	// beside its lines: nothing closes
			Assert.Equal(ScreensEnum.ABOUT_SCREEN, FeaturesController.Instance.CurrentState);
			Program.Tests.Cloud.CloudStart.ClickAt(Get<Element>(Find<AboutWindow>(), "closeButton"));
			Assert.Equal(ScreensEnum.PROJECTS_GALLERY_SCREEN, FeaturesController.Instance.CurrentState);

			start.StartViewer();	// the next start (the session kept)
			current = SettingsService.Instance.CurrentSettings;
			Assert.Equal(settings.QualityLevel.Fast, current.OverallQuality);
			Assert.Equal(0.7f, current.MouseSensitivity, 2);
			Assert.Equal(settings.SupportedLanguageEnum.German, current.CurrentLanguage);
			Assert.Equal(settings.UnitsEnum.Millimeters, current.Units);
			general = Find<SettingsWindow>().GetComponentInChildren<GeneralSettingsControler>();
			Assert.Equal((int)settings.UnitsEnum.Millimeters, Get<ExpandableComboBox>(general, "measureUnitsComboBox").Items.SelectedItemId);
			Assert.Equal(0.7f, Find<SettingsWindow>().transform.Find("settingsContainer/mouseSensitivity").GetComponent<iGUIFloatHorizontalSlider>().value, 2);
			}
		}

		static Daltalia.Localization.LocalizationImpl LocalizationImpl()
		{
			return Daltalia.Localization.LocalizationImpl.Instance;
		}
	}
}
