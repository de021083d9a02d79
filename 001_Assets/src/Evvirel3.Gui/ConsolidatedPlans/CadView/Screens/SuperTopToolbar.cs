#define LAUNCH_EDITOR
using amazon.lib;
using config;
using iGUI;
using System;
using System.Linq;

using UnityEngine;


using aux;
using application.logic;
using vib;
using application.dialogs;
using system.events;
using vim;
using InControl;
using system.network;
using system.dialogs;
using vib.dependencyInterface;
using ui.common;
using ui.screens;
using application.controllers;
using DorviLin;

[RequireComponent (typeof (iGUIElement))]
public partial class SuperTopToolbar : MonoBehaviour
{
    public const int height = 33;
    [SerializeField] private Area about;
    [SerializeField] private ExpandableComboBox projectMenuComboBox;
    [SerializeField] private ToggleButton      projectMenuNewProject;
    [SerializeField] private ToggleButton      projectMenuOpenProject;
    [SerializeField] private Element           projectMenuImportElement;
    [SerializeField] private ToggleButton      projectMenuRevisions;
    [SerializeField] private Element           projectMenuSaveAsElement;
    [SerializeField] private Element           projectMenuExportToElement;
    [SerializeField] EditProjectMenuController editProjectMenuController;
    [SerializeField] private ToggleButton shareProjectElement;
    [SerializeField] private MultistateButton syncButton;
    [SerializeField] private ToggleButton mode2d;
    [SerializeField] private ToggleButton mode3d;
    [SerializeField] private ToggleButton modeIssueTracker;
    [SerializeField] private Element notification;
    [SerializeField] private Area editor;
    [SerializeField] private ToggleButton preferences;
    [SerializeField] private Element user;
    [SerializeField] private Element userPipka;
    [SerializeField] private Area quitHotKeyElement;
    [SerializeField] private Area openHotKeyElement;
    [SerializeField] private Area importHotKeyElement;

    public iGUIElement container { get; private set; }

    private const string    urlTemplate = "http://help.evvirel.example/{0}";

    private bool _forceHide = false;
    public bool forceHide
    {
        get { return _forceHide; }
        set {
            if (_forceHide == value) return;
            _forceHide = value;
            RefreshVisibility();
        }
    }
    private bool _forceHideOnFullScreen = false;
    public bool forceHideOnFullScreen
    {
        get { return _forceHideOnFullScreen; }
        set
        {
            if (forceHideOnFullScreen == value) return;
            _forceHideOnFullScreen = value;
            RefreshVisibility();
        }
    }
    private bool _forceHideOnScreenShot = false;
    public bool forceHideOnScreenShot
    {
        get { return _forceHideOnScreenShot; }
        set
        {
            if (_forceHideOnScreenShot == value) return;
            _forceHideOnScreenShot = value;
            if (_forceHideOnScreenShot)
            {
                container.enabled = false;
            } else if (IsVisible)
            {
                RefreshVisibility();
            }
        }
    }
    private bool _forceHideOnNewIssue = false;
    public bool forceHideOnNewIssue
    {
        get { return _forceHideOnNewIssue; }
        set
        {
            if (_forceHideOnNewIssue == value) return;
            _forceHideOnNewIssue = value;
            if (_forceHideOnNewIssue)
            {
                container.enabled = false;
            }
            else if (IsVisible)
            {
                RefreshVisibility();
            }
        }
    }

    FeaturesController featuresController;
    static System.Action bbm;

    void Awake()
    {
        this.container = GetComponent<iGUIElement>();
    }

