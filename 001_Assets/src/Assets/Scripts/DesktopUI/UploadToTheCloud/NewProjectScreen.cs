/*
 * Screen that either creates a new project or uploads an existing one; which of the two depends on
 * whether ProjectToUpload is set. The publish target, upload kind, name and project live in
 * private properties whose setters raise OnModelWasChanged. Awake wires that event to Refresh, so
 * the radio groups, blockers and button follow the model, and Start restores the publish target
 * and upload kind from PlayerPrefs. Create goes to ProcessProject either directly or after the
 * shared location dialog. ProcessProject builds the request parameters, records a statistic, and
 * then either requests creation or runs the upload under the progress screen. One shared callback
 * handles the outcome of both. ProcessStateChanging opens, minimizes and resets the screen as the
 * application state changes.
 */
using amazon.lib;
using application.logic;
using aux;
using licenses;
using System;
using System.Collections.Generic;
using ui.screens;
using UnityEngine;
using UnityEngine.UI;
using vib;
using vim;

namespace ui5 {

    [RequireComponent(typeof(FilteredScrollPickLicense))]
    public class NewProjectScreen : Screen5 {
	    #region 1.model
		#region 1.0.own
		#endregion
        #region 1.1.internal

        /// <summary>
        /// Private event; in this code its only subscriber is Refresh, added in Awake.
        /// </summary>
        private event Action OnModelWasChanged;

        private bool _isBackgroundTaskInProgress = false;

        /// <summary>
        /// The indicator is started or stopped only on a real change, so setting true twice does
        /// not restart it.
        /// </summary>
        public bool IsBackgroundTaskInProgress {
            get { return _isBackgroundTaskInProgress; }
            set {
                if(_isBackgroundTaskInProgress == value)
                    return;

                _isBackgroundTaskInProgress = value;

                if(_isBackgroundTaskInProgress) {
                    indicator.Play();
                } else {
                    indicator.Stop();
                }
            }
        }

        private void FierOnModelWasChanged() {
            if(OnModelWasChanged != null) {
                OnModelWasChanged();
            }
        }

        private Project _projectToUpload;
        /// <summary>
        /// The name is reset to the project's title without raising an event. If the target is
        /// Local or None and a project is set, the target silently becomes Cloud, because
        /// RefreshLayout hides the Local item when uploading. Only one change event is raised at
        /// the end.
        /// </summary>
        public Project ProjectToUpload {
            get { return _projectToUpload; }
            set {
                if (_projectToUpload == value)
                    return;

                _projectToUpload = value;
                _projectName = _projectToUpload != null ? _projectToUpload.Title : string.Empty;
                if(_publishTo == PublishToEnum.Local || _publishTo == PublishToEnum.None) {
                    if(_projectToUpload != null) {
                        PublishToSilent = PublishToEnum.Cloud;
                    }
                }
                FierOnModelWasChanged();
            }
        }

        /// <summary>
        /// The integer values serve as radio item ids in Awake and as stored PlayerPrefs values.
        /// When nothing is stored, the default 0 in Start selects Cloud.
        /// </summary>
        private enum PublishToEnum {
            None = -1,
            Cloud,
            SharedLocation,
            Local
        }

        private enum WhatToUploadEnum {
            None = -1,
            FullScene,
            ViewOnly
        }
        private PublishToEnum _publishTo = PublishToEnum.None;

        /// <summary>
        /// Persists the value without raising the change event, for callers that raise it
        /// themselves.
        /// </summary>
        private PublishToEnum PublishToSilent {
            get { return _publishTo; }
            set {
                if(_publishTo == value)
                    return;

                _publishTo = value;

                int publishTo = (int)_publishTo;
                PlayerPrefs.SetInt(NEW_PROJECT_SCREEN_PUBLISH_TO_KEY, publishTo);
            }
        }

        private PublishToEnum PublishTo {
            get { return PublishToSilent; }
            set {
                if (PublishToSilent == value)
                    return;

                PublishToSilent = value;

                FierOnModelWasChanged();
            }
        }

