/*
 * Drives revision control for a project: checkin and commit of local changes, revert, conflict
 * resolution and overwrite through Update, revision logs and diffs, and project removal. A commit
 * flows from PutProject, which checks the local revision against S3Sample.RemoteHeader, sorts
 * changed categories into scene flags, writes the scene with PutScene and the other files with
 * CommitMiscFiles, to FinishingProject, which stamps the new revision into the header and uploads
 * it. The methods share static state: CurrentUser, ErrorMessage, SendStatistics and the remote
 * header held by S3Sample. The remote header must already be loaded before PutProject runs. Local
 * project params are written only after the header upload succeeds, so a failed upload leaves the
 * project marked as needing a commit.
 */
using amazon.lib.difference;
using amazon.lib.db;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using vib;
using vib.difference;
using vib.scene;
using static vib.Utils;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// Lock-free add and remove for the progress event backed by the pz field. Delegates are
        /// immutable, so each accessor builds a new list and publishes it only if no other thread
        /// replaced pz in the meantime.
        /// </summary>
        public static event EventHandler<BelbevikProgressArgs> progressCallback
        {
            add
            {
                // Snapshot of the current list. The loop below retries from whatever value
                // CompareExchange reports.
                EventHandler<BelbevikProgressArgs> current = pz;
                EventHandler<BelbevikProgressArgs> previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler<BelbevikProgressArgs>)Delegate.Combine(previous, value);
                    // Stores combined only if pz still equals previous, and returns the value
                    // actually found. If another subscriber won the race, current differs from
                    // previous and the loop rebuilds the list from the newer value.
                    current = Interlocked.CompareExchange(ref pz, combined, previous);
                } while (current != previous);
            }
            remove
            {
                EventHandler<BelbevikProgressArgs> current = pz;
                EventHandler<BelbevikProgressArgs> previous;
                do
                {
                    previous = current;
                    // Delegate.Remove drops the last occurrence of value. If value is absent the
                    // same list comes back, and removing the only handler yields null.
                    var reduced = (EventHandler<BelbevikProgressArgs>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref pz, reduced, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Set by Checkin from its sendStats argument before the commit starts.
        /// </summary>
        internal static bool SendStatistics { get; set; }

        /// <summary>
        /// The setter stores into stackTrace. The ShowDiff overload that compares a scene chunk or
        /// a whole scene assigns exception stack traces here alongside ErrorMessage.
        /// </summary>
        public static string StackTrace
        {
            get
            {
                return "";
            }
            internal set
            {
                stackTrace = value;
            }
        }

        /// <summary>
        /// Records the statistics flag, then commits with no ticket, project or progress object,
        /// returning Commit's ResultInfo unchanged.
        /// </summary>
        public static ResultInfo Checkin(string projectPath, string licenseId, bool sendStats = true, bool showShare = false)
        {
            SendStatistics = sendStats;
            return Commit(projectPath, true, "New",null,null,licenseId,null,showShare);
        }

        /// <summary>
        /// Completes a commit whose data is already written. It stamps the revision number, project
        /// version, camera position and comments into the header, copies CRCs for the changed
        /// parts, and works out which revision each part last changed in. It then waits for pending
        /// async writes and uploads the header. Only if the upload succeeds does it clear the local
        /// incomplete and needCommit markers and persist the params.
        /// </summary>
        private static Result FinishingProject(BelbevikProject project, int revision, BelbevikProjectInfo header, 
            BelbevikProject.Changes changes, DateTime date, bool writeRemotedChunks, string comments, string userComment,
            BelbevikProgressArgs progress)
        {
            // Invariant culture keeps the stored string in a form that int.TryParse in PutProject
            // reads back as the same number.
            string revisionStr = revision.ToString(CultureInfo.InvariantCulture);
            project.Params.revision = revisionStr;

            ProjectRevision revisionParams = header.revision;
            revisionParams.desc.projectVersion = getProjectVersionForSave(project);
            revisionParams.desc.camPos = project.Params.campos;
            revisionParams.description = comments;

            // These are the header's previous per-part revisions, captured before any change. They
            // are used to fill unknown (negative) local values and to keep the remote values when
            // SyncVimed is off.
            int vimedRev = revisionParams.desc.vimedRevision;
            int skyRev = revisionParams.desc.skyRevision;
            int waterMarkRev = revisionParams.desc.watermarkRevision;
            int settingsRev = revisionParams.desc.settingsRevision;

            // Each set flag marks its part as changed in this revision. For example, committing
            // revision 7 with Vimed and Sky set sets vimedRevision and skyRevision to 7 and copies
            // both CRCs, while the watermark and settings revisions keep their earlier numbers.
            if ((changes.flags & BelbevikProject.SceneChangedFlags.Vimed) != 0)
            {
                revisionParams.desc.vimedCRC =  changes.vimedCRC;
                project.Params.vimedRevision = revision;
            }

            if ((changes.flags & BelbevikProject.SceneChangedFlags.Sky) != 0)
            {
                revisionParams.desc.skyCRC = changes.skyCRC;
                project.Params.skyRevision = revision;
            }

            if ((changes.flags & BelbevikProject.SceneChangedFlags.Watermark) != 0)
            {
                revisionParams.desc.watermarkCRC = changes.watermarkCRC;
                project.Params.watermarkRevision = revision;
            }

            if ((changes.flags & BelbevikProject.SceneChangedFlags.Settings) != 0)
            {
                revisionParams.desc.settingsCRC = changes.settingsCRC;
                project.Params.settingsRevision = revision;
            }

            // Viewer changes carry no CRC; only the local revision number records them.
            if ((changes.flags & BelbevikProject.SceneChangedFlags.Viewer) != 0)
            {
                project.Params.viewerRevision = revision;
            }

            // Under UnityHelper.UnityRuntime, a negative local revision means unknown, so the
            // header's previous value is copied back rather than leaving a negative number to be
            // published.
            if (Amazon.Util.UnityHelper.UnityRuntime)
            {
                if (project.Params.vimedRevision < 0)
                {
                    project.Params.vimedRevision = vimedRev;
                }
                if (project.Params.skyRevision < 0)
                {
                    project.Params.skyRevision = skyRev;
                }
                if (project.Params.watermarkRevision < 0)
                {
                    project.Params.watermarkRevision = waterMarkRev;
                }
                if (project.Params.settingsRevision < 0)
                {
                    project.Params.settingsRevision = settingsRev;
                }
            }
            else
            {
                if ( project.Params.SyncVimed && 
                    (changes.flags & BelbevikProject.SceneChangedFlags.Vimed) == 0 &&
                    (changes.flags & BelbevikProject.SceneChangedFlags.Viewer) != 0)
                {
                    // Update vimed revision if need, but only if viewer part was changed
                    project.Params.vimedRevision = revision;
                }
            }

            // With SyncVimed off, the header keeps its own vimed and sky revisions. For example,
            // local vimedRevision 9 and a header value of 5 stay at 5. Watermark, settings and
            // viewer revisions are always taken from local params.
            revisionParams.desc.vimedRevision = 
                project.Params.SyncVimed ? project.Params.vimedRevision : vimedRev;
            revisionParams.desc.skyRevision = 
                project.Params.SyncVimed ? project.Params.skyRevision : skyRev;
            revisionParams.desc.watermarkRevision = project.Params.watermarkRevision;
            revisionParams.desc.settingsRevision = project.Params.settingsRevision;
            revisionParams.desc.viewerRevision = project.Params.viewerRevision;

            // PutProject passes false here because it already calls WriteSettings right after a
            // successful PutScene.
            if (writeRemotedChunks)
            {
                project.WriteSettings();
            }

            // Progress is reported at 0.2, 0.6, 0.8 and 1 of the child range handed in by the
            // caller.
            progress.SetValue(0.2f);
            // Revision 0 is the project's first commit, the only point where the header's bucket,
            // creator and name are filled.
            if (revision == 0)
            {
                header.bucketName = project.Params.bucketName;
                header.creator = CurrentUser.Name;
                header.Name = project.Name;
            }

            // When the project is not opened, size is left as the header already held it.
            if (project.IsOpened)
            {
                revisionParams.size = project.GetProjectSize();
            }
            revisionParams.number = revision;
            revisionParams.desc.description = comments;
            revisionParams.desc.userComment = userComment;
            // wait for subtask

            S3Sample.FinishAsyncWriteTasks();
            progress.SetValue(0.6f);
            // The header naming this revision is uploaded only after FinishAsyncWriteTasks has
            // returned, so pending data writes are done first.
            Result res = BelbevikProject.PutHeader(header, CurrentUser);
            progress.SetValue(0.8f);
            // On failure the local params are not rewritten, so the incomplete and needCommit
            // markers stay set for a later retry.
            if (res < 0)
                return res;
            // A completed commit also clears the bucket and revision remembered from before
            // detaching.
            project.Params.incompleted = false;
            project.Params.needCommit = false;
            project.Params.bucketNameBeforeDetaching = string.Empty;
            project.Params.revisionBeforeDetaching = string.Empty;
            project.WriteProjectParams(CurrentUser.Name, date, true);

            progress.SetValue(1);
            return Result.OK;
        }
        
        /// <summary>
        /// Main commit pipeline. It returns the scene result, which is OK when scene data or camera
        /// position was committed and NO_DATA when neither changed. The misc-file result goes out
        /// through resMiscFiles. A misc-only commit therefore returns NO_DATA with resMiscFiles OK,
        /// and writes project params without creating a new header revision.
        /// </summary>
        private static Result PutProject(BelbevikProject project, string userComments, DateTime projectDate, out Result resMiscFiles, BelbevikProgressArgs progress = null)
        {
            // Defaults so that every early return reports no misc-file work, and ErrorMessage is
            // reset for this call.
            resMiscFiles = Result.NO_DATA;
            ErrorMessage = "";

            if (progress == null)
                progress = new BelbevikProgressArgs("PutProject");

            // Preconditions are checked in order: a user name, a local copy, a numeric local
            // revision, and a remote revision equal to the local one.
            if (string.IsNullOrEmpty(CurrentUser.Name))
            {
                ErrorMessage = "No author";
                return Result.LOCAL_PROBLEM;
            }

            if (project.Params.Empty)
            {
                ErrorMessage = "no local copy (possible no checkout called)";
                return Result.RECHECKOUT_REQUIRED;
            }

            int revision;
            if (!int.TryParse(project.Params.revision, out revision))
            {//в sync есть случаи, ведущие к такой ситуации
                ErrorMessage += " No local revisionId";
                return Result.RECHECKOUT_REQUIRED;
            }

            // Local and remote revision numbers must match exactly. A newer remote needs a
            // recheckout, and an older remote means the local copy itself is inconsistent.
            BelbevikProjectInfo remoteHeader = S3Sample.RemoteHeader;
            // коммитят изменения, но в текущей версии локальная уже выше удаленной
            // полностью удаленная версия появляется после завершении sync в данном примере
            // в этом случае могла произойти ошибка, например получение headerсостояния, записанного в момент синхронизации 
            if (remoteHeader.revision.number > revision)
            {
                return Result.RECHECKOUT_REQUIRED;
            }
            if (Amazon.Util.UnityHelper.UnityRuntime)
            {
                // Under UnityHelper.UnityRuntime the remote project version is compared with the
                // local one as strings. An empty remote version, or one that sorts before the
                // local version, refuses the commit.
                if (string.IsNullOrEmpty(remoteHeader.revision.desc.projectVersion) ||
                    string.Compare(remoteHeader.revision.desc.projectVersion, project.Params.version) < 0)
                {
                    ErrorMessage = "Local scene was changed. Unable to sync. You must sync project in producer before.";
                    return Result.SCENE_VERSION_MISMATCH;
                }
            }

            if (remoteHeader.revision.number < revision)
            {
                ErrorMessage = string.Format("PutProject : local revision({0}) > remote revision({1}). Need to cleanup local copy", revision, remoteHeader.revision.number);
                return Result.LOCAL_PROBLEM;
            }
            
            // categoryMap maps each changed category path to its Changes. Entries removed from it
            // below are excluded from both the scene write and CommitMiscFiles.
            var categoryMap = project.GetChanges(Belbevik.GetChanges);
            // The number advances only for a normal commit. In cure mode, or after an incomplete
            // commit, the same number is reused so the retry overwrites it: a local revision of 4
            // commits as 5 normally but as 4 when incompleted is set.
            if (!project.cureMode && !project.Params.incompleted)
                revision += 1;

            Result resScene = Result.NO_DATA;
            BelbevikProject.Changes changes = new BelbevikProject.Changes();

            string strSkipped = string.Empty;
            var progressMisc = 0.2f;
            // Scene categories are classified only outside the Unity runtime. There the vimed and
            // sky parts are committed only when SyncVimed is on, and skipped parts are noted for
            // the revision comment.
            if (!Amazon.Util.UnityHelper.UnityRuntime)
            {
                vib.difference.Changes changesInfoScene;
                if (categoryMap.TryGetValue("scene.vimed", out changesInfoScene))
                {
                    if (!project.Params.SyncVimed)
                    {
                        categoryMap.Remove("scene.vimed");
                        strSkipped = "; skipped vimed.";
                    }
                    else
                    {
                        changes.flags |= BelbevikProject.SceneChangedFlags.Vimed;
                        string vimedIdSecond;
                        // The vimed CRC comes from the second part of the first inserted entry. If
                        // that part is not numeric, long.TryParse leaves vimedCRC at 0.
                        ProjectFile.ExtractNameAndSecond(changesInfoScene.inserted[0], out vimedIdSecond);
                        long.TryParse(vimedIdSecond, out changes.vimedCRC);
                    }
                }

                if (categoryMap.TryGetValue(".scene/viewer/scene", out changesInfoScene))
                {
                    changes.flags |= BelbevikProject.SceneChangedFlags.Viewer;
                }
                if (categoryMap.TryGetValue(".sky/panorama", out changesInfoScene))
                {
                    if (!project.Params.SyncVimed)
                    {
                        categoryMap.Remove(".sky/panorama");
                        strSkipped += "; skipped sky.";
                    }
                    else
                    {
                        changes.flags |= BelbevikProject.SceneChangedFlags.Sky;
                    }
                }
                if (categoryMap.TryGetValue("watermark", out changesInfoScene))
                {
                    changes.flags |= BelbevikProject.SceneChangedFlags.Watermark;
                }
                if (categoryMap.TryGetValue(".jalrinex/settings", out changesInfoScene))
                {
                    changes.flags |= BelbevikProject.SceneChangedFlags.Settings;
                }

                if (changes.flags != BelbevikProject.SceneChangedFlags.None)
                {
                    // Below this access level every scene category is removed, so CommitMiscFiles
                    // does not upload them either, and the commit proceeds as if the scene were
                    // unchanged.
                    if((int)remoteHeader.accessLevel < 3) //user can't change scene
                    {
                        ErrorMessage = "Write changes skipped due insufficent access level";
                        Log.Write(ErrorMessage);
                        categoryMap.Remove("scene.vimed");
                        categoryMap.Remove(".scene/viewer/scene");
                        categoryMap.Remove(".sky/panorama");
                        categoryMap.Remove("watermark");
                        categoryMap.Remove(".jalrinex/settings");

                        resScene = Result.NO_DATA;
                    }
                    else
                    {
                        // PutScene receives three quarters of the progress range and may update
                        // changes by reference before FinishingProject reads it.
                        resScene = project.PutScene(ref changes, DateTime.Now, revision, null,
                        progress.Child(0.75f, "putscenes"));
                        if (resScene == Result.OK)
                            project.WriteSettings();
                    }
                }
                // When no scene was written, misc files get the rest of the range up to 0.95. For
                // example, at progress 0.1 the misc part gets 0.85. Clearing the flags keeps a
                // viewer-only flag from reaching the header.
                if (resScene == Result.NO_DATA)
                {
                    progressMisc = 0.95f - progress.Value;
                    categoryMap.Remove(".scene/viewer/scene");
                    changes.flags = BelbevikProject.SceneChangedFlags.None;
                }
                // A camera position that differs from the remote header counts as a change on its
                // own. The ".campos" entry has null Changes so buildComments can still list it,
                // and NO_DATA becomes OK so FinishingProject runs. Any other scene result aborts
                // before misc files are touched.
                switch (resScene)
                {
                    case Result.OK:
                    case Result.NO_DATA:
                        if (S3Sample.RemoteHeader.revision.desc.camPos != project.Params.campos)
                        {
                            changes.flags |= BelbevikProject.SceneChangedFlags.Campos;
                            categoryMap.Add(".campos", null);
                            if (resScene == Result.NO_DATA)
                            {
                                resScene = Result.OK;
                            }
                        }
                        break;
                    default:
                        return resScene;
                }
            }
            else
            {
                // In the Unity runtime only the viewer category is dropped. resScene stays
                // NO_DATA, so no new header revision is written here.
                categoryMap.Remove(".scene/viewer/scene");
            }
            using (var logWatch = new LogStopwatch("CommitMiscFiles"))
            {
                // The remaining categories (screenshots and other files) are committed in one
                // call, timed by LogStopwatch, with its result recorded in the log info.
                resMiscFiles = project.CommitMiscFiles(categoryMap,
                    progress.Child(progressMisc, "commitmiscfiles"));
                logWatch.ExtInfo = "res = " + resMiscFiles;
            }

            // A misc-file error is returned before any header work, so the revision is not
            // published.
            if (resMiscFiles != Result.OK && resMiscFiles != Result.NO_DATA)
            {
                return resMiscFiles;
            }

            // Misc-only commit: params are persisted here because FinishingProject, which normally
            // writes them, will not run.
            if (resMiscFiles != Result.NO_DATA && resScene == Result.NO_DATA)
            {
                project.WriteProjectParams(CurrentUser.Name, projectDate);
            }

            // The header gets a new revision only when scene data or camera position changed. Its
            // description is built from the committed categories plus any skip notes.
            if (resScene != Result.NO_DATA)
            {
                string comments = string.Empty;
                buildComments(ref comments, categoryMap);
                comments += strSkipped;
                Result commitRes = FinishingProject(project, revision, S3Sample.RemoteHeader,
                    changes, projectDate, false, comments, userComments, progress.Child(0.05f));
                if (commitRes < 0)
                {
                    return commitRes;
                }
            }
            // Waits again for async writes so that a misc-only commit also finishes its uploads
            // before returning.
            S3Sample.FinishAsyncWriteTasks();
            progress.SetValue(1f);

            return resScene;
        }

        /// <summary>
        /// Revert is an Update in Revert mode.
        /// </summary>
        public static Result Revert(string projectPath,ITicket ticket)
        {
            return Update(projectPath,ticket,UpdateMode.Revert);   
        }

        private static void AddStatsEvent(string bucketName, string @event)
        {
        }

        /// <summary>
        /// Splits sync progress between update and commit. A missing project file, or any exception
        /// while checking, counts as a new project: update gets the whole range and commit none.
        /// Otherwise each gets half.
        /// </summary>
        private static bool getSyncProgressScales(string projectPath, out float updateScale, out float commitScale)
        {
            bool isNewProject = true;
            try
            {
                isNewProject = !File.Exists(projectPath);
            }
            catch
            {
                isNewProject = true;
            }

            if (isNewProject)
            {
                updateScale = 1f;
                commitScale = 0f;
            }
            else
            {
                updateScale = commitScale = 0.5f;
            }
            return isNewProject;
        }

        /// <summary>
        /// Fetches up to 99999 revisions in one page and logs one line per revision. Each line
        /// holds a number, author, local creation time, project version and message, separated by
        /// non-breaking spaces. Numbers count down from Count - 1 in response order.
        /// </summary>
        public static ResultInfo ShowLog(ITicket ticket, string bucketName)
        {
            ResultInfo resInfo = Try(delegate ()
            {
                List<ProjectRevJson> response;
                int totalCount = 0;
                ResultInfo res = BelbevikProject.updateV4_RequestPage(bucketName, Web.Methods.projectGetRevisions,
                    0, 99999, 0, ref totalCount, out response);

                if (!res.IsOk || response == null)
                    return res;
                StringBuilder sb = new StringBuilder();
                int revNumber = response.Count - 1;
                foreach (ProjectRevJson proj in response)
                {
                    DateTime created = DateTime.Now;
                    string desc = "", author, projArchVers;
                    author = proj.author.fullname;
                    projArchVers = "unkn";
                    desc = proj.description;
                    RevisionDesc revDesc;
                    // When the description holds encoded revision params, the logged message
                    // becomes the size string plus the inner description, and the version comes
                    // from those params.
                    if (BelbevikProject.readParamsFromDesc(desc, out revDesc))
                    {
                        sb.Length = 0;
                        desc = Log.appendSizeString(sb, revDesc.size) + "," + revDesc.description;
                        projArchVers = revDesc.projectVersion;
                    }
                    else
                    {
                        // Otherwise the version falls back to the record's project_version,
                        // keeping "unkn" if that lookup throws KeyNotFoundException.
                        try
                        {
                            projArchVers = proj.project_version;
                        }
                        catch (KeyNotFoundException)
                        {
                        }
                    }
                    // TryParse always assigns created, so on a parse failure it becomes
                    // DateTime.MinValue rather than keeping DateTime.Now.
                    DateTime.TryParse(proj.created, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out created);

                    sb.Length = 0;
                    sb.Append(" ");
                    sb.Append((char)160); //" " &nbsp;
                    sb.Append(revNumber--);
                    sb.Append((char)160);
                    sb.Append(author == null ? "<unknown> " : author);
                    sb.Append((char)160);
                    sb.Append(created.ToLocalTime());
                    sb.Append((char)160);
                    sb.Append(projArchVers);
                    if (!string.IsNullOrEmpty(desc))
                    {
                        sb.Append(",msg:");
                        sb.Append(desc);
                    }
                    Log.Write("{0}", sb.ToString());
                }

                return ResultInfo.Ok;

            },null);
            return resInfo;
        }


        /// <summary>
        /// Screenshot entries are JSON-encoded MiscFileItem records whose title is the display
        /// name. Other entries go through ProjectFile.ExtractName.
        /// </summary>
        private static string extractName(string str, Project.FileType type)
        {
            if (type == Project.FileType.Screenshot)
            {
                var item = LitJson.JsonMapper.ToObject<Project.MiscFileItem>(str);
                return item.title;
            }
            else
            {
                return ProjectFile.ExtractName(str);
            }
        }

        /// <summary>
        /// An incompleted project has no finished remote revision to compare against, so the list
        /// is empty. Otherwise the file table of the given remote revision is read.
        /// </summary>
        private static List<ProjectFile> getRemoteVimFiles(string remoteRevisionStr, bool incompleted)
        {
            List<ProjectFile> remoteList;
            if (incompleted)
            {
                remoteList = new List<ProjectFile>();
            }
            else
            {
                DateTime remCreated = default(DateTime);
                RevisionDesc desc;
                string bucketName, author;
                remoteList = readRemoteProjectTable(remoteRevisionStr,
                    out bucketName, out desc, out author, ref remCreated, false);
            }
            return remoteList;
        }

        /// <summary>
        /// Diffs two remote revisions of a bucket and prints each changed category. The map is
        /// built inside the action run by ProcessExisting, so it stays null when the user lookup
        /// fails before that. The outcome of Try and of ProcessExisting is not returned; callers
        /// see only the map.
        /// </summary>
        public static IDictionary<string, vib.difference.Changes> ShowDiff(ITicket ticket, string bucketName, int revA, int revB)
        {
            User user = null;

            IDictionary<string, vib.difference.Changes> categoryMap = null;
            Try(() =>
            {
                BelbevikProgressArgs progress = new BelbevikProgressArgs("ShowDiff");
                Log.StartCounting();
                BelbevikProject project = BelbevikProject.Create(bucketName, bucketName);
                Result res = User.GetUser(null , out user, true, project.Params.bucketName);
                if (res < 0)
                {
                    return res;
                }
                
                S3Sample.ProcessFlags processFlags = S3Sample.ProcessFlags.ConnectBoth;

                S3Sample.Func actionExisting = () =>
                {
                    BelbevikProjectInfo remoteHeader = S3Sample.RemoteHeader;
                    project.CleanCategories();
                    categoryMap = new Dictionary<string, vib.difference.Changes>();
                    Result resMisc = MiscFilesDiff(revA, revB, categoryMap);
                    
                    if (resMisc < 0)
                    {
                        return new ResultInfo(resMisc);
                    }

                    Result resScene = ScenesDiff(project, revA, revB, ref categoryMap);
                    // A scene result other than NO_DATA replaces the misc result in the action's
                    // return value.
                    if (resScene != Result.NO_DATA)
                    {
                        resMisc = resScene;
                    }
                    return new ResultInfo(resMisc);
                };
                res = S3Sample.ProcessExisting(user, project, actionExisting, processFlags,
                    true, null,"ShowDiff").res;

                foreach (KeyValuePair<string, vib.difference.Changes> changesMap in categoryMap)
                {
                    amazon.lib.difference.Utils.PrintCatDiffs(changesMap.Key, changesMap.Value);
                }

                return Result.OK;
            });
            return categoryMap;
        }

        /// <summary>
        /// Fills an empty comment with a summary of the changed categories, capped at maxlength
        /// characters. Each category contributes "[key, changes], ". When its change lists can be
        /// extracted, that becomes just the quoted key, and the name-maker delegate is applied to
        /// the changed, deleted and inserted lists.
        /// </summary>
        private static void buildComments(ref string comments, IDictionary<string, vib.difference.Changes> categoryMap)
        {
            if (string.IsNullOrEmpty(comments) && categoryMap.Count > 0)
            {
                const int maxlength = 64;
                if (comments == null) comments = "";
                
                foreach (var item in categoryMap)
                {
                    string strCur = "[" + item.Key + ", " +
                        (item.Value != null ? item.Value.ToString() : "") +
                        "], ";
                    var delegateMaker = new FileItemNameMaker();
                    delegateMaker.fileType = vib.Project.GetTypeFromPath(item.Key);
                    IComparer<string> valComparer;
                    // Only screenshot categories keep their type and use ScreenshotComparer. Every
                    // other type is reset to Unknown and compared with VimItemCompare.
                    if (delegateMaker.fileType == Project.FileType.Screenshot)
                        valComparer = new Project.ScreenshotComparer();
                    else
                    {
                        delegateMaker.fileType = Project.FileType.Unknown;
                        valComparer = new VimItemCompare();
                    }

                    if (item.Value != null)
                    {
                        List<string> ignore, changed, deleted, inserted;
                        if (item.Value.GetLists(out ignore, out changed,
                            out deleted, out inserted, valComparer))
                        {//make from scene duplacing to users comments strings
                            NameMakerDelegate fileNameDelegate = delegateMaker.makeFileNameDelegate;
                            string ss = string.Format("'{0}'", item.Key);
                            fileNameDelegate(changed, " changed:");
                            fileNameDelegate(deleted, " del:");
                            fileNameDelegate(inserted, " ins:");
                            strCur = ss;
                        }
                    }
                    // A piece is appended whole only while strictly under the cap. For example,
                    // with comments at 50 characters and a 20-character piece, freeLength is -6,
                    // so 64 - 50 - 3 = 11 characters are appended and then "...", giving 64.
                    int freeLength = maxlength - (comments.Length + strCur.Length);
                    if (freeLength > 0)
                        comments += strCur;
                    else
                    {
                        var part2Available = maxlength - comments.Length - 3;
                            // 3 characters needed for "..."
                        if (part2Available > 0)
                        {
                            comments += strCur.Substring(0, part2Available);
                        }
                        comments += "...";
                    }
                }
            }
        }




        #region partsReference

        /// <summary>
        /// Resolves a conflict by updating with either the local or the remote side winning.
        /// </summary>
        public static Result ResolveConflict(string projectPath, ITicket ticket, bool bUseMine)
        {
            return Update(projectPath, ticket, (bUseMine ? UpdateMode.ResolveMine : UpdateMode.ResolveTheirs));
        }

        /// <summary>
        /// Replaces the local copy from the server using 10% of the progress, then commits through
        /// the same opened project using the remaining 90%. The using block disposes the project
        /// only after the commit. If the update fails, its result is returned and no commit runs.
        /// </summary>
        public static Result OverwriteProject(string projectPath, ITicket ticket)
        {
            BelbevikProgressArgs progressSync = new BelbevikProgressArgs("Sync");

            Result res;
            float progressCommit = 0.9f;
            float progressUpdate = 1 - progressCommit;
            using (BelbevikProject project = UpdateProject2(new ProjectReference(projectPath), out res,
                ticket, null, UpdateMode.ReplaceLocalCopy, -1, progressSync.Child(progressUpdate, "update")))
            {
                if (res < 0)
                {
                    return res;
                }
                return Commit( projectPath, false, "",
                    ticket, project, null, progressSync.Child(progressCommit,"commit"),false).res;
            }
        }

        /// <summary>
        /// Removes the project from the server and clears its local caches.
        /// </summary>
        /// <param name="reference"></param>
        /// <returns></returns>
        public static ResultInfo RemoveProject(ProjectReference reference)
        {
            // Removes a project in stages: read the header, ask the server to archive or remove
            // the project, drop it from the projects list, then clear local caches when a file
            // path is set. The local caches are cleared whatever the server outcome.
            ResultInfo res = Try(delegate() {
                User user;
                User.GetUser(out user, false);
                Start(user, "delete project", reference.BucketName);
                

                var resInfo = ResultInfo.Ok;
                BelbevikProjectInfo projectInfo = null;
                if (!string.IsNullOrEmpty(reference.BucketName))
                {
                    try
                    {
                        // If GetHeader throws, the exception is only logged and resInfo keeps its
                        // initial Ok, so the server request still runs.
                        resInfo = BelbevikProject.GetHeader(reference, out projectInfo);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("ERROR : RemoveProject.project.get: {0}", ex.Message);
                        
                    }

                    if (resInfo.res == Result.OK)
                    {
                        Func<ResultInfo> remove = delegate ()
                        {
                            ResultInfo innerRes;
                            try
                            {
                                Web.Request(Web.Methods.projectArchive, out innerRes,
                                    Web.PROJECT_ID_TAG, reference.BucketName);
                            }
                            catch (System.Net.WebException ex)
                            {
                                // ProtocolError means the server answered with an HTTP error
                                // status. That case retries with a plain remove request, and any
                                // other network failure is rethrown to TryWithHandle500.
                                if (ex.Status == System.Net.WebExceptionStatus.ProtocolError)
                                {
                                    Web.Request(Web.Methods.projectRemove, out innerRes,
                                        Web.PROJECT_ID_TAG, reference.BucketName);
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            return innerRes;
                        };
                        resInfo = Web.TryWithHandle500(remove, "projectRemove");
                    }
                    // KEY_NOT_FOUND is treated like success, so a project already gone on the
                    // server is still dropped from the projects list.
                    if (resInfo.res == Result.OK || resInfo.res == Result.KEY_NOT_FOUND)
                    {
                        projectsListDoArchiveProject(reference.BucketName);
                    }
                }
                if (!string.IsNullOrEmpty(reference.FilePath))
                {
                    ClearCaches(reference);
                }
                return resInfo;

            }, "RemoveProject");
            return res;
        }

        #endregion

        #region SceneDiff

        /// <summary>
        /// Reports OK and adds nothing to categoryMap, so the map from ShowDiff is filled only by
        /// ScenesDiff.
        /// </summary>
        private static Result MiscFilesDiff(int revA, int revB, IDictionary<string, vib.difference.Changes> categoryMap)
        {
            return Result.OK;
        }

        /// <summary>
        /// Compares the file tables of two remote revisions. For each changed vim, it loads that
        /// vim's table at both revisions and merges the chunk-level changes into categoryMap, where
        /// a later vim overwrites an equal key. The file-list changes are then added under
        /// "scenes.". It returns NO_DATA when GetLists finds nothing.
        /// </summary>
        private static Result ScenesDiff(BelbevikProject project, int revA, int revB, ref IDictionary<string, vib.difference.Changes> categoryMap)
        {
            string bucketName, author;
            DateTime created = default(DateTime);
            RevisionDesc descA, descB;
            // bucketName, author and created are overwritten by the second read; only descA and
            // descB keep per-revision values.
            List<ProjectFile> filesListA = readRemoteProjectTable(revA.ToString(CultureInfo.InvariantCulture), out bucketName, out descA, out author, ref created, false );
            List<ProjectFile> filesListB = readRemoteProjectTable(revB.ToString(CultureInfo.InvariantCulture), out bucketName, out descB, out author, ref created, false);

            var changesInfo = Belbevik.GetChanges(filesListA, filesListB);
            List<string> ignored, changed, deleted, inserted;
            if (!changesInfo.GetLists(out ignored, out changed, out deleted, out inserted, new VimItemCompare()))
            {//варианта два - список одинаковый или добавили вим, но он пустой
                return Result.NO_DATA;
            }
            string catScenes = "scenes.";

            var progress = new BelbevikProgressArgs("ScenesDiff");

            foreach (string elem in changed)
            {
                string chunkIDSecond;
                string vimName =ProjectFile.ExtractNameAndSecond(elem, out chunkIDSecond);
                string vimTableName = vimName + "/vimTable";
                string remoteStringA = null, remoteStringB = null;
                string strA = BelbevikProject.getRemoteVimTable(vimTableName, revA, 0, ref remoteStringA, progress), 
                            strB = BelbevikProject.getRemoteVimTable(vimTableName, revB, 0, ref remoteStringB, progress);

                IDictionary<string, vib.difference.Changes> sceneChunksMap;
                Belbevik.GetChangedChunks(strA, strB, false, out sceneChunksMap);
                foreach (KeyValuePair<string, vib.difference.Changes> chunkChanges in sceneChunksMap)
                {
                    categoryMap[chunkChanges.Key] = chunkChanges.Value;
                }
            }
            // Dictionary.Add throws if "scenes." is already a key in categoryMap.
            categoryMap.Add(catScenes, changesInfo);
            return Result.OK;
        }

        #endregion

        /// <summary>
        /// Compares the local scene named vimName with its remote vimTable. Without chunks, every
        /// chunk in the serialized scene is diffed against the remote table. With chunks, chunks[0]
        /// is the remote chunk id and chunks[1] the key into the local chunksHashMap, and only that
        /// one chunk is compared. Returns null on any failure and an empty map when a single chunk
        /// is unchanged.
        /// </summary>
        public static IDictionary<string, vib.difference.Changes> ShowDiff(ITicket ticket, vib.Project project, string vimName, 
            out Result res, string[] chunks = null)
        {
            BelbevikProject belbevikProject = project as BelbevikProject;

            IDictionary<string, vib.difference.Changes> categoryMap = null;
            res = Result.OK;

            User user;
            res = User.GetUser(null, out user, true, project.Params.bucketName);
            if (res < 0)
            {
                return null;
            }
            Start(user, "show diff");
            Belbevik.SetWriteChunksAsId(false);
            DateTime saveTime = DateTime.Now;
            // saveTime is passed by reference to LoadScene. A missing or unloaded scene ends the
            // diff with null, leaving res as set by the user lookup.
            Scene2 scene = belbevikProject.LoadScene(vimName, ref saveTime, new BelbevikProgressArgs("LoadScene"));
            if (scene == null || !scene.IsLoaded)
                return null;

            string tableStr;
            ulong? vertPlaneSize;
            long mdate;
            DateTime lastModified;

            res = belbevikProject.LoadVimTableRemoteCopy(vimName, out tableStr, out vertPlaneSize, out mdate, out lastModified);
            if (chunks != null)
            {
                ulong sceneChunkLocalCopy;
                var vimTable = Belbevik.Deserialize<VimTable>(tableStr);

                // Both ids are parsed with Extensions.tryParse, so chunks needs at least two
                // elements.
                Extensions.tryParse(chunks[0], out sceneChunkLocalCopy);
                ulong vimChunkLocalCopy;
                Extensions.tryParse(chunks[1], out vimChunkLocalCopy);
                var vimChunkLocal = scene.chunksHashMap[vimChunkLocalCopy];
                List<string> chunkLines = new List<string>();
                List<string> remoteLines = new List<string>();

                string localValueStr = amazon.lib.difference.Utils.chunk2string(vimChunkLocal);
                chunkLines.AddRange(amazon.lib.difference.Utils.Split(vimChunkLocal));

                string strRemote = null, strInfo = " ";
                try
                {
                    // The local chunk's type decides which remote table is read: Materials,
                    // Objects or Lights. Meshes, lightmap textures and any other type return null
                    // without a comparison.
                    if (vimChunkLocal is vib.scene.Material)
                    {

                        vib.scene.Material materialRemote;
                        strInfo = " Material";
                        res = S3Sample.ProcessExisting(user, belbevikProject, () =>
                        {
                            S3Sample.DBClient.GetChunk(sceneChunkLocalCopy.ToString(CultureInfo.InvariantCulture),
                                out materialRemote, "Materials");
                           
                            strRemote = amazon.lib.difference.Utils.chunk2string(materialRemote);
                            remoteLines.AddRange(amazon.lib.difference.Utils.Split(materialRemote));
                            return new ResultInfo(Result.OK);
                        }, S3Sample.ProcessFlags.ConnectDB).res;
                    }
                    else if (vimChunkLocal is vib.scene.Object)
                    {
                        vib.scene.Object objectRemote;
                        strInfo = " Object";
                        res = S3Sample.ProcessExisting(user, belbevikProject, () =>
                        {
                            S3Sample.DBClient.GetChunk(sceneChunkLocalCopy.ToString(CultureInfo.InvariantCulture), out objectRemote, "Objects");
                            strRemote = amazon.lib.difference.Utils.chunk2string(objectRemote);
                            remoteLines.AddRange(amazon.lib.difference.Utils.Split(objectRemote));
                            return new ResultInfo(Result.OK);
                        }, S3Sample.ProcessFlags.ConnectDB).res;

                    }
                    else if (vimChunkLocal is vib.scene.Light)
                    {
                        vib.scene.Light lightRemote;
                        strInfo = " Light";
                        res = S3Sample.ProcessExisting(user, belbevikProject, () =>
                        {
                            S3Sample.DBClient.GetChunk(sceneChunkLocalCopy.ToString(CultureInfo.InvariantCulture), out lightRemote, "Lights");
                            strRemote = amazon.lib.difference.Utils.chunk2string(lightRemote);
                            remoteLines.AddRange(amazon.lib.difference.Utils.Split(lightRemote));
                            return new ResultInfo(Result.OK);
                        }, S3Sample.ProcessFlags.ConnectDB).res;
                    }
                    else if (vimChunkLocal is vib.scene.Mesh)
                    {

                        return null;
                    }
                    else if (vimChunkLocal is vib.scene.LightMapTexture)
                    {
                        return null;
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (System.Net.WebException ex)
                {
                    Log.Write("Show diff : Error : [{0}]", ex.Message);
                    ErrorMessage = ex.Message;
                    StackTrace = ex.StackTrace;
                    return null;
                }
                // res here is the ProcessExisting result from the chosen branch; a non-OK value is
                // logged and copied into ErrorMessage.
                if (res != Result.OK)
                {
                    Log.Write("Show diff : Error : [{0}]", res);
                    ErrorMessage = res.ToString();
                    return null;
                }
                // The label records the chunk type and remote id, with the second slot fixed at
                // "0".
                strInfo += string.Format(" [{0}, {1}]", sceneChunkLocalCopy.ToString(CultureInfo.InvariantCulture), 
                    "0");

                // The remote text is the first argument and the local text the second. Null
                // deleted and inserted lists mean identical chunks, reported as an empty map
                // instead of null.
                var changes = Belbevik.GetChanges(strRemote, localValueStr);
                if (changes.deleted == null && changes.inserted == null)
                {
                    return new Dictionary<string, vib.difference.Changes>();
                }
                else
                {
                    categoryMap = new Dictionary<string, vib.difference.Changes>();
                    categoryMap.Add(strInfo, changes);
                }

            }
            else
            {
                // Whole-scene mode diffs the scene's JSON against the remote table text. On an
                // exception categoryMap stays null and the message and stack trace are recorded.
                string content = Belbevik.Serialize(scene); //get json string from scene
                try
                {
                    Belbevik.GetChangedChunks(tableStr, content, false, out categoryMap);
                }
                catch (Exception ex)
                {
                    ErrorMessage= ex.Message;
                    StackTrace = ex.StackTrace;
                    Log.Write(ex.Message);
                }
            }
            return categoryMap;
        }

        /// <summary>
        /// Loads two scene files, each given half of the progress, collects their chunks and hands
        /// both scenes to the overload that diffs Scene objects. Each load overwrites ErrorMessage,
        /// so only the second load's message survives.
        /// </summary>
        public static IDictionary<string, vib.difference.Changes> ShowSceneDiff2(string sceneName1, string sceneName2, string vimName,
            out Result res, out vib.scene.Scene sceneA, out vib.scene.Scene sceneB, string[] chunks = null)
        {
            Scene2 firstScene = new Scene2(null);
            Scene2 secondScene = new Scene2(null);
            sceneA = firstScene;
            sceneB = secondScene;
            BelbevikProgressArgs progress = new BelbevikProgressArgs("LoadScene");
            using (FileStream stream = File.OpenRead(sceneName1))
            {
                ErrorMessage = firstScene.LoadFromStream(stream, progress.Child(0.5f, "load scene1"));
            }
            firstScene.CollectChunks(null);
            using (FileStream stream = File.OpenRead(sceneName2))
            {
                ErrorMessage = secondScene.LoadFromStream(stream, progress.Child(0.5f, "load scene2"));
            }
            secondScene.CollectChunks(null);
            return ShowSceneDiff2(sceneA, sceneB, vimName, out res, chunks);
        }
    }
}
