using System;
using vim;
using vib;
using vib.db;
using DorviLin;
using amazon.lib.Notifier;
using System.Threading;
using System.IO;
#if vimar_4_13
using vimar;
#else
#endif

namespace amazon.lib {

    public static partial class RevisionControl {

        public static void Request_BackgroungUpdateProject(Project project, Action<ResultInfo> _answer, ProgressAsyncInterface progress)
        {
            {
                ProgressAsyncInterface lockProgress = null;
                bool locked = false;

                Action<ResultInfo> answer = _answer;
                Action<ResultInfo> _doAnswer = (resultInfo) =>
                {
                    var a = answer;
                    answer = null;
                    if (a != null) {
                        a.Invoke(resultInfo);
                    }
                };
                Action<ResultInfo> doAnswer = (resultInfo) =>
                {
                    if (lockProgress != null) {
                        lockProgress.CancelRequest();
                        Log.Write("END LOCK SyncV4");
                    }
                    _doAnswer.Invoke(resultInfo);
                };

                Action on_lock = () =>
                {
                    locked = true;
                    try {
                        if (lockProgress != null) { Log.Write("BEGIN LOCK SyncV4"); }
                        var res = RevisionControl.BackgroungUpdateProject(project, progress);
                        doAnswer.Invoke(res);
                    } catch (System.Exception e) {
                        Log.Write(e.ToString());
                        doAnswer.Invoke(new ResultInfo(Result.Error, e.ToString(), e));
                    }
                };
                Action on_busy = () =>
                {
                    _doAnswer.Invoke(new ResultInfo(Result.Busy));
                };

                if (HostApp.runtime == HostApp.Runtime.RUNTIME_VIMAR || HostApp.runtime == HostApp.Runtime.RUNTIME_VIMARP) {
                    string server_prj_folder = project.GetProjectReference().FolderName;
                    byte[] lockArg = DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asString = server_prj_folder });
                    lockProgress = ServiceClient.Singleton.appMaster.appShare.rpc.requestLock(
                        "rpcLockHostDB",
                        lockArg,
                        (prs, peerId) => { on_busy(); },
                        (prs) => { on_lock(); },
                        (prs, peerId) => { },
                        (res) =>
                        {
                            if (res != DorviLin.RPC.Result.OK) {
                                var currentLock = lockProgress;
                                if (currentLock != null && !currentLock.isCancelRequest()) {
                                    progress.CancelRequest();
                                }
                                if (!locked) {
                                    _doAnswer.Invoke(new ResultInfo(Result.Error, "rpc.error", null));
                                }
                            }
                        },
                        null);
                } else {
                    ThreadPool.QueueUserWorkItem((_state) => { on_lock(); });
                }
            }
        }

        private static Result PutProject4(BelbevikProject project, string userComments, BelbevikProgressArgs progress = null)
        {
            if (progress == null) { progress = new BelbevikProgressArgs("PutProject", null, 0f, 1f, 1f); }

            if (string.IsNullOrEmpty(CurrentUser.Name)) {
                ErrorMessage = "No author";
                return Result.Error;
            }

            if (project.Params.Empty) {
                ErrorMessage = "no local copy (possible no checkout called)";
                return Result.NotFound;
            }

            if (!project.prj4_is_viewer_branch_changed()) {
                return Result.AlreadyExists; // Нечего публиковать
            }

            var rr = project.commitV4(project.currentProjectRev, progress);
            if (rr.IsOk && Notifier.NetworkBaseClient.Instance != null && Notifier.NetworkBaseClient.Instance.IsReady)
            {
                Notifier.NetworkBaseClient.Instance.OpProject_Operation(new global::Notifier.protocol.ProjectOperation
                {
                    code = global::Notifier.protocol.ProjectOperation.Code.UpdateRevision
                });
            }
            return rr.res;
        }

        private static ResultInfo PutNewProject4(BelbevikProject project, string userComments, BelbevikProgressArgs progress = null)
        {
            if (progress == null) { progress = new BelbevikProgressArgs("PutProject", null, 0f, 1f, 1f); }

            var res = project.updateNewProjectPropsV4();
            if (!res.IsOk) { return res; }

            res = project.commitV4(project.currentProjectRev, progress);

            return res;
        }

        public static void SyncV4(Project project, ProjectReference projectReference, int revision, bool sendStats, Action<Project, ResultInfo, bool> answer, ProgressAsyncInterface progress, bool alreadyLocked = false)
        {
            {
                if (HostApp.runtime == HostApp.Runtime.RUNTIME_VIMAR || HostApp.runtime == HostApp.Runtime.RUNTIME_VIMARP)
                {
                    if (!DorviLin.ServiceClient.Singleton.WaitConnect())
                    {
                        answer.Invoke(null, new ResultInfo(Result.WrongState, "DorviLin is unavailable", null), false);
                        return;
                    }
                }

                ProgressAsyncInterface lockProgress = null;
                Action<Project, ResultInfo, bool> doAnswer = (prj, resultInfo, updated) =>
                {
                    if (lockProgress != null) {
                        lockProgress.CancelRequest();
                        Log.Write("END LOCK SyncV4");
                    }
                    answer.Invoke(prj, resultInfo, updated);
                };

                Action on_lock = () =>
                {
                    try {
                        if (lockProgress != null) { Log.Write("BEGIN LOCK SyncV4"); }
                        if (project != null) {
                            ResultInfo resultInfo;
                            var is_updated = RevisionControl.UpdateAndCommit(project, out resultInfo, sendStats, progress);
                            doAnswer.Invoke(project, resultInfo, is_updated);
                        } else {
                            ResultInfo resultInfo;
                            bool is_updated;
                            var _project = RevisionControl.Update(projectReference, out resultInfo, out is_updated, sendStats, revision, progress);
                            if (resultInfo.res == Result.BrokenProject && !string.IsNullOrEmpty(projectReference.FilePath) && _project != null && _project.IsFolderStorage) {
                                var project2 = BelbevikProject.OpenFolderStorage(projectReference.FilePath, null);
                                if (!project2.Prj4_IsEmpty() && project2.currentProjectRev.branch_type == ProjectBranchType.SHARED && project2.Prj4_PropAsInt(ProjectPropType.SCENE_VERSION) == 0) {
                                    // пустая сцена и своя ветка. забираем себе
                                    Action _hookOnCancel = () => BelbevikProgressArgs.Canceled = true;
                                    var progress2 = new BelbevikProgressArgs("Sync", null, 0f, 1f, 1f);
                                    progress.AddCancelRequestListener(_hookOnCancel);
                                    EventHandler<BelbevikProgressArgs> _progresshook = (obj, args) => {
                                        var scoreInfo = ScoreCounter.GetScoreInfo();
                                        if (scoreInfo != null) {
                                            progress.setOperation((int)scoreInfo.operation, scoreInfo.transferredBytes, scoreInfo.totalBytes);
                                        }
                                        progress.set(args.Value);
                                    };
                                    progressCallback += _progresshook;
                                    var res2 = RevisionControl.Commit(null, false, "", null, project2, null, progress2);
                                    progressCallback -= _progresshook;
                                    progress.RemCancelRequestListener(_hookOnCancel);
                                    doAnswer.Invoke(project2, res2, false);
                                    return;
                                } else {
                                    project2.Dispose();
                                }
                            }
                            doAnswer.Invoke(_project, resultInfo, is_updated);
                        }
                    } catch (System.Exception e) {
                        Log.Write(e.ToString());
                        doAnswer.Invoke(null, new ResultInfo(Result.Error, e.ToString()), false);
                    }
                };

                if (HostApp.runtime == HostApp.Runtime.RUNTIME_VIMAR || HostApp.runtime == HostApp.Runtime.RUNTIME_VIMARP)
                {
                    if (!alreadyLocked)
                    {
                        string resName;
                        if (string.IsNullOrEmpty(projectReference.BucketName)) // вимар
                        {
                            resName = ProjectReference.GetFolderName(projectReference.FilePath); // WorkingFolder
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(projectReference.FilePath)) // сохранена только на сервере
                            {
                                resName = projectReference.BucketName;
                            }
                            else // есть и то и другое
                            {
                                resName = ProjectReference.GetFolderName(projectReference.FilePath);
                            }
                        }

                        byte[] lockArg = DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asString = resName });
                        lockProgress = ServiceClient.Singleton.appMaster.appShare.rpc.requestLock("rpcLockHostDB", lockArg, (res) =>
                        {
                            if (res != DorviLin.RPC.Result.OK)
                            {
                                var mess = string.Format("DorviLin rpc.error {0}", res.ToString());
                                answer.Invoke(null, new ResultInfo(Result.RpcError, mess, null), false);
                                return;
                            }

                            ThreadPool.QueueUserWorkItem((_state) => { on_lock(); });
                        });
                    }
                    else
                    {
                        ThreadPool.QueueUserWorkItem((_state) => { on_lock(); });
                    }
                }
                else
                {
                    ThreadPool.QueueUserWorkItem((_state) => { on_lock(); });
                }
            }
        }

        private static ResultInfo prj4_createProjectFolder(string name, out string folder_name)
        {
            folder_name = null;
            try {
                folder_name = "P_" + vib.Utils.GetValidFileName(name);
                if (folder_name.Length > 32) { folder_name = folder_name.Substring(0, 32); }
                if (Directory.Exists(Path.Combine(vib.Utils.GlobalConfig.WorkingFolder, folder_name))) {
                    int i = 1;
                    string folder_name_i;
                    do { folder_name_i = string.Format("{0}_{1:D2}", folder_name, i++); } while (Directory.Exists(Path.Combine(vib.Utils.GlobalConfig.WorkingFolder, folder_name_i)));
                    folder_name = folder_name_i;
                }
                var folderPath = Path.Combine(vib.Utils.GlobalConfig.WorkingFolder, folder_name);
                Directory.CreateDirectory(folderPath);
                return ResultInfo.Ok;
            } catch (System.Exception e) {
                Log.Write(e.ToString());
                return new ResultInfo(Result.Error, "Don't create project cache folder", e);
            }
        }

        public static ResultInfo Prj4_CreateProject(CreateProjectParams prms, out Project _project)
        {
            _project = null;
            ResultInfo resultInfo = ResultInfo.Ok;

            string folderPath = null;
            Project project = null;
            Action doClear = () =>
            {
                if (project != null) {
                    project.Dispose();
                    project = null;
                    if (!string.IsNullOrEmpty(folderPath)) {
                        try { Directory.Delete(folderPath, true); } catch { }
                    }
                }
            };

            if (string.IsNullOrEmpty(prms.name)) {
                return new ResultInfo(Result.Incorrect, "Project name is empty", null);
            }


            string dir_name;
            resultInfo = prj4_createProjectFolder(prms.name, out dir_name);
            if (!resultInfo.IsOk) { return resultInfo; }
            folderPath = Path.Combine(vib.Utils.GlobalConfig.WorkingFolder, dir_name);

            if (prms.is_cloud) {
                project = BelbevikProject.OpenOrCreateFolderStorage(ProjectReference.MakeFilePath(dir_name), null);
                var rev = project.initProjectV4(prms.name, prms.is_full_scene, prms.shared_location_path);
                if (rev == null) {
                    doClear();
                    return new ResultInfo(Result.LicenseError);
                }
                project.Prj4_selectRevisonById(rev.id);
                project.Prj4_getRevisionParamsLocal();
                resultInfo = RevisionControl.Commit(ProjectReference.MakeFilePath(dir_name), true, null, null, project as BelbevikProject, prms.license.id.ToString());
                if (!resultInfo.IsOk) { doClear(); return resultInfo; }
            }
            else {
                project = Project.OpenOrCreateFolderStorage(ProjectReference.MakeFilePath(dir_name), null);
                var rev = project.initProjectV4(prms.name, true);
                if (rev == null) {
                    doClear();
                    return new ResultInfo(Result.LicenseError);
                }
                project.Prj4_selectRevisonById(rev.id);
                project.Prj4_getRevisionParamsLocal();
            }

            _project = project;
            return resultInfo;
        }

        public static void Prj4_RequestCreateProject(CreateProjectParams prms, Action<ResultInfo, Project> answer, bool answerInMainThread = true)
        {
            Action<ResultInfo, Project> ans = (res, prj) =>
            {
                if (answer != null) {
                    if (answerInMainThread) {
                        Action rtask = null;
                        rtask = () => { answer.Invoke(res, prj); };
                        MainThreadActions.Add(rtask);
                    } else {
                        answer.Invoke(res, prj);
                    }
                }
            };
            ThreadPool.QueueUserWorkItem((_state) =>
            {
                try {
                    vib.Project project;
                    var res = RevisionControl.Prj4_CreateProject(prms, out project);
                    ans.Invoke(res, project);
                } catch (System.Exception e) {
                    ans.Invoke(new ResultInfo(Result.Error, null, e), null);
                }
            });
        }

        //------------------------------------------------------------------------
        // загружает проект на сервер и значит делает облачным
        //------------------------------------------------------------------------
        public static ResultInfo Prj4_UploadProject(CreateProjectParams prms, ref Project project, ProgressAsyncInterface progressAsync)
        {
            if (string.IsNullOrEmpty(prms.name)) {
                return new ResultInfo(Result.Incorrect, "Project name is empty", null);
            }

            if (!prms.is_cloud) {
                return new ResultInfo(Result.Incorrect, "Project params not cloud", null);
            }

            if (!project.IsLocal) {
                return new ResultInfo(Result.Incorrect, "Project is cloud project", null);
            }

            if (string.Compare(project.Params.version, "v4.00") < 0) {
                return new ResultInfo(Result.Incorrect, "Project old version", null);
            }

            var _project = (BelbevikProject)BelbevikProject.OpenFolderStorage(project.ProjectPath, null);
            _project.Prj4_selectViewerRevision();
            _project.Prj4_RenameGuids();
            _project.updateProjectForUploadV4(prms.name, prms.is_full_scene, prms.shared_location_path);
            _project.Prj4_getRevisionParamsLocal();

            Log.Write("Prj4_UploadProject.prms.license.id.ToString(): " + prms.license.id.ToString());

            Action _hook = () => BelbevikProgressArgs.Canceled = true;
            BelbevikProgressArgs.Canceled = false;
            // отправляем на сервер
            var progress = new BelbevikProgressArgs("Sync", null, 0f, 1f, 1f);

            EventHandler<BelbevikProgressArgs> _progresshook = (obj, args) => {
                var scoreInfo = ScoreCounter.GetScoreInfo();
                if (scoreInfo != null) {
                    progressAsync.setOperation((int)scoreInfo.operation, scoreInfo.transferredBytes, scoreInfo.totalBytes);
                }
                progressAsync.set(args.Value);
            };
            progressCallback += _progresshook;
            progressAsync.AddCancelRequestListener(_hook);
            var res = RevisionControl.Commit(_project.ProjectPath, true, null, null, _project, prms.license.id.ToString(), progress);
            progressCallback -= _progresshook;
            progressAsync.RemCancelRequestListener(_hook);

            if (res.IsOk) {
                project.Dispose();
                project = _project;
            } else if (string.IsNullOrEmpty(_project.Params.bucketName)) {
                _project.Dispose();
            } else {
                // уже загружали
                project.Dispose();
                project = _project;
            }
            return res;
        }

        public static void Prj4_RequestUploadProject(CreateProjectParams prms, Project project, Action<ResultInfo, Project> answer, ProgressAsyncInterface progressAsync, bool answerInMainThread = true)
        {
            Action<ResultInfo, Project> ans = (res, prj) =>
            {
                if (answer != null) {
                    if (answerInMainThread) {
                        Action rtask = null;
                        rtask = () => { answer.Invoke(res, prj); };
                        MainThreadActions.Add(rtask);
                    } else {
                        answer.Invoke(res, prj);
                    }
                }
            };
            ThreadPool.QueueUserWorkItem((_state) =>
            {
                var _project = project;
                try {
                    var res = RevisionControl.Prj4_UploadProject(prms, ref _project, progressAsync);
                    ans.Invoke(res, _project);
                } catch (System.Exception e) {
                    ans.Invoke(new ResultInfo(Result.Error, null, e), _project);
                }
            });
        }

        public static void RequestConvertProject2to4(Project project, bool permanent, bool convertViewer, Action<ResultInfo> answer, ProgressAsyncInterface progress, bool answerInMainThread = true)
        {
            if (!permanent) {
                RequestConvertProject2to399(project, answer, progress, answerInMainThread);
                return;
            }

            if (project.GetProjectReference().IsCloudProject()) {
                if (!Web.LastConnected) {
                    answer.Invoke(new ResultInfo(Result.NoConnection));
                    return;
                }

                // У пользователя должны быть права delete
                var res_access = BelbevikProjectInfo.GetAccessLevel(project.GetProjectReference());
                if (res_access < ProjectAccess.delete) {
                    answer.Invoke(new ResultInfo(Result.PermissionDenied));
                    return;
                }

                if (HostApp.runtime != HostApp.Runtime.RUNTIME_VIMAR && HostApp.runtime != HostApp.Runtime.RUNTIME_VIMARP) {
                    answer.Invoke(new ResultInfo(Result.Error, "Convert only for windows", null));
                    return;
                }
            }

            if (!DorviLin.ServiceClient.Singleton.WaitConnect()) {
                answer.Invoke(new ResultInfo(Result.WrongState, "DorviLin is unavailable", null));
                return;
            }

            project.storage.Close();
            project.storage = null;
            ScoreCounter.Init(0, SyncOperation.UpdateDB);
            DorviLin.ServiceClient.Singleton.appMaster.requestConvert2to4(project.GetProjectReference(), convertViewer, (result) => {
                if (result.IsOk) {
                    try {
                        project.ReOpenStorage();
                        project.Prj4_getRevisionParamsLocal();
                        // очищаем кеши
                        RevisionControl.clearCaches2(project.GetProjectReference());
                    } catch (System.Exception e) {
                        Log.Write(e.ToString());
                        result = new ResultInfo(Result.Error, "Can't reopen project");
                    }
                } else {
                    try {
                        project.ReOpenStorage();
                    } catch (System.Exception e) {
                        Log.Write(e.ToString());
                    }
                }
                if (answerInMainThread) {
                    MainThreadActions.Add(() => { answer.Invoke(result); });
                } else {
                    answer.Invoke(result);
                }
            }, progress);

        }
        private static void RequestConvertProject2to399(Project project, Action<ResultInfo> answer, ProgressAsyncInterface progress, bool answerInMainThread = true)
        {
            Action<ResultInfo> ans = (res) =>
            {
                if (answer != null) {
                    if (answerInMainThread) {
                        Action rtask = null;
                        rtask = () => { answer.Invoke(res); };
                        MainThreadActions.Add(rtask);
                    } else {
                        answer.Invoke(res);
                    }
                }
            };
            ThreadPool.QueueUserWorkItem((_state) =>
            {
                try {
                    var rres = Utils.convertProject2to4(project, false, true);
                    if (rres.IsOk && progress != null && progress.isCancelRequest()) {
                        rres = new ResultInfo(Result.Canceled);
                    }
                    ans.Invoke(rres);
                } catch (System.Exception e) {
                    ans.Invoke(new ResultInfo(Result.Error, null, e));
                }
            });
        }

        //------------------------------------------------------------------------
        // Дуплицировать проект
        //------------------------------------------------------------------------
        public static ResultInfo Prj4_Dublicate(ProjectReference srcRef, int revision, bool exclude_editor_content, out ProjectReference resRef, ProgressAsyncInterface progressAsync)
        {
            var res = ResultInfo.Ok;
            resRef = null;

            string folderPath = null;
            string folderMarkersPath = null;

            Action doClear = () =>
            {
                if (!string.IsNullOrEmpty(folderPath)) {
                    try { Directory.Delete(folderPath, true); } catch { }
                }
                if (!string.IsNullOrEmpty(folderMarkersPath)) {
                    try { Directory.Delete(folderMarkersPath, true); } catch { }
                }
            };

            var srcPrjName = srcRef.FolderName;
            if (srcPrjName.StartsWith("P_") && srcPrjName.Length > 2) {
                srcPrjName = srcPrjName.Substring(2);
            }
            var underscore = srcPrjName.LastIndexOf("_");
            if (underscore > 0 && underscore < srcPrjName.Length - 2) {
                var nosrip = srcPrjName.Substring(underscore + 1);
                int __;
                if (int.TryParse(nosrip, out __)) {
                    srcPrjName = srcPrjName.Substring(0, underscore);
                }
            }
            
            // создаем каталог
            string dir_name;
            res = prj4_createProjectFolder(srcPrjName, out dir_name);
            if (!res.IsOk) { return res; }
            folderPath = Path.Combine(vib.Utils.GlobalConfig.WorkingFolder, dir_name);
            folderMarkersPath = Path.Combine(vim.MarkerAPI.Cache.FolderStorage.folder_path, dir_name);


            // копируем весь каталог
            ProgressAsyncInterface progress = null;
            if (progressAsync != null) {
                Action<ProgressAsyncInterface> update = (prs) => { string msg; var val = prs.Get(out msg); progressAsync.set(val * 0.7f, msg); };
                progress = new ProgressAsync(update, progressAsync.IsMainThreadUpdate());
                progressAsync.AddCancelRequestListener(() => { progress.CancelRequest(); });
            }
            res = vib.Utils.DirectoryCopy(Path.Combine(vib.Utils.GlobalConfig.WorkingFolder, srcRef.FolderName), folderPath, true, progress);
            if (!res.IsOk) { doClear(); return res; }

            if (progressAsync != null) {
                Action<ProgressAsyncInterface> update = (prs) => { string msg; var val = prs.Get(out msg); progressAsync.set(0.7f + val * 0.3f, msg); };
                progress = new ProgressAsync(update, progressAsync.IsMainThreadUpdate());
                progressAsync.AddCancelRequestListener(() => { progress.CancelRequest(); });
            }
            string markersPath = Path.Combine(vim.MarkerAPI.Cache.FolderStorage.folder_path, srcRef.FolderName);
            if (Directory.Exists(markersPath)) {
                // Копирует все markers
                res = vib.Utils.DirectoryCopy(markersPath, folderMarkersPath, true, progress);
                if (!res.IsOk) { doClear(); return res; }

                // Перезаписывает markers
                if (srcRef.IsCloudProject()) {
                    var proj = new ProjectReference(folderPath + ".vimproj");
                    var c = new vim.MarkerAPI.Cache();
                    c.OpenProject(proj);
                    c.ConvertCloudToLocal();
                    c.Flush(null, true);
                    c.CloseProject();
                }
            } else {
                // Чтобы не подцеплялись маркеры
                folderMarkersPath = null;
            }

            var project = vib.Project.OpenFolderStorageV3_99(folderPath + ".vimproj");
            if (srcRef.IsCloudProject())
            {
                res = project.prj4_cloud_to_local(revision, exclude_editor_content);
            }
            else
            {
                res = project.prj4_local_to_local(exclude_editor_content);
            }
            
            if (!res.IsOk) { project.Dispose(); doClear(); return res; }

            // Удаляем лишние данные
            project.Prj4_GC();


            resRef = project.GetProjectReference();
            project.Dispose();
            return res;
        }

        public static void Prj4_RequestDublicate(ProjectReference srcRef, int revision, bool exclude_editor_content, Action<ResultInfo, ProjectReference> answer, ProgressAsyncInterface progressAsync, bool answerInMainThread = true)
        {
            Action<ResultInfo, ProjectReference> ans = (res, projectRef) =>
            {
                if (answer != null) {
                    if (answerInMainThread) {
                        Action rtask = null;
                        rtask = () => { answer.Invoke(res, projectRef); };
                        MainThreadActions.Add(rtask);
                    } else {
                        answer.Invoke(res, projectRef);
                    }
                }
            };


            ThreadPool.QueueUserWorkItem((_state) =>
            {
                try {
                    ProjectReference res1; 
                    var res = Prj4_Dublicate(srcRef, revision, exclude_editor_content, out res1, progressAsync);
                    ans.Invoke(res, res1);
                } catch (System.Exception e) {
                    ans.Invoke(new ResultInfo(Result.Error, null, e), null);
                }
            });
        }

        public static bool IsEditorAvalable()
        {
            if (HostApp.runtime == HostApp.Runtime.RUNTIME_VIMAR || HostApp.runtime == HostApp.Runtime.RUNTIME_VIMARP)
            {
                if (!isEditorAvalableChecked)
                {
                    isEditorAvalableChecked = true;
                    try
                    {
                        string exePath = DorviLin.Utils.RegGetString(DorviLin.Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Evvirel4\Editor", "Location");
                        isEditorAvalable = exePath != null && exePath != "";
                    }
                    catch (System.Exception)
                    {
                        isEditorAvalable = false;
                    }
                }
            }
            return isEditorAvalable;
        }
    }
}
