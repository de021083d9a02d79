/*
 * Drives a project settings page that edits the project's title, thumbnail, owning team member and
 * license. Opening the page makes sure the team is known through FullTeamController. It then loads
 * the project info and the user's licenses, and then the team of the chosen license, which fills
 * the users list. Apply builds a RequestsQueue holding one Request per changed field, in the order
 * thumbnail, title, owner, and runs them one after another. Each server reply appends a line to
 * the message text before the next request starts. IsRequestInProgress is raised while loading or
 * applying, so a hosting screen can react.
 */
using amazon.lib;
using aux;
using services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using vib;
using vim;
using vitro;
using UserRole = vim.UserInfo.UserRole;

public class ProjectSettingsTab : MonoBehaviour
{
    /// <summary>
    /// One queued server call: request starts it, and its reply handler must invoke callback so
    /// that the queue can continue.
    /// </summary>
    private class Request {

        public Action request;
        public Action callback;
    }
    private class RequestsQueue {
        /// <summary>
        /// Runs once, after the last queued request has reported back.
        /// </summary>
        public Action callback;

        public Queue<Request> requests = new Queue<Request>();

        public void Add(Request req) {
            if (req != null) {
                requests.Enqueue(req);
            }
        }

        /// <summary>
        /// Starts the next request and chains Call onto its callback, so each completion triggers
        /// the following request. When nothing is left, it runs the final callback; an empty queue
        /// therefore runs it at once.
        /// </summary>
        public void Call() {
            if (requests.Count > 0) {
                var req = requests.Dequeue();
                // Attached just before the request runs, so the request's reply handler, which
                // invokes req.callback, continues the chain.
                req.callback += () => { Call(); };
                req.request();
            }
            else if (callback != null) {
                callback();
            }
        } 
    }

    [SerializeField] private InputField projectNameFiled;
    [SerializeField] private FilteredScrollPickUser usersList;
    [SerializeField] private FilteredScrollPickLicense licensesList;
    [SerializeField] private Button testOpen;
    [SerializeField] private Button testClose;
    [SerializeField] private Button applyBtn;
    [SerializeField] private Text messageText;
    [SerializeField] private SettingsProjectThumbnail thumbnail;

    Project project;
    BelbevikProjectInfo projectInfo;
    /// <summary>
    /// Team member whose AccessLevel is OWNER. It is null when the team has none, which blocks
    /// owner changes and blocks Apply for non-local projects.
    /// </summary>
    Project.TeamUser projectOwner;
    Project.TeamUser currentUser;
    /// <summary>
    /// The license whose id equals projectInfo.memberLicenseId; it is set when the licenses load.
    /// </summary>
    UserInfo.License projectLicense;
    /// <summary>
    /// True between Open and Close. It gates license-driven team loading and the page refresh after
    /// an owner change.
    /// </summary>
    bool isVisible;
    bool _isRequestInProgress = false;

    public event Action OnIsRequestInProgressWasChanged;
    public virtual void ViewWillAppear() { Open(); }
    public virtual void ViewDidDisappear() { Close(); }
    /// <summary>
    /// Set whenever the thumbnail widget reports a change to its loaded file; Apply uses it to
    /// record a statistic.
    /// </summary>
    private bool WasThumbnailChanged { get; set; }
    public bool IsRequestInProgress
    {
        get { return _isRequestInProgress; }
        private set
        {
            // The event is raised only on an actual change, not on repeated assignments of the
            // same value.
            if (_isRequestInProgress == value) return;
            _isRequestInProgress = value;
            if (OnIsRequestInProgressWasChanged != null)
                OnIsRequestInProgressWasChanged();
        }
    }

