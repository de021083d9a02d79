/*
 * Runs the project gallery screen. It connects the storage filter, toggles an edit mode across all
 * project tiles, keeps at most one tile's action menu open, and enables the changes-log button for
 * the focused tile. Edit mode and the open menu are stored as Edit and Menu flags on each
 * ProjectElementModel, which the tile views then render. While enabled, the screen listens for
 * connection, loaded-project and ticket changes and rebuilds or refocuses the gallery.
 * ProcessStateChanging decides when the screen shows or minimizes, going through login or the
 * profile screen when the user must first authorize or is pending.
 */
using System;
using static amazon.lib.RevisionControl;
using services;
using UnityEngine;
using aux;
using application.logic;
using vib;
using common = ui.common;

namespace ui.screens.gallery.mvc {
public sealed partial class ProjectsScreen: GalleryScreen {
    #region GUI elements

    [SerializeField]
    private common.ToggleButton editButton;

    [SerializeField]
    private common.Area storageFilter;

    [SerializeField]
    private iGUI.iGUIElement mainToolbar;

    [SerializeField]
    private common.Area showLog;

    [SerializeField]
    private iGUI.iGUIElement galleryMiddle;

    //---------------------------------------------------

    #endregion

    #region Custom editor

    private bool _areElementsInEditMode = false;
    private ProjectElementModel _editedElement = null;

    [SerializeField]
    private ProjectFilters filter;

    /// <summary>
    /// Toolbar passivity also applies to the storage filter, so the filter is frozen together with
    /// the toolbar during edit mode.
    /// </summary>
    protected override bool ToolbarPassivity {
        set {
            base.ToolbarPassivity = value;
            storageFilter.Passive = value;
        }
    }

    private bool AreElementsInEditMode {
        get { return _areElementsInEditMode; }
        set {
            // Setting the same value returns early, so the flags and toolbar change only on a real
            // switch.
            if(_areElementsInEditMode == value)
                return;

            _areElementsInEditMode = value;
            editButton.CurrentState = _areElementsInEditMode? (int)StyleState.Highlighted : (int)StyleState.Passive;

            Action<GalleryElementModel> process = (GalleryElementModel element) => {
                var projectModel = element as ProjectElementModel;
                if(projectModel == null)
                    return;

                // Entering edit mode adds Edit to every project tile; leaving clears both Edit and
                // any open Menu.
                if(_areElementsInEditMode) {
                    projectModel.ProjectElementState |= ProjectElementModel.ProjectElementStateEnum.Edit;
                } else {
                    projectModel.ProjectElementState &= ~ProjectElementModel.ProjectElementStateEnum.Edit;
                    projectModel.ProjectElementState &= ~ProjectElementModel.ProjectElementStateEnum.Menu;
                }
            };

            Controller.ForEach(process);

            // EditedElement is cleared last, which closes the open menu, so no tile keeps Menu
            // after a mode switch.
            ToolbarPassivity = _areElementsInEditMode;
            EditedElement = null;
        }
    }

    /// <summary>
    /// Holds at most one tile with an open menu. Assigning B while A is set removes Menu from A and
    /// adds it to B; assigning null just closes A's menu.
    /// </summary>
    public ProjectElementModel EditedElement {
        get { return _editedElement; }
        set {
            if(_editedElement == value)
                return;

            if(_editedElement != null) {
                _editedElement.ProjectElementState &= ~ProjectElementModel.ProjectElementStateEnum.Menu;
            }

            _editedElement = value;

            if(_editedElement != null) {
                _editedElement.ProjectElementState |= ProjectElementModel.ProjectElementStateEnum.Menu;
            }
        }
    }

    private bool DetermineShowLogAbility(GalleryElementModel item) {
        ProjectElementModel projectModel = item as ProjectElementModel;
        // Requires a project tile that passes the current filter, so a focused tile hidden by
        // filtering blocks the log button. A null item fails the cast and returns false.
        if(projectModel == null || !Controller.HasBeenPassedFilter(projectModel)) {
            return false;
        }

        // The log is offered only for valid cloud projects, and only while the last known web
        // connection is up.
        if(!projectModel.Project.IsCloud || !projectModel.Project.IsValidCloud || !amazon.lib.Web.LastConnected)
            return false;

        return true;
    }

