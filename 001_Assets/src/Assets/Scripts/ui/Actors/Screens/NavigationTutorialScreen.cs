/*
 * Navigation tutorial screen that plays a short video for the current navigation mode. It lets the
 * user switch modes, toggle showing the tutorial on startup, and leave for the scene. Settings
 * drive the UI: the toggle and radio group follow settings change events, and the chosen mode
 * decides which video and preview to load. The play/pause toggle mirrors the movie's play, pause
 * and stop events, and minimizing the screen stops playback while restoring it refreshes the
 * movie.
 */
using aux;
using device;
using UnityEngine;
using application.logic;
using settings;
using ui.common;
using ui.dialog;

namespace ui.screens
{
    public class NavigationTutorialScreen : TutorialScreen
    {
        private const string videoTutorialUrl = "https://cdn.example/vimstatic/help/Tutorials/{0}/{1}.tutorial{2}";
        private const string tutorialPreviewUrl = "https://cdn.example/vimstatic/help/Tutorials/{0}/{1}.tutorial.preview{2}";

        [SerializeField]
        private Element titleElement;

        [SerializeField]
        private ToggleButton showOnStartupButton;

        [SerializeField]
        private Area getStartedButton;

        [SerializeField]
        private MovieElement movieCanvas;

        [SerializeField]
        private ToggleButton playPauseElement;

        [SerializeField]
        private Area centerContainer;

        [SerializeField]
        private Area navigationModePanel;

        [SerializeField]
        private RadioGroup navigationModeRadioGroup;

        private void ChangeVideoUrl(NavigationModeEnum mode)
        {
            // Touch platforms get the .touch video variant as mp4, and others get ogg. The three
            // format arguments are the help version, the video name and the file extension.
            var platform = TouchInput.TouchablePlatform ? ".touch" : string.Empty;
            // The mode name is lowercased, giving navigation.<mode> or navigation.<mode>.touch.
            var videoName = string.Format("navigation.{0}{1}", mode.ToString().ToLower(), platform);
            var videoFormat = TouchInput.TouchablePlatform ? ".mp4" : ".ogg";
            var imageFormat = ".jpg";

            movieCanvas.PreviewUrl = string.Format(tutorialPreviewUrl, aux.UserText.helpVersion, videoName, imageFormat);
            movieCanvas.MovieUrl = string.Format(videoTutorialUrl, aux.UserText.helpVersion, videoName, videoFormat);
        }

        protected override void Start()
        {
            base.Start ();
            titleElement.Title = TouchInput.TouchablePlatform ? aux.UserText.NavigationTutorialForTabletsTitle : aux.UserText.NavigationTutorialTitle;

            Singleton<SettingsService>.Instance.CurrentSettings.OnChangedTutorialShowOnStartup += OnChangedTutorialShowOnStartupHandler;
            // Called once by hand so the toggle shows the current setting before any change event
            // arrives.
            OnChangedTutorialShowOnStartupHandler(Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup);

            getStartedButton.clickCallback += () => {
                Singleton<SceneScreen>.Instance.OpenWithIssueTracker();
                Singleton<IssueTrackerScreen>.Instance.FireSelectedIssueChanged();
            };

            // The toggle only flips the stored setting. The button's look is updated by the
            // settings change event, not here.
            showOnStartupButton.clickCallback += () => 
                Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup = !Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup;

            movieCanvas.OnMoviewChanged += () => playPauseElement.CurrentState = (int)MultistateButton.StatesEnum.Normal;
            movieCanvas.OnPlayed += () => {
                playPauseElement.CurrentState = (int)MultistateButton.StatesEnum.Pushed;
                // The play/pause button is usable only after a movie has played, and it is
                // disabled again on stop.
                playPauseElement.enabled = true;
            };
            movieCanvas.OnStopped += () => {
                playPauseElement.CurrentState = (int)MultistateButton.StatesEnum.Normal;
                playPauseElement.enabled = false;
            };
            movieCanvas.OnPaused += () => playPauseElement.CurrentState = (int) MultistateButton.StatesEnum.Normal;

            playPauseElement.clickCallback += movieCanvas.Play;

            // A cleared selection stores NavigationModeEnum.None. Otherwise the item id is cast to
            // the mode.
            navigationModeRadioGroup.OnSelectedItemChanged += item => Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode = item != null ? (NavigationModeEnum)item.Id : NavigationModeEnum.None;

            Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += OnNavigationModeChangedHandler;
            // The initial sync passes None as the previous mode, which selects the current mode
            // and loads its video.
            OnNavigationModeChangedHandler(NavigationModeEnum.None, Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode);

            // Touch platforms hide the mode panel and the play button, and raise the center
            // content by the panel's height.
            if(TouchInput.TouchablePlatform){
                navigationModePanel.setEnabled(false);
                playPauseElement.setEnabled(false);
                centerContainer.margin.top -= (int) navigationModePanel.rect.height;
            }
        }

        void OnNavigationModeChangedHandler(NavigationModeEnum from, NavigationModeEnum to)
        {
            // Keeps the radio group and the video in step with the setting, whatever changed it.
            navigationModeRadioGroup.SelectedItemId = (int)to;
            ChangeVideoUrl(to);
        }

        protected override void OnVisibleHasBeenChanged (bool minimized){
            if(minimized){
                movieCanvas.Stop();
            }else{
                movieCanvas.Refresh();
            }
        }

        private void OnChangedTutorialShowOnStartupHandler(bool value){
            // Pushed means the tutorial is shown on startup.
            showOnStartupButton.CurrentState = value ? (int)MultistateButton.StatesEnum.Pushed: (int)MultistateButton.StatesEnum.Normal;
        }
    }
}
