/*
 * Holds the one currently loaded project and the state derived from it. Setting LoadedProject
 * first unloads the old project (cache flush, scene teardown, BeforeUnload, optional project GC,
 * dispose, ProjectUnloaded). It then runs _loadedProjectAfterSet, which refreshes access and
 * server info, opens markers, raises LoadedProjectChanged, notifies the network client and
 * requests content for cloud projects. AllChangeOperationsDisabled and IsProjectEditable combine
 * the access level, read-only flag, suspension flags and current user. OnCreatedProject switches
 * to a newly created project, and the order of its steps keeps LoadedProjectIsReadOnly matching
 * the chosen revision.
 */
using System;
using System.Collections;

using NaDebug = UnityEngine.Debug;

using Object = UnityEngine.Object;
using Project = vib.Project;

using UserInfo = vim.UserInfo;

public static class ProjectManager
{
    /// <summary>
    /// Gets the project being unloaded and whether the unload happens on application quit; it runs
    /// inside the try, so its exceptions are logged rather than propagated.
    /// </summary>
    public static Action<Project, bool> BeforeUnload;
    public static Action ProjectUnloaded;
    /// <summary>
    /// Raised after the new project is stored and access is refreshed, including with null when a
    /// project is closed.
    /// </summary>
    public static event Action<Project> LoadedProjectChanged;

    public static
    Project LoadedProject
    {
        get {
            return _loadedPrject;
        }
        set {
            // This is a reference comparison, so assigning the same project again does not unload
            // and reload it.
            if (_loadedPrject == value)
                return;

            // The titles are only used for the log line; a null project on either side shows as an
            // empty title.
            var t_now   = _loadedPrject != null ? _loadedPrject.Title : string.Empty;
            var t_next  = value         != null ? value.Title         : string.Empty;

            NaDebug.LogWarningFormat("current project will changed: \"{0}\" => \"{1}\"", t_now, t_next);

            // Unload runs before the field changes, so UnloadCurrentProject still reaches the old
            // project through LoadedProject.
            UnloadCurrentProject(false);

            _loadedPrject = value;
            _loadedProjectAfterSet();
        }
    }

    static
    Project _loadedPrject;

    static
    void
    _loadedProjectAfterSet()
    {
        // Access and server info are refreshed first, so LoadedProjectChanged handlers already see
        // ProjectAccess and BelbevikProjectInfo for the new project.
        RefreshProjectAcess();

        if (_loadedPrject != null) {
            aux.Singleton<Markers2>.Instance.OpenProject(_loadedPrject);
        }

        if (LoadedProjectChanged != null) {
            LoadedProjectChanged(_loadedPrject);
        }

        if (aux.Singleton<NetworkControl>.Instance != null && aux.Singleton<NetworkControl>.Instance.Client != null) {
            aux.Singleton<NetworkControl>.Instance.Client.OnLoadedProject(_loadedPrject);
        }

        // Only non-local projects with a trumb request content, and the completion callback
        // ignores the result.
        if (_loadedPrject != null && !_loadedPrject.IsLocal) {
            var trumb = _loadedPrject.Prj4_GetTrumb();
            if (trumb != null) {
                amazon.lib.RevisionControl.Prj4_RequestContent( trumb
                                                              , vib.Project.ContentSubtype.NGT_UserInitiated
                                                              , ( amazon.lib.ResultInfo res, string sres ) => { return; }
                                                              );
            }
        }
    }

    public static
    bool
    LoadedProjectIsReadOnly
    {
        // Only selectRevison can make this false; every unload of a loaded project forces it back
        // to true.
        get;
        private set;
    }

    static
    amazon.lib.Result
    RefreshProjectInfo ( amazon.lib.Result defaultResult )
    {
        // Cleared first, so a missing, local or failed lookup never leaves stale info from the
        // previous project.
        BelbevikProjectInfo = null;

        if (LoadedProject == null)
            return defaultResult;

        if (LoadedProject.IsLocal)
            return defaultResult;

        amazon.lib.BelbevikProjectInfo info          = null;
        // On Success the info is stored; any other result is returned to the caller while
        // BelbevikProjectInfo stays null.
        amazon.lib.Result             info_result   = amazon.lib.RevisionControl.GetProjectInfo(_loadedPrject.GetProjectReference(), out info);

        if (info_result == amazon.lib.Result.Success)
            BelbevikProjectInfo = info;

        return info_result;
    }

    public static
    amazon.lib.BelbevikProjectInfo
    BelbevikProjectInfo
    {
        get;
        private set;
    }