        private WhatToUploadEnum _whatToUpload = WhatToUploadEnum.None;
        private WhatToUploadEnum WhatToUpload {
            get { return _whatToUpload; }
            set {
                if (_whatToUpload == value)
                    return;

                _whatToUpload = value;

                int whatToUpload = (int)_whatToUpload;
                PlayerPrefs.SetInt(NEW_PROJECT_SCREEN_WHAT_TO_UPLOAD_KEY, whatToUpload);

                FierOnModelWasChanged();
            }
        }

        /// <summary>
        /// Null is stored as an empty string. Because the comparison runs on the raw value,
        /// assigning null while the name is already empty still stores it and raises the event.
        /// </summary>
        private string _projectName = string.Empty;
        private string ProjectName {
            get { return _projectName; }
            set {
                if (_projectName == value)
                    return;

                _projectName = value == null? string.Empty : value;

                FierOnModelWasChanged();
            }
        }

        /// <summary>
        /// True for Local and None. It disables the cloud-only controls and, in Refresh, drops the
        /// license requirement from the create button.
        /// </summary>
        private bool IsCloudSettingsBlocked {
            get { return (PublishTo == PublishToEnum.Local || PublishTo == PublishToEnum.None); }
        }

        private void ProcessProject() {
            // Shared completion handler for both creation and upload; it unblocks the UI before
            // reporting. Socket errors use NetworkHelper's message, GENERAL_ERROR adds info.info,
            // FILE_OPEN_ERROR adds RevisionControl.ErrorMessage, and any other result falls back
            // to CantCreateNewProject when info.info is empty.
            Action<ResultInfo, Project, bool> answer = (ResultInfo info, Project project, bool isNewProject) => {
                IsBackgroundTaskInProgress = false;
                allBlocker.interactable = true;

                Result result = info.res;
                if (result == Result.SUCCESS) {
                    // The second argument is true for an upload and false for a newly created
                    // project.
                    Singleton<ProjectOpener>.Instance.OnCreatedProject(project, !isNewProject);
                } else {
                    if (result == Result.SOCKET_WRITE_ERROR || result == Result.SOCKET_READ_ERROR) {
                        string msg = NetworkHelper.ToMessage(result);
                        Trace.Error(msg);
                    } else if (result == Result.SOCKET_CREATE_ERROR) {
                        string msg = NetworkHelper.ToMessage(result);
                        Trace.Error(msg);
                    } else if (result == Result.GENERAL_ERROR) {
                        string msg = NetworkHelper.ToMessage(result, info.info);
                        Trace.Error(msg);
                    } else if (result == Result.FILE_OPEN_ERROR) {
                        string msg = NetworkHelper.ToMessage(result, RevisionControl.ErrorMessage);
                        Trace.Error(msg);
                    } else {
                        Debug.LogWarning("ProcessProject: " + result + " isNewProject: " + isNewProject);
                        string msg = string.IsNullOrEmpty(info.info) ? UserText.CantCreateNewProject : string.Format(UserText.Error, info.info);
                        Trace.Error(msg);
                    }
                }
            };
            // The whole screen is blocked and the old message is cleared before the request;
            // answer undoes the blocking.
            IsBackgroundTaskInProgress = true;
            allBlocker.interactable = false;
            messageText.text = string.Empty;

            bool isCloudEnabled = PublishTo != PublishToEnum.Local && PublishTo != PublishToEnum.None;

            // Local projects are always full scenes, and shared_location_path is filled only for
            // SharedLocation.
            amazon.lib.RevisionControl.CreateProjectParams projectParams = new amazon.lib.RevisionControl.CreateProjectParams {
                name = ProjectName,
                is_cloud = isCloudEnabled,
                is_full_scene = isCloudEnabled ? WhatToUpload == WhatToUploadEnum.FullScene : true,
                license = licensesController.Model.CurrentLicense,
                shared_location_path = PublishTo == PublishToEnum.SharedLocation ? sharedLocationSettings.SharedLocationPath : string.Empty
            };
            RevisionControl.MarkesrApi_FlushCache(ProjectToUpload, true);

            if (ProjectToUpload == null) {
                // project_type is "local" when not cloud; otherwise it is "shared_location" when a
                // path is set and "cloud" when not. For example, SharedLocation with an empty path
                // is recorded as "cloud".
                var statParams = new Dictionary<string, string> {
                    {
                        "project_type", projectParams.is_cloud
                            ? (!string.IsNullOrEmpty(projectParams.shared_location_path)
                                ? "shared_location"
                                : "cloud")
                            : "local"
                    },
                    {"scene_type", projectParams.is_full_scene ? "full" : "view_only"}
                };
                Statistics.AddStat(StatActionType.CREATE_PROJECT, statParams);

                RevisionControl.Prj4_RequestCreateProject(projectParams, (ResultInfo info, Project prj) => {
                    answer(info, prj, true);
                }, true);
            } else {
                var statParams = new Dictionary<string, string> {
                    {
                        "project_type", projectParams.is_cloud
                            ? (!string.IsNullOrEmpty(projectParams.shared_location_path)
                                ? "shared_location"
                                : "cloud")
                            : "local"
                    },
                    {"scene_type", projectParams.is_full_scene ? "full" : "view_only"}
                };
                Statistics.AddStat(StatActionType.UPLOAD_PROJECT, statParams);

                // The constructor callback does nothing; UploadFileImpl reads progress through the
                // update event instead.
                ProgressAsync progressAsync = new ProgressAsync(prs => {}, false);
                var uploadFileImpl = UploadFileImpl(projectParams, progressAsync, (ResultInfo info, Project prj) => {
                    answer(info, prj, false);
                });
                // Cancelling stops the request and puts the application back into
                // NEW_PROJECT_SCREEN.
                Func<MessageBoxWindow.UserDecisionEnum, bool> onCanceled = (MessageBoxWindow.UserDecisionEnum result) => {
                    progressAsync.CancelRequest();
                    Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
                    return false;
                };
                ProgressScreen.OperationName = string.Format(UserText.UploadProjectOnTheCloud, ProjectName);
                ProgressScreen.Information = string.Format(UserText.progressBarProjectPrepareUpdate, string.Empty);
                ProgressScreen.Run(uploadFileImpl, onCanceled, null, true);
            }

        }