    protected override void Start() {
        base.Start();
        
        filterRequestManager.ConnectRequest(this.filter);
        
        this.showLog.clickCallback += ShowChangesLog;

        this.editButton.clickCallback += () => {
            AreElementsInEditMode = !AreElementsInEditMode;
        };

        // On minimizing, the screen leaves edit mode, empties the gallery and clears the search,
        // so nothing from this visit remains when it is shown again.
        OriginalStateChanged += (bool minimized) => {
            if (!minimized)
                return;

            AreElementsInEditMode = false;
            Controller.Clear();
            ClearSearch();
        };

        this.Controller.OnElementWasAdded += ProjectElementWasAdded;
        this.Controller.OnFocusedItemWasChanged += OnFocusedItemWasChangedHandler;
        // A focus change, and the focused tile being about to show or hide, all re-evaluate the
        // log button.
        this.Controller.OnFocusedItemWillShow += OnFocusedItemWasChangedHandler;
        this.Controller.OnFocusedItemWillHide += OnFocusedItemWasChangedHandler;

        // Runs once with the current focus so the log button is correct before any event arrives.
        OnFocusedItemWasChangedHandler(this.Controller.FocusedItem);
    }

    protected override void OnEnable() {
        base.OnEnable();

        // On iPhone the close button is inactive while no project is loaded.
        if(Application.platform == RuntimePlatform.IPhonePlayer) {
            closeButton.Passive = ProjectOpener.Instance.LoadedProject == null;
        }

        editButton.CurrentState = AreElementsInEditMode ? (int)StyleState.Highlighted : (int)StyleState.Passive;
        amazon.lib.Web.OnConnectionChanged += InternetConnectionChanged;
        ProjectOpener.Instance.LoadedProjectChanged += LoadedProjectChanged;
        RevisionControl.Instance.TicketChanged += CurrentUserChanged;

        // Called once with the current loaded project so focus matches it as soon as the screen is
        // enabled.
        LoadedProjectChanged(ProjectOpener.Instance.LoadedProject);
    }

    protected override void OnDisable() {
        base.OnDisable();
        amazon.lib.Web.OnConnectionChanged -= InternetConnectionChanged;

        // The singleton instances are null-checked here, while the Web event handler is removed
        // unconditionally.
        if(RevisionControl.Instance != null) {
            RevisionControl.Instance.TicketChanged -= CurrentUserChanged;
        }

        if(ProjectOpener.Instance != null) {
            ProjectOpener.Instance.LoadedProjectChanged -= LoadedProjectChanged;
        }
    }

    #endregion

    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
        if(to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
            return;

        // Arriving from the progress or modal screen uses the slow animation, otherwise medium.
        if(to == ScreensEnum.PROJECTS_GALLERY_SCREEN) {
            this.AnimationType = from == ScreensEnum.PROGRESS_SCREEN || from == ScreensEnum.MODAL_SCREEN ? AnimationEnum.Slow : AnimationEnum.Medium;

            if(RevisionControl.Instance.NeedAuthorization) {
                Action onAuthorize = () => {
                    // It's possible case when we activated request for authorization while we have been in gallery state.
                    // Since we do not assosive event with concrete requestor, just get confirmation we have not changed a state in the meantime.;
                    if(FeaturesController.Instance.CurrentState == ScreensEnum.PROJECTS_GALLERY_SCREEN) {
                        StopAllCoroutines();
                        Minimized = false;
                    } else {
                        FeaturesController.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
                    }
                };

                // Hands the showing step to the login screen as a callback instead of showing the
                // screen here.
                LoginScreen.Instance.CallAgainIfAuthorized(onAuthorize);

                // Auto login for enterprise
                if (vim.HostApp.IsEnterprise) {
                    // Only Windows player and editor builds try SSO.Auth; when it returns
                    // credentials they are passed straight to LoginScreen.Login, and when it fails
                    // nothing more happens here.
                    switch (Application.platform) {
                        case RuntimePlatform.WindowsPlayer:
                        case RuntimePlatform.WindowsEditor:
                        {
                                // Try auth via SSO before login screen
                                string username;
                                string password;

                                if (services.SSO.Auth(out username, out password))
                                {
                                    LoginScreen.Instance.Login(username, password);
                                }
                                break;
                        }
                    }
                }
            } else {
                // An enterprise user whose account is pending gets the profile screen instead of
                // the gallery.
                if (vim.HostApp.IsEnterprise && vim.UserInfo.CurrentUser.pending) {
                    ProfileScreen.Instance.Minimized = false;
                } else {
                    StopAllCoroutines();
                    Minimized = false;
                }
            }
        } else if(to == ScreensEnum.PROGRESS_SCREEN || to == ScreensEnum.MODAL_SCREEN) {
            // Moving to the progress or modal screen minimizes after 0.3 seconds; any other target
            // minimizes at once.
            var procedure = MinimizeWithDelay(0.3f);
            StartCoroutine(procedure);
        } else {
            Minimized = true;
        }
    }
    #region Custom implementation