    static
    void
    UnloadCurrentProject ( bool onApplicatioQuit = false )
    {
        // With nothing loaded, the read-only flag and project info are left as they are.
        if (LoadedProject == null)
            return;

        // Every step sits in the try, so a failure in one of them is logged and the finally block
        // still disposes the project and raises ProjectUnloaded.
        try {
            LoadedProject.Prj4_DocumentCacheBeforeCloseProject();

            if (aux.Singleton<SceneLoader>.Instance != null) {
                aux.Singleton<SceneLoader>.Instance.Close();
            }

            if (SceneBuilder2.Instance != null) {
                SceneBuilder2.Instance.DisableClipping(false);
                SceneBuilder2.Instance.Close();
            }

            if (BeforeUnload != null) {
                BeforeUnload(LoadedProject, onApplicatioQuit);
            }

            if (aux.Singleton<RevisionControl>.Instance != null) {
                aux.Singleton<RevisionControl>.Instance.Cancel_BackgroudUpdateProject();
            }

            UserInfo.ProjectRefClose();

            // Prj4_GC runs only if GC was not suppressed, the app is not quitting, changes are
            // allowed, the version string compares at or above "v4.00" and the viewer enables GC;
            // the checks still see the old project's read-only flag and info.
            if (!disableGC) {
                if (! onApplicatioQuit && ! AllChangeOperationsDisabled()) {
                    if (string.Compare(LoadedProject.Params.version, "v4.00") >= 0)
                        if (DorviLin.ViewerMaster.instance.IsEnableGC())
                            LoadedProject.Prj4_GC();
                }
            }

            // The suppression lasts for a single unload and is reset whether or not the GC step
            // was reached.
            disableGC = false;

            if (!config.StartupSettings.IsBinaryConsolidated)
                DorviLin.ViewerMaster.instance.LoadedProjectUnLock();
        }
        catch (Exception x) {
            NaDebug.LogException(x);
        }
        finally {
            // Runs even when an earlier step threw.
            LoadedProject.Dispose();

            BelbevikProjectInfo = null;
            LoadedProjectIsReadOnly = true;

            if (ProjectUnloaded != null)
                ProjectUnloaded();
        }

        // Skipped on quit, which also skips project GC above.
        if (! onApplicatioQuit)
            System.GC.Collect();
    }
    public static
    bool
    LoadedProjectIsSuspendedOrArchived()
    {
        // No info (nothing loaded, a local project or a failed request) counts as neither
        // suspended nor archived.
        if (BelbevikProjectInfo == null)
            return false;

        return BelbevikProjectInfo.suspended || BelbevikProjectInfo.archived;
    }

    public static
    amazon.lib.ProjectAccess
    ProjectAccess
    {
        get {
            return _projectAccess;
        }
        private set {
            // The event fires only on a real change and receives both the old and the new access.
            if (_projectAccess == value)
                return;

            var old_access = _projectAccess;
            _projectAccess = value;

            if (OnProjectAccessChanged != null)
                OnProjectAccessChanged ( old_access, _projectAccess );
        }
    }

    public static event Action<amazon.lib.ProjectAccess, amazon.lib.ProjectAccess> OnProjectAccessChanged;

    static
    amazon.lib.Result
    RefreshProjectAcess()
    {
        var access = amazon.lib.ProjectAccess.NONE;

        // The lambda captures the variable access, not its current value, so any assignment made
        // below before release runs is what ProjectAccess receives.
        var release = new Action ( () => {
                                        ProjectAccess = access;
                                   }
                                 );

        using (new aux.ActionDisposer(release)) {

            // With no project, access stays NONE.
            if (LoadedProject == null)
                return amazon.lib.Result.Success;

            if (LoadedProject.IsLocal) {
                access = amazon.lib.ProjectAccess.LOCAL;
                return amazon.lib.Result.Success;
            }

            // Success is passed as the default, so only a failed info request returns a failure;
            // in that case the info is null and access stays NONE.
            var res = RefreshProjectInfo ( amazon.lib.Result.Success );

            if (BelbevikProjectInfo != null)
                access = BelbevikProjectInfo.accessLevel;

            return res;
        }
    }

    static
    amazon.lib.ProjectAccess
    _projectAccess
    ;

    static
    bool
    disableGC;

    static
    Action<amazon.lib.ResultInfo, string>
    bvl;
    public static event System.Action<Project> OnProjectPropertiesWereChanged;

    static
    void
    FireOnProjectPropertiesWereChanged()
    {
        if (OnProjectPropertiesWereChanged != null)
            OnProjectPropertiesWereChanged(LoadedProject);
    }