        /// <summary>
        /// As an iterator, this method starts the upload only when the progress screen first
        /// advances it. It yields the latest progress value on every step until the finish callback
        /// sets isCompleted, and answer has already run inside finish before the loop exits.
        /// </summary>
        private System.Collections.Generic.IEnumerable<float> UploadFileImpl(amazon.lib.RevisionControl.CreateProjectParams projectParams, ProgressAsync progressAsync, Action<ResultInfo, Project> answer) {
            float value = 0f;
            progressAsync.update += context => {
                value = context.Get();
            };
            bool isCompleted = false;
            Action<ResultInfo, Project> finish = (ResultInfo info, Project project) => {
                isCompleted = true;
                answer(info, project);
            };
            DorviLin.ViewerMaster.instance.RequestUploadProject(projectParams, ProjectToUpload, finish, progressAsync);
            ProgressScreen.Information = UserText.OperationUploading;

            while(!isCompleted) {
                Singleton<ProjectOpener>.Instance.UpdateProgress();
                yield return value;
            }
        }


        #endregion


        #region 1.2.UI
		#region 1.2.0.own
		#endregion

		#endregion
		#endregion

		#region 2.controller
		#region 2.0.own
		#endregion

		#endregion


    #region 3.specific
        protected override void Awake() {
            base.Awake();

            close.onClick.AddListener(() => {
                Singleton<FeaturesController>.Instance.RevertState();
            });

            createProjectButton.onClick.AddListener(HandleCreateProject);

            // An accepted shared path runs the same processing, and while the dialog is visible
            // the main screen is blocked.
            sharedLocationSettings.OnSharedLocationPathAccepted += ProcessProject;
            sharedLocationSettings.OnVisibleWasChanged += visible => allBlocker.interactable = !visible;

            // Trace messages are routed to ReceiveMessage only while the screen is open. Opening
            // refreshes the screen and focuses the name field, while minimizing clears the message
            // and hides the shared location dialog.
            AnimationFinished += () => {
                if (Minimized) {
                    Trace.ErrorReceiver -= ReceiveMessage;
                    Trace.WarningReceiver -= ReceiveMessage;
                } else {
                    Trace.ErrorReceiver += ReceiveMessage;
                    Trace.WarningReceiver += ReceiveMessage;
                }
                if (!Minimized) {
                    Refresh();
                    SetFocus();
                    RefreshUserTeam();
                } else {
                    ResetView();
                }
            };

            // Item ids are cast straight to the enums, so they must match the enum values.
            publishToGroup.OnSelectedItemChanged += item => {
                PublishTo = (PublishToEnum)item.Id;
            };

            whatToUploadGroup.OnSelectedItemChanged += item => {
                WhatToUpload = (WhatToUploadEnum)item.Id;
            };

            projectNameElement.onValueChanged.AddListener(HandleProjectNameWasChanged);

            OnModelWasChanged += Refresh;
        }

