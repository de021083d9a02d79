/*
 * Shows one recorded track full-screen with playback controls and acts as the player that
 * TrackingPresenter drives. Setting VisualizedModelId switches the application into the full-view
 * state. When the show animation ends, Refresh saves the scene camera once, loads the track, moves
 * the camera to the track's first frame and updates navigation and timers. Play requests go
 * through SetPlay, which first loads frames asynchronously if needed and then raises OnPlay or
 * OnPause. The Done, Gallery and scene buttons all call Restore, which pauses playback and puts
 * the saved camera back before the state changes.
 */
using anim;
using aux;
using FileSystem;
using iGUI;
using System;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
    public sealed class VideoTrackFullViewScreen : ui.common.Screen, TrackingViewPlayer
    {
        #region Settings and state fields

        [SerializeField] private iGUI.iGUIElement container = null;
        /// <summary>
        /// Hidden while playing; during playback a click on clickArea shows or hides it.
        /// </summary>
        [SerializeField] private iGUI.iGUIElement containerToDisableOnPlay = null;
        [SerializeField] private ui.common.Area clickArea = null;
        [SerializeField] private iGUI.iGUILabel playbackTimer = null;
        [SerializeField] private iGUI.iGUILabel remainTimer = null;
        [SerializeField] private ui.common.Element labelTitle = null;
        [SerializeField] private ui.common.Element bigPlayButton = null;
        [SerializeField] private ui.common.ToggleButton smallPlayPauseButton = null;
        [SerializeField] private ui.common.Element doneButton = null;
        [SerializeField] private ui.common.Element exportButton = null;
        [SerializeField] private ui.common.Element deleteButton = null;
        [SerializeField] public ui.common.Element galleryButton = null;
        [SerializeField] private iGUIElementController sliderStyle = null;
        [SerializeField] private iGUIFloatHorizontalSlider slider = null;
        [SerializeField] public ui.common.Element nextButton = null;
        [SerializeField] public ui.common.Element previousButton = null;
        [SerializeField] private ui.common.Element progress = null;
        [SerializeField] private ui.common.Element returnToScene = null;

        private bool isPlaying;

        /// <summary>
        /// Set by SaveCamera and cleared by Restore. Moving between tracks therefore keeps the
        /// camera from before the screen opened instead of saving a track's first-frame pose.
        /// </summary>
        private bool haveSavedCameraPos;
        private Vector3 cameraPos;
        private Vector3 cameraUp;
        private Vector3 cameraForward;
        private float cameraFOV;

        public event Action<bool> toggleNextPrevButtonsActive;

        #endregion

        /// <summary>
        /// Looked up through the gallery screen singleton on every access.
        /// </summary>
        private GalleryScrollView Controller
        {
            get { return aux.Singleton<VideoTracksScreen>.Instance.Controller; }
        }

        vib.Project.Track currentTrack;

        #region Notifies

        /// <summary>
        /// Each event starts with an empty handler, so it can be raised without a null check.
        /// </summary>
        public event System.Action OnClose = () => { };
        public event System.Action OnPlay = () => { };
        public event System.Action OnStop = () => { };
        public event System.Action OnPause = () => { };
        public event System.Action<float> OnRewind = a => { };

        #endregion

        private string _visualizedModelId;

        public string VisualizedModelId
        {
            get { return _visualizedModelId; }
            set
            {
                var oldId = _visualizedModelId;
                _visualizedModelId = value;

                // A non-empty id enters the full-view state, and clearing a previously set id
                // reverts it. Any change of id also makes the next play of the new track count
                // again in statistics.
                if (!string.IsNullOrEmpty(_visualizedModelId))
                {
                    aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.TRACK_FULLVIEW_SCREEN;
                }
                else if (!string.IsNullOrEmpty(oldId))
                {
                    aux.Singleton<application.logic.FeaturesController>.Instance.RevertState();
                }

                if (oldId != _visualizedModelId)
                {
                    IsCurrentTrackConsidered = false; // reconsider my next 'play'
                }
            }
        }

        /// <summary>
        /// Whether the play statistic has already been recorded for the current id.
        /// </summary>
        private bool IsCurrentTrackConsidered { get; set; }

        /// <summary>
        /// Called when the show or hide animation ends: opening refreshes, and minimizing pauses
        /// and releases content.
        /// </summary>
        private void OnAnimationFinished(bool minimized)
        {
            if (!minimized)
                Refresh();
            else
                ReleaseContent();
        }

        public void Refresh()
        {
            // Only the first Refresh after Restore saves the camera. Later refreshes come from
            // next/previous and would otherwise capture a track's camera.
            if (!haveSavedCameraPos)
            {
                SaveCamera();
            }
            ReleaseContent();

            InitMovie(VisualizedModelId);

            // PlaybackTime must be zeroed before RemainTime is set, because the RemainTime setter
            // sizes the slider from playbackTime plus the remainder. E.g. a DurationMS of 12345
            // gives RemainTime 12 and a slider maximum of 12.
            PlaybackTime = 0;
            if (currentTrack != null)
            {
                RemainTime = (int)(0.001 * currentTrack.body.DurationMS);
            }

            bigPlayButton.setEnabled(true);

            // E.g. index 0 of 5 filtered items makes previous passive, leaves next active and
            // formats 1 of 5. An id that is not found gives index -1, so previous is passive and
            // the count shows 0.
            var index = Controller.Index(VisualizedModelId);
            previousButton.Passive = index <= 0;
            nextButton.Passive = index >= Controller.NumberOfFilterPassedElements - 1;

            var format = Controller.WasFilterApplied ? UserText.NumberOfFilteredItems : UserText.NumberOf;
            var number = string.Format(format, index + 1, Controller.NumberOfFilterPassedElements);

            labelTitle.Title = VisualizedModelId + " - " + number;
            deleteButton.Blocked = !ProjectOpener.Instance.IsProjectEditable;

            container.refreshRect();

            // An id that is set but missing from the filtered list makes the gallery rebuild.
            if (!string.IsNullOrEmpty(VisualizedModelId))
                if (index < 0)
                    Controller.Rebuild(); // not found
        }

        /// <summary>
        /// Connects this screen to the presenter first, so the presenter has a player even when no
        /// project is loaded. Returns whether the track was found, regardless of whether its first
        /// frame could be applied.
        /// </summary>
        private bool InitMovie(string id)
        {
            var thisPresenter = TrackingPresenter.Instance;
            thisPresenter.ConnectPlayer(this);

            var project = aux.Singleton<ProjectOpener>.Instance.LoadedProject;
            if (project == null)
                return false;

            currentTrack = project.Prj4_GetTrack(id);
            try
            {
                // FirstFrame is JSON for a camera pose. A parse or camera error is logged and not
                // rethrown, so the screen still opens.
                if (currentTrack != null && currentTrack.body.FirstFrame != null)
                {
                    var frame = ThirdParty.Json.LitJson.JsonMapper.ToObject<FrameJson>(currentTrack.body.FirstFrame);
                    var creator = new Frame(frame.timer, new Vector3((float)frame.camX, (float)frame.camY, (float)frame.camZ),
                        new Vector3((float)frame.upX, (float)frame.upY, (float)frame.upZ),
                        new Vector3((float)frame.forwardX, (float)frame.forwardY, (float)frame.forwardZ), (float)frame.fov);

                    FeaturesHlp.Instance.FlyMode = true;
                    // A non-positive FOV keeps the current field of view.
                    if (creator.FOV > 0 && AdvancedCamera.Instance.controlledCamera != null)
                        AdvancedCamera.Instance.controlledCamera.fieldOfView = creator.FOV;

                    aux.UnityHelpers.SetCameraTransformation(creator.CamPos, creator.Forward, creator.Up);
                }
            }
            catch (Exception _e)
            {
                Debug.LogException(_e);
            }

            return currentTrack != null;
        }

        #region MonoBehaviour

        protected override void Start()
        {
            base.Start();

            AnimationFinished += OnAnimationFinished;

            smallPlayPauseButton.clickCallback += ChangePlayPause;
            bigPlayButton.clickCallback += ChangePlayPause;
            doneButton.clickCallback += OnDoneClick;
            galleryButton.clickCallback += OnGalleryClick;
            deleteButton.clickCallback += OnDeleteClick;
            exportButton.clickCallback += OnExportClick;
            // Disabling the holder detaches this player from the presenter, undoing the
            // ConnectPlayer call in InitMovie.
            Holder.disableCallback += e =>
            {
                aux.Singleton<TrackingPresenter>.Instance.DisconnectPlayer();
            };
            slider.dragEndCallback += OnDragEnd;

            clickArea.clickCallback += HandleAreaClickCallback;
            returnToScene.clickCallback += ReturnToScene;
            // Navigation changes the id first, which resets the statistic flag, and then reloads
            // the screen.
            previousButton.clickCallback += () =>
            {
                VisualizedModelId = Controller.PreviuosId(VisualizedModelId);
                Refresh();
            };
            nextButton.clickCallback += () =>
            {
                VisualizedModelId = Controller.NextId(VisualizedModelId);
                Refresh();
            };

            // A gallery addition only recomputes the navigation state and title count. Unlike
            // Refresh, next is also made passive when the current id is missing.
            Controller.OnElementWasAdded += (model) =>
            {
                if (!Visible) return;

                var index = Controller.Index(VisualizedModelId);
                previousButton.Passive = index <= 0;
                nextButton.Passive = index < 0 || index >= Controller.NumberOfFilterPassedElements - 1;

                var format = Controller.WasFilterApplied ? UserText.NumberOfFilteredItems : UserText.NumberOf;
                var number = string.Format(format, index + 1, Controller.NumberOfFilterPassedElements);

                labelTitle.Title = VisualizedModelId + "   " + number;
            };
            // If the shown track is being removed, the screen moves to the next track, or to the
            // previous one when it was the last. When neither exists the id becomes empty, which
            // reverts the screen state.
            Controller.OnElementWillRemoved += (model) =>
            {
                if (!Visible || model == null || model.Id != VisualizedModelId) return;

                var newId = Controller.NextId(model.Id);
                if (string.IsNullOrEmpty(newId))
                    newId = Controller.PreviuosId(model.Id);

                VisualizedModelId = newId;
                Refresh();
            };
        }

        /// <summary>
        /// clickArea is enabled only while playing (see the Play setter), so a click normally shows
        /// or hides the overlay. Otherwise the area disables itself.
        /// </summary>
        private void HandleAreaClickCallback()
        {
            if (isPlaying)
            {
                containerToDisableOnPlay.setEnabled(!containerToDisableOnPlay.enabled);
            }
            else
            {
                Debug.LogError("this shouldn't happen");
                clickArea.setEnabled(false);
            }
        }

        /// <summary>
        /// The gallery entry is removed only after the user confirms and the model's own Delete
        /// succeeds. If either fails, nothing changes.
        /// </summary>
        private void OnDeleteClick()
        {
            Action<bool> handler = (wasApproved) =>
            {
                if (!wasApproved)
                    return;

                var gallerModel = Controller.Find(VisualizedModelId) as VideoTrackElementModel;
                if (gallerModel == null || !gallerModel.Delete())
                    return;

                Controller.RemoveElement(gallerModel);
            };

            aux.Singleton<MessageBoxWindow>.Instance.ShowConfirmation(UserText.reallyDelete, handler);
        }

        private void OnExportClick()
        {
            var galleryModel = Controller.Find(VisualizedModelId) as VideoTrackElementModel;
            if (galleryModel == null)
                return;

            galleryModel.Export();
        }

        /// <summary>
        /// Asks for a save path; when the dialog succeeds with a valid path, the presenter's
        /// current model is queued for export to that path. finishAction runs after success and
        /// after cancel, but not when the path fails ProjectHelper.IsValidPath.
        /// </summary>
        public void Export(Action finishAction)
        {
            Action<FileManager.Result> finishCallBack = (result) =>
            {
                Debug.Log(string.Format("export movie: {0}, path: {1}", result.Ok, result.FullPath));

                if (result.Ok)
                {
                    if (!ProjectHelper.IsValidPath(result.FullPath))
                    {
                        Debug.Log("Invalid input path: " + result.FullPath);
                        return;
                    }

                    var presenter = TrackingPresenter.Instance;
                    var model = presenter.Model;

                    aux.Singleton<VideoTrackExporter>.Instance.AddMovie2Export(result.FullPath, model);
                }

                if (finishAction != null)
                    finishAction();
            };

            Action<bool, string> handler = (state, fullPath) =>
            {
                var result = new FileManager.Result()
                {
                    Ok = state,
                    FullPath = fullPath
                };
                finishCallBack(result);
            };

            const string fileExtension = "mov";

            var defaultTitle = VisualizedModelId;
            // The macOS player takes a semicolon list of extensions, while other platforms take a
            // label|pattern filter string. Mov is the default extension and the track id is the
            // default file name.
            var mask = Application.platform == RuntimePlatform.OSXPlayer ? "avi;mov" : "MOV|*.mov|AVI|*.avi||";
            NativeDialogs.OpenSaveVideoDialog(handler, defaultTitle, mask, fileExtension);
        }

        /// <summary>
        /// Every exit calls Restore before changing state, so playback is paused and the camera is
        /// back before other screens react.
        /// </summary>
        private void OnDoneClick()
        {
            Restore();
            aux.Singleton<application.logic.FeaturesController>.Instance.RevertState();
        }

        private void OnGalleryClick()
        {
            Restore();
            aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.TRACKS_GALLERY_SCREEN;
        }

        private void ReturnToScene()
        {
            Restore();
            aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SCENE_SCREEN;
        }

        /// <summary>
        /// Content is released before the camera is restored, so playback is paused first. Clearing
        /// the flag lets the next Refresh save a fresh camera, and the shown track becomes the
        /// gallery's focused item.
        /// </summary>
        private void Restore()
        {
            ReleaseContent();
            RestoreCamera();
            haveSavedCameraPos = false;

            if (!string.IsNullOrEmpty(VisualizedModelId))
            {
                Controller.FocusedItem = Controller.Find(VisualizedModelId);
            }
        }

        /// <summary>
        /// Stores the controlled camera's pose and FOV so RestoreCamera can undo the moves
        /// InitMovie makes.
        /// </summary>
        private void SaveCamera()
        {
            var camera = AdvancedCamera.Instance.controlledCamera;

            cameraPos = camera.transform.position;
            cameraUp = camera.transform.up;
            cameraForward = camera.transform.forward;
            cameraFOV = camera.fieldOfView;

            haveSavedCameraPos = true;
        }

        private void RestoreCamera()
        {
            // Nothing is restored unless SaveCamera ran since the last Restore. The FOV is set
            // only when a controlled camera exists.
            if (haveSavedCameraPos)
            {
                if (AdvancedCamera.Instance.controlledCamera)
                    AdvancedCamera.Instance.controlledCamera.fieldOfView = cameraFOV;

                UnityHelpers.SetCameraTransformation(cameraPos, cameraForward, cameraUp);
            }
        }

        #endregion

        #region playing

        /// <summary>
        /// Passive true is used while frames load: the progress element shows, the big play button
        /// hides and all other controls stop reacting. False reverses all of it.
        /// </summary>
        private void ToggleControlsPassive(bool passive)
        {
            progress.setEnabled(passive);
            bigPlayButton.setEnabled(!passive);
            smallPlayPauseButton.Passive = passive;
            doneButton.Passive = passive;
            exportButton.Passive = passive;
            deleteButton.Passive = passive;
            galleryButton.Passive = passive;
            sliderStyle.Passive = passive;
            slider.passive = passive;
            progress.container.refreshRect(); // changed button state because his properties changed
        }

        /// <summary>
        /// Setting true hides the big play button. Playing also makes delete and export passive and
        /// enables clickArea for toggling the overlay.
        /// </summary>
        public bool Play
        {
            get { return isPlaying; }
            set
            {
                if (value)
                {
                    bigPlayButton.setEnabled(false);
                }

                if (Play && !IsCurrentTrackConsidered)
                {
                    IsCurrentTrackConsidered = true;
                    Statistics.AddStat(vim.StatActionType.MOVIES_PLAY);
                }

                smallPlayPauseButton.CurrentState = value ? 1 : 0;
                deleteButton.Passive = value ? true : false;
                exportButton.Passive = value ? true : false;
                isPlaying = value;
                clickArea.setEnabled(value);
            }
        }

        /// <summary>
        /// Reuses the presenter's model when its Name equals the last element of the track path, so
        /// that path must not be empty; otherwise it creates a new model. Controls stay passive
        /// until SetFramesAcync calls onFinish.
        /// </summary>
        private void LoadVideo(vib.Project.Track present, Action onFinish)
        {
            var thisPresenter = TrackingPresenter.Instance;

            var needNewModel = (thisPresenter.Model == null) || (thisPresenter.Model.Name != present.path[present.path.Count - 1]);
            if (needNewModel)
            {
                thisPresenter.Model = new TrackingModelImplementation(present);
            }

            if (thisPresenter.Model == null)
                return;

            ToggleControlsPassive(true);
            thisPresenter.Model.SetFramesAcync(present, onFinish);
        }

        public void SetPlay(bool value) // параметр value - признак того, что надо стартовать или остановить воспроизведение(ложь или истина)
        {
            if (currentTrack == null) return;

            var thisPresenter = TrackingPresenter.Instance;
            var thisModel = thisPresenter.Model;

            // A reload is needed only when starting and the model is missing, not yet loaded or
            // belongs to another track. Pausing never reloads.
            bool needResourcesReload = value && (thisModel == null || !thisModel.isLoaded || thisModel.Name != currentTrack.path[currentTrack.path.Count - 1]);

            if (needResourcesReload)
            {

                // After loading, the controls come back and SetPlay runs again with the same
                // value; with the model now loaded, it goes on to Play. If loading left no loaded
                // model, playback does not start.
                Action onFinish = () =>
                    {
                        ToggleControlsPassive(false);
                        if (TrackingPresenter.Instance.Model == null || !TrackingPresenter.Instance.Model.isLoaded)
                            return;

                        SetPlay(value);
                    };

                // разрешение на старт воспроизведения, подготовка данных
                LoadVideo(currentTrack, onFinish);
                return;
            }

            Play = value;

            if (value)
            {
                containerToDisableOnPlay.setEnabled(false);
                OnPlay();
            }
            else
            {
                containerToDisableOnPlay.setEnabled(true);
                OnPause(); // pause playing
            }
        }

        private void ChangePlayPause()
        {
            SetPlay(!isPlaying);
        }

        /// <summary>
        /// Pauses through SetPlay(false), which never reloads, so listeners get OnPause before
        /// OnClose.
        /// </summary>
        private void ReleaseContent()
        {
            smallPlayPauseButton.CurrentState = 0; // switch to pause button if it was playing

            if (isPlaying)
                SetPlay(false); // make pause video playback if playing

            OnClose();
        }

        private double playbackTime;

        /// <summary>
        /// Updates the elapsed-time label and the slider position, but not the slider range.
        /// </summary>
        public double PlaybackTime
        {
            get { return playbackTime; }
            set
            {
                playbackTime = value;
                if (playbackTimer != null)
                {
                    playbackTimer.label.text = TypeHelper.FormatDuration(playbackTime);
                }
                if (slider != null)
                {
                    slider.setValue((float)value);
                    slider.refreshRect();
                }
            }
        }

        private double remainTime;

        public double RemainTime
        {
            get { return remainTime; }
            set
            {
                remainTime = value;
                if (remainTimer != null)
                {
                    remainTimer.label.text = TypeHelper.FormatDuration(remainTime);
                }
                if (slider != null)
                {
                    // The slider range is elapsed plus remaining time, at least 1, so a
                    // zero-length track still has a range. E.g. 3 + 9 gives 12, and 0 + 0 gives 1.
                    slider.allowedMax = (float)Math.Max(1, playbackTime + value);
                    slider.max = slider.allowedMax;
                }
            }
        }

        #endregion

        /// <summary>
        /// Shows the big play button and the overlay again without changing isPlaying or the small
        /// button's state.
        /// </summary>
        public void OnPlayFinished()
        {
            bigPlayButton.setEnabled(true);
            containerToDisableOnPlay.setEnabled(true);
        }

        /// <summary>
        /// Rewind listeners get the slider value where the drag ended, on the same scale that
        /// PlaybackTime writes to the slider.
        /// </summary>
        private void OnDragEnd(iGUIElement caller)
        {
            OnRewind(slider.newValue);
        }

        /// <summary>
        /// Dialog and progress screens leave this screen as it is. Any other new state minimizes it
        /// unless that state is full view.
        /// </summary>
        protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
            if (to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX)
                return;

            if (to == application.logic.ScreensEnum.PROGRESS_SCREEN)
                return;

            bool animate =
                (to == application.logic.ScreensEnum.TRACK_FULLVIEW_SCREEN);
            
            Minimized = !animate;
        }


    }
}