    #region Handling of Controller events

    private void OnFocusedItemWasChangedHandler(GalleryElementModel to) {
        bool state = DetermineShowLogAbility(to);
        showLog.Blocked = !state;
    }

    private void ProjectElementWasAdded(GalleryElementModel e) {
        ProjectElementModel projectModel = e as ProjectElementModel;
        if(projectModel == null)
            return;

        // A new tile takes focus only if its project is Loaded and either nothing is focused yet
        // or it is a cloud project, so a loaded cloud project can replace an existing focus.
        if(Controller.FocusedItem == null || projectModel.Project.IsCloud) {
            if(projectModel.ProjectElementState.Has(ProjectElementModel.ProjectElementStateEnum.Loaded))
                Controller.FocusedItem = projectModel;
        }

        // The new tile's Edit flag is set or cleared to match the current mode, so it looks like
        // the rest of the gallery.
        if(AreElementsInEditMode) {
            projectModel.ProjectElementState |= ProjectElementModel.ProjectElementStateEnum.Edit;
        } else {
            projectModel.ProjectElementState &= ~ProjectElementModel.ProjectElementStateEnum.Edit;
        }
    }

    #endregion

    #region Handling of LoginScreen events

    /// <summary>
    /// A ticket change rebuilds the gallery only while the screen is visible.
    /// </summary>
    private void CurrentUserChanged(amazon.lib.ITicket ticket) {
        if(Visible) {
            Controller.Rebuild();
        }
    }

    #endregion
    #region Handling of common events

    private void InternetConnectionChanged(bool connected) {
        // Only a reconnect while visible rebuilds; losing the connection does nothing here.
        if(connected && Visible) {
            Controller.Rebuild();
        }
    }

    #endregion

    #region Handling of ProjectOpener events

    private void LoadedProjectChanged(Project project) {
        if(Application.platform == RuntimePlatform.IPhonePlayer) {
            this.closeButton.Passive = project == null;
        }

        // With no loaded project, an empty Id is passed to FocusElement.
        string projectId = project != null ? ProjectHelper.Id(project) : string.Empty;
        Controller.FocusElement(projectId);
    }

    #endregion

    protected override void Quit() {
        // With a project open, Quit returns to the previous state instead of closing the app.
        if(ProjectOpener.Instance.LoadedProject != null) {
            FeaturesController.Instance.RevertState();
        } else {
            Platform.Quit();
        }
    }

    private void ShowProjects() {
        Controller.Filter = this.filterRequestManager;
        this.Builder = this.galleryBuilder;

        this.mainToolbar.setEnabled(true);
        this.galleryMiddle.setEnabled(true);

        if(Controller.FocusedItem == null) {
            string projectId = ProjectHelper.Id(ProjectOpener.Instance.LoadedProject);
            if(Controller.FocusElement(projectId)) {
                Controller.CenterTheFocusedItem();
                OnFocusedItemWasChangedHandler(Controller.FocusedItem);
            }
        }
    }

    private void ShowChangesLog() {
        // Rechecked at click time, since focus, filter or connection may have changed since the
        // button was last unblocked.
        if(!DetermineShowLogAbility(Controller.FocusedItem))
            return;
        
        // The check above guarantees the focused item is a ProjectElementModel, so the cast result
        // is not null.
        var model = (Controller.FocusedItem as ProjectElementModel);
        var projectItem = model.Project;
        
        ProjectRevisionsScreen.Instance.Show(projectItem);
    }
    #endregion
}

}