    static
    void
    FireDelayedOnProjectPropertiesWereChanged()
    {
    }

    static
    IEnumerator
    OnProjectPropertiesWereChangedRequest()
    {
        yield return new UnityEngine.WaitForEndOfFrame();

        FireOnProjectPropertiesWereChanged();
    }

    public static
    bool
    AllChangeOperationsDisabled()
    {
        // Any single condition blocks changes: consolidated binary startup, a suspended or
        // archived project, a read-only revision, or no current user.
        return config.StartupSettings.IsBinaryConsolidated || LoadedProjectIsSuspendedOrArchived() || LoadedProjectIsReadOnly || UserInfo.CurrentUser == null;
    }
    
    public static
    bool
    IsProjectEditable
    {
        get {
            // Editing also needs access at or above EDIT in the enum's ordering.
            return ! AllChangeOperationsDisabled() && ProjectAccess >= amazon.lib.ProjectAccess.EDIT;
        }
    }

    static
    bool
    _isProjectSyncActive = false;
    public static Action OnProjectSyncActiveWasChanged;
    public static
    bool
    IsProjectSyncActive
    {
        get {
            // When offline this is always false, even for local projects; a local project online
            // is always true; otherwise the stored flag is used.
            if (! amazon.lib.Web.LastConnected)
                return false;

            if (LoadedProject != null && LoadedProject.IsLocal) {
                return true;
            }

            return _isProjectSyncActive;
        }
        private set {
            if (_isProjectSyncActive == value)
                return;

            _isProjectSyncActive = value;

            if (OnProjectSyncActiveWasChanged != null)
                OnProjectSyncActiveWasChanged();
        }
    }
    
    static
    void
    onViewerBranchChanged(bool changed)
    {
        // Under consolidated binary startup the flag is left unchanged; a locked host DB forces
        // false, otherwise it follows changed.
        if (!config.StartupSettings.IsBinaryConsolidated) {
            bool locked = DorviLin.ViewerMaster.instance.IsLockHostDB;
            if (locked)
                IsProjectSyncActive = false;
            else
                IsProjectSyncActive = changed;
        }
    }
    
    public static
    void
    OnCreatedProject ( Project project, bool uploaded, bool activateShareTab )
    {
        // After an upload, the current project is moved to the cloud reference and the field is
        // assigned directly, bypassing the setter, so UnloadCurrentProject, BeforeUnload and
        // ProjectUnloaded do not run.
        if (uploaded) {
            vim.Marker.api.CloseProject();

            LoadedProject.Prj4_DocumentCacheBeforeCloseProject();

            vim.Marker.api.ConvertLocalToCloud( project.GetProjectReference() );

            selectRevison( project, -1 );

            _loadedPrject = project;
            _loadedProjectAfterSet();

            if (SceneBuilder2.Instance != null)
                SceneBuilder2.Instance.OnProjectUploadToCloud(_loadedPrject);

            project.Prj4_UpdateViewerBranchChanges();

            amazon.lib.RevisionControl.OpProjectListProjectUploaded(project);
        }
        else {
            // Setting null fully unloads the old project and leaves read-only true; selectRevison
            // then recomputes the flag, and the setter's unload finds nothing loaded, so the new
            // value survives.
            if (LoadedProject != null)
                DorviLin.ViewerMaster.instance.LoadedProjectUnLock();

            LoadedProject = null;

            selectRevison( project, -1 );

            LoadedProject = project;
            DorviLin.ViewerMaster.instance.LoadedProjectLock(project, false);

            amazon.lib.RevisionControl.OpProjectListProjectCreated(project);
        }
    }

    #region Helpers

    /// <summary>
    /// A revision of -1 selects the latest private-branch revision, or creates a viewer revision
    /// when the query returns 0; any other number selects that revision. For example, 5 gives
    /// read-only true; -1 with "v3.10" compares below "v4.00", so it is also true; -1 with "v4.00"
    /// gives false.
    /// </summary>
    static
    void
    selectRevison( Project project, int revision )
    {
        if (revision != -1) {
            project.Prj4_selectRevisonByNumber(revision);
        }
        else {
            var last = project.Prj4_QueryLastRevision ( vib.db.ProjectBranchType.Private );

            if (last != 0)
                project.Prj4_SelectRevisonById(last);
            else 
                project.Prj4_CreateViewerRevision();
        }

        project.Prj4_UpdateViewerBranchChanges();

        LoadedProjectIsReadOnly = revision != -1 || string.Compare(project.Params.version, "v4.00") < 0;
    }

    #endregion Helpers

    public static System.Action<vib.Project> AfterLoad=null;
}
