/*
 * Binds the general settings controls to SettingsService both ways: each control writes its
 * setting, and each setting's change event updates the control, with the handler called once at
 * Start to show the current value. It covers tutorial-on-startup, language, measurement units and
 * the working folder. Language items get localized titles at Start, and the working folder is
 * copied silently from the global config each time the settings screen is entered, so only user
 * picks reach ProjectOpener.
 */
using app.logic;
using application.logic;
using ui.common;
using UnityEngine;
using Daltalia.Localization;
using System;
using Action = System.Action;

namespace ui.screens
{
    public sealed class GeneralSettingsControler : MonoBehaviour
    {
        [UnfoldInInspectorAttribute]
        [SerializeField]
        ToggleButton showTutorialOnStartUpElement = null;

        [UnfoldInInspectorAttribute]
        [SerializeField]
        BrowseFolderController workinFolderController;

        [UnfoldInInspectorAttribute]
        [SerializeField]
        ExpandableComboBox languagesComboBox;

        [UnfoldInInspectorAttribute]
        [SerializeField]
        ExpandableComboBox measureUnitsComboBox;

        private void Start()
        {            
            InitializeLanguageComboBox();            

            showTutorialOnStartUpElement.clickCallback += ShowTutorialOnStartUpElementClickHandler;

            languagesComboBox.Items.OnSelectedItemChanged += ChangeLanguageHandler;
            SettingsService.Instance.CurrentSettings.OnCurrentLanguageWasChanged += OnCurrentLanguageWasChangedHandler;
            OnCurrentLanguageWasChangedHandler(SettingsService.Instance.CurrentSettings.CurrentLanguage);

            SettingsService.Instance.CurrentSettings.OnChangedTutorialShowOnStartup += OnChangedTutorialShowOnStartupHandler;
            OnChangedTutorialShowOnStartupHandler(SettingsService.Instance.CurrentSettings.DoesTutorialShowOnStartup);

            measureUnitsComboBox.Items.OnSelectedItemChanged += delegate(RadioGroupItem item)
            {
                // Item ids are the enum values cast to int, so the combo box items must be set up
                // that way.
                SettingsService.Instance.CurrentSettings.Units = (settings.UnitsEnum)item.Id;
            };
            SettingsService.Instance.CurrentSettings.UnitsChanged += OnMeasureUnitsWasChangedHandler;
            OnMeasureUnitsWasChangedHandler(SettingsService.Instance.CurrentSettings.Units);

            workinFolderController.OnPathWasChanged += ChangeWorkingFolder;
            FeaturesController.Instance.CurrentStateChanged += delegate(ScreensEnum from, ScreensEnum to)
            {
                if(to == ScreensEnum.SETTINGS_SCREEN)
                    workinFolderController.PathSilent = vib.Utils.GlobalConfig.WorkingFolder;
            };
        }

        private void ChangeWorkingFolder()
        {
            // Path here is the user's choice, already checked by BrowseFolderController to be an
            // existing folder.
            ProjectOpener.Instance.ChangeWorkingFolder(workinFolderController.Path);
        }

        private void InitializeLanguageComboBox()
        {
            var allValues = Enum.GetValues(typeof(settings.SupportedLanguageEnum));
            
            foreach (settings.SupportedLanguageEnum val in allValues)
            {
                // None is never given a title.
                if (val == settings.SupportedLanguageEnum.None)
                    continue;

                var lang = LocalizationImpl.Instance.Language(val.ToString());
                
                // Languages the localizer does not know keep their existing item title.
                if (lang == null)
                    continue;

                // Items are looked up by the enum's int value, the same id SelectedItemId uses.
                var item = languagesComboBox.Items.Find((int)val);
                if (item == null)
                {
                    Debug.LogWarning("Can't find item for id: " + val);
                    continue;
                }

                item.Title = lang.name;
            }
        }

        void OnMeasureUnitsWasChangedHandler(settings.UnitsEnum value)
        {
            measureUnitsComboBox.Items.SelectedItemId = (int)value;
        }

        void OnCurrentLanguageWasChangedHandler(settings.SupportedLanguageEnum value)
        {
            languagesComboBox.Items.SelectedItemId = (int)value;
        }

        private void ChangeLanguageHandler(RadioGroupItem radioGroupItem)
        {
            // A null selection falls back to English.
            SettingsService.Instance.CurrentSettings.CurrentLanguage = radioGroupItem != null ? (settings.SupportedLanguageEnum)radioGroupItem.Id : settings.SupportedLanguageEnum.English;
        }

        void ShowTutorialOnStartUpElementClickHandler()
        {
            // Flips the stored flag; the button's look follows through
            // OnChangedTutorialShowOnStartupHandler rather than its own click.
            SettingsService.Instance.CurrentSettings.DoesTutorialShowOnStartup = !SettingsService.Instance.CurrentSettings.DoesTutorialShowOnStartup;
        }

        void OnChangedTutorialShowOnStartupHandler(bool value)
        {
            // State 1 means shown, 0 hidden.
            showTutorialOnStartUpElement.CurrentState = value ? 1 : 0;
        }
    }
}
