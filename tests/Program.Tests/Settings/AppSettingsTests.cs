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
	// The app settings (job 31): the top toolbar's preferences button opens the settings window; quality, mouse
	// sensitivity, language and units changed there apply and are what the next start reads back.
	[Collection("PlayerLoop")]
	public class AppSettingsTests
	{
		[Fact]
		public void SettingsChangedInTheWindowApplyAndAreReadBackAtTheNextStart()
		{
			var data = NewDataFolder();
			Start(data);

			Get<ToggleButton>(Find<SuperTopToolbar>(), "preferences").FireOnClick();
			PlayerLoopHost.Run(2);
			var window = Find<SettingsWindow>();
			Assert.Equal(ScreensEnum.SETTINGS_SCREEN, FeaturesController.Instance.CurrentState);
			Assert.False(window.Minimized);

			// quality: a quality button, then the confirmation's OK
			var quality = Get<System.Collections.Generic.List<iGUIToggleButtonController>>(Get<QualityButtonsGroup>(window, "qualitySettings"), "qualityRadioButtons");
			quality[1].area.clickCallback(quality[1].area);
			var confirmation = Get<SettingsConfirmationGUI>(window, "confirmationGui");
			Assert.True(confirmation.container.enabled);
			Get<Element>(confirmation, "ok").FireOnClick();
			Assert.False(confirmation.container.enabled);

			// mouse sensitivity: the slider dragged to 0.7
			var slider = window.transform.Find("settingsContainer/mouseSensitivity").GetComponent<iGUIFloatHorizontalSlider>();
			slider.setValue(0.7f);
			slider.executeEvent("DragEnd");

			// language and units: an item of each combo box
			var general = window.GetComponentInChildren<GeneralSettingsControler>();
			Get<ExpandableComboBox>(general, "languagesComboBox").Items.Find((int)settings.SupportedLanguageEnum.German).holder.FireOnClick();
			Get<ExpandableComboBox>(general, "measureUnitsComboBox").Items.Find((int)settings.UnitsEnum.Millimeters).holder.FireOnClick();
			PlayerLoopHost.Run(2);

			var current = SettingsService.Instance.CurrentSettings;
			Assert.Equal(settings.QualityLevel.Fast, current.OverallQuality);
			Assert.Equal(1, QualitySettings.GetQualityLevel());
			Assert.Equal(0.7f, current.MouseSensitivity);
			Assert.Equal(settings.SupportedLanguageEnum.German, current.CurrentLanguage);
			Assert.Equal("Deutsch", LocalizationImpl().currentCulture.NativeName);
			Assert.Equal(settings.UnitsEnum.Millimeters, current.Units);
			Quit();

			Start(data);
			current = SettingsService.Instance.CurrentSettings;
			Assert.Equal(settings.QualityLevel.Fast, current.OverallQuality);
			Assert.Equal(0.7f, current.MouseSensitivity);
			Assert.Equal(settings.SupportedLanguageEnum.German, current.CurrentLanguage);
			Assert.Equal(settings.UnitsEnum.Millimeters, current.Units);
			general = Find<SettingsWindow>().GetComponentInChildren<GeneralSettingsControler>();
			Assert.Equal((int)settings.UnitsEnum.Millimeters, Get<ExpandableComboBox>(general, "measureUnitsComboBox").Items.SelectedItemId);
			Assert.Equal(0.7f, Find<SettingsWindow>().transform.Find("settingsContainer/mouseSensitivity").GetComponent<iGUIFloatHorizontalSlider>().value);
			Quit();
		}

		static Daltalia.Localization.LocalizationImpl LocalizationImpl()
		{
			return Daltalia.Localization.LocalizationImpl.Instance;
		}
	}
}