    void Awake() {
        // Subscriptions are made once here. Every UI change that could alter the pending requests
        // re-evaluates the Apply button.
        Singleton<FullTeamController>.Instance.OnFullTeamChanged += HandleFullTeamChanged;
        Singleton<ProjectOpener>.Instance.LoadedProjectChanged += HandleLoadedProjectChanged;
        thumbnail.OnLastLoadedFileChanged += RefreshApplyBtnInteractable;
        thumbnail.OnLastLoadedFileChanged += () => { WasThumbnailChanged = true; };

        applyBtn.onClick.AddListener(Apply);

        usersList.OnSelectedChanged += (s) => RefreshApplyBtnInteractable(); 
        usersList.OnVisiblityChanged += HandleUserListVisibilityChanged;
        usersList.Init();

        licensesList.OnVisiblityChanged += HandleLicenseListVisibilityChanged;
        licensesList.OnSelectedChanged += HandleSelectedLicenceChanged;
        licensesList.Init();

        projectNameFiled.onValueChanged.AddListener((s) => RefreshApplyBtnInteractable());

        testOpen.onClick.AddListener(Open);
        testClose.onClick.AddListener(Close);
    }

    void Open() {
        isVisible = true;
        ClearMessage();
        IsRequestInProgress = false;
        // When the owner and the local user are already known, the page refreshes directly.
        // Otherwise the team is updated first and the refresh runs in its completion.
        if (projectOwner != null && currentUser != null)
        {
            RefreshPageAsync();
        }
        else
        {
            Singleton<FullTeamController>.Instance.UpdateFullTeam(() =>
            {
                RefreshPageAsync();
            });
        }
    }
    void Close() {
        isVisible = false;
        ClearMessage();
        // Restores the title field from the project, which drops any unsaved edit.
        RefreshProjectName();
        thumbnail.Clear();
        licensesList.ToggleVisible(false);
        usersList.ToggleVisible(false);
        // Reset after thumbnail.Clear(), because Clear raises OnLastLoadedFileChanged, and that
        // handler sets this flag to true.
        WasThumbnailChanged = false;
    }

    /// <summary>
    /// Both pickers follow this flag, so only the project owner may pick a new owner or license.
    /// </summary>
    private bool CanChangeProjectOwner { set { usersList.Interactable = value; licensesList.Interactable = value; } }

    private void HandleFullTeamChanged(List<Project.TeamUser> team) {
        currentUser = Singleton<FullTeamController>.Instance.LocalUser;
        int ownerlvl = (int)ProjectAccess.OWNER;
        // The owner is the first member whose access level is OWNER.
        int index = team.FindIndex(u => u.AccessLevel == ownerlvl);
        if(index >= 0)
        {
            projectOwner = team[index];
            // Compared by email, so the local user can edit ownership only when they are the
            // owner.
            CanChangeProjectOwner = currentUser != null && currentUser.EMail == projectOwner.EMail;
        }
        else
        {
            projectOwner = null;
            CanChangeProjectOwner = false;
        }
    }

    private void HandleLoadedProjectChanged(Project proj) {
        // A null project is ignored, and the last loaded project stays in use.
        if(proj == null) { return; }
        project = proj;
        RefreshProjectName();
    }

    private void RefreshApplyBtnInteractable() {
        // The button is enabled only when at least one change produces a request. Building the
        // requests also reads the chosen thumbnail file from disk.
        applyBtn.interactable = GetChangeRequests().requests.Count > 0;
    }

    private void Apply() {
        var projRef = project.GetProjectReference();
        if(projRef == null) {
            return;
        }
        // Local projects skip this team check. The owner request itself still comes back null
        // without a known owner and user.
        if(project.IsLocal == false) {
            if(projectOwner == null || currentUser == null) {
                return;
            }
        }
        ClearMessage();
        var queue = GetChangeRequests();
        IsRequestInProgress = true;
        // Clears the busy flag once every queued request has reported, or at once when nothing
        // changed.
        queue.callback += ()=> { IsRequestInProgress = false; };
        queue.Call();

        // Recorded as soon as the queue starts, before the upload result is known.
        if (WasThumbnailChanged)
        {
            Statistics.AddStat(StatActionType.SET_THUMBNAIL);
            WasThumbnailChanged = false;
        }
    }

    /// <summary>
    /// Builds the requests in a fixed order: thumbnail, title, owner. Add drops nulls, so only
    /// changed fields are queued. Without a project or a project reference, the queue is empty.
    /// </summary>
    private RequestsQueue GetChangeRequests()
    {
        var result = new RequestsQueue();
        if (project != null)
        {
            var projRef = project.GetProjectReference();
            if (projRef != null)
            {
                result.Add(GetThumbnailRequest(project));
                result.Add(GetProjectNameRequest(project));
                result.Add(GetOwnerRequest(projRef));
            }
        }
        return result;
    }

