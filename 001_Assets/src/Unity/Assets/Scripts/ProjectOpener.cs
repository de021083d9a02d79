/*
 * Manages the one project the viewer has open: it opens local files and cloud projects, converts
 * projects older than v4.00, makes an old revision current, duplicates or exports a project, moves
 * the working folder and syncs changes back to the cloud. Each public entry point checks Buzy,
 * sets the operation title and OperationResult, and builds a float-yielding step sequence. It then
 * hands that sequence to ProgressScreen.Run with an error handler and a final callback. Opening a
 * project first goes through SaveProjectChanges, so unsynced viewer edits can be pushed before the
 * current project is replaced. LoadedProject is the hub of shared state: its setter closes the old
 * project, and it also refreshes project info and access, opens markers and raises events.
 */
using amazon.lib;
using application.logic;
using aux;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using vim;
using vib;
using ui.screens;
using Debug = UnityEngine.Debug;

public sealed partial class ProjectOpener : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key for the recently opened projects. They are stored as one string in the
    /// format that Serialize writes and Parse reads.
    /// </summary>
    public const string LastOpenProjectsKey = "last_open_projects_serialized";
    /// <summary>
    /// Separator between keys and values in the serialized recent-projects string. It also comes
    /// after the last value, so the stored string always ends with it.
    /// </summary>
    private const char saveDelimeter = 'Њ';

    public ProjectOpener()
    {
    }

    /// <summary>
    /// Maps each project URI (from ProjectHelper.Uri) to the time it was last opened, written as
    /// DateTime.UtcNow.ToString(). Awake loads it and updateLastReference rewrites it. It is
    /// static, so every instance shares the same map.
    /// </summary>
    public static Dictionary<string, string> lastOpenedProjects = new Dictionary<string, string>();

    /// <summary>
    /// Backing field of LoadedProject. OnCreatedProject writes it directly to swap in an uploaded
    /// project without going through the setter's Close.
    /// </summary>
    private Project _loadedPrject;

    /// <summary>
    /// Raised from _loadedProjectAfterSet with the new project, which is null after an unload.
    /// </summary>
    public event Action<Project> LoadedProjectChanged;

    /// <summary>
    /// Carries the current step and the transferred and total byte counts. Awake subscribes a
    /// handler that turns these into the progress screen's detail text.
    /// </summary>
    public event Action<LoadingStepEnum, long, long> ProgressChanged;

    /// <summary>
    /// Static shortcut that returns null when no ProjectOpener singleton exists, so callers need no
    /// instance check.
    /// </summary>
    public static Project LoadedProjectS
    {
        get
        {
            var opener = Singleton<ProjectOpener>.Instance;
            if (opener != null)
                return opener.LoadedProject;
            return null;
        }
    }

    /// <summary>
    /// True when the open project must not be changed: a specific old revision, a project older
    /// than v4.00, or a project whose viewer lock could not be taken. selectRevison and the lock
    /// steps set it.
    /// </summary>
    public bool LoadedProjectIsReadOnly
    {
        get;
        private set;
    }

    public Project LoadedProject
    {
        get
        {
            return _loadedPrject;
        }

        // Assigning the same reference does nothing. Otherwise the setter logs the change and
        // closes the old project, which includes disposing it. Only then does it store the new
        // value and run the follow-up refresh, so listeners always see the new project after the
        // old one is released.
        set
        {
            if (_loadedPrject == value) return;

            string oldValue = _loadedPrject != null ? _loadedPrject.Title : string.Empty;
            string newValue = value != null ? value.Title : string.Empty;
            UnityEngine.Debug.LogWarning("Loaded project changed: " + oldValue + " => " + newValue);
            // Close reads LoadedProject, which still returns the old project at this point. The
            // field must be replaced only after this call, or Close would dispose the incoming
            // project instead.
            Close(false);
            _loadedPrject = value;
            _loadedProjectAfterSet();
        }
    }

    /// <summary>
    /// Follow-up work after the loaded project changes. It refreshes the project info, opens
    /// markers, recomputes access (which fetches project info once more), raises
    /// LoadedProjectChanged and tells the network client. For a cloud project it also starts a
    /// content request.
    /// </summary>
    private void _loadedProjectAfterSet()
    {
        RefreshProjectInfo();
        if (_loadedPrject != null)
            Singleton<Markers2>.Instance.OpenProject(_loadedPrject);

        // Recomputes ProjectAccess for the new project. When the project is null this ends at
        // ProjectAccess.None, which raises OnProjectAccessChanged if the value differs.
        RefreshProjectAcess();

        if (LoadedProjectChanged != null)
            LoadedProjectChanged(_loadedPrject);

        if (Singleton<NetworkControl>.Instance != null &&
            Singleton<NetworkControl>.Instance.Client != null)
        {
            Singleton<NetworkControl>.Instance.Client.OnLoadedProject(_loadedPrject);
        }

        // For a cloud project with a Trumb, this asks RevisionControl for the S_PV content
        // subtype. The callback passed in is empty, so the result is not used here.
        if (_loadedPrject != null && !_loadedPrject.IsLocal)
        {
            Project.Trumb trumb = _loadedPrject.Prj4_GetTrumb();
            if (trumb != null)
            {
                Action<ResultInfo, string> callback = (res, sres) =>
                {
                };

                RevisionControl.Prj4_RequestContent(trumb, Project.ContentSubtype.S_PV, callback, null, -1, 1);
            }
        }
    }

    /// <summary>
    /// Called after a new project is created. When uploaded is true, the local project that was
    /// just uploaded becomes the cloud project in place. Otherwise the new local project is opened
    /// through the normal setter path and locked. Both paths then record it as the last reference
    /// and schedule a properties-changed event. A local project finishes loading at once, while a
    /// cloud one moves to the share-settings screen.
    /// </summary>
    public void OnCreatedProject(Project project, bool uploaded)
    {
        if (uploaded)
        {
            // Upload path. Markers are closed and the document cache is written before marker data
            // is converted to the cloud reference. The field is then set directly, so the setter's
            // Close, and the dispose it performs, is skipped for this swap.
            Marker.api.CloseProject();
            LoadedProject.Prj4_DocumentCacheBeforeCloseProject();
            Marker.api.ConvertLocalToCloud(project.GetProjectReference());
            selectRevison(project, -1);
            _loadedPrject = project;

            _loadedProjectAfterSet();
            if (SceneBuilder2.Instance != null)
                SceneBuilder2.Instance.OnProjectUploadToCloud(_loadedPrject);

            project.Prj4_UpdateViewerBranchChanges();
            RevisionControl.OpProjectListProjectUploaded(project);
        }
        else
        {
            // Local path. The viewer lock on the current project is released before it is
            // unloaded. The new project then gets its revision selected before it is assigned, so
            // LoadedProjectChanged listeners see a selected revision.
            if (LoadedProject != null)
                DorviLin.ViewerMaster.instance.LoadedProjectUnLock();
            LoadedProject = null;
            selectRevison(project, -1);
            LoadedProject = project;
            DorviLin.ViewerMaster.instance.LoadedProjectLock(project);

            RevisionControl.OpProjectListProjectCreated(project);
        }

        // Uses revision -1 and loadCacheOnly false, so a later TryOpenAgain reopens the latest
        // state of this project.
        updateLastReference(LoadedProject.GetProjectReference(), -1, null, false);
        FireDelayedOnProjectPropertiesWereChanged();
        // A local project is done, so LoadingHasFinished(false) picks the screen and raises
        // AfterLoad. A cloud project goes to the share settings screen and raises AfterLoad itself
        // instead.
        if (project.IsLocal)
        {
            LoadingHasFinished(false);
        }
        else
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN;
            if (AfterLoad != null)
                AfterLoad(LoadedProject);
        }
    }

    private BelbevikProjectInfo _belbevikProjectInfo;

    public BelbevikProjectInfo BelbevikProjectInfo
    {
        get
        {
            return _belbevikProjectInfo;
        }
    }

    /// <summary>
    /// False when no project info has been fetched, which is always the case for a local project
    /// because RefreshProjectInfo only queries cloud projects.
    /// </summary>
    public bool LoadedProjectIsSuspendedOrArchived()
    {
        return BelbevikProjectInfo != null &&
               (BelbevikProjectInfo.suspended || BelbevikProjectInfo.archived);
    }

    private ProjectAccess _projectAccess;

    public ProjectAccess ProjectAccess
    {
        get
        {
            return _projectAccess;
        }

        // Private setter. OnProjectAccessChanged fires only on a real change and receives the old
        // and new access levels.
        private set
        {
            if (_projectAccess == value) return;

            var oldValue = _projectAccess;
            _projectAccess = value;

            if (OnProjectAccessChanged != null)
                OnProjectAccessChanged(oldValue, _projectAccess);
        }
    }

    public event Action<ProjectAccess, ProjectAccess> OnProjectAccessChanged;

    /// <summary>
    /// Works out the access level of a given project without touching the opener's state. It
    /// returns None for null and Owner for a local project. For a cloud project it uses the
    /// accessLevel from RevisionControl.GetProjectInfo, and returns that call's result so callers
    /// can tell a failed lookup from missing rights.
    /// </summary>
    private Result RefreshProjectAcess(Project project, out ProjectAccess access)
    {
        access = ProjectAccess.None;
        if (project == null) return Result.OK;

        if (project.IsLocal)
        {
            access = ProjectAccess.Owner;
            return Result.OK;
        }

        // If the lookup fails and leaves clourInfo null, access stays None while the failing
        // result is still returned.
        BelbevikProjectInfo clourInfo = null;
        var res = RevisionControl.GetProjectInfo(project.GetProjectReference(), ref clourInfo);
        if (clourInfo != null)
        {
            access = clourInfo.accessLevel;
        }
        return res;
    }

    /// <summary>
    /// Same rules as the overload above, but for LoadedProject, and it also refreshes the cached
    /// BelbevikProjectInfo. The outcome is written to ProjectAccess on every return path.
    /// </summary>
    private Result RefreshProjectAcess()
    {
        var savedAccess = ProjectAccess.None;
        Action final = () =>
        {
            ProjectAccess = savedAccess;
        };
        // final assigns savedAccess to ProjectAccess and is handed to an ActionDisposer in this
        // using block. For that reason savedAccess is set before each return below, and a cloud
        // project whose info cannot be fetched ends with None.
        using (new ActionDisposer(final))
        {
            if (LoadedProject == null) return Result.OK;

            if (LoadedProject.IsLocal)
            {
                savedAccess = ProjectAccess.Owner;
                return Result.OK;
            }
            Result res = RefreshProjectInfo();
            if (BelbevikProjectInfo != null)
            {
                savedAccess = BelbevikProjectInfo.accessLevel;
            }
            return res;
        }
    }

    /// <summary>
    /// Clears the cached project info and, for a loaded cloud project, fetches it again. When
    /// nothing is fetched (no project, or a local one), it returns defaultResult and the info stays
    /// null.
    /// </summary>
    private Result RefreshProjectInfo(Result defaultResult = Result.OK)
    {
        _belbevikProjectInfo = null;
        if (LoadedProject != null && !LoadedProject.IsLocal)
        {
            return RevisionControl.GetProjectInfo(_loadedPrject.GetProjectReference(), ref _belbevikProjectInfo);
        }
        return defaultResult;
    }

    /// <summary>
    /// Runs when the revision-control ticket changes (see Awake). Any failure other than
    /// Http_Forbidden, or an access level of Unknown, unloads a cloud project. A local project is
    /// never unloaded here. On success or Forbidden, marker team and permission data is refreshed
    /// instead.
    /// </summary>
    public void CheckPermission()
    {
        Result res = RefreshProjectAcess();

        if ((res != Result.OK &&
             res != Result.Http_Forbidden) ||
            ProjectAccess == ProjectAccess.Unknown)
        {
            // The project is read once into a local so the null and IsLocal checks and the unload
            // all act on the same instance.
            var safe = LoadedProject;
            if (safe != null && !safe.IsLocal)
                LoadedProject = null;
        }
        else
        {
            Marker.api.TeamAndPermissionUpdate();
        }
    }

    public event Action<Project> OnProjectPropertiesWereChanged;

    private void FireOnProjectPropertiesWereChanged()
    {
        if (OnProjectPropertiesWereChanged != null)
            OnProjectPropertiesWereChanged(LoadedProject);
    }

    /// <summary>
    /// Defers OnProjectPropertiesWereChanged to the end of the current frame through a coroutine,
    /// so it fires after the work that started it in this frame.
    /// </summary>
    private void FireDelayedOnProjectPropertiesWereChanged()
    {
        StartCoroutine(OnProjectPropertiesWereChangedRequest());
    }

    private IEnumerator OnProjectPropertiesWereChangedRequest()
    {
        yield return new WaitForEndOfFrame();
        FireOnProjectPropertiesWereChanged();
    }

    /// <summary>
    /// True when no change may be made: a binary-consolidated build, a suspended or archived cloud
    /// project, a read-only project, or no signed-in user. IsProjectEditable and the lock steps
    /// build on this check.
    /// </summary>
    public bool AllChangeOperationsDisabled()
    {
        return config.StartupSettings.IsBinaryConsolidated ||
               LoadedProjectIsSuspendedOrArchived() ||
               LoadedProjectIsReadOnly ||
               UserInfo.CurrentUser == null;
    }

    public bool IsProjectEditable
    {
        get
        {
            // Editing also needs at least Edit access. This relies on the ordering of the
            // ProjectAccess enum values.
            return !AllChangeOperationsDisabled() && ProjectAccess >= ProjectAccess.Edit;
        }
    }

    private bool _isProjectSyncActive = false;

    /// <summary>
    /// When offline, this is always false. A local project counts as sync-active whenever the app
    /// is connected. For a cloud project it returns the flag kept up to date by
    /// onViewerBranchChanged and onLockHostDB.
    /// </summary>
    public bool IsProjectSyncActive
    {
        get
        {
            if (!Web.LastConnected) return false;
            if (LoadedProject != null && LoadedProject.IsLocal)
                return true;
            return _isProjectSyncActive;
        }
        private set
        {
            if (_isProjectSyncActive == value) return;
            _isProjectSyncActive = value;
            if (OnProjectSyncActiveWasChanged != null)
                OnProjectSyncActiveWasChanged();
        }
    }

    /// <summary>
    /// Unlike IsProjectSyncActive, this is false for a local project, so quitting only syncs a
    /// cloud project with pending viewer-branch changes.
    /// </summary>
    public bool IsSyncProjectOnApplicationQuit
    {
        get
        {
            if (!Web.LastConnected) return false;
            if (LoadedProject == null || LoadedProject.IsLocal) return false;

            return _isProjectSyncActive;
        }
    }

    public System.Action OnProjectSyncActiveWasChanged;

    /// <summary>
    /// Handler for Project.OnViewerBranchChanged, subscribed in Start. While the host database is
    /// locked the flag is held false. Otherwise it follows whether the viewer branch has changes.
    /// In consolidated builds the handler does nothing.
    /// </summary>
    void onViewerBranchChanged(bool changed)
    {
        if (!config.StartupSettings.IsBinaryConsolidated)
        {
            var locked = DorviLin.ViewerMaster.instance.IsLockHostDB;
            if (locked)
            {
                IsProjectSyncActive = false;
            }
            else
            {
                IsProjectSyncActive = changed;
            }
        }
    }

    /// <summary>
    /// When the host database becomes locked, sync is switched off. When it is unlocked, the
    /// project recomputes its viewer-branch changes, which raises OnViewerBranchChanged and so
    /// restores the flag.
    /// </summary>
    void onLockHostDB(bool locked)
    {
        if (LoadedProject != null)
        {
            if (locked)
            {
                IsProjectSyncActive = false;
            }
            else
            {
                LoadedProject.Prj4_UpdateViewerBranchChanges();
            }
        }
    }

    /// <summary>
    /// Sets up state that is needed before any other component uses the opener. Permissions are
    /// rechecked on each non-null ticket, the recent-projects map is loaded, and progress reports
    /// are routed to the detail text.
    /// </summary>
    private void Awake()
    {
        Singleton<RevisionControl>.Instance.TicketChanged += ticket =>
        {
            if (ticket == null) return;
            CheckPermission();
        };

        // When the preference is missing, the empty default parses to an empty map (see Parse).
        lastOpenedProjects = Parse(PlayerPrefs.GetString(LastOpenProjectsKey, string.Empty));

        ProgressChanged += (state, transferredBytes, totalBytes) =>
        {
            DetailInformation = Information(state, transferredBytes, totalBytes);
        };
    }

    /// <summary>
    /// Event subscriptions that go through other singletons are done here, after all Awake calls.
    /// The host-DB lock event is only used outside consolidated builds.
    /// </summary>
    private void Start()
    {
        Project.OnViewerBranchChanged += this.onViewerBranchChanged;
        if (!config.StartupSettings.IsBinaryConsolidated)
        {
            DorviLin.ViewerMaster.OnLockHostDB += this.onLockHostDB;
        }
    }

    /// <summary>
    /// Asks ScoreCounter what the current sync is doing and reports it through ProgressChanged. No
    /// score info maps to Loading with zero bytes. With no subscribers the method returns before
    /// querying.
    /// </summary>
    public void UpdateProgress()
    {
        if (ProgressChanged == null)
            return;

        ScoreCounter.ScoreInfo scoreInfo = ScoreCounter.GetScoreInfo();
        if (scoreInfo == null)
        {
            ProgressChanged(LoadingStepEnum.Loading, 0, 0);
        }
        else
        {
            // Maps each sync operation to a progress step. Checkout becomes Checkout, binary
            // upload becomes Commit, item download becomes UpdateItems, content download becomes
            // Update, content upload becomes PrepareCommit and vis-kit upload becomes
            // PrepareUpdate. Anything else is shown as Loading.
            LoadingStepEnum step =
                      scoreInfo.operation == SyncOperation.Sync_CheckOUT ? LoadingStepEnum.Checkout :
                          scoreInfo.operation == SyncOperation.Sync_UploadBinary ? LoadingStepEnum.Commit :
                              scoreInfo.operation == SyncOperation.Sync_DownloadItems ? LoadingStepEnum.UpdateItems :
                                  scoreInfo.operation == SyncOperation.Sync_DownloadContent ? LoadingStepEnum.Update :
                                      scoreInfo.operation == SyncOperation.Sync_UploadContent ? LoadingStepEnum.PrepareCommit :
                                          scoreInfo.operation == SyncOperation.Sync_UploadVisKit ? LoadingStepEnum.PrepareUpdate :
                                              LoadingStepEnum.Loading;

            ProgressChanged(step, scoreInfo.transferredBytes, scoreInfo.totalBytes);
        }
    }

    /// <summary>
    /// Opens the project named in the startup settings after Platform.ProcessReplacements expands
    /// its URI. If the open starts, input is ignored unless a message box is showing. If it does
    /// not start, the scene screen is shown.
    /// </summary>
    public void LoadDefaultProject()
    {
        var defprojUri = Platform.ProcessReplacements(config.StartupSettings.DefaultProject);
        ProjectReference reference = new ProjectReference(defprojUri);
        
        bool open = Open(reference);
        if (open)
        {
            if(Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX)
            {
                UIHelper.IgnoreInput = true;
            }
        }
        else
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
        }
    }

    public bool Open(amazon.lib.RevisionControl.ProjectItem item, bool loadCacheOnly = false)
    {
        return Open(item, -1, null, loadCacheOnly);
    }

    public bool Open(amazon.lib.RevisionControl.ProjectItem item, int revision, string version = null, bool loadCacheOnly = false)
    {
        if (item == null) return false;
        bool open = Open(item.Title, item.Reference, revision, version, loadCacheOnly);
        return open;
    }

    public bool Open(string title, ProjectReference reference)
    {
        return Open(title, reference, -1, null);
    }

    // a cloud project by its id (its bucket name), as a notification or the command line (-projectID=) gives it
    public bool Open(string title, string projectID)
    {
        return Open(title, new ProjectReference(projectID, null));
    }

    /// <summary>
    /// Sets the progress screen's project title before opening. A specific revision is shown
    /// 1-based: revision 2 of "Plan" is formatted with 3 through UserText.ProjectTitleAndRevision.
    /// </summary>
    private bool Open(string title, ProjectReference reference, int revision, string version = null, bool loadCacheOnly = false)
    {
        ProjectTitle = revision == -1 ? title : string.Format(UserText.ProjectTitleAndRevision, title, revision + 1);
        bool open = Open(reference, revision, version, loadCacheOnly);
        return open;
    }

    /// <summary>
    /// Repeats the last open request using the stored lastReference, lastRevision, lastVersion and
    /// lastLoadCacheOnly values. ErrorHandler, the UNC path step and the EXE export use it to retry
    /// or to return to the previous project.
    /// </summary>
    private bool TryOpenAgain(bool openCache)
    {
        var refr = this.lastReference;
        Debug.Log("Try open again: " + refr);
        return Open(refr, this.lastRevision, this.lastVersion, this.lastLoadCacheOnly);
    }

    /// <summary>
    /// Arguments of the most recent open request. They are written by updateLastReference, used to
    /// skip a duplicate open, and replayed by TryOpenAgain.
    /// </summary>
    private ProjectReference lastReference;
    private int lastRevision;
    private string lastVersion;
    private bool lastLoadCacheOnly;

    /// <summary>
    /// Records an open request. A null reference leaves everything untouched. Otherwise the URI's
    /// timestamp is updated and the whole map is saved to PlayerPrefs. A failure while saving is
    /// logged, and the revision, version and cache-only values are still stored.
    /// </summary>
    private void updateLastReference(ProjectReference reference, int revision, string version, bool loadCacheOnly)
    {
        if (reference == null) return;

        try
        {
            lastReference = reference;
            // Reopening a project overwrites its timestamp, so the map keeps one entry per URI.
            lastOpenedProjects[aux.ProjectHelper.Uri(reference)] = DateTime.UtcNow.ToString();
            string serialized = Serialize(lastOpenedProjects);
            PlayerPrefs.SetString(LastOpenProjectsKey, serialized);
            PlayerPrefs.Save();
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }

        lastRevision = revision;
        lastVersion = version;
        lastLoadCacheOnly = loadCacheOnly;
    }

    /// <summary>
    /// Writes each pair as key, delimiter, value, delimiter. For example, {"a":"t1","b":"t2"}
    /// becomes a, t1, b and t2, each followed by the delimiter. The order follows the dictionary's
    /// enumeration.
    /// </summary>
    private string Serialize(Dictionary<string, string> dict)
    {
        StringBuilder stringBuilder = new StringBuilder();

        foreach (var kvp in dict)
        {
            stringBuilder.Append(kvp.Key);
            stringBuilder.Append(saveDelimeter);
            stringBuilder.Append(kvp.Value);
            stringBuilder.Append(saveDelimeter);
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Reverses Serialize. Splitting the example string gives five parts, the last one empty
    /// because of the trailing delimiter. 5 / 2 = 2 pairs are read and the empty tail is dropped.
    /// An empty input splits into one empty part and gives an empty map.
    /// </summary>
    private Dictionary<string, string> Parse(string str)
    {
        string[] parts = str.Split(saveDelimeter);

        var dict = new Dictionary<string, string>(parts.Length);

        // Integer division ignores an odd final part, so a string cut short loses only its last,
        // incomplete pair.
        for (int i = 0; i < parts.Length / 2; i++)
        {
            dict[parts[2 * i]] = parts[2 * i + 1];
        }

        return dict;
    }

    /// <summary>
    /// Central open routine. A null reference returns false. A repeated request for the latest
    /// revision of the same reference, with identical arguments while a project is loaded, also
    /// returns false. Otherwise the request is recorded and OpenProject starts the work. Exceptions
    /// are logged and shown as a can't-open error.
    /// </summary>
    private bool Open(ProjectReference reference, int revision = -1, string version = null, bool loadCacheOnly = false)
    {
        if (reference == null) return false;
        // lastRevision == -1 limits the skip to the latest revision, so asking again for an old
        // revision always reopens.
        if (LoadedProject != null &&
            lastReference != null && lastRevision == -1 &&
            lastReference.Equals(reference) && lastRevision == revision &&
            lastVersion == version && lastLoadCacheOnly == loadCacheOnly)
            return false;
        // The request is recorded before opening, so even a failed attempt can be retried through
        // TryOpenAgain.
        updateLastReference(reference, revision, version, loadCacheOnly);

        try
        {
            return OpenProject(reference, revision, version, loadCacheOnly);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            Trace.Error(string.Format(UserText.CantOpenProject, aux.ProjectHelper.Uri(reference)));
            return false;
        }
    }

    private bool _loading = false;

    /// <summary>
    /// True while an operation that uses the progress screen is running. The public entry points
    /// refuse to start a second one while it is set.
    /// </summary>
    public bool Buzy
    {
        get
        {
            return _loading;
        }

        private set
        {
            if (_loading == value) return;

            _loading = value;
        }
    }

    /// <summary>
    /// Called with the project once loading has finished and the first screen has been chosen.
    /// </summary>
    public Action<Project> AfterLoad;
    /// <summary>
    /// Called from Close before the project is disposed. The bool is true when the application is
    /// quitting.
    /// </summary>
    public Action<Project, bool> BeforeUnload;

    /// <summary>
    /// Chooses and starts the loading sequence but does not wait for it, so true means "started". A
    /// busy opener refuses. The title says synchronization when the same bucket is already loaded,
    /// and opening or loading-cache otherwise.
    /// </summary>
    private bool OpenProject(ProjectReference reference, int revision, string version = null, bool loadCacheOnly = false)
    {
        var uri = aux.ProjectHelper.Uri(reference);
        if (Buzy)
        {
            Debug.LogWarning("Can't load " + uri + " while " + aux.ProjectHelper.Uri(lastReference) + " loading!");
            return false;
        }

        Debug.Log("open reference: " + reference + ", revision: " + revision + ", url: " + uri);
        // isSync is true when the reference points at the bucket already loaded, so the same cloud
        // project is being opened again.
        bool isSync = LoadedProject != null && LoadedProject.Params.bucketName == reference.BucketName;
        if (!loadCacheOnly)
        {
            OperationTitle = isSync ? UserText.Synchronization : UserText.Opening;
        }
        else
        {
            OperationTitle = UserText.LoadingCache;
        }
        OperationResult = Result.OK;
        Buzy = true;

        // Choosing the sequence: the latest revision without cache-only uses DetermineOpener (a
        // file opens from disk, a cloud URI syncs). Cache-only is only possible for cloud URIs.
        // Any specific revision always syncs, with cache-only forced off.
        IEnumerable<float> process = null;
        if (revision == -1)
        {
            if (loadCacheOnly)
            {
                if (aux.ProjectHelper.UriToTheCloud(uri))
                {
                    process = SyncAndOpen(reference, revision, version, loadCacheOnly);
                }
                else
                {
                    Debug.LogError("project cache cant be loaded");
                    Buzy = false;
                    return false;
                }
            }
            else
            {
                var projectOpener = DetermineOpener(uri);
                process = projectOpener(reference);
            }
        }
        else
        {
            process = SyncAndOpen(reference, revision, version, false);
        }

        Action openNow = () =>
        {
            ProgressScreen.Run(process,
                ErrorHandler,
                delegate
                {
                    LoadingHasFinished(loadCacheOnly);
                },
                true);
        };

        // Unsynced changes to the current project are offered for sync first. openNow runs the
        // chosen sequence once that step has finished or been skipped.
        SaveProjectChanges(openNow);
        return true;
    }

    /// <summary>
    /// Runs action at the end of the current frame. The retries use it so the failed progress run
    /// can finish before a new open starts.
    /// </summary>
    IEnumerator runProcessWithDelay(Action action)
    {
        yield return new WaitForEndOfFrame();
        action();
    }

    /// <summary>
    /// Ends a load. Buzy is cleared and, when a project is loaded and this was not a cache-only
    /// load, the first screen is picked. That screen is 3D when requested or in VR or igloo mode,
    /// the sheet gallery when 2D is requested, and otherwise follows the marker state. The one-shot
    /// AfterLoadingSceneMode is reset to None once it is used.
    /// </summary>
    private void LoadingHasFinished(bool loadCacheOnly)
    {
        Buzy = false;
        if (!loadCacheOnly && LoadedProject != null)
        {
            // The 3D check comes first, so VR or igloo mode wins over a 2D request.
            if (config.StartupSettings.AfterLoadingSceneMode == config.StartupSettings.AfterLoadingSceneModeEnum.Mode3d ||
                VRManager.VRActive || Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive)
            {
                config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.None;
                ui.screens.SceneScreen.Load3d();
            }
            else if (config.StartupSettings.AfterLoadingSceneMode == config.StartupSettings.AfterLoadingSceneModeEnum.Mode2d)
            {
                config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.None;
                Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
            }
            else
            {
                // With markers enabled, a selected marker reopens its markup and no selection
                // shows the scene. With markers disabled, the sheet gallery is shown.
                MarkerElement2 marker = Singleton<GUIMarkers>.Instance.selectedMarker;
                bool IsMarkersEnabledForView = Singleton<Markers2>.Instance.IsMarkersEnabledForView();
                if (marker != null && IsMarkersEnabledForView)
                {
                    Singleton<Markers2>.Instance.OpenIssueMarkup(marker.markerComponent);
                }
                else if (IsMarkersEnabledForView)
                {
                    Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
                }
                else
                {
                    Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
                }
            }

            if (AfterLoad != null)
                AfterLoad(LoadedProject);
        }
        else if (process_convertPathToSharedLocationPath != null)
        {
            // A pending shared-path step owns the next open (it calls TryOpenAgain itself), so
            // only its marker is cleared here and the projects gallery is not shown.
            process_convertPathToSharedLocationPath = null;
        }
        else
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
        }
    }

    Result OperationResult { get; set; }

    /// <summary>
    /// Hook used to stop the step sequence that is running, for example by cancelling a marker
    /// export or ending the convert question. breakSynchronization calls it when set. The step
    /// sequences set it while they run and clear it afterwards.
    /// </summary>
    Action doBreakSynchronization = null;

    private void breakSynchronization()
    {
        if (doBreakSynchronization != null)
            doBreakSynchronization();
    }

    /// <summary>
    /// Reaction to the user's answer when a progress run fails or is cancelled. Buzy is cleared
    /// first. Which branch runs depends on the button and on OperationResult, the last result the
    /// step sequence stored.
    /// </summary>
    private bool ErrorHandler(MessageBoxWindow.UserDecisionEnum result)
    {
        Debug.Log("result of loading " + lastReference.BucketName + " is: " + result + ", OperationResult: " + OperationResult);
        Buzy = false;
        switch (result)
        {
            case MessageBoxWindow.UserDecisionEnum.Cancel:
                // Cancel after a real failure unloads the project and returns to the gallery.
                // Cancel while the result is still OK means the user is stopping a running
                // operation, so both the revision-control sync and the local hook are told to
                // break.
                if (OperationResult != Result.OK)
                {
                    LoadedProject = null;
                    Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
                    return true;
                }
                else
                {
                    Singleton<RevisionControl>.Instance.BreakSynchronization();
                    breakSynchronization();
                    return false;
                }

            case MessageBoxWindow.UserDecisionEnum.Ok:
                {
                    // For Ok, the error that was recorded picks the follow-up. A database needing
                    // recovery has its caches cleared. URI, request, not-found, forbidden and
                    // cached-not-synced errors retry the last open. A bad local path asks for a
                    // new folder. Any other result also retries.
                    switch (OperationResult)
                    {
                        case Result.Db_DBNeedRecovery:
                        {
                            RevisionControl.ClearCaches(lastReference);
                        }
                        break;
                        case Result.StorageUriParseError:
                        case Result.Http_BadRequest:
                        case Result.Http_NotFound:
                        case Result.Http_Forbidden:
                        case Result.CachedButNotSyncedRevision:
                        {
                            // The retry is delayed one frame through runProcessWithDelay so it
                            // does not start inside the failing run's callback.
                            StartCoroutine(runProcessWithDelay(() => TryOpenAgain(true)));
                            return true;
                        }
                        case Result.Local_BadProjectPath:
                        {
                            // Opens a folder dialog. The chosen folder is validated and used for
                            // the retry by convertPathToSharedLocationPath.
                            SelectLocalStoragePath();
                        }
                        break;

                        default:
                        {
                            StartCoroutine(runProcessWithDelay(() => TryOpenAgain(false)));
                            return true;
                        }
                    }
                    return false;
                }
            default:
                return false;
        }
    }

    IEnumerator process_convertPathToSharedLocationPath = null;

    /// <summary>
    /// Checks whether the chosen folder resolves to a network (UNC) path. If it resolves to a
    /// non-empty path that does not start with two backslashes, an error is shown and the projects
    /// gallery opens. Otherwise the UNC result is stored in preferences, the chosen path becomes
    /// the last reference's local storage path, and the open is retried.
    /// </summary>
    IEnumerator convertPathToSharedLocationPath(string path)
    {
        yield return new WaitForEndOfFrame();

        bool isDone = false;
        // An empty answer counts as acceptable and leads to the retry.
        Action<string> answer = (unc => {
            if (!string.IsNullOrEmpty(unc) && !unc.StartsWith("\\\\"))
            {
                string msg = string.Format(UserText.DirectoryIsNotANetworkPath, path);
                Singleton<MessageBoxWindow>.Instance.ShowError(res => {
                    Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
                }, msg);
            }
            else
            {
                PlayerPrefs.SetString("NewProjectSharedLocationPathKey", unc);
                PlayerPrefs.Save();
                // This changes lastReference in place, so the retry below uses the new local
                // storage path.
                lastReference.LocalStoragePath = path;
                TryOpenAgain(false);
            }
            isDone = true;
        });
        ui5.SharedLocationSettings.ValidateUNC(path, answer);
        // ValidateUNC answers through the callback, so the coroutine polls once per frame until
        // the answer has run.
        while (!isDone)
        {
            yield return new WaitForEndOfFrame();
        }
    }

    /// <summary>
    /// The enumerator is kept in a field before it is started, so LoadingHasFinished can see that a
    /// path step is pending. A declined dialog starts nothing.
    /// </summary>
    private void SelectLocalStoragePath()
    {
        Action<bool, string> onFile = (approved, path) =>
        {
            if (!approved)
            {
                return;
            }
            process_convertPathToSharedLocationPath = convertPathToSharedLocationPath(path);
            StartCoroutine(process_convertPathToSharedLocationPath);
        };
        NativeDialogs.OpenSelectFolderDialog(string.Empty, onFile);
    }

    /// <summary>
    /// Returns DownloadAndOpen when the URI does not point to the cloud, and SyncAndOpen otherwise.
    /// Both take a ProjectReference and yield progress values.
    /// </summary>
    private Func<ProjectReference, IEnumerable<float>> DetermineOpener(string url)
    {
        bool isFile = !aux.ProjectHelper.UriToTheCloud(url);
        return isFile ? (Func<ProjectReference, IEnumerable<float>>)DownloadAndOpen : (Func<ProjectReference, IEnumerable<float>>)SyncAndOpen;
    }

    private IEnumerable<float> DownloadAndOpen(ProjectReference reference)
    {
        string uri = aux.ProjectHelper.Uri(reference);
        return DownloadAndOpenFile(uri);
    }

    /// <summary>
    /// Opens a project file from disk. A project matching the path that is already loaded is kept
    /// as is. Otherwise the current project and the revision-control project are released, and
    /// outside consolidated builds the service connection is awaited. The file is then opened and
    /// AskAndConvertProject finishes the conversion and assignment.
    /// </summary>
    IEnumerable<float> DownloadAndOpenFile(string url)
    {
        url = url.Replace("file://", string.Empty);

        // Yields once before any work, so the progress screen is shown before the open blocks.
        yield return 0;

        Project project = null;
        try
        {
            // Same file already loaded: the sequence ends without reloading, and no error is
            // reported.
            if (LoadedProject != null && aux.ProjectHelper.Match(LoadedProject, url, false))
            {
                yield break;
            }
            LoadedProject = null;
            Singleton<RevisionControl>.Instance.Project = null;

            // In non-consolidated builds the service must be connected. If it is not, the open
            // stops with an error.
            if (!config.StartupSettings.IsBinaryConsolidated)
            {
                var service_connected = DorviLin.ServiceClient.Singleton.WaitConnect();
                if (!service_connected)
                {
                    var msg = "DorviLin is unavailable";
                    Debug.LogError(msg);
                    Trace.Error(msg);
                    yield break;
                }
            }

            project = RevisionControl.OpenProjectByPath(url);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
            var msg = NetworkHelper.ToMessage(Result.Http_BadRequest, ex.Message);
            Trace.Error(msg);
            yield break;
        }

        // C# does not allow yield return inside a try that has a catch clause, so the conversion
        // steps are forwarded here, after the try.
        IEnumerable<float> process = AskAndConvertProject(project, -1);
        foreach (float step in process)
        {
            yield return step;
        }

        yield return 1f;
    }

    private IEnumerable<float> SyncAndOpen(ProjectReference reference)
    {
        return SyncAndOpen(reference, -1, null, false);
    }

    /// <summary>
    /// Syncs a cloud project and opens it. It waits for any background update, then releases the
    /// current project when it differs or must be reloaded. SyncV4 is run while its progress is
    /// reported, and each failure is mapped to a message with follow-up buttons. On success the
    /// synced project is converted or its revision selected, or, for cache-only, its content and
    /// markers are downloaded.
    /// </summary>
    private IEnumerable<float> SyncAndOpen(ProjectReference reference, int revision, string version = null, bool loadCacheOnly = false)
    {
        if (reference == null || string.IsNullOrEmpty(reference.BucketName))
            yield break;

        // A background update in progress would compete for RevisionControl, so this waits,
        // yielding 0 each frame.
        while (Singleton<RevisionControl>.Instance.Is_BackgroudUpdateProject())
        {
            yield return 0f;
        }

        // The current project is kept only when it is the same bucket, not read-only, and the
        // latest revision is requested. In that case the sync below can report that nothing
        // changed.
        if (LoadedProject != null)
        {
            if (LoadedProject.Params.bucketName != reference.BucketName ||
                LoadedProjectIsReadOnly ||
                revision != -1)
                LoadedProject = null;
        }

        if (loadCacheOnly)
        {
            RevisionControl.loadAllItems = true;
        }

        // Share of the progress bar given to SyncV4. Cache-only loads use 0.25 and leave the rest
        // for content and markers. An old-version revision uses 0.75. All other opens use the full
        // bar. For example, SyncV4 progress 0.4 shows as 0.1 when the share is 0.25.
        float loadingProgress = 1f;

        if (loadCacheOnly)
        {
            // we copy all content and markers vis to windows folder;
            // from now we suppose project is local project
            loadingProgress = 0.25f;
        }
        else
        if (revision != -1 && string.Compare(version, "v4.00") < 0)
        {
            // we copy project content in local folder, convert it to version 4.00 and delete copy
            loadingProgress = 0.75f;
        }

        // The sync object is disposed when this block ends, whichever branch is taken.
        // RevisionControl.Project and Result can still be read after it.
        using (Singleton<RevisionControl>.Instance.SyncV4(LoadedProject, reference, revision, version))
        {
            while (!Singleton<RevisionControl>.Instance.Done)
            {
                UpdateProgress();
                yield return loadingProgress * Singleton<RevisionControl>.Instance.Progress;
            }
            OperationResult = Singleton<RevisionControl>.Instance.Result.res;

            Debug.Log("Sync project result: " + OperationResult);

            // Each failure below sets isBreak and shows a message. The buttons it offers line up
            // with ErrorHandler: for example, "open local copy" maps to the
            // CachedButNotSyncedRevision retry, and "specify different path" maps to the folder
            // dialog.
            bool isBreak = false;
            if (OperationResult == Result.StorageUriParseError
                || OperationResult == Result.StorageLoginOrPasswordIsWrong
                )
            {
                var msg = NetworkHelper.ToMessage(OperationResult);
                Trace.Error(msg);
                isBreak = true;
            }
            else
            if (OperationResult == Result.LocalBranchChanged)
            {
                isBreak = true;
            }
            else
            if (OperationResult == Result.CachedButNotSyncedRevision)
            {
                var msg = NetworkHelper.ToMessage(OperationResult);
                Trace.Confirmation(msg, UserText.openLocalCopy, UserText.Cancel);
                isBreak = true;
            }
            else
            if (OperationResult == Result.Http_BadRequest)
            {
                // Braces in the error text are doubled so that any format step the message goes
                // through keeps them as literal characters.
                var errorMessage = RevisionControl.ErrorMessage.Replace("{", "{{").Replace("}", "}}");
                var msg = NetworkHelper.ToMessage(OperationResult, errorMessage);
                Trace.Confirmation(msg, UserText.TryAgain, UserText.Cancel);
                isBreak = true;
            }
            else
            if (OperationResult == Result.Http_NotFound)
            {
                // A missing cloud project opened at its latest revision offers two choices. "Make
                // local" detaches the cache and opens it as a local project one frame later. The
                // other choice deletes the local cache.
                if (revision == -1)
                {
                    Func<bool, bool> handleConfirmation = isMakeLocal =>
                    {
                        if (isMakeLocal)
                        {
                            StartCoroutine(runProcessWithDelay(() => { MakeLocalCopyAndOpen(lastReference); }));
                            return true;
                        }
                        else
                        {
                            RevisionControl.ClearCaches(lastReference);
                        }
                        return false;
                    };
                    var msg = NetworkHelper.ToMessage(OperationResult);
                    Trace.Confirmation(msg, UserText.makeLocalAndOpen, UserText.deleteLocalCopy, handleConfirmation);
                    isBreak = true;
                }
            }
            else
            if (OperationResult == Result.Db_DBNeedRecovery)
            {
                var errorMessage = RevisionControl.ErrorMessage.Replace("{", "{{").Replace("}", "}}");
                var msg = NetworkHelper.ToMessage(OperationResult, errorMessage);
                Trace.Confirmation(msg, UserText.deleteLocalCopy, UserText.Cancel);
                isBreak = true;
            }
            else
            if (OperationResult == Result.Local_BadProjectPath)
            {
                var errorMessage = RevisionControl.ErrorMessage.Replace("{", "{{").Replace("}", "}}");
                var msg = NetworkHelper.ToMessage(OperationResult, this.ProjectTitle, reference.LocalStoragePath, errorMessage);
                var isCacheExist = File.Exists(reference.FilePath);
                if (Application.platform == RuntimePlatform.IPhonePlayer ||
                    Application.platform == RuntimePlatform.Android ||
                    Application.platform == RuntimePlatform.OSXPlayer)
                {
                    Trace.Error(msg, isCacheExist ? UserText.openLocalCopy : UserText.OK);
                }
                else
                {
                    Trace.Confirmation(msg, UserText.specifyDifferentPath, isCacheExist ? UserText.openLocalCopy : UserText.Cancel);
                }
                isBreak = true;
            }
            else
            if (OperationResult == Result.Db_Http_CanNotOpenDB2)
            {
                var errorMessage = RevisionControl.ErrorMessage.Replace("{", "{{").Replace("}", "}}");
                var msg = NetworkHelper.ToMessage(OperationResult, errorMessage);
                Trace.Confirmation(msg, UserText.openLocalCopy, UserText.Cancel);
                isBreak = true;
            }
            else if ((OperationResult != Result.OK &&
                      OperationResult != Result.CloudBranchChanged &&
                      OperationResult != Result.CanceledBranchChanging) ||
                     ((OperationResult == Result.CanceledBranchChanging && revision == -1)))
            {
                // Catch-all for any result other than OK, CloudBranchChanged or
                // CanceledBranchChanging. CanceledBranchChanging also counts as an error when the
                // latest revision was requested.
                var errorMessage = RevisionControl.ErrorMessage.Replace("{", "{{").Replace("}", "}}");
                var msg = NetworkHelper.ToMessage(OperationResult, errorMessage);
                if (!string.IsNullOrEmpty(RevisionControl.StackTrace))
                    Debug.LogErrorFormat("Error: {0}, stack trace:\n{1}", msg, RevisionControl.StackTrace);

                // A local copy is offered only for a cloud reference whose cache file exists on
                // disk.
                if (reference.IsCloudProject() && File.Exists(reference.FilePath))
                {
                    Trace.Confirmation(msg, UserText.openLocalCopy, UserText.Cancel);
                }
                else
                    Trace.Error(msg);

                isBreak = true;
            }

            // On any failure the project that RevisionControl produced is disposed and released,
            // so it does not outlive the aborted open.
            if (isBreak)
            {
                if (Singleton<RevisionControl>.Instance.Project != null)
                {
                    Singleton<RevisionControl>.Instance.Project.Dispose();
                    Singleton<RevisionControl>.Instance.Project = null;
                }
                yield break;
            }
        }

        string bucket1 = Singleton<RevisionControl>.Instance.Project != null ? Singleton<RevisionControl>.Instance.Project.Params.bucketName : string.Empty;
        string bucket2 = LoadedProject != null ? LoadedProject.Params.bucketName : string.Empty;
        var msg2 = string.Format("Project id: '{0}' has been synchronized to path: {1}! Updated: {2}, bucket1: {3}, bucket: {4}",
                                 reference.BucketName, reference.FilePath, Singleton<RevisionControl>.Instance.ProjectUpdated, bucket1, bucket2);
        Debug.Log(msg2);

        yield return loadingProgress;

        if (Singleton<RevisionControl>.Instance.Project == null)
        {
            Debug.Log("After Sync project == null :((");
            yield break;
        }

        // Nothing was updated and the same bucket is already loaded, so the loaded project stays
        // as is. The revision-control slot is only cleared and the bar is jumped to 1.
        if (!Singleton<RevisionControl>.Instance.ProjectUpdated &&
            LoadedProject != null && Singleton<RevisionControl>.Instance.Project != null &&
            LoadedProject.Params.bucketName == Singleton<RevisionControl>.Instance.Project.Params.bucketName)
        {
            yield return 1f;
            Debug.Log("no need to reload project!");
            Singleton<RevisionControl>.Instance.Project = null;
            yield break;
        }

        // Cache-only: the full content is downloaded (folder storage only) and markers are synced,
        // but no project is opened. With a share of 0.25, offset is 0.25 and scale is 0.75. For
        // folder storage the scale becomes 0.375: content fills 0 to 0.375, the offset moves to
        // 0.625, and markers fill 0.625 to 1.0.
        if (loadCacheOnly)
        {
            float progressOffset = loadingProgress;
            float progressScale = 1f - loadingProgress;

            if (Singleton<RevisionControl>.Instance.Project.IsFolderStorage)
            {
                progressScale /= 2f;

                using (Singleton<RevisionControl>.Instance.RequestAllContent(Singleton<RevisionControl>.Instance.Project))
                {
                    while (!Singleton<RevisionControl>.Instance.Done)
                    {
                        UpdateProgress();
                        yield return progressScale * Singleton<RevisionControl>.Instance.Progress;
                    }
                    OperationResult = Singleton<RevisionControl>.Instance.Result.res;
                    if (OperationResult != Result.OK)
                    {
                        Singleton<RevisionControl>.Instance.Project.Dispose();
                        Singleton<RevisionControl>.Instance.Project = null;
                        Debug.LogErrorFormat("Download project files. Error: {0}", OperationResult);
                        string errMsg = UserText.cantDownloadProjectContent;
                        Trace.Error(errMsg);
                        yield break;
                    }
                }
                progressOffset += progressScale;
            }

            Singleton<RevisionControl>.Instance.Project.Dispose();
            Singleton<RevisionControl>.Instance.Project = null;

            IEnumerable<float> processDownloadMarkers = SyncAndCloseMarkers(reference, progressOffset, progressScale);

            foreach (float step in processDownloadMarkers)
            {
                yield return step;
            }
            yield break;
        }

        Project project = null;
        // An old revision of a project older than v4.00 that is not in folder storage is copied
        // out. Its markers are synced, it is detached from the cloud under a title with its
        // 1-based revision number, and it is reopened from its file path.
        if (revision != -1 && string.Compare(Singleton<RevisionControl>.Instance.Project.Params.version, "v4.00") < 0)
        {
            if (!Singleton<RevisionControl>.Instance.Project.IsFolderStorage)
            {
                if (OperationResult == Result.OK || OperationResult == Result.CanceledBranchChanging)
                {
                    string title = string.Format(UserText.ProjectTitleAndRevision, Singleton<RevisionControl>.Instance.Project.Title, revision + 1);
                    bool doesChangeTitle = !string.IsNullOrEmpty(title);
                    // The reference is taken from the synced project before that project is
                    // disposed. The file path used below comes from this reference.
                    reference = Singleton<RevisionControl>.Instance.Project.GetProjectReference();
                    Singleton<RevisionControl>.Instance.Project.Dispose();
                    Singleton<RevisionControl>.Instance.Project = null;

                    float progressOffset = loadingProgress;
                    float progressScale = 1f - loadingProgress;
                    IEnumerable<float> processDownloadMarkers = SyncAndCloseMarkers(reference, progressOffset, progressScale);

                    foreach (float step in processDownloadMarkers)
                    {
                        yield return step;
                    }

                    if (OperationResult != Result.OK)
                    {
                        LoadedProject = null;
                        showOperationResult();
                        yield break;
                    }

                    // Detaching leaves a local copy under the new title. If that fails, the
                    // revision cannot be opened and the load stops with an error.
                    ResultInfo result = RevisionControl.DetachFromCloud(reference, doesChangeTitle, title, false, false);
                    OperationResult = result.res;
                    if (OperationResult != Result.OK)
                    {
                        LoadedProject = null;
                        string msg = UserText.GetLocalizedString("Warning: The revision you are trying to open can't be located on local storage!");
                        Trace.Error(msg);
                        yield break;
                    }
                }
                project = RevisionControl.OpenProjectByPath(reference.FilePath);
            }
            else
                project = Singleton<RevisionControl>.Instance.Project;
        }
        else
            project = Singleton<RevisionControl>.Instance.Project;
        // From here the opener owns the project. The revision-control slot is cleared so nothing
        // else disposes or reuses it.
        Singleton<RevisionControl>.Instance.Project = null;

        if (project == null)
            yield break;


        // With no project loaded, the new one goes through conversion and assignment. If it is
        // still unloaded afterwards, the conversion was cancelled or failed. With the same bucket
        // still loaded, only the requested revision is selected on it.
        if (LoadedProject == null)
        {
            IEnumerable<float> process = AskAndConvertProject(project, revision);

            foreach (float step in process)
            {
                yield return step;
            }

            if (LoadedProject == null)
            {
                yield break;
            }
        }
        else
        {
            selectRevison(LoadedProject, revision);
        }
    }

    /// <summary>
    /// Handles projects older than v3.99 before they are shown, then selects the revision, takes
    /// the viewer lock and assigns LoadedProject. For an old project opened at its latest revision,
    /// the user chooses between converting to v4.00 and opening in a compatibility mode.
    /// Convert2to4 runs either way, with a full cache download added when not converting. Newer
    /// projects skip straight to selection and assignment.
    /// </summary>
    private IEnumerable<float> AskAndConvertProject(Project project, int revision)
    {
        string savedOperationTitle = OperationTitle;
        DetailInformation = string.Empty;
        // The version check is a string comparison, so "v3.7" counts as older than "v3.99" and
        // "v4.00" does not.
        if (string.Compare(project.Params.version, "v3.99") < 0)
        {
            bool convertProject = false;
            bool forceTo399 = false;
            // A cloud project with None or View access cannot be converted, nor can any project
            // when no editor is available. In that case only the compatibility choice is offered.
            if (!project.IsLocal)
            {
                ProjectAccess access = ProjectAccess.None;
                RefreshProjectAcess(project, out access);
                if (access == ProjectAccess.None || access == ProjectAccess.View)
                    forceTo399 = true;
            }
            if (!forceTo399)
            {
                forceTo399 = !RevisionControl.IsEditorAvalable();
            }

            if (revision == -1)
            {
                Debug.Log("lesser than 4.00 Version");
                OperationResult = Result.OK;

                // Answer handler for the question. In compatibility mode, a false answer becomes
                // LocalBranchChanged, which cancels the open. Otherwise a false answer sets
                // convertProject. The handler returns false in every case.
                Func<bool, bool> handler = des =>
                {
                    if (forceTo399)
                    {
                        // the project is made only for compatability and we don't have rights to convert the project
                        if (!des)
                            OperationResult = Result.LocalBranchChanged;
                    }
                    else
                    {
                        convertProject = !des;
                    }
                    return false;
                };

                // While the question is open, a break from the progress screen turns into
                // LocalBranchChanged, which the check below treats as cancel.
                doBreakSynchronization = () =>
                {
                    OperationResult = Result.LocalBranchChanged;
                };

                if (forceTo399)
                {
                    Trace.Confirmation(UserText.CompatibilityOnly,
                                       UserText.NoConvertMyProjet,
                                       UserText.Cancel,
                                       handler);
                }
                else
                {
                    Trace.Confirmation(UserText.ConvertYourProjet,
                                       UserText.NoConvertMyProjet,
                                       UserText.YesConvertMyProjet,
                                       handler);
                }

                // After one yield, the answer stored by the handler is read. Any result other than
                // OK or CloudBranchChanged disposes the project and restores the operation title.
                yield return 0;

                doBreakSynchronization = null;
                if (OperationResult == Result.OK || OperationResult == Result.CloudBranchChanged)
                {
                    if (convertProject)
                    {
                        Debug.Log("ConvertProjectHere to v4.00");
                        OperationTitle = UserText.OperationTitleConverting;
                    }
                    else
                    {
                        Debug.Log("ConvertProjectHere to v3.99");
                    }
                }
                else
                {
                    Debug.Log("ConvertProject Cancel");
                    project.Dispose();
                    LoadedProject = null;
                    OperationTitle = savedOperationTitle;
                    yield break;
                }
            }

            // Without conversion, Convert2to4 gets the first half of the bar. The full cache
            // download through SyncAndCloseMarkers then fills 0.5 to 1.0.
            float stepMul = 1f;
            if (!convertProject)
            {
                // we don't do convert, but we will open 37 brench  on 4.none revision
                // so we must download 3.7 full cache to display all types of sheet item
                stepMul = 0.5f;
            }

            using (Singleton<RevisionControl>.Instance.Convert2to4(project, convertProject))
            {
                while (!Singleton<RevisionControl>.Instance.Done)
                {
                    UpdateProgress();
                    yield return Singleton<RevisionControl>.Instance.Progress * stepMul;
                }
            }
            ResultInfo res = Singleton<RevisionControl>.Instance.Result;
            OperationResult = res.res;
            // Only a successful run without conversion downloads everything. A conversion needs no
            // extra download.
            if (OperationResult == Result.OK && !convertProject)
            {
                // download all
                IEnumerable<float> processDownloadMarkers = SyncAndCloseMarkers(project.GetProjectReference(), 0.5f, 0.5f);

                foreach (float step in processDownloadMarkers)
                {
                    yield return step;
                }

            }
            Debug.Log("Convert project result: " + OperationResult);
            if (OperationResult != Result.OK)
            {
                project.Dispose();
                LoadedProject = null;
                OperationTitle = savedOperationTitle;
                // Not-found is only shown when the latest revision was requested.
                // LocalBranchChanged, meaning the user cancelled, shows no message.
                if (OperationResult == Result.Http_NotFound)
                {
                    if (revision == -1)
                    {
                        var msg = NetworkHelper.ToMessage(OperationResult);
                        Trace.Error(msg);
                    }
                }
                else
                    if (OperationResult != Result.OK && OperationResult != Result.CloudBranchChanged &&
                          OperationResult != Result.CanceledBranchChanging &&
                          OperationResult != Result.LocalBranchChanged ||
                         (OperationResult == Result.CanceledBranchChanging && revision == -1))
                {
                    var errorMessage = RevisionControl.ErrorMessage.Replace("{", "{{").Replace("}", "}}");
                    var msg = NetworkHelper.ToMessage(OperationResult, errorMessage);
                    if (!string.IsNullOrEmpty(RevisionControl.StackTrace))
                        Debug.LogErrorFormat("Error: {0}, stack trace:\n{1}", msg, RevisionControl.StackTrace);

                    Trace.Error(msg);
                }

                yield break;
            }

            // An old revision was opened from a temporary local copy. Once it is converted, that
            // copy's file is deleted, and a failed delete is only logged.
            if (revision != -1)
            {
                try
                {
                    string path = project.GetProjectReference().FilePath;
                    File.Delete(path);
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex.ToString());
                }
            }
        }
        else
        {
            Debug.LogWarning("new format project, do nothing");
        }

        OperationTitle = savedOperationTitle;

        selectRevison(project, revision);

        // The viewer lock is only taken for the latest revision of a project that may be changed
        // and with a signed-in user. A refused lock still opens the project, but read-only.
        if (!config.StartupSettings.IsBinaryConsolidated &&
            !LoadedProjectIsSuspendedOrArchived() && revision == -1 && UserInfo.CurrentUser != null)
        {
            bool lockOk = DorviLin.ViewerMaster.instance.LoadedProjectLock(project, AllChangeOperationsDisabled());

            if (!lockOk)
            {
                LoadedProjectIsReadOnly = true;
            }
        }

        LoadedProject = project;
    }

    /// <summary>
    /// A specific revision is selected by number. For the latest revision, the last session
    /// revision is restored when one exists, and a new viewer revision is created otherwise. The
    /// read-only flag is then derived: any old revision, or any project below v4.00, is read-only.
    /// </summary>
    private void selectRevison(Project project, int revision)
    {
        if (revision != -1)
        {
            project.Prj4_selectRevisonByNumber(revision);
        }
        else
        {
            // first try to restore last session
            int lastRevId = project.Prj4_QueryLastRevision(vib.db.ProjectBranchType.SESSION);
            // A value of 0 means no session revision is stored.
            if (lastRevId != 0)
            {
                // restore it
                project.Prj4_SelectRevisonById(lastRevId);
            }
            else
            {
                // no user session, create new viewer revision
                project.Prj4_CreateViewerRevision();
            }
        }
        project.Prj4_UpdateViewerBranchChanges();
        LoadedProjectIsReadOnly = revision != -1 || string.Compare(project.Params.version, "v4.00") < 0;
    }

    /// <summary>
    /// Opens the project's markers, syncs the marker list, then exports the marker data with a
    /// worker while reporting offset + scale × worker.progress. The final result goes to
    /// OperationResult, and the markers project is flushed and closed when the worker ends. If the
    /// markers fail to open, the failing result is stored and nothing else runs.
    /// </summary>
    private IEnumerable<float> SyncAndCloseMarkers(ProjectReference reference, float progressOffset, float progressScale)
    {
        Result openMarkersResult = Singleton<RevisionControl>.Instance.MarkesrApi_OpenProject(reference, null, false, false, false);
        if (openMarkersResult != Result.OK)
        {
            Debug.LogWarning("Can't open markers for: " + reference + ", result: " + openMarkersResult);
            OperationResult = openMarkersResult;
            yield break;
        }

        bool breakIssuesExport = false;

        MarkerAPI.ExportFile worker = null;
        bool workerEnded = false;

        // A break from the progress screen cancels the worker once it exists. Before that, it sets
        // a flag that ends the list-sync wait below with LocalBranchChanged.
        doBreakSynchronization = () =>
        {
            if (worker != null)
            {
                worker.Cancel();
            }
            else
            {
                breakIssuesExport = true;
            }
        };

        // During the list sync the bar stays at progressOffset.
        vim.Marker.api.SyncList(null, true);
        while (vim.Marker.api.IsSyncingList())
        {
            if (breakIssuesExport)
            {
                // outer break
                OperationResult = Result.LocalBranchChanged;
                yield break;
            }
            yield return progressOffset;
        }

        // The worker checks this callback for progress. It returns false once a break has been
        // requested.
        Func<float, bool> workerProgress =
            progress =>
                {
                    return !breakIssuesExport;
                };

        // This runs when the worker finishes, with any result. The marker cache is flushed and the
        // markers project closed before workerEnded releases the loop below.
        Action<Result> finishAction =
            info =>
                {
                    Debug.Log("SyncMarkers. finish result: " + info);
                    RevisionControl.MarkesrApi_FlushCache(null, false);
                    Marker.api.CloseProject();
                    OperationResult = info;
                    workerEnded = true;
                };

        worker = new MarkerAPI.ExportFile(workerProgress, finishAction);

        while (!workerEnded)
        {
            DetailInformation = Information(LoadingStepEnum.UpdateMarkers, 0, 0);
            yield return progressOffset + progressScale * worker.progress;
        }

        doBreakSynchronization = null;
    }

    /// <summary>
    /// Shows the stored OperationResult as a message. A bad local path gets a message naming the
    /// project title and the loaded project's storage path. OK, CloudBranchChanged,
    /// CanceledBranchChanging and LocalBranchChanged show nothing.
    /// </summary>
    private void showOperationResult()
    {
        Debug.Log("ProjectOpener.OperationResult: " + OperationResult.ToString());

        if (OperationResult == Result.Local_BadProjectPath)
        {
            var errorMessage = RevisionControl.ErrorMessage.Replace("{", "{{").Replace("}", "}}");
            var msg = NetworkHelper.ToMessage(OperationResult, this.ProjectTitle, LoadedProject.GetProjectReference().LocalStoragePath, errorMessage);
            Trace.Error(msg);
        }
        else
        if (OperationResult != Result.OK && OperationResult != Result.CloudBranchChanged &&
            OperationResult != Result.CanceledBranchChanging &&
            OperationResult != Result.LocalBranchChanged)
        {
            var errorMessage = RevisionControl.ErrorMessage.Replace("{", "{{").Replace("}", "}}");
            var msg = NetworkHelper.ToMessage(OperationResult, errorMessage);
            if (!string.IsNullOrEmpty(RevisionControl.StackTrace))
                Debug.LogErrorFormat("Error: {0}, stack trace:\n{1}", msg, RevisionControl.StackTrace);
            Trace.Error(msg);
        }
    }

    /// <summary>
    /// Runs onFinish, after first offering to sync the loaded cloud project when its viewer branch
    /// has changes. final clears Buzy, restores the titles captured here and then calls onFinish.
    /// It runs directly when there is nothing to save or the user declines, and at the end of the
    /// sync run otherwise.
    /// </summary>
    private void SaveProjectChanges(Action onFinish)
    {
        DetailInformation = string.Empty;
        string savedOperation = OperationTitle;
        string savedProjectTitle = ProjectTitle;
        Debug.Log("ProjectOpener.save operation: " + ProjectTitle + " " + OperationTitle);
        Action final = () =>
        {
            Buzy = false;
            Debug.Log("ProjectOpener.restore operation: " + savedProjectTitle + " " + savedOperation);
            ProjectTitle = savedProjectTitle;
            OperationTitle = savedOperation;
            if (onFinish != null)
                onFinish();
        };

        if (LoadedProject == null)
        {
            final();
            return;
        }

        Debug.Log("ProjectOpener.SaveProjectChanges?");
        // Only cloud projects with viewer-branch changes are offered a sync. A locked host
        // database turns the offer off as well.
        bool doSave = !LoadedProject.IsLocal && LoadedProject.Prj4_IsViewerBranchChanged();

        if (DorviLin.ViewerMaster.instance.IsLockHostDB)
        {
            // that project already synced with approot.refcount.vis and don't need to sync again!
            doSave = false;
        }

        if (doSave)
        {
            Func<bool, bool> onQuestionAnswer = saveChanges =>
            {
                Debug.Log("ProjectOpener.saveChanges: " + saveChanges);
                if (saveChanges)
                {
                    Func<MessageBoxWindow.UserDecisionEnum, bool> onError = result =>
                    {
                        Debug.Log("SaveProjectChanges, OnErrorHandler result: " + result + " OperationResult: " + OperationResult);
                        if (OperationResult == Result.OK)
                        {
                            Singleton<RevisionControl>.Instance.BreakSynchronization();
                        }
                        return false;
                    };

                    // The document cache is written before syncing, so the upload includes it.
                    Buzy = true;
                    LoadedProject.Prj4_DocumentCacheBeforeCloseProject();
                    ProgressScreen.Run(SyncLoaded(),
                    onError,
                     final,
                    true);
                    // The titles are changed after the run starts, to show the save operation.
                    // final puts back the values captured at the top.
                    OperationTitle = UserText.OperationCloudSaveProjetChanges;
                    ProjectTitle = LoadedProject.Title;
                }
                else
                {
                    final();
                }
                return false;
            };
            string msg = string.Format(UserText.QuestionSaveProjetChanges, LoadedProject.Title);
            Trace.Confirmation(msg, UserText.Sync, UserText.DontSync, onQuestionAnswer);
        }
        else
        {
            Debug.Log("ProjectOpener.noChnages");
            final();
        }
    }

    /// <summary>
    /// Syncs the loaded project at its latest revision and reports the result. It then clears the
    /// revision-control slot and recomputes the viewer-branch changes, which updates
    /// IsProjectSyncActive through OnViewerBranchChanged.
    /// </summary>
    private IEnumerable<float> SyncLoaded()
    {
        while (Singleton<RevisionControl>.Instance.Is_BackgroudUpdateProject())
        {
            yield return 0f;
        }
        using (Singleton<RevisionControl>.Instance.SyncV4(LoadedProject, LoadedProject.GetProjectReference(), -1, LoadedProject.Params.version))
        {
            while (!Singleton<RevisionControl>.Instance.Done)
            {
                UpdateProgress();
                yield return Singleton<RevisionControl>.Instance.Progress;
            }

            OperationResult = Singleton<RevisionControl>.Instance.Result.res;
            showOperationResult();
        }
        Singleton<RevisionControl>.Instance.Project = null;
        LoadedProject.Prj4_UpdateViewerBranchChanges();
        yield return 1f;
    }

    /// <summary>
    /// User-started sync. It does nothing when changes are disabled, warns when the host database
    /// is locked, and needs a loaded project. A local project is sent to the upload screen, and a
    /// cloud project is synced.
    /// </summary>
    public void SyncLoadedProject()
    {

        if (AllChangeOperationsDisabled())
            return;

        if (DorviLin.ViewerMaster.instance.IsLockHostDB)
        {
            Trace.Warning(UserText.ErrorProjectIsLocked);
            return;
        }

        if (LoadedProject == null)
        {
            Trace.Error(UserText.OpenProjectFromCloudFirst);
            return;
        }

        if (LoadedProject.IsLocal)
        {
            UploadToTheCloud();
        }
        else
        {
            SyncOnTheCloud();
        }
    }

    private void UploadToTheCloud()
    {
        Singleton<ui5.NewProjectScreen>.Instance.ProjectToUpload = LoadedProject;
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
    }

    /// <summary>
    /// Syncs the loaded cloud project behind the progress screen. When the run ends, final returns
    /// to the previous screen. Cancelling while the result is still OK breaks the running sync.
    /// </summary>
    private void SyncOnTheCloud()
    {
        Statistics.AddStat(StatActionType.FORCE_SYNC);

        var title = LoadedProject.Title;
        var reference = LoadedProject.GetProjectReference();
        Debug.Log("SyncLoadedProject, title: " + title + ", reference: " + reference);

        Buzy = true;
        Action final = () =>
        {
            Debug.Log("SyncLoadedProject, OnFinal");
            Buzy = false;
            Singleton<FeaturesController>.Instance.RevertState();
        };

        Func<MessageBoxWindow.UserDecisionEnum, bool> onError = result =>
        {
            Debug.Log("SyncLoadedProject, OnErrorHandler result: " + result + " OperationResult: " + OperationResult);
            if (OperationResult == Result.OK)
            {
                Singleton<RevisionControl>.Instance.BreakSynchronization();
            }
            return false;
        };

        ProgressScreen.Run(SyncLoaded(),
             onError,
            final,
            true);
        OperationTitle = UserText.OperationCloudSaveProjetChanges;
        ProjectTitle = LoadedProject.Title;
    }

    /// <summary>
    /// Syncs the loaded project before quitting and calls quit when the run ends, whether it
    /// succeeded or not. With nothing loaded, quit is called at once.
    /// </summary>
    public void SyncProjectOnQuit(Action quit)
    {
        Action callQuit = () =>
        {
            if (quit != null)
            {
                quit();
            }
        };

        if (LoadedProject == null)
        {
            callQuit();
            return;
        }

        var title = LoadedProject.Title;
        var reference = LoadedProject.GetProjectReference();
        Debug.Log("SyncProjectOnQuit, title: " + title + ", reference: " + reference);

        Buzy = true;
        Action final = () =>
        {
            Debug.Log("SyncProjectOnQuit, OnFinal");
            Buzy = false;
            callQuit();
        };

        Func<MessageBoxWindow.UserDecisionEnum, bool> onError = result =>
        {
            Debug.Log("SyncProjectOnQuit, OnErrorHandler result: " + result + " OperationResult: " + OperationResult);
            if (OperationResult == Result.OK)
            {
                Singleton<RevisionControl>.Instance.BreakSynchronization();
            }
            return false;
        };

        ProgressScreen.Run(SyncLoaded(),
             onError,
            final,
            true);
        OperationTitle = UserText.OperationCloudSaveProjetChanges;
        ProjectTitle = LoadedProject.Title;
    }

    /// <summary>
    /// Makes an old revision the current state of a cloud project. A pre-v4.00 revision is synced
    /// and converted through a detached v3.7 copy. Newer revisions are restored directly on the
    /// latest state. The result is written into the viewer revision, synced back to the cloud, and
    /// opened as the latest revision with the viewer lock.
    /// </summary>
    private IEnumerable<float> makeCurrent(amazon.lib.RevisionControl.ProjectItem item, int revision, string version)
    {

        while (Singleton<RevisionControl>.Instance.Is_BackgroudUpdateProject())
        {
            yield return 0f;
        }
        // The current project is unloaded first, so its close and dispose come before the syncs
        // below.
        LoadedProject = null;

        float progressOffset = 0f;
        float progressScale = 1f;

        Project project37 = null;

        // Old-version path: the bar runs 0 to 0.25 for the old-revision sync and 0.25 to 0.5 for
        // conversion. The latest-state sync then gets 0.5 to 0.6. On the newer path the
        // latest-state sync gets 0 to 0.2.
        if (string.Compare(version, "v4.00") < 0)
        {
            progressOffset = 0f;
            progressScale = 0.25f;

            RevisionControl.loadAllItems = true;

            using (Singleton<RevisionControl>.Instance.SyncV4(null, item.Reference, revision, version))
            {
                while (!Singleton<RevisionControl>.Instance.Done)
                {
                    UpdateProgress();
                    yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
                }
                ResultInfo res = Singleton<RevisionControl>.Instance.Result;
                OperationResult = res.res;
            }

            if (OperationResult == Result.OK || OperationResult == Result.CloudBranchChanged)
            {
                // project cache sync ok
                if (!Singleton<RevisionControl>.Instance.Project.IsFolderStorage)
                {
                    var reference37 = Singleton<RevisionControl>.Instance.Project.GetProjectReference();
                    var title = string.Format(UserText.ProjectTitleAndRevision, Singleton<RevisionControl>.Instance.Project.Title, revision + 1);
                    bool doesChangeTitle = !string.IsNullOrEmpty(title);
                    Singleton<RevisionControl>.Instance.Project.Dispose();
                    Singleton<RevisionControl>.Instance.Project = null;

                    // The synced old revision is detached into a local copy under a 1-based
                    // revision title, then opened from its file path and converted to v4.00. The
                    // file is deleted afterwards whatever the conversion result was.
                    ResultInfo result = RevisionControl.DetachFromCloud(reference37, doesChangeTitle, title, false, false);
                    if (result.res != Result.OK)
                    {
                        OperationResult = result.res;
                    }
                    else
                    {
                        project37 = RevisionControl.OpenProjectByPath(reference37.FilePath, false);
                        if (project37 == null)
                        {
                            Debug.Log("MakeCurrent. Result project37 == null");
                            OperationResult = Result.Local_ExceptionCaught;
                        }
                        else
                        {
                            progressOffset = 0.25f;
                            progressScale = 0.25f;
                            using (Singleton<RevisionControl>.Instance.Convert2to4(project37, true))
                            {
                                while (!Singleton<RevisionControl>.Instance.Done)
                                {
                                    UpdateProgress();
                                    yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
                                }
                            }
                            ResultInfo res = Singleton<RevisionControl>.Instance.Result;
                            OperationResult = res.res;

                            try
                            {
                                string path = reference37.FilePath;
                                File.Delete(path);
                            }
                            catch (Exception ex)
                            {
                                Debug.LogError(ex.ToString());
                            }
                        }
                    }
                }
                else
                {
                    project37 = Singleton<RevisionControl>.Instance.Project;
                }
            }

            if (OperationResult != Result.OK && OperationResult != Result.CloudBranchChanged)
            {
                showOperationResult();
                yield break;
            }

            progressOffset = 0.5f;
            progressScale = 0.1f;
        }
        else
        {
            progressOffset = 0f;
            progressScale = 0.2f;
        }

        // Disposes the v3.7 copy and deletes its cache folder under the working folder. Errors
        // from the delete are ignored, and the reference is cleared, so running it twice does
        // nothing more.
        Action dispose37 = () =>
        {
            if (project37 != null)
            {
                project37.Dispose();
                try
                {
                    string cache_path = Path.Combine(vib.Utils.GlobalConfig.WorkingFolder, project37.GetProjectReference().FolderName);
                    Directory.Delete(cache_path, true);
                }
                catch { }
                project37 = null;
            }
        };


        // Syncs the latest cloud state without a local project. Its result becomes the project
        // that receives the restored revision.
        using (Singleton<RevisionControl>.Instance.SyncV4(null, item.Reference, -1, "v4.00"))
        {
            while (!Singleton<RevisionControl>.Instance.Done)
            {
                UpdateProgress();
                yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
            }
            OperationResult = Singleton<RevisionControl>.Instance.Result.res;

            if (OperationResult != Result.OK && OperationResult != Result.CloudBranchChanged)
            {
                dispose37();
                showOperationResult();
                yield break;
            }
        }

        Project project = Singleton<RevisionControl>.Instance.Project;
        Singleton<RevisionControl>.Instance.Project = null;

        // The viewer revision is selected first, so the copy or restore below writes into it.
        project.Prj4_selectViewerRevision();

        // With a converted v3.7 copy, its content is copied into the viewer revision and the copy
        // is discarded. Otherwise the requested revision is restored on the latest project.
        if (project37 != null)
        {
            ResultInfo resInfo = project.prj4_37copy_to_viewer(project37);
            OperationResult = resInfo.res;
            dispose37();
        }
        else
        {
            ResultInfo resInfo = project.prj4_restore_revision(revision);
            OperationResult = resInfo.res;
        }

        if (OperationResult != Result.OK)
        {
            project.Dispose();
            showOperationResult();
            yield break;
        }

        using (Singleton<RevisionControl>.Instance.SyncV4(project, project.GetProjectReference(), -1, "v4.00"))
        {
            // The last sync fills the rest of the bar. With offset 0.5 and scale 0.1, the offset
            // becomes 0.6 and the scale 0.4. On the newer path, offset 0 and scale 0.2 become 0.2
            // and 0.8.
            progressOffset += progressScale;
            progressScale = 1f - progressOffset;

            while (!Singleton<RevisionControl>.Instance.Done)
            {
                UpdateProgress();
                yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
            }
            OperationResult = Singleton<RevisionControl>.Instance.Result.res;

            if (OperationResult != Result.OK && OperationResult != Result.CloudBranchChanged)
            {
                project.Dispose();
                showOperationResult();
                yield break;
            }
        }

        selectRevison(project, -1);

        // The lock is only requested when changes are allowed. A refused lock leaves the project
        // read-only.
        if (!AllChangeOperationsDisabled())
        {
            bool lockOk = DorviLin.ViewerMaster.instance.LoadedProjectLock(project);

            if (!lockOk)
            {
                LoadedProjectIsReadOnly = true;
            }
        }

        LoadedProject = project;
    }

    /// <summary>
    /// Starts makeCurrent behind the progress screen after the save step. When it ends, a loaded
    /// project goes through LoadingHasFinished, and a failed one returns to the projects gallery.
    /// It refuses when the item is null or the opener is busy.
    /// </summary>
    public bool MakeCurrent(amazon.lib.RevisionControl.ProjectItem item, int revision, string version)
    {
        if (item == null || Buzy) return false;

        OperationTitle = UserText.MakeCurrent;
        OperationResult = Result.OK;
        Buzy = true;
        IEnumerable<float> process = makeCurrent(item, revision, version);

        Action final = () =>
        {
            Debug.Log("MakeCurrent, OnFinal: " + OperationResult);

            if (LoadedProject == null)
            {
                Buzy = false;
                Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
            }
            else
            {
                LoadingHasFinished(false);
            }
        };

        Func<MessageBoxWindow.UserDecisionEnum, bool> errorHandler = result =>
        {
            Debug.Log("MakeCurrent, OnErrorHandler result: " + result + " OperationResult: " + OperationResult);
            if (OperationResult == Result.OK)
            {
                Singleton<RevisionControl>.Instance.BreakSynchronization();
                breakSynchronization();
            }
            return false;
        };

        Action start = () =>
        {
            Debug.Log(string.Format("MakeCurrent, start {0}/{1} {2} -> {3}", item.Title, item.BucketName, version, revision));
            ProgressScreen.Run(process, errorHandler, final, true);
        };

        SaveProjectChanges(start);
        return true;
    }

    /// <summary>
    /// Saves the loaded project under a new name or exports it to an EXE. For a cloud project, its
    /// content (for v4.00 and later) and markers are downloaded first. The database is then
    /// duplicated and either opened as the new loaded project or exported to exePath.
    /// </summary>
    private IEnumerable<float> dublicate(string newName, string exePath = null)
    {
        yield return 0f;

        float progressOffset = 0f;
        float progressScale = 1f;

        // The reference and revision are captured now, because LoadedProject is cleared before
        // duplicating.
        ProjectReference reference = LoadedProject.GetProjectReference();
        int revision = LoadedProject.currentProjectRev.number;

        if (!LoadedProject.IsLocal)
        {
            progressScale = 0.8f;
            // Cloud download share: 0.8 in total. For v4.00 and later, content fills 0 to 0.4 and
            // markers 0.4 to 0.8, and the duplicate gets 0.8 to 1.0. Older versions give markers 0
            // to 0.8. A local project gives the duplicate the whole bar.
            if (string.Compare(LoadedProject.Params.version, "v4.00") >= 0)
            {
                Singleton<RevisionControl>.Instance.Cancel_BackgroudUpdateProject();
                progressScale /= 2f;
                using (Singleton<RevisionControl>.Instance.RequestAllContent(LoadedProject))
                {
                    while (!Singleton<RevisionControl>.Instance.Done)
                    {
                        UpdateProgress();
                        yield return progressScale * Singleton<RevisionControl>.Instance.Progress;
                    }
                    OperationResult = Singleton<RevisionControl>.Instance.Result.res;
                    if (OperationResult != Result.OK)
                    {
                        Debug.Log(string.Format("Download project files. Error: {0}", OperationResult.ToString()));

                        if (OperationResult != Result.LocalBranchChanged)
                        {
                            string msg = UserText.cantDownloadProjectContent;
                            Trace.Error(msg);
                        }
                        yield break;
                    }
                }
                progressOffset += progressScale;
            }

            // SyncAndCloseMarkers stores its result in OperationResult. A failure there unloads
            // the project.
            IEnumerable<float> processDownloadMarkers = SyncAndCloseMarkers(reference, progressOffset, progressScale);

            foreach (float step in processDownloadMarkers)
            {
                yield return step;
            }

            if (OperationResult != Result.OK)
            {
                Debug.Log(string.Format("SyncAndCloseMarkers Error: {0}", OperationResult.ToString()));
                showOperationResult();
                LoadedProject = null;
                yield break;
            }

            progressOffset += progressScale;
            progressScale = 1f - progressOffset;
        }

        // disableGC makes Close skip Prj4_GC for this unload. Close then resets the flag.
        disableGC = true;
        LoadedProject = null;

        // The last argument tells RequestDublicate whether the duplicate is meant for an EXE
        // export.
        using (Singleton<RevisionControl>.Instance.RequestDublicate(reference, revision, !string.IsNullOrEmpty(exePath)))
        {
            while (!Singleton<RevisionControl>.Instance.Done)
            {
                UpdateProgress();
                yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
            }
        }

        OperationResult = Singleton<RevisionControl>.Instance.Result.res;

        if (OperationResult != Result.OK)
        {
            Debug.Log(string.Format("Dublicate DB. Error: {0}", OperationResult.ToString()));
            showOperationResult();
            yield break;
        }

        // Save-as: the duplicate is opened from the path that RevisionControl reports, set to the
        // latest revision, renamed and locked when changes are allowed. It is then recorded as the
        // last opened project.
        if (string.IsNullOrEmpty(exePath))
        {
            var project = RevisionControl.OpenProjectByPath(Singleton<RevisionControl>.Instance.ProjectReference.FilePath, false);
            if (project == null)
            {
                Debug.Log(string.Format("Dublicate. Result project == null"));
                OperationResult = Result.Local_ExceptionCaught;
                showOperationResult();
                yield break;
            }

            selectRevison(project, -1);
            project.Prj4_UpdateTitle(newName);
            if (!AllChangeOperationsDisabled())
            {
                bool lockOk = DorviLin.ViewerMaster.instance.LoadedProjectLock(project);

                if (!lockOk)
                {
                    LoadedProjectIsReadOnly = true;
                }
            }

            LoadedProject = project;
            updateLastReference(LoadedProject.GetProjectReference(), -1, null, false);
        }
        else
        {
            // Export: the duplicate is packed into the EXE, and its caches are cleared whatever
            // the result.
            using (Singleton<RevisionControl>.Instance.RequestExportToEXE(Singleton<RevisionControl>.Instance.ProjectReference, exePath))
            {
                while (!Singleton<RevisionControl>.Instance.Done)
                {
                    UpdateProgress();
                    yield return 1f;
                }
            }

            OperationResult = Singleton<RevisionControl>.Instance.Result.res;
            RevisionControl.ClearCaches(Singleton<RevisionControl>.Instance.ProjectReference);
            if (OperationResult != Result.OK)
            {
                Debug.Log(string.Format("ExportToEXE. Error: {0}", OperationResult.ToString()));
                showOperationResult();
                yield break;
            }
        }
        yield return 1f;
    }

    /// <summary>
    /// Starts a save-as or EXE export of the loaded project, with the title set to the new name
    /// when one is given. It refuses when nothing is loaded or the opener is busy.
    /// </summary>
    public bool Dublicate(string newName, string exePath)
    {
        if (LoadedProject == null || Buzy) return false;

        OperationTitle = string.IsNullOrEmpty(exePath) ? UserText.ProjectSaveAs : UserText.ProjectExportToEXE;
        if (!string.IsNullOrEmpty(newName))
            ProjectTitle = newName;
        OperationResult = Result.OK;
        Buzy = true;
        IEnumerable<float> process = dublicate(newName, exePath);

        Action final = () =>
        {
            Debug.Log("Dublicate, OnFinal: " + OperationResult);
            // After a successful export, Explorer is opened with the EXE selected. The source
            // project is reopened through TryOpenAgain, which still holds its reference because
            // the export path does not update it.
            if (!string.IsNullOrEmpty(exePath) && OperationResult == Result.OK)
            {
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + exePath + "\"");
                Buzy = false;
                StartCoroutine(runProcessWithDelay(() => TryOpenAgain(false)));
            }
            else
            if (LoadedProject == null)
            {
                Buzy = false;
                Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
            }
            else
            {
                LoadingHasFinished(false);
                RevisionControl.OpProjectListProjectCreated(LoadedProject);
            }
        };

        Func<MessageBoxWindow.UserDecisionEnum, bool> errorHandler = result =>
        {
            Debug.Log("Dublicate, OnErrorHandler result: " + result + " OperationResult: " + OperationResult);
            if (OperationResult == Result.OK)
            {
                Singleton<RevisionControl>.Instance.BreakSynchronization();
                breakSynchronization();
            }
            return false;
        };

        Debug.Log(string.Format("Dublicate, start {0}/{1}", LoadedProject.Title, LoadedProject.Params.bucketName));
        ProgressScreen.Information = string.Empty;
        ProgressScreen.Run(process, errorHandler, final, true);
        return true;
    }

    /// <summary>
    /// Detaches the cloud project's cache into a local project and opens it from its file path. If
    /// the detach fails, the projects gallery opens instead.
    /// </summary>
    private bool MakeLocalCopyAndOpen(ProjectReference reference)
    {
        ResultInfo result = RevisionControl.DetachFromCloud(reference);

        if (result.res != Result.OK)
        {
            Debug.LogWarning("Can't detach project from cloud: " + reference + ", result: " + result);
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
            return false;
        }

        var newReference = new ProjectReference(reference.FilePath);

        return Open(newReference);
    }

    #region ChangeWorkingFolder

    /// <summary>
    /// Moves the working folder to toFolder and restarts. The target must be a valid full path of
    /// at most 120 characters, must not be a drive root, the current folder or nested with it, must
    /// be empty or missing, and must not be a network path. The uploader is then stopped and the
    /// folder copied. On success the new folder is saved and the application quits.
    /// </summary>
    private IEnumerable<float> changeWorkingFolder(string toFolder)
    {
        if (DorviLin.ServiceClient.Singleton == null || !DorviLin.ServiceClient.Singleton.IsConnected)
        {
            Trace.Error(UserText.DorviLinNotActive);
            yield break;
        }

        string curFolder;
        try
        {
            curFolder = Path.GetFullPath(vib.Utils.GlobalConfig.WorkingFolder);
            toFolder = Path.GetFullPath(toFolder);
        }
        catch (Exception ex)
        {
            Debug.LogError(ex.ToString());
            Trace.Error(UserText.PathNotValid);
            yield break;
        }

        // Length limit on the full target path; longer paths are rejected.
        int len = toFolder.Length;
        if (len > 120)
        {
            Trace.Error(UserText.PathVeryLong);
            yield break;
        }
        // Root check. For "D:\", IndexOf finds ":\" at 1, and 1 + 2 equals the length 3, so it is
        // rejected. "D:\Work" has length 7 and passes.
        int iRoot = toFolder.IndexOf(@":\");
        if (iRoot + 2 == toFolder.Length)
        {
            Trace.Error(UserText.PathIsRoot);
            yield break;
        }

        // Compared case-insensitively, so "C:\Data" and "c:\data" count as the same folder.
        string cur = curFolder.ToLowerInvariant();
        string next = toFolder.ToLowerInvariant();
        if (string.Equals(cur, next))
        {
            Trace.Error(UserText.PathIncludePreviousPath);
            yield break;
        }

        // A prefix only counts as nesting when the remainder contains a backslash. With current
        // "c:\data", the target "c:\data\sub" leaves "\sub" and is rejected, while "c:\data2"
        // leaves "2" and is allowed.
        if (cur.StartsWith(next) || next.StartsWith(cur))
        {
            int lcur = cur.Length;
            int lnext = next.Length;
            var include = false;
            if (lcur > lnext)
            {
                include = cur.Substring(lnext).Contains(@"\");
            }
            else
            {
                include = next.Substring(lcur).Contains(@"\");
            }
            if (include)
            {
                Trace.Error(UserText.PathIncludePreviousPath);
                yield break;
            }
        }

        try
        {
            // An existing target folder with any file or subfolder is rejected. Access errors
            // while listing are reported as an invalid path.
            if (Directory.Exists(toFolder))
            {
                string[] files = Directory.GetFiles(toFolder);
                string[] dirs = Directory.GetDirectories(toFolder);
                if ((files != null && files.Length > 0) ||
                    (dirs != null && dirs.Length > 0))
                {
                    Trace.Error(UserText.PathNotEmpty);
                    yield break;
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError(ex.ToString());
            Trace.Error(UserText.PathNotValid);
            yield break;
        }

        bool isDone = false;
        bool isUnc = false;
        // The UNC check answers through a callback, so the loop yields each frame until isDone is
        // set.
        Action<string> answer = (unc => {
            if (!string.IsNullOrEmpty(unc) && unc.StartsWith("\\\\"))
            {
                isUnc = true;
            }
            isDone = true;
        });
        DorviLin.ViewerMaster.instance.ValidateUNC(toFolder, answer);
        while (!isDone)
        {
            yield return 0f;
        }
        if (isUnc)
        {
            Trace.Error(UserText.PathIsNetworkPath);
            yield break;
        }

        // The uploader is stopped before copying, so the working folder is not written to during
        // the copy.
        isDone = false;
        DorviLin.ViewerMaster.instance.RequestUploaderStop(() => { isDone = true; });
        while (!isDone)
        {
            yield return 0f;
        }
        // A false IsEnableGC result means other components are still active, so the move is
        // refused.
        if (!DorviLin.ViewerMaster.instance.IsEnableGC())
        {
            Trace.Error(UserText.EvvirelComponetsActive);
            yield break;
        }
        // Connections are turned off for the copy. The error handler turns them back on when a
        // running copy is cancelled.
        DorviLin.ViewerMaster.instance.onEnableConnect(false);

        using (Singleton<RevisionControl>.Instance.DirectoryCopy(curFolder, toFolder))
        {
            while (!Singleton<RevisionControl>.Instance.Done)
            {
                UpdateProgress();
                yield return Singleton<RevisionControl>.Instance.Progress;
            }
        }

        OperationResult = Singleton<RevisionControl>.Instance.Result.res;
        if (OperationResult != Result.OK)
        {
            Debug.Log(string.Format("ChangeWorkingFolder. Error: {0}", OperationResult.ToString()));
            showOperationResult();
            yield break;
        }

        // The new folder and the previous one are saved before the service restart. The
        // application quits so the next start uses the new folder.
        vib.Utils.GlobalConfig.SetWindowsWorkingFolder(toFolder);
        PlayerPrefs.SetString("PrevWorkingFolder", curFolder);
        PlayerPrefs.Save();

        DorviLin.ViewerMaster.instance.onExitServiceAndStartViewer();

        Application.Quit();
        yield break;
    }

    /// <summary>
    /// The current project is unloaded before the move starts. The projects gallery is shown when
    /// the run ends, unless the application quits first.
    /// </summary>
    public bool ChangeWorkingFolder(string toFolder)
    {
        if (string.IsNullOrEmpty(toFolder) || Buzy) return false;

        LoadedProject = null;
        OperationTitle = UserText.ChangeWorkingFolder;
        OperationResult = Result.OK;
        Buzy = true;
        IEnumerable<float> process = changeWorkingFolder(toFolder);

        Action final = () =>
        {
            Debug.Log("ChangeWorkingFolder, OnFinal: " + OperationResult);

            Buzy = false;
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
        };

        // Cancelling while the result is still OK stops the copy and turns connections back on.
        Func<MessageBoxWindow.UserDecisionEnum, bool> errorHandler = result =>
        {
            Debug.Log("ChangeWorkingFolder, OnErrorHandler result: " + result + " OperationResult: " + OperationResult);
            if (OperationResult == Result.OK)
            {
                Singleton<RevisionControl>.Instance.BreakSynchronization();
                DorviLin.ViewerMaster.instance.onEnableConnect(true);
            }
            return false;
        };

        Debug.Log(string.Format("ChangeWorkingFolder, start {0}", toFolder));
        ProgressScreen.Run(process, errorHandler, final, true);
        return true;
    }
    #endregion

    /// <summary>
    /// Set by dublicate so that the next Close skips the project GC. Close always clears it.
    /// </summary>
    private bool disableGC = false;

    /// <summary>
    /// Closes the project only when this GameObject's own active flag is off. Disabling just the
    /// component, or deactivating a parent, does not close it.
    /// </summary>
    private void OnDisable()
    {
        if (gameObject.activeSelf) return;
        CloseOnApplicationQuit();
    }

    public void CloseOnApplicationQuit()
    {
        Close(true);
    }

    /// <summary>
    /// Releases the loaded project. In order, it writes the document cache, closes the scene loader
    /// and builder, raises BeforeUnload, cancels background updates, closes the user's project
    /// reference, runs the project GC when allowed and unlocks the viewer. Errors in these steps
    /// are logged, and the project is still disposed and ProjectUnloaded raised.
    /// </summary>
    private void Close(bool onApplicatioQuit = false)
    {
        if (LoadedProject == null) return;

        try
        {
            LoadedProject.Prj4_DocumentCacheBeforeCloseProject();

            var sceneLoader = Singleton<SceneLoader>.Instance;
            if (sceneLoader != null)
                sceneLoader.Close();

            if (SceneBuilder2.Instance != null)
            {
                SceneBuilder2.Instance.DisableClipping(false);
                SceneBuilder2.Instance.Close();
            }

            if (BeforeUnload != null)
                BeforeUnload(LoadedProject, onApplicatioQuit);

            var revisionControl = Singleton<RevisionControl>.Instance;
            if (revisionControl != null)
                revisionControl.Cancel_BackgroudUpdateProject();

            UserInfo.ProjectRefClose();

            // Project GC runs only for v4.00 projects that may be changed, not on quit or after a
            // duplicate, and only when the viewer master allows GC.
            if (!disableGC && !onApplicatioQuit && !AllChangeOperationsDisabled() && string.Compare(LoadedProject.Params.version, "v4.00") >= 0)
            {
                // cleanup meshesCache, fileRevDoc and imagesDoc
                if (DorviLin.ViewerMaster.instance.IsEnableGC())
                    LoadedProject.Prj4_GC();
            }
            disableGC = false;

            if (!config.StartupSettings.IsBinaryConsolidated)
                DorviLin.ViewerMaster.instance.LoadedProjectUnLock();
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
        finally
        {
            // The field is not cleared here. The LoadedProject setter assigns the new value right
            // after calling Close.
            LoadedProject.Dispose();
            _belbevikProjectInfo = null;
            if (ProjectUnloaded != null)
                ProjectUnloaded();
        }

        // A full collection follows every unload except on quit.
        if (!onApplicatioQuit)
            GC.Collect();
    }

    public Action ProjectUnloaded;

    /// <summary>
    /// Time left until the progress dots advance. It counts down by Time.deltaTime each time Dots
    /// is read.
    /// </summary>
    [NonSerialized]
    float animationTime = animationInterval;

    [NonSerialized]
    int dotsCounter = 0;

    const int dotsTotal = 3;
    const float animationInterval = 0.5f;

    private string _projectTitle;

    /// <summary>
    /// Part of the progress screen's heading. Setting a new value rebuilds OperationName as
    /// "operation project".
    /// </summary>
    public string ProjectTitle
    {
        get
        {
            return _projectTitle;
        }
        set
        {
            if (_projectTitle == value) return;

            _projectTitle = value;
            UpdateProcessTitle();
        }
    }

    private string _operationTitle;

    private string OperationTitle
    {
        get
        {
            return _operationTitle;
        }
        set
        {
            if (_operationTitle == value) return;

            _operationTitle = value;
            UpdateProcessTitle();
        }
    }

    private void UpdateProcessTitle()
    {
        ProgressScreen.OperationName = string.Format("{0} {1}", OperationTitle, ProjectTitle);
    }

    private string DetailInformation
    {
        set
        {
            ProgressScreen.Information = value;
        }
    }

    private StringBuilder tempStringBuffer = new StringBuilder();

    /// <summary>
    /// Builds the detail line for a progress step. The prepare, loading and marker steps only show
    /// animated dots. Checkout, commit, update and item steps are filled with the transferred and
    /// total sizes.
    /// </summary>
    private string Information(LoadingStepEnum step, long transfered, long total)
    {
        string information = UserText.progressBarProjectLoading;
        switch (step)
        {
            case LoadingStepEnum.Checkout:
                information = UserText.progressBarProjectDownloading;
                break;
            case LoadingStepEnum.PrepareCommit:
                information = UserText.progressBarProjectPrepareCommit;
                return string.Format(information, Dots);
            case LoadingStepEnum.Commit:
                information = UserText.progressBarProjectCommit;
                break;
            case LoadingStepEnum.PrepareUpdate:
                information = UserText.progressBarProjectPrepareUpdate;
                return string.Format(information, Dots);
            case LoadingStepEnum.Update:
                information = UserText.progressBarProjectUpdate;
                break;
            case LoadingStepEnum.UpdateItems:
                information = UserText.progressBarProjectUpdateItems;
                break;
            case LoadingStepEnum.Loading:
                information = UserText.progressBarProjectLoading;
                return string.Format(information, Dots);
            case LoadingStepEnum.UpdateMarkers:
                {
                    information = UserText.progressBarMarkersDownloading;
                    return string.Format(information, Dots);
                }
        }

        // The buffer is emptied before each size string, so the two values do not run together.
        tempStringBuffer.Length = 0;
        string transferredString = Log.appendSizeString(tempStringBuffer, transfered);
        tempStringBuffer.Length = 0;
        string totalString = Log.appendSizeString(tempStringBuffer, total);

        return string.Format(information, transferredString, totalString);
    }

    public enum LoadingStepEnum
    {
        Checkout,
        PrepareCommit,
        Commit,
        PrepareUpdate,
        Update,
        UpdateItems,
        Loading,
        UpdateMarkers
    }

    /// <summary>
    /// Returns one to three dots: dotsCounter cycles 0, 1, 2 and the pad length is counter + 1.
    /// </summary>
    private string Dots
    {
        get
        {
            UpdateDots();
            return string.Empty.PadLeft(dotsCounter + 1, '.');
        }
    }

    /// <summary>
    /// Advances the dots once 0.5 s of frame time has been counted down. At 60 frames per second
    /// with one read per frame, that is about every 30 reads. The counter then wraps 2 → 0.
    /// </summary>
    private void UpdateDots()
    {
        animationTime -= Time.deltaTime;
        if (animationTime < 0)
        {
            dotsCounter = (dotsCounter + 1) % dotsTotal;
            animationTime = animationInterval;
        }
    }
}