    void Start()
    {
        if (VRManager.VRActive)
        {
            projectMenuNewProject.setEnabled(false);
            shareProjectElement.setEnabled(false);
            modeIssueTracker.setEnabled(false);
            mode2d.setEnabled(false);
        }
        
        about.clickCallback += HandleAboutClick;
        quitHotKeyElement.clickCallback += Platform.Quit;
        openHotKeyElement.clickCallback += ShowOpenProjectWindow;
        importHotKeyElement.clickCallback += () => ProjectHelper.ShowImportNewSourceDialog();

        bool isEditorAvalable = RevisionControl.IsEditorAvalable();
        projectMenuImportElement.setEnabled(isEditorAvalable);
        projectMenuExportToElement.setEnabled(isEditorAvalable);
        importHotKeyElement.setEnabled(projectMenuImportElement.enabled);
        editor.setEnabled(false);

        projectMenuNewProject.clickCallback              += HandleNewProject;
        projectMenuOpenProject.clickCallback             += ShowOpenProjectWindow;
        projectMenuImportElement.clickCallback           += () => ProjectHelper.ShowImportNewSourceDialog();
        projectMenuRevisions.clickCallback               += () => {};
        projectMenuSaveAsElement.clickCallback           += () => ProjectHelper.ShowSaveAsDialog();
        projectMenuExportToElement.clickCallback         += () => ProjectHelper.ShowExportToDialog();
        shareProjectElement.clickCallback                += HandleShareProjectClick;
        syncButton.clickCallback                         += () => ProjectHelper.SyncLoadedProject();
        mode2d.clickCallback                             += Handle2d;
        mode3d.clickCallback                             += Handle3d;
        modeIssueTracker.clickCallback                   += HandleIssueTracker;
        preferences.clickCallback                        += HandlePreferencesClick;
        editor.clickCallback                             += HandleditorClick;
        user.clickCallback                               += HandleUserClick;

        featuresController = Singleton<FeaturesController>.Instance;
        featuresController.CurrentStateChanged += ProcessStateChanging;

        container.enableCallback += (iGUIElement e) => { Refresh(); };
        Singleton<IssueTrackerScreen>.Instance.OnVisibilityChanged += (bool b) => { Refresh(); };

        Singleton<ProjectOpener>.Instance.OnProjectAccessChanged += (amazon.lib.ProjectAccess from, amazon.lib.ProjectAccess to) =>
        {
            Refresh();
        };

        Singleton<ProjectOpener>.Instance.OnProjectPropertiesWereChanged += (vib.Project project) => { Refresh(); };
        Singleton<ProjectOpener>.Instance.OnProjectSyncActiveWasChanged += Refresh;

        Singleton<Markers2>.Instance.OnNotifiactionsChanged += UpdateMarkersNotifications;
        Singleton<RevisionControl>.Instance.Prj4_ChangedViewerScene += Refresh;

        bool consolidatedBInary = config.StartupSettings.IsBinaryConsolidated;
        projectMenuComboBox.ToggleButon.setEnabled(!consolidatedBInary && projectMenuComboBox.ToggleButon.enabled);
        syncButton.setEnabled(!consolidatedBInary && syncButton.enabled);
        shareProjectElement.setEnabled(!consolidatedBInary && shareProjectElement.enabled);
        editor.setEnabled(!consolidatedBInary && editor.enabled);
        user.setEnabled(!consolidatedBInary && user.enabled);
        userPipka.setEnabled(!consolidatedBInary && userPipka.enabled);
        editProjectMenuController.Initialize();
    }

    void Update()
    {
        if (featuresController.CurrentState == ScreensEnum.MODAL_SCREEN || featuresController.CurrentState == ScreensEnum.MEASSAGE_BOX || featuresController.CurrentState == ScreensEnum.MODAL_BOX) return;

        CheckToShowOpenProjectWindow();
    }

    void CheckToShowOpenProjectWindow()
    {
        if (!Singleton<Platform>.Instance.Initialized)
            return;

        if (config.StartupSettings.IsBinaryConsolidated)
            return;

        if (featuresController.CurrentState == ScreensEnum.PROGRESS_SCREEN ||
            featuresController.CurrentState == ScreensEnum.SETTINGS_SCREEN  ||
            featuresController.CurrentState == ScreensEnum.NEW_PROJECT_SCREEN ||
            featuresController.CurrentState == ScreensEnum.ABOUT_SCREEN ||
            featuresController.CurrentState == ScreensEnum.PROJECT_REVISINS_SCREEN)
        {
            return;
        }

        if (Singleton<ProjectOpener>.Instance.LoadedProject != null)
            return;

        ShowOpenProjectWindow();
    }