    /// <summary>
    /// Queues an edit of team_member_id when the selected user differs from the owner, or the
    /// selected license differs from the project license. Example: with owner MemberId 5, selected
    /// user 5 and another license, the request still sends 5. The reply adds a message, updates the
    /// full team and refreshes the page if it is visible.
    /// </summary>
    private Request GetOwnerRequest(ProjectReference projRef)
    {
        Request req = null;
        if (currentUser == null || projectOwner == null) { return req; }
        if (usersList.selected == null || licensesList.selected == null) { return req; }

        var projectUser = usersList.selected.user;

        if (projectOwner.MemberId != projectUser.MemberId || projectLicense.id != licensesList.selected.license.id)
        {
            var callback = new Action<Result>((res)=> {
                AddMessage(UserText.Owner, res);
                Action refreshAftermath = ()=> {
                    if (isVisible) {
                        RefreshPageAsync();
                    }
                };
                Singleton<FullTeamController>.Instance.UpdateFullTeam(refreshAftermath);
            });
            var request = new Action(() => {
                Debug.LogWarning("change member id from " + projectOwner.MemberId + " to " + projectUser.MemberId);
                RevisionControl.Request_ProjectEditField(projRef,
                "team_member_id",
                projectUser.MemberId.ToString(), callback);
            });
            req = new Request() { request = request};
            // The request lambda reads the callback variable only when it runs, so this handler is
            // included even though it is attached later. The handler continues the queue.
            callback += (r) => { req.callback(); };
        }
        return req;
    }

    /// <summary>
    /// Queues a title edit when the field text differs from the current project title. The text is
    /// captured when the request is built.
    /// </summary>
    private Request GetProjectNameRequest(Project proj)
    {
        Request req = null;
        var title = projectNameFiled.text;
        if (project != null && title != project.Title)
        {
            var callback = new Action<Result>((res) => {
                AddMessage(UserText.Title, res);
            });
            var request = new Action(() => {
                Debug.LogWarning("change title to " + title);
                RevisionControl.Request_ProjectEditTitle(proj, title, callback);
            });
            req = new Request() { request = request };
            callback += (r) => { req.callback(); };
        }
        return req;
    }

    private Request GetThumbnailRequest(Project project)
    {
        Request req = null;
        var filesystemImgPath = thumbnail.lastLoadedFile;
        if (string.IsNullOrEmpty(filesystemImgPath) == false)
        {
            // Only .jpg and .png paths produce a request, matched regardless of case. The content
            // type follows the extension.
            var lowpath = filesystemImgPath.ToLower();
            var contentType = string.Empty;
            if (lowpath.EndsWith(".jpg") || lowpath.EndsWith(".png"))
            {
                contentType = lowpath.EndsWith(".jpg") ? "image/jpeg" : "image/png";
                // The file is read when the request is built, not when it runs.
                var bytes = File.ReadAllBytes(filesystemImgPath);
                var stream = new MemoryStream(bytes);
                var callback = new Action<Result>((res) => {
                    AddMessage(UserText.Thumbnail, res);
                    // Reloads the preview from the project after the upload reports, which also
                    // resets lastLoadedFile to empty.
                    thumbnail.RefreshProjectPreview(project);
                });
                var request = new Action(() => {
                    RevisionControl.Request_EditThumbnail(stream, contentType, project, callback);
                });
                req = new Request() { request = request };
                callback += (r)=>{ req.callback(); };

            }
        }
        return req;
    }

    /// <summary>
    /// Appends rather than replaces, so each queued operation leaves its own line.
    /// </summary>
    private void AddMessage(string operation, Result res) {
        if (res == Result.OK) {
            messageText.text += operation + UserText.ChangesApplied +  "\n";
        } else {
            messageText.text += operation + UserText.ChangesFailedWithError + res + "\n";
        }
    }

