/*
 * Screen that asks the user to pick a navigation mode before entering 3D. Selections go straight
 * into settings, and the radio group follows the setting. Next turns off the prompt and runs a
 * one-shot completion callback.
 */
using System;
using application.logic;
using device;
using settings;
using ui.common;
using Screen = ui.common.Screen;
using UnityEngine;

namespace ui.screens
{
    public class SelectNavigationModeScreen : Screen
    {
        [SerializeField]
        private ui.common.Area nextButton;

        [SerializeField]
        private RadioGroup navigationModeRadioGroup;

        [SerializeField]
        private ui.common.Area navigationTutorialLinkElement;

        public Action onFinish;

        string NavigationTutorialUrl
        {
            get { return "https://evvirel.com/support/tutorials/navigation"; }
        }

        protected override void Awake()
        {
            base.Awake();

            nextButton.clickCallback += () => 
            { 
                aux.Singleton<SettingsService>.Instance.CurrentSettings.ShowNavigationModeOn3D = false;
                if(onFinish != null) 
                {
                    onFinish();
                    // The callback is cleared after the call, so a second click does nothing until
                    // a new callback is assigned.
                    onFinish = null;
                }
            };

            navigationModeRadioGroup.OnItemClicked += item => aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode = item != null ? (NavigationModeEnum)item.Id : NavigationModeEnum.None;
            // Opens the navigation tutorial page with Application.OpenURL.
            navigationTutorialLinkElement.clickCallback += ()=>Application.OpenURL(NavigationTutorialUrl);
            aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += (from, to) => Refresh();
            // Restoring the screen resyncs the radio group with the stored mode.
            OriginalStateChanged += minimized => 
            {
                if(!minimized)
                    Refresh ();
            };
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Transitions to message or modal boxes leave this screen's state unchanged.
            if(to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;

            // The transition is animated only when coming from the scene screen. The screen is
            // minimized for every target except itself.
            AnimationType = (from == ScreensEnum.SCENE_SCREEN ? AnimationEnum.Animated : AnimationEnum.Immedeately);
            Minimized = to != ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN;
        }

        private void Refresh(){
            navigationModeRadioGroup.SelectedItemId = (int)aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode;
        }
    }
}