    protected void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX)
            return;

        RefreshVisibility();
        Refresh();
    }

    public bool IsVisible
    {
        get
        {
            var state = Singleton<FeaturesController>.Instance.CurrentState;
            bool res = forceHide || forceHideOnFullScreen || forceHideOnNewIssue || forceHideOnScreenShot ||
                       state == ScreensEnum.INITIALIZATiON ||
                       state == ScreensEnum.OBSERVER_SCREEN ||
                       state == ScreensEnum.ABOUT_SCREEN ||
                       state == ScreensEnum.MODAL_SCREEN ||
                       state == ScreensEnum.PROGRESS_SCREEN ||
                       state == ScreensEnum.SHEETS_IMPORT_SCREEN ||
                       state == ScreensEnum.NEW_PROJECT_SCREEN ||
                       state == ScreensEnum.DOCUMENT_REVISIONS_SCREEN ||
                       state == ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN;
            return !res;
        }
    }

    void RefreshVisibility()
    {
        if (forceHideOnScreenShot || forceHideOnNewIssue)
            return;

        container.setEnabled(IsVisible);
    }

    void Refresh()
    {
        if (!IsVisible)
            return;

        var project = Singleton<ProjectOpener>.Instance.LoadedProject;
        bool isExistProject = project != null;
        bool isProjectEditable = (Singleton<ProjectOpener>.Instance.IsProjectEditable);
        ScreensEnum state = Singleton<FeaturesController>.Instance.CurrentState;
        bool isUserInNDA = UserInfo.CurrentUser != null;
        bool existEditor = RevisionControl.IsEditorAvalable();

        bool isPrj4 = isExistProject && !(string.Compare(project.Params.version, "v4.00") < 0);

        projectMenuImportElement.Passive = !isExistProject || !isProjectEditable || !existEditor;
        importHotKeyElement.Passive = projectMenuImportElement.Passive;
        projectMenuSaveAsElement.Passive = !isExistProject || !isPrj4 || !isUserInNDA;
        projectMenuRevisions.Passive = !isExistProject || !isPrj4 || !isUserInNDA || project.IsLocal;
        projectMenuExportToElement.Passive = !isExistProject || !isPrj4 || !existEditor;

        syncButton.Passive = !isExistProject || !isProjectEditable || !Singleton<ProjectOpener>.Instance.IsProjectSyncActive;
        syncButton.CurrentState = (syncButton.Active && project != null && !project.IsLocal) ? 1 : 0;

        shareProjectElement.CurrentState = (state == ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN) ? 1 : 0;
        shareProjectElement.Passive = !isExistProject || !isProjectEditable;
        
        bool markersVisible = Singleton<IssueTrackerScreen>.Instance.Visible;

        modeIssueTracker.Passive = !isExistProject;
        modeIssueTracker.CurrentState = (markersVisible || state == ScreensEnum.ATTACHMENTS_GALLERY_SCREEN) ? 1 : 0; //гуи экран в котором есть система редактирования маркеров, тоже считаем что это режимтрекера


        mode2d.Passive = !isExistProject;
        mode2d.CurrentState = (state == ScreensEnum.SHEETS_GALLERY_SCREEN || state == ScreensEnum.SHEET_FULLVIEW_SCREEN) ? (markersVisible ? 1 : 2) : 0;

        bool isSceneExist = isExistProject && project.Prj4_IsExistViewerScene();
        mode3d.Passive = !isSceneExist;
        mode3d.CurrentState = (SceneBuilder2.Instance != null) &&
                              (
                                  state == ScreensEnum.SCENE_SCREEN || 
                                  state == ScreensEnum.RULER_SCREEN || 
                                  state == ScreensEnum.MAP_SCREEN || 
                                  state == ScreensEnum.SECTION_CUT ||
                                  state == ScreensEnum.TRACK_VIEWER_SCREEN ||
                                  state == ScreensEnum.TRACK_RECORDER_SCREEN ||
                                  state == ScreensEnum.TRACKS_GALLERY_SCREEN ||
                                  state == ScreensEnum.TRACK_FULLVIEW_SCREEN ||
                                  state == ScreensEnum.OBJECT_INFO_SCREEN 
                              )
                              ? (markersVisible ? 1 : 2) : 0;

        bool isExistCads = isExistProject && project.Prj4_IsExistCads();
        editor.Passive = !isExistCads || !isProjectEditable || !existEditor;

        preferences.CurrentState = (state == ScreensEnum.SETTINGS_SCREEN) ? 1 : 0;

        UpdateMarkersNotifications(Singleton<Markers2>.Instance.lastNotificationsCount);

        editProjectMenuController.Refresh();
    }

    void OpenLastSheetOrGallery()
    {
        if (string.IsNullOrEmpty(SheetFullViewScreen.lastSheetUUID))
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
        }
        else
        {
            Singleton<SheetFullViewScreen>.Instance.OpenFullViewAndSetSheet(SheetFullViewScreen.lastSheetUUID, false);
        }
    }

    void UpdateMarkersNotifications(int num)
    {
        notification.setEnabled(num > 0);
        notification.Title = (num > 0)
            ? ((num > 99) ? UserText.InfinityChar : (num.ToString()))
            : string.Empty;
        notification.Tooltip = num.ToString();
    }

    void HandleUserClick()
    {

    }

    void HandleNewProject()
    {
        featuresController.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
    }

    void ShowOpenProjectWindow()
    {
        featuresController.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
    }

    void HandleShareProjectClick()
    {
        var loadedProject = Singleton<ProjectOpener>.Instance.LoadedProject;
        if (loadedProject != null && loadedProject.IsLocal && ViewerMaster.instance.IsLockHostDB)
        {
            Trace.Error(UserText.ErrorProjectIsLocked);
            return;
        }
        featuresController.CurrentState = ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN;
    }

    void Handle2d()
    {
        if (mode2d.CurrentState == 2)
            return;

        var iTScreen = Singleton<IssueTrackerScreen>.Instance;
        iTScreen.CallCloseOnHandler();

        if (!Singleton<SheetFullViewScreen>.Instance.Visible)
        {
            OpenLastSheetOrGallery();
        }
    }

    void Handle3d()
    {
        if (mode3d.CurrentState == 2) return;

        SceneScreen.Load3d();
    }

    void HandleIssueTracker()
    {
        if (modeIssueTracker.CurrentState == 1)
            return;

        if (Singleton<Markers2>.Instance.IsMarkersEnabledForView())
        {
            Singleton<IssueTrackerScreen>.Instance.guiMarkers.markersList.SortMarkers();
            if (featuresController.CurrentState == ScreensEnum.SHEET_FULLVIEW_SCREEN)
            {
                Singleton<SheetFullViewScreen>.Instance.HandleIssueTrackerBtn();
            }
            else
            {
                Singleton<SceneScreen>.Instance.HandleIssueTrackerBtn();
            }
        }
        else
        {
            Singleton<Markers2>.Instance.ShowMarkersLockedMessage();
        }
    }

    void HandleAboutClick()
    {
        featuresController.CurrentState = ScreensEnum.ABOUT_SCREEN;
    }

    void HandleHelpClick()
    {
        Singleton<LeftPanel>.Instance.Minimized = true;
        string helpVersion = UserText.helpVersion;
        helpVersion = helpVersion.Replace('.', '_');
        string url = string.Format(urlTemplate, helpVersion);
        UnityHelpers.OpenURL(url);
    }

    void HandlePreferencesClick()
    {
        featuresController.ChangeCurrentState(ScreensEnum.SETTINGS_SCREEN);
    }

    void HandleditorClick()
    {
#if LAUNCH_EDITOR
        ViewerMaster.instance.LauchEditor();
#endif
    }
}