    private void RefreshProjectName()
    {
        if (project != null)
            projectNameFiled.text = project.Title;
    }

    /// <summary>
    /// Fetches the project info into projectInfo and shows the stored thumbnail. It then loads the
    /// user's licenses asynchronously, with the busy flag set until they arrive.
    /// </summary>
    void RefreshPageAsync() {
        RevisionControl.GetProjectInfo(project.GetProjectReference(), ref projectInfo);
        thumbnail.RefreshProjectPreview(project);

        IsRequestInProgress = true;
        var callback = new Action<Result>((res) =>
        {
            IsRequestInProgress = false;
            if (res == Result.OK)
            {
                var licenses = new List<UserInfo.License>(UserInfo.CurrentUser.GetLicenses());
                // Walks backwards so that RemoveAt does not skip entries.
                for (int licIndx = licenses.Count - 1; licIndx >= 0; licIndx--)
                {
                    var license = licenses[licIndx];
                    var isAdmin = license.role >= UserRole.PROJNMR_ADMIN;
                    var isCurrentLicense = license.id == projectInfo.memberLicenseId;
                    // A license is kept if it is the project's member license, or if its role is
                    // at least PROJNMR_ADMIN and it is not frozen (&& binds before ||). Example: a
                    // frozen admin license is removed unless it is the project's license.
                    var shouldRemove = !(isCurrentLicense || isAdmin && !license.frozen);
                    if (shouldRemove)
                    {
                        licenses.RemoveAt(licIndx);
                    }
                }

                // If the project's license did not survive the filter, the license list is cleared
                // instead.
                int index = licenses.FindIndex(lc => lc.id == projectInfo.memberLicenseId);
                if (index >= 0)
                {
                    projectLicense = licenses[index];
                    licensesList.Refresh(licenses);
                    licensesList.Select(projectLicense, silent: true);
                    // The selection is made silently, so the handler is called directly to load
                    // the team for that license.
                    HandleSelectedLicenceChanged(licensesList.selected);
                }
                else
                {
                    licensesList.Clear();
                }
            }
            else
            {
                messageText.text = string.Format(UserText.FailedToGetUserLicenseTeam, res);
                licensesList.Clear();
                usersList.Clear();
            }
        });
        RevisionControl.UpdateUserLicensesAsync(callback);
    }

    /// <summary>
    /// Loads the team of the selected license into the users list, keeping members whose Role value
    /// is at least 2. It then selects the owner, or the local user when the owner is absent. A null
    /// model clears the users list. A hidden page or an unknown owner or user skips loading.
    /// </summary>
    void HandleSelectedLicenceChanged(PickLicenseModel licModel)
    {
        if (licModel == null) { usersList.Clear(); return; }
        var licence = licModel.license;
        if (isVisible == false) { return; }
        if(projectOwner == null || currentUser == null) { return; }
        IsRequestInProgress = true;
        Debug.LogWarning("HandleSelectedLicenceChanged " + licence.name);
        var callback = new Action<Result, List<Project.TeamUser>>((res, team) =>
        {

            IsRequestInProgress = false;
            if (res == Result.OK)
            {
                var collaborator = 2;
                var members = team.FindAll(u => (int)u.Role >= collaborator);
                usersList.Refresh(members);
                var wasSelected = usersList.Select(projectOwner);
                if(wasSelected == false) { usersList.Select(currentUser); }
            }
            else
            {
                usersList.Clear();
                messageText.text = string.Format(UserText.FailedToGetUserLicenseTeam, res);
            }
            // Runs on both outcomes, so the Apply button reflects the new selection.
            RefreshApplyBtnInteractable();
        });
        RevisionControl.GetLicenseTeam(licence.id, callback);
    }

    /// <summary>
    /// The users and license pickers are mutually exclusive: showing one hides the other.
    /// </summary>
    private void HandleUserListVisibilityChanged(bool visible) {
        if (visible) {
            licensesList.ToggleVisible(false);
        }
    }

    private void HandleLicenseListVisibilityChanged(bool visible) {
        if (visible) {
            usersList.ToggleVisible(false);
        }
    }

    private void ClearMessage() { messageText.text = string.Empty; }
}