        protected override void Start() {
            base.Start();
            // These setters raise change events, but Refresh returns early while the screen is not
            // visible.
            PublishTo = (PublishToEnum)PlayerPrefs.GetInt(NEW_PROJECT_SCREEN_PUBLISH_TO_KEY, 0);
            WhatToUpload = (WhatToUploadEnum)PlayerPrefs.GetInt(NEW_PROJECT_SCREEN_WHAT_TO_UPLOAD_KEY, 0);

            licensesController.Initialize();
            // Each license request clears the message and re-evaluates whether the license list
            // can be used.
            licensesController.Model.OnRequestWasSend += () => {
                messageText.text = string.Empty;
                licenseListBlocker.interactable = licensesController.Model.IsValid && !IsCloudSettingsBlocked;
            };
            licensesController.Model.OnModelWasChanges += () => {
                Refresh();
            };

            Minimized = true;
        }

        #region private
        private const string NEW_PROJECT_SCREEN_PUBLISH_TO_KEY = "NewProjectScreenPublishToKey";
        private const string NEW_PROJECT_SCREEN_WHAT_TO_UPLOAD_KEY = "NewProjectScreenWhatToUpload";
        [SerializeField]
        private Button close;

        [SerializeField]
        private RawImageAnimation indicator;

        [SerializeField]
        private Text messageText;

        [SerializeField]
        private Button createProjectButton;

        [SerializeField]
        private Text createProjectButtonTitle;

        [SerializeField]
        private Text titleElement;

        [SerializeField]
        private InputField projectNameElement;

        [SerializeField]
        private RadioGroup5 publishToGroup;

        [SerializeField]
        private GameObject localRadioItem;

        [SerializeField]
        private GameObject shareRadioItem;

        [SerializeField]
        private CanvasGroup whatToUploadBlocker;

        [SerializeField]
        private RadioGroup5 whatToUploadGroup;

        [SerializeField]
        private CanvasGroup licenseListBlocker;

        [SerializeField]
        private SharedLocationSettings sharedLocationSettings;

        [SerializeField]
        private CanvasGroup allBlocker;

        [SerializeField]
        private licenses.LicensesController licensesController;

        private void ResetController() {
            ResetModel();
            ResetView();
        }

        private void ResetModel() {
            // Clearing the project also clears the name through the ProjectToUpload setter.
            ProjectToUpload = null;

            licensesController.ResetModel();
        }

        private void ResetView() {
            messageText.text = string.Empty;
            sharedLocationSettings.Visible = false;
        }

        private void RefreshLayout() {
            titleElement.text = _projectToUpload == null ? UserText.CreateProjectWindowTitle : UserText.UploadToCloudWindowTitle;
            createProjectButtonTitle.text = _projectToUpload == null ? UserText.CreateTitle : UserText.UploadOnTheCloudTitle;

            localRadioItem.SetActive(ProjectToUpload == null);
            // The shared location option is offered only on the Windows editor and player.
            shareRadioItem.SetActive(Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer);
        }

        /// <summary>
        /// The license model is reloaded only when a user is logged in and the current model is
        /// invalid.
        /// </summary>
        private void RefreshUserTeam() {
            licenseListBlocker.interactable = (!IsCloudSettingsBlocked) && (UserInfo.CurrentUser != null);
            if (UserInfo.CurrentUser == null)
                return;

            if (licensesController.Model.IsValid == false) {
                licensesController.RefreshModel();
            }
        }

