/*
 * Updates local projects from cloud storage and serves as a hub for asynchronous requests about
 * projects, misc files (viewpoints, screenshots, tracks, sheets), sheet tiles and project teams.
 * UpdateProject2 opens or creates a local project, checks it, resolves the user and pulls changes
 * through S3Sample.ProcessExisting. It then writes the new revision locally, or reverts or
 * disposes the project when the update fails. Most request methods run their work on another
 * thread, through delegate BeginInvoke or workersQueue.BeginWork, and pass results back through
 * workersQueue.AddAnswer or MainThreadActions instead of calling the callback directly. Shared
 * static state includes projectsList, requestsTile, the per-type worker slots, ErrorMessage,
 * CurrentUser and loadAllItems.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using LitJson;
using vim;
using vib;
using static vib.Utils;
using Amazon.S3;
using ICSharpCode.SharpZipLib.Zip;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// Pass a reference, a project, or both. When project is null it is created from the
        /// reference, and projectCreated marks it as owned by this call, so failure paths dispose
        /// it or revert it. The method returns null with an error in result on most failures. It
        /// returns the project itself for an incomplete project, for a failed user lookup and on
        /// success, and the caller then owns that project.
        /// </summary>
        static private BelbevikProject UpdateProject2(ProjectReference reference, out Result result, ITicket ticket, BelbevikProject project
            , UpdateMode updateMode = UpdateMode.Default, int revision = -1, BelbevikProgressArgs progress = null)
        {
            User user = null;
            bool projectCreated = false;
            try
            {
                if (reference == null && project == null)
                {
                    // This exception is not seen by the caller: the outer catch (Exception) turns
                    // it into a Result through processUnknownException.
                    throw new ArgumentNullException("UpdateProject2 : Both reference & project cannot be null");
                }
                // The lambda passed to LogStopwatch resets ScoreCounter, which is initialised for
                // the PrepareUpdate phase just below.
                using (var stopwatch = new LogStopwatch(string.Format("Update, reference: '{0}'", reference),
                            () => ScoreCounter.Reset()))
                {
                    ScoreCounter.Init(0, SyncOperation.PrepareUpdate);
                    if (progress == null)
                    {
                        // The default progress spans 0 to 1, so the final progress.SetValue(1)
                        // marks completion.
                        progress = new BelbevikProgressArgs("Update", null, 0f, 1f, 1f);
                    }
                    Log.StartCounting();
                    string author = "unknown";
                    // localRevision stays -1 for the whole method, so every comparison with it
                    // reduces to asking whether the caller passed an explicit revision (revision
                    // != -1).
                    int localRevision = -1;
                    DateTime date = DateTime.Now;

                    if (project == null)
                    {
                        projectCreated = true;
                        // When the reference has no file path, the bucket name serves as both the
                        // project path and the bucket.
                        if (String.IsNullOrEmpty(reference.FilePath))
                        {
                            project = BelbevikProject.Create(reference.BucketName, reference.BucketName, FileAccess.ReadWrite);
                        }
                        else
                        {
                            project = BelbevikProject.Create(reference.FilePath, reference.BucketName, FileAccess.ReadWrite);
                        }
                    }

                    // Empty params mean nothing usable was loaded. IsOpened is read before
                    // Dispose, so the result can still tell an opened but empty project
                    // (ErrorProjectEmpty) from a missing file (ErrorFileNotFound).
                    if (project.Params.Empty)
                    {
                        var projectWasOpened = project.IsOpened;
                        if (projectCreated)
                        {
                            project.Dispose();
                        }

                        if (projectWasOpened)
                        {
                            result = Result.ErrorProjectEmpty;
                        }
                        else
                        {
                            result = Result.ErrorFileNotFound;
                            // reference can be null here only when the caller supplied the
                            // project, hence the "n/a" fallback.
                            ErrorMessage = String.Format("File '{0}' not found", reference != null ? reference.FilePath : "n/a");
                        }
                        return null;
                    }
                    // An incomplete project is handed back undisposed with the error, so the
                    // caller decides what to do with it.
                    if (project.Params.incompleted)
                    {
                        result = Result.ErrorProjectIncompleted;
                        return project;
                    }

                    //if CheckedOut not set - set its automatic
                    if ((updateMode == UpdateMode.Default) && !project.IsOpened)
                    {
                        // A Default update on a project that is not opened becomes a checkout,
                        // which later forces the revision write-back.
                        updateMode = UpdateMode.Checkout;
                    }

                    // Проверяем облако на которое подливается пакет
                    if (updateMode != UpdateMode.Checkout && !Web.CheckSameCloudStorage(project.Params.cloudStorage))
                    {
                        // Only non-checkout updates require the recorded cloud storage to match
                        // the current one. On a mismatch, a project created here is disposed
                        // before returning null.
                        result = Result.ErrorCloudStorageWasChanged;
                        if (projectCreated)
                        {
                            project.Dispose();
                        }
                        return null;
                    }

                    // Negative results are failures. Here the project is returned as is, without
                    // dispose or revert.
                    result = User.GetUser(ticket, out user, true, project.Params.bucketName);
                    if (result < 0)
                    {
                        return project;
                    }
                    // The log entry is written only when the user is null or has IsWriteLog set
                    // (see Start(User, ...)).
                    Start(user, String.Format("update. mode = {0}", updateMode), project.Name);
                    var res = new ResultInfo(Result.ErrorProjectIncompleted, null);
                    // updatedVimed is never set to true in this method, so the write-back below
                    // depends on checkout mode or an explicit revision.
                    bool updatedVimed = false;
                    var startTimeStamp = ConvertToUnixTimestamp(DateTime.UtcNow).ToString();
                    try
                    {
                        // The callback runs for each processed file and reports it to the progress
                        // object. A false return from Update means the user cancelled; it is
                        // thrown as UserCancelException and caught just below. The flags ask
                        // ProcessExisting to connect to both the database and S3 and to reload the
                        // file list.
                        res = S3Sample.ProcessExisting(user, project, (project_, uploadMode, file, i_added, progress_) => 
                        {
                            if (!progress_.Update(file.name, file.size, file.size, i_added, uploadMode, file, project_.FileSystemReduced))
                            {
                                throw new UserCancelException();
                            }
                            return Result.Ok;
                        }, S3Sample.ProcessFlags.ConnectDB | S3Sample.ProcessFlags.ConnectS3 | S3Sample.ProcessFlags.ForceUpdateListFiles, true, reference, "UpdateProject");
                    }
                    catch (UserCancelException ex)
                    {
                        // On cancel, a project created here is disposed and an existing one is
                        // reverted; the checkout flag is passed along to RevertOrDispose as well.
                        project.RevertOrDispose(projectCreated, updateMode == UpdateMode.Checkout);
                        result = Result.ErrorUserCancel;
                        return null;
                    }
                    catch (S3Sample.GetObjectException ex)
                    {
                        Log.Write("Error : missing object(s) [{0}]", ex.Message);
                        // Each of these handlers maps a transport or storage exception to its own
                        // Result through ProcessException. It receives projectCreated, so cleanup
                        // of the project follows the same ownership rule.
                        result = ProcessException(ex, project, projectCreated, Result.ErrorReadingObject, "Failed to read : {0}", ex.Message);
                        return null;
                    }
                    catch (WebException ex)
                    {
                        result = ProcessException(ex, project, projectCreated, Result.ErrorConnection);
                        return null;
                    }
                    catch (AmazonS3Exception ex)
                    {
                        result = ProcessException(ex, project, projectCreated, Result.ErrorCloudStorageConnection);
                        return null;
                    }
                    catch (AmazonDBException ex)
                    {
                        result =  ProcessException(ex, project, projectCreated, Result.ErrorCloudStorageConnection);
                        return null;
                    }

                    bool projectUpdated = false;
                    // An incomplete result is still accepted when an explicit revision was
                    // requested. For example, revision = 5 with res.res == ErrorProjectIncompleted
                    // passes, because 5 != localRevision (-1).
                    if (res.IsOk || ((res.res == Result.ErrorProjectIncompleted) && revision != localRevision))
                    {
                        if ((project.Params != null) && !project.Params.Empty)
                        {
                            // Revision data is written only for checkout or an explicit revision.
                            // A plain update that succeeds skips the write but still counts as
                            // updated.
                            if (updatedVimed || updateMode == UpdateMode.Checkout || (revision != -1 && localRevision != revision))
                            {
                                if (revision == -1)
                                {
                                    // With no explicit revision, the remote header supplies both
                                    // the revision number and the author; otherwise author stays
                                    // "unknown".
                                    revision = S3Sample.RemoteHeader.revision.number;
                                    author = S3Sample.RemoteHeader.revision.author.fullName;
                                }
                                // Invariant culture keeps the stored revision a plain number such
                                // as "12", whatever the machine's locale.
                                project.Params.revision = revision.ToString(CultureInfo.InvariantCulture);
                                project.Params.author = author;
                                // Params, including the refreshed cloud storage, are set before
                                // writeRevisionParamsLocal and FlushAndSave, so the saved state
                                // carries the new revision, author and storage.
                                Web.UpdateCloudStorageParam(ref project.Params.cloudStorage);
                                Belbevik.SetWriteChunksAsId(false);
                                project.writeRevisionParamsLocal(date, true, false);
                                vim.MiscFilesAPI.Instance.FlushCache(project, false);
                                project.FlushAndSave();
                                project.CleanCategories();
                            }
                            projectUpdated = true;
                        }
                    }
                    // revert chunks if fails
                    if (!projectUpdated && !res.IsSucceeded)
                    {
                        if (project != null)
                        {
                            project.RevertOrDispose(projectCreated, updateMode == UpdateMode.Checkout);
                        }
                        result = res.res;
                        return null;
                    }
                    // Success path: progress is completed and the project is returned with
                    // ProcessExisting's result code.
                    progress.SetValue(1);
                    result = res.res;
                    return project;
                }
            }
            catch(UserCancelException)
            {
                if (project != null)
                    project.RevertOrDispose(projectCreated, updateMode == UpdateMode.Checkout);
                result = Result.ErrorUserCancel;
                return null;
            }
            catch (IOException ex)
            {
                // File-system and access errors both map to ErrorFileNotFound.
                result = ProcessException(ex, project, projectCreated, Result.ErrorFileNotFound);
                return null;
            }
            catch (Scene2.NeedCommitException ex)
            {
                result = ProcessException(ex, project, projectCreated, Result.ErrorNeedCommitException);
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                result = ProcessException(ex, project, projectCreated, Result.ErrorFileNotFound);
                return null;
            }
            catch (Exception ex)
            {
                Log.Write("UpdateProject2 Error : {0}", ex.Message);

                // If the failure happened before the user was resolved, a "Not logged in" entry is
                // still added to the account log.
                if (user == null)
                {
                    var projectName = project != null ? project.Name : null;
                    Start("Not logged in", String.Format("update. mode = {0}", updateMode), projectName);
                }

                if (project != null)
                    project.RevertOrDispose(projectCreated, updateMode == UpdateMode.Checkout);
                result = processUnknownException(ex);
                return null;
            }
            finally
            {
                // loadAllItems is cleared on every exit path, including the early returns and the
                // exception handlers.
                loadAllItems = false;
            }
        }

        /// <summary>
        /// Convenience wrapper: builds a reference from a path and lets UpdateProject2 create the
        /// project. The using block disposes whatever comes back; a null project is allowed. The
        /// project's date is synced only on a non-negative result.
        /// </summary>
        static private Result Update(string projectPath, ITicket ticket, UpdateMode updateMode = UpdateMode.Default, int revision = -1)
        {
            Result result = Result.Ok;
            using (var project = UpdateProject2(new ProjectReference(projectPath), out result, ticket, null, updateMode, revision))
            {
                if (result >= 0 && project != null)
                {
                    project.SyncDate();
                }
            }
            return result;
        }

        /// <summary>
        /// Clears the last error message, appends " [projectName]" to the operation when a name is
        /// given, and adds an entry to the account log. Stop later writes the accumulated entries
        /// with WriteLog.
        /// </summary>
        static private void Start(string userName, string operation, string projectName = null)
        {
            ErrorMessage = "";

            if(!String.IsNullOrEmpty(projectName))
            {
                operation += string.Concat(String.Format(" [{0}]", projectName));
            }
            S3Sample.AccountDB.AddLogEntry(userName, operation);
        }

        /// <summary>
        /// Records the current user. A log entry is added only when there is no user (logged as
        /// "anonimous") or when the user has IsWriteLog set.
        /// </summary>
        static private void Start(User user, string operation, string projectName = null)
        {
            CurrentUser = user;
            ErrorMessage = "";
            if (user == null || user.IsWriteLog)
                Start(user != null ? user.Name : "anonimous", operation, projectName);
        }
        static private void Stop()
        {
            S3Sample.AccountDB.WriteLog();
        }

        /// <summary>
        /// Sends the project id and the viewpoint id to the projectChangeHomeViewpoint web method
        /// and returns the server's ResultInfo unchanged.
        /// </summary>
        static private ResultInfo changeHomeViewpoint(vib.ProjectReference projectReference, string viewpointId)
        {
            ResultInfo res;

            Web.RequestParams rp = new Web.RequestParams
            {
                Web.PROJECT_ID_TAG, projectReference.BucketName,
                "id", viewpointId
            };
            Web.Request(Web.Methods.projectChangeHomeViewpoint, out res, rp.Get());
            return res;
        }

        /// <summary>
        /// AddVP, ChangeVP and DeleteVP act only on VP items and only when a handler is attached.
        /// The notification is queued through workersQueue.AddAnswer rather than raised here, and
        /// the item is wrapped in a one-element list to match the list-based events.
        /// </summary>
        private static void AddVP(vib.Project.MiscFileItem item)
        {
            if (OnMiscFilesListAdded != null && item != null && item.type == vib.Project.FileType.VP)
            {
                workersQueue.AddAnswer(() => OnMiscFilesListAdded(vib.Project.FileType.VP, new List<vib.Project.MiscFileItem>() { item }));
            }
        }
        private static void ChangeVP(vib.Project.MiscFileItem item)
        {
            if (OnViewpointChanged != null && item != null && item.type == vib.Project.FileType.VP)
            {
                // The view is resolved from the item inside the queued action, so it reflects the
                // item's state when the action runs, not when it was queued.
                workersQueue.AddAnswer(() =>
                {
                    vim.SViewPoint vp = vim.MiscFilesAPI.Instance.GetView(item);
                    OnViewpointChanged(vp);
                });
            }
        }
        private static void DeleteVP(vib.Project.MiscFileItem item)
        {
            if (OnMiscFilesListDeleted != null && item != null && item.type == vib.Project.FileType.VP)
            {
                workersQueue.AddAnswer(() => OnMiscFilesListDeleted(vib.Project.FileType.VP, new List<vib.Project.MiscFileItem>() { item }));
            }
        }
        /// <summary>
        /// The guid is looked up among loaded misc files when the queued action runs. If no item is
        /// loaded by then, the event is silently skipped.
        /// </summary>
        private static void ChangeHomeVP(string guid)
        {
            if (OnHomeViewpointIdChanged != null)
            {
                workersQueue.AddAnswer(() =>
                {
                    var item = vim.MiscFilesAPI.Instance.GetLoaded(guid);
                    if (item != null)
                    {
                        vim.SViewPoint vp = vim.MiscFilesAPI.Instance.GetView(item);
                        OnHomeViewpointIdChanged(vp);
                    }
                });
            }
        }
        private static void SheetsUpdated()
        {
            if (OnSheetsUpdated != null)
            {
                workersQueue.AddAnswer(() => OnSheetsUpdated());
            }
        }
        private static void MiscFileItemChanged(vib.Project.MiscFileItem item)
        {
            if (OnMiscFileItemChanged != null)
            {
                // Unlike the viewpoint events, this notification goes through MainThreadActions
                // instead of workersQueue.
                MainThreadActions.Add(() => OnMiscFileItemChanged(item));
            }
        }

        /// <summary>
        /// Maps each of the four supported misc file types to its cached static list. Any other
        /// type throws ArgumentException, and so does MiscFilesListIndexOf, which relies on this
        /// method.
        /// </summary>
        private static List<vib.Project.MiscFileItem> GetList(vib.Project.FileType fileType)
        {
            switch (fileType)
            {
                case vib.Project.FileType.SCREENSHOT:
                    return screenshots;
                case vib.Project.FileType.TRACK:
                    return tracks;
                case vib.Project.FileType.SHEET:
                    return sheets;
                case vib.Project.FileType.VP:
                    return views;
                    
            }
            throw new ArgumentException("Unsupported fileType: " + fileType.ToString());
        }
        /// <summary>
        /// Linear search by Key with ordinal string equality; returns -1 when the guid is absent.
        /// </summary>
        private static int MiscFilesListIndexOf(string guid, vib.Project.FileType type)
        {
            var list = GetList(type);
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Key == guid)
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Each file type has one worker slot, indexed by the enum's integer value. A new request
        /// cancels and replaces the previous one of the same type, so asking for SHEET twice leaves
        /// only the second request running.
        /// </summary>
        static public Worker Request_GetMiscFilesList(vib.Project project, vib.Project.FileType fileType, object data = null)
        {
            if (MiscFilesList_workers[(int)fileType] != null)
            {
                MiscFilesList_workers[(int)fileType].cancel();
                MiscFilesList_workers[(int)fileType] = null;
            }
            Work_GetMiscFilesList worker = new Work_GetMiscFilesList()
            {
                project = project, fileType = fileType
            };
            Log.Write("{0} :starting Request_GetMiscFilesList", fileType);
            MiscFilesList_workers[(int)fileType] = workersQueue.BeginWork(worker, data);

            return MiscFilesList_workers[(int)fileType];
        }

        /// <summary>
        /// The answer callback gets only the result and the path; the item passed back by
        /// RequestItem is dropped. The Try wrapper is labelled with the subtype and the item title,
        /// or "null".
        /// </summary>
        static public void RequestMiscFileItem(vib.Project.MiscFileItem item, MiscFilesAPI.ItemSubtype small, Action<Result, string> answer)
        {
            Try(() =>
            {
                MiscFilesAPI.Instance.RequestItem(item, small, (res, path, item2) =>
                {
                    if (answer != null)
                        answer(res,path);
                });
                return Result.Ok;
            }, $"RequestMiscFileItem: {small}, {(item == null ? "null" : item.title)}");
        }
        /// <summary>
        /// res gets whatever status the SyncList callback had set by the time SyncList returned, or
        /// ErrorUnknown if it had not run. Exceptions from SyncList are logged and swallowed. A
        /// fresh copy of the loaded items of that type is returned in every case.
        /// </summary>
        static private List<vib.Project.MiscFileItem> updateMiscFiles(Project project, vib.Project.FileType type, out Result res)
        {
            Result syncResult = Result.ErrorUnknown;
            try
            {
                MiscFilesAPI.Instance.SyncList(type, (Result res2, int p) => {
                    if (p == 100)
                    {
                        // Only the callback that reports 100 is logged; earlier progress values
                        // only update syncResult.
                        Log.Write("{1} : updateMiscFiles : res={0}", res2, type);
                    }
                    syncResult = res2;
                });
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
            res = syncResult;
            return new List<vib.Project.MiscFileItem>(MiscFilesAPI.Instance.GetAllLoaded(type));
        }

        /// <summary>
        /// Requests for the same tile that are in flight together are merged. Only the first caller
        /// starts a download and receives the IAsyncResult; later callers are queued and get null,
        /// and every queued answer receives the same stream.
        /// </summary>
        static public IAsyncResult RequestSheetTile(vim.TiledImage tileImage, string tileId, Action<Stream> answer)
        {
            // Without a tile image, the answer is called at once with a null stream on the
            // caller's thread, and any exception it throws is logged.
            if (tileImage == null)
            {
                if (answer != null)
                {
                    try
                    {
                        Log.Write("RequestTile : tileImage is null (tileId='{0}')", tileId);
                        answer(null);
                    }
                    catch (Exception e)
                    {
                        Log.Write("RequestTile : answer {0}", e.ToString());
                    }
                }
                return null;
            }
            // The key is a hash of the image name joined with the tile id.
            var hash = Hash.Long(tileImage.Name + tileId);
            // Example: two calls for the same tile before the response arrives give a single
            // RequestTile call, and both answers run when it completes.
            if (requestsTile.ContainsKey(hash))
            {
                var requestsList = requestsTile[hash];
                requestsList.Add(answer);
                return null;
            }
            List<Action<Stream>> answers = new List<Action<Stream>>();
            answers.Add(answer);
            requestsTile.Add(hash, answers);
            return tileImage.RequestTile(tileId, (stream) =>
            {
                workersQueue.AddAnswer(() =>
                {
                    // The entry is removed before the answers run, so a request made during a
                    // callback starts a new download instead of joining a finished one.
                    var requestsList = requestsTile[hash];
                    requestsTile.Remove(hash);

                    foreach (var anw in requestsList)
                    {
                        // Each answer is guarded separately, so one failing callback does not stop
                        // the others from getting the stream.
                        try
                        {
                            anw(stream);
                        }
                        catch (Exception e)
                        {
                            Log.Write("RequestTile : answer {0}", e.ToString());
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Returns the cached list entry whose reference equals the given one, or null.
        /// </summary>
        static public ProjectItem GetProjectsListItem(ProjectReference item)
        {
            int idx = projectsListIndexOf(item);
            if (idx >= 0)
            {
                return projectsList[idx];
            }
            return null;
        }
        /// <summary>
        /// Adds a newly created project to the cached list without a full refresh. It does nothing
        /// when a list worker is queued or busy, when no one listens to OnProjectsListAdded, when
        /// the project is already listed, or when the project has no file path yet.
        /// </summary>
        static public void OpProjectListProjectCreated(Project project)
        {
            if ((projectsList_worker != null) && ((projectsList_worker.state == Worker.State.Queue) || (projectsList_worker.state == Worker.State.Busy)))
            {
                return;
            }

            if (OnProjectsListAdded == null)
            {
                // nothing to do
                return;
            }

            vib.ProjectReference reference = project.GetProjectReference();
            if (projectsListIndexOf(reference) >= 0)
            {
                //already have
                return;
            }
            if (String.IsNullOrEmpty(reference.FilePath))
            {
                // not flesed yet
                return;
            }
            // project created
            try
            {
                // The item is built from the project's folder under cloudProjectsPath together
                // with the project itself.
                var folder = Path.Combine(cloudProjectsPath, reference.FolderName);
                var di = new DirectoryInfo(folder);
                ProjectItem item = new ProjectItem(di, project);
                if (reference.IsCloudProject())
                {
                    // take attribute from server
                    BelbevikProject.GetHeader(reference, out BelbevikProjectInfo info);
                    // correct attributes for cloud
                    item.CloudCreated = item.CacheCreated;
                    // A just-created cloud project has no separate server state yet, so its cloud
                    // dates and revision are copied from the cache values. Size is set to 0,
                    // archive and suspend flags are cleared, and the preview link and access level
                    // come from the server header.
                    item.CloudModified = item.CacheModified;
                    item.CloudSize = 0;
                    item.CloudRevizion = item.CacheRevizion;
                    item.SmallPreviewLink = info.SmallPreviewLink;
                    item.CloudAccess = info.accessLevel;
                    item.CloudArchived = false;
                    item.CloudSuspended = false;
                }

                // tring other thread - run on main
                MainThreadActions.Add(() =>
                {
                    // projectsList is modified inside the queued action, not on the calling
                    // thread.
                    projectsList.Add(item);
                    List<ProjectItem> list = new List<ProjectItem>(1);
                    list.Add(item);
                    if (OnProjectsListAdded != null)
                        OnProjectsListAdded(list);
                });
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
        }
        /// <summary>
        /// Refreshes the cached entry of a project after upload. The same guards as in the created
        /// case apply, and nothing happens if the project is not in the list.
        /// </summary>
        static public void OpProjectListProjectUploaded(Project project)
        {
            if ((projectsList_worker != null) && ((projectsList_worker.state == Worker.State.Queue) || (projectsList_worker.state == Worker.State.Busy)))
            {
                return;
            }

            if (OnProjectsListChanged == null)
            {
                // nothing to do
                return;
            }

            var reference = project.GetProjectReference();
            if (String.IsNullOrEmpty(reference.FilePath))
            {
                // not flesed yet
                return;
            }
            // The lookup uses a reference rebuilt from the file path alone, not the project's full
            // reference; the item's Reference is then replaced with the full one.
            var id = new ProjectReference(reference.FilePath);
            int idx = projectsListIndexOf(id);
            if (idx < 0)
            {
                //not found
                return;
            }
            try
            {
                var item = projectsList[idx];
                BelbevikProject.GetHeader(reference, out BelbevikProjectInfo info);
                item.Reference = reference;
                item.Title = project.Title;
                item.CloudCreated = item.CacheCreated;
                item.CloudModified = item.CacheModified;
                item.CloudSize = 0;
                // After an upload, the cloud revision is taken from the project's own params,
                // while the dates are copied from the cache values.
                item.CloudRevizion = project.Params.revision;
                item.SmallPreviewLink = info.SmallPreviewLink;
                item.CloudAccess = info.accessLevel;
                item.CloudArchived = false;
                item.CloudSuspended = false;

                // tring other thread - run on main
                MainThreadActions.Add(() =>
                {
                    List<ProjectItem> list = new List<ProjectItem>(1);
                    list.Add(item);
                    if (OnProjectsListChanged != null)
                        OnProjectsListChanged(list);
                    });
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
        }

        /// <summary>
        /// Matches list entries with the reference's Equals; returns the first index or -1.
        /// </summary>
        static private int projectsListIndexOf(vib.ProjectReference item)
        {
            for (int i = 0; i < projectsList.Count; i++)
            {
                if(projectsList[i].Reference.Equals(item))
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Matches on bucket name with ordinal comparison; returns the first index or -1.
        /// </summary>
        static private int projectsListIndexOf(string backedName)
        {
            for (int i = 0; i < projectsList.Count; i++)
            {
                if (String.Equals(backedName, projectsList[i].Reference.BucketName))
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Only entries with a valid cloud part are removed. Listeners get the deletion event
        /// before the item's own unsubscribe runs.
        /// </summary>
        static private void projectsListDoUnsubscribeProject(string backedName)
        {
            int idx = projectsListIndexOf(backedName);
            if (idx >= 0)
            {
                var item = projectsList[idx];
                if (item.IsValidCloud)
                {
                    projectsList.Remove(item);
                    if (OnProjectsListDeleted != null)
                    {
                        List<ProjectItem> list = new List<ProjectItem>(1);
                        list.Add(item);
                        OnProjectsListDeleted(list);
                    }
                    item.unsubscribe();
                }
            }
        }
        /// <summary>
        /// Archiving keeps the entry in the list and only sets CloudArchived, then raises a change
        /// event.
        /// </summary>
        static private void projectsListDoArchiveProject(string backedName)
        {
            int idx = projectsListIndexOf(backedName);
            if (idx >= 0)
            {
                var item = projectsList[idx];
                if (item.IsValidCloud)
                {
                    item.CloudArchived = true;
                    if (OnProjectsListChanged != null)
                    {
                        List<ProjectItem> list = new List<ProjectItem>(1);
                        list.Add(item);
                        OnProjectsListChanged(list);
                    }
                }
            }
        }
        /// <summary>
        /// For a cloud project with a valid cache, only the local cache is cleared and the entry
        /// stays, as a change. A non-cloud entry is removed from the list and reported as deleted.
        /// </summary>
        static private void projectsListDoClearCache(vib.ProjectReference item)
        {
            int idx = projectsListIndexOf(item);
            if (idx >= 0)
            {
                var cle = projectsList[idx];
                if (cle.IsCloud)
                {
                    if (cle.IsValidCache)
                    {
                        cle.clearCache();
                        if (OnProjectsListChanged != null)
                        {
                            List<ProjectItem> list = new List<ProjectItem>(1);
                            list.Add(cle);
                            OnProjectsListChanged(list);
                        }
                    }
                }
                else
                {
                    projectsList.Remove(cle);
                    if (OnProjectsListDeleted != null)
                    {
                        List<ProjectItem> list = new List<ProjectItem>(1);
                        list.Add(cle);
                        OnProjectsListDeleted(list);
                    }
                }
            }
        }
        /// <summary>
        /// Only entries with a valid cache are affected: the item is unsubscribed and reported as
        /// changed, but it stays in the list.
        /// </summary>
        static private void projectsListDoDetachFromCloud(vib.ProjectReference item)
        {
            int idx = projectsListIndexOf(item);
            if (idx >= 0)
            {
                var cle = projectsList[idx];
                if (cle.IsValidCache)
                {
                    cle.unsubscribe();
                    if (OnProjectsListChanged != null)
                    {
                        List<ProjectItem> list = new List<ProjectItem>(1);
                        list.Add(cle);
                        OnProjectsListChanged(list);
                    }
                }
            }
        }

        /// <summary>
        /// There is one projects-list worker at a time; a new request cancels the previous one.
        /// While this worker is queued or busy, the incremental created and uploaded updates above
        /// do nothing.
        /// </summary>
        static public Worker Request_GetProjectsList(ITicket ticket)
        {
            if (projectsList_worker != null)
            {
                projectsList_worker.cancel();
                projectsList_worker = null;
            }
            Work_GetProjectsList worker = new Work_GetProjectsList()
            {
                ticket = ticket
            };
            projectsList_worker = workersQueue.BeginWork(worker);

            return projectsList_worker;
        }

        /// <summary>
        /// The header data is stored in a local variable inside the lambda because an out parameter
        /// cannot be assigned in a lambda; it is copied to data after Try returns.
        /// </summary>
        static private Result doProjectGet(vib.ProjectReference projectReference, out JsonData data)
        {
            JsonData _data = null;
            var res = Try(() =>
            {
                BelbevikProjectInfo info;
                return BelbevikProject.GetHeader(projectReference, out info, out _data);
            }, "doProjectGet");
            data = _data;
            return res.res;
        }
        /// <summary>
        /// doProjectGet runs through asynchronous delegate invocation. EndInvoke in the completion
        /// callback gets both the result and the JSON, and the answer is queued through
        /// workersQueue. Any exception becomes ErrorUnknown with null data.
        /// </summary>
        static public void Request_ProjectGet(ProjectReference projectReference, Action<Result, JsonData> answer)
        {
            var caller = new Delegate_ProjectGet(doProjectGet);
            JsonData data;
            caller.BeginInvoke(projectReference, out data, delegate (IAsyncResult ar)
            {
                try
                {
                    var res = caller.EndInvoke(out data, ar);
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(res, data));
                }
                catch (Exception e)
                {
                    e.ToString();
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(Result.ErrorUnknown, null));
                }

            }, null);

        }

        /// <summary>
        /// Sends one key/value pair to the projectEdit web method for the project's bucket, wrapped
        /// in Try.
        /// </summary>
        static internal Result doProjectEditField(ProjectReference projectReference, string key, string value)
        {

            return Try(() =>
            {
                Result res;
                Web.Request(Web.Methods.projectEdit, out res,
                    new string[] { Web.PROJECT_ID_TAG, projectReference.BucketName, key, value });
                return res;
            });
        }

        /// <summary>
        /// Same asynchronous pattern as Request_ProjectGet; any exception from EndInvoke is
        /// reported as ErrorUnknown.
        /// </summary>
        static public void Request_ProjectEditField(vib.ProjectReference projectReference, string key, string value, Action<Result> answer)
        {
            var caller = new Delegate_ProjectEditField(doProjectEditField);
            caller.BeginInvoke(projectReference, key, value, delegate (IAsyncResult ar)
            {
                try
                {
                    var res = caller.EndInvoke(ar);
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(res));
                }
                catch (Exception e)
                {
                    e.ToString();
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(Result.ErrorUnknown));
                }

            }, null);
        }

        /// <summary>
        /// Despite the Request_ prefix, the title update runs synchronously and the answer is
        /// invoked on the caller's thread before this method returns.
        /// </summary>
        static public void Request_ProjectEditTitle(Project project, string new_title, Action<Result> answer)
        {
            var res = project.Prj4_UpdateTitle(new_title, true);
            answer?.Invoke(res.res);
        }

        /// <summary>
        /// Also synchronous; the last argument tells Prj4_UpdateTrumb whether the project is local.
        /// </summary>
        static public void Request_EditThumbnail(MemoryStream screenshotStream, string contentType, Project project, Action<Result> answer)
        {
            var res = project.Prj4_UpdateTrumb(screenshotStream, contentType, project.IsLocal);
            answer?.Invoke(res.res);
        }

        /// <summary>
        /// A null stream returns Ok without contacting the server. Otherwise the image is uploaded
        /// as multipart field "pic" with file name "s1". The current tick count goes in "title", so
        /// each upload carries a different title value. A non-Ok result is logged and returned.
        /// </summary>
        static internal Result EditThumbnail(MemoryStream screenshotStream, string contentType, vib.ProjectParams Params)
        {
            return Try(() =>
            {
                Result res = Result.Ok;
                if (screenshotStream == null)
                {
                    return Result.Ok;
                }
                Web.MultipartFormDataItem screenshot_data = new Web.MultipartFormDataItem();
                screenshot_data.content = screenshotStream;
                screenshot_data.content_type = contentType;
                screenshot_data.name = "pic";
                screenshot_data.filename = "s1";
                List<Web.MultipartFormDataItem> data = new List<Web.MultipartFormDataItem>();
                data.Add(screenshot_data);
                Web.Upload(Web.Methods.updateThumbnail,
                   data, out res,
                    new string[] { Web.PROJECT_ID_TAG, Params.bucketName,
                        "title", DateTime.Now.Ticks.ToString()
                    });
                if (res != Result.Ok)
                {
                    Log.Write("Error uploading screenshot [{0}]", res);
                }
                return res;
            });
        }

        /// <summary>
        /// byLicense selects the license team instead of the project team. Each element of the
        /// "entities" array becomes a TeamUser, and invalid users are skipped unless all is set.
        /// Results are appended to the list the caller supplies, which is how the async wrappers
        /// receive them.
        /// </summary>
        static private Result doProjectTeam(vib.ProjectReference projectReference, bool all, bool byLicense, List<Project.TeamUser> team)
        {
            return Try(() =>
            {
                Result res;
                var data = Web.Request(byLicense ? Web.Methods.licenseTeam : Web.Methods.projectTeam, out res, new string[] { Web.PROJECT_ID_TAG, projectReference.BucketName });
                if (res == Result.Ok && (data != null))
                {
                    if (data.TryGetValue("entities", out var entities) && entities.IsArray)
                    {
                        var count = entities.Count;
                        for (int i = 0; i < count; i++)
                        {
                            Project.TeamUser item = new Project.TeamUser(entities[i]);
                            if (all || item.IsValid())
                                team.Add(item);
                        }
                    }
                }
                return res;
            });
        }
        /// <summary>
        /// Non-cloud projects get ErrorUnknown and a null list synchronously. Otherwise the team is
        /// loaded in the background; UserHelper.useLic decides between the license and project
        /// endpoints. The answer is queued with the shared list, which after an exception may be
        /// partly filled.
        /// </summary>
        static public void Request_ProjectTeam(vib.ProjectReference projectReference, Action<Result, vib.ProjectReference, List<Project.TeamUser>> answer, bool all = false)
        {
            if (!projectReference.IsCloudProject())
            {
                if (answer != null)
                    answer(Result.ErrorUnknown, projectReference, null);
                return;
            }

            List<Project.TeamUser> team = new List<Project.TeamUser>();
            var caller = new Delegate_ProjectTeam(doProjectTeam);
            caller.BeginInvoke(projectReference, all, UserHelper.useLic, team, delegate (IAsyncResult ar)
            {
                try
                {
                    var res = caller.EndInvoke(ar);
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(res, projectReference, team));
                }
                catch (Exception e)
                {
                    e.ToString();
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(Result.ErrorUnknown, projectReference, team));
                }

            }, null);

        }
        /// <summary>
        /// Like Request_ProjectTeam but always uses the license endpoint and includes all users,
        /// valid or not.
        /// </summary>
        static public void Request_LicenseTeam(vib.ProjectReference projectReference, Action<Result, vib.ProjectReference, List<Project.TeamUser>> answer)
        {
            if (!projectReference.IsCloudProject())
            {
                if (answer != null)
                    answer(Result.ErrorUnknown, projectReference, null);
                return;
            }

            List<Project.TeamUser> team = new List<Project.TeamUser>();
            var caller = new Delegate_ProjectTeam(doProjectTeam);
            caller.BeginInvoke(projectReference, true, true, team, delegate (IAsyncResult ar)
            {
                try
                {
                    var res = caller.EndInvoke(ar);
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(res, projectReference, team));
                }
                catch (Exception e)
                {
                    e.ToString();
                    if (answer != null)
                        workersQueue.AddAnswer(() => answer(Result.ErrorUnknown, projectReference, team));
                }

            }, null);

        }
    }
}