        private void Refresh() {
            if (!Visible)
                return;

            RefreshLayout();
            projectNameElement.text = ProjectName;
            // The button needs a name, and cloud targets also need a valid license. For example,
            // name "A" with Cloud and an invalid license gives false, while the same name with
            // Local gives true.
            createProjectButton.interactable = !string.IsNullOrEmpty(ProjectName) && (IsCloudSettingsBlocked ? true : licensesController.Model.IsValid);

            publishToGroup.SelectedItemId = (int)PublishTo;

            whatToUploadBlocker.interactable = !IsCloudSettingsBlocked;
            whatToUploadGroup.SelectedItemId = (int)WhatToUpload;

            licenseListBlocker.interactable = (!IsCloudSettingsBlocked) && (UserInfo.CurrentUser != null);

            licensesController.RefreshView();
        }

        private void SetFocus() {
            projectNameElement.Select();
        }

        private void HandleProjectNameWasChanged(string value) {
            ProjectName = value;
        }

        private void HandleCreateProject() {
            if (PublishTo == PublishToEnum.SharedLocation) {
                ShowSharedLocationSettings();
            } else {
                ProcessProject();
            }

        }

        private void ShowSharedLocationSettings() {
            sharedLocationSettings.Visible = true;
        }

        /// <summary>
        /// While the shared location dialog is open, messages go to it instead of the screen; title
        /// is not used.
        /// </summary>
        private void ReceiveMessage(string message, string title) {
            if (sharedLocationSettings.Visible) {
                sharedLocationSettings.Message = message;
            } else {
                messageText.text = message;
            }
        }
        #endregion

        #region state canging
        /// <summary>
        /// The message and modal boxes leave the screen as it is. Entering NEW_PROJECT_SCREEN opens
        /// it, skipping the animation when returning from the progress or modal screen. Moving to
        /// those two screens minimizes after a delay, and any other state minimizes and resets the
        /// model and view.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
            if ((to == ScreensEnum.MEASSAGE_BOX) || (to == ScreensEnum.MODAL_BOX)) {
            } else if (to == ScreensEnum.NEW_PROJECT_SCREEN) {
                AnimationType = (from == ScreensEnum.PROGRESS_SCREEN || from == ScreensEnum.MODAL_SCREEN) ?
                    AnimationEnum.None : InitialAnimationType;

                if (Singleton<RevisionControl>.Instance.NeedAuthorization) {
                    Action onSuccess = () => {
                        // If the state is already NEW_PROJECT_SCREEN the screen opens directly;
                        // otherwise the state is switched, which brings the call back into this
                        // method.
                        if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.NEW_PROJECT_SCREEN) {
                            StopAllCoroutines();
                            Minimized = false;
                        } else {
                            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
                        }
                    };
                    Singleton<LoginScreen>.Instance.CallAgainIfAuthorized(onSuccess);

                    // On enterprise Windows builds a single sign-on login is attempted, and a
                    // successful login triggers onSuccess.
                    if (HostApp.IsEnterprise) {
                        if (Application.platform == RuntimePlatform.WindowsEditor ||
                            Application.platform == RuntimePlatform.WindowsPlayer) {
                            string login, password;
                            bool success = services.SSO.Auth(out login, out password);
                            if (success) {
                                Singleton<LoginScreen>.Instance.Login(login, password);
                            }
                        }
                    }
                } else if (HostApp.IsEnterprise && UserInfo.CurrentUser.pending) {
                    Singleton<ProfileScreen>.Instance.Minimized = false;
                } else {
                    // Stops a pending MinimizeWithDelay started when the screen left for the
                    // progress or modal screen.
                    StopAllCoroutines();
                    Minimized = false;
                }
            } else if (to == ScreensEnum.PROGRESS_SCREEN || to == ScreensEnum.MODAL_SCREEN) {
                var minimazingCoroutine = MinimizeWithDelay(0.3f);
                StartCoroutine(minimazingCoroutine);
            } else {
                Minimized = true;
                ResetController();
            }
        }

        #endregion
        #endregion
    }
}
