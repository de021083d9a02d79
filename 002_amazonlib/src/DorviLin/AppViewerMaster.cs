/*
 * The viewer's own app on the link. It broadcasts its window handle on connect and its project
 * open and close events, and it runs uploads, syncs and downloads on an uploader app. Getting the
 * uploader takes two RPC steps: the share service starts one and returns its peer id, then that
 * uploader is asked itself. Callers arriving meanwhile queue in uploader_wait and are answered
 * together on the main thread. Sync first takes the folder's database lock, then works on a pool
 * thread. A CAD mirror subclass, its factory and a log facade follow.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using amazon.lib;
using vib;
using vib.db;
using vim;
using WebSocketSharp;


namespace DorviLin
{
    public class AppViewerMaster : AppMasterClient
    {
        /// <summary>
        /// Written in RPC callbacks under uploader_wait, and read by CurrentUploaderApp with no
        /// lock.
        /// </summary>
        volatile AppCommon uploader_app=null;
        /// <summary>
        /// The viewer's window handle, sent in the HWND notice when this app connects.
        /// </summary>
        ulong hwnd;

        public AppCommon CurrentUploaderApp { get { return uploader_app; } }

        /// <summary>
        /// Callbacks waiting for the start that is under way; the list is non-empty while a start
        /// runs. It also serves as the lock for the uploader state.
        /// </summary>
        List<Action<AppCommon>> uploader_wait = new List<Action<AppCommon>>();
        void uploader_load_answer() {
            // Called with uploader_wait held. The list is copied and cleared, so callers arriving
            // after this point start a new request instead of joining a finished one.
            List<Action<AppCommon>> lst = new List<Action<AppCommon>>(uploader_wait.Count);
            lst.AddRange(uploader_wait);
            uploader_wait.Clear();
            // The callbacks run later on the main thread, outside the lock, and each reads
            // uploader_app at that time; a callback that throws is logged and does not stop the
            // rest.
            MainThreadActions.Add(() => {
                foreach(var a in lst)
                {
                    try
                    {
                        a(uploader_app);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                    }
                }
            });
        }
        void requestUploaderStart(Action<AppCommon> answer)
        {
            lock (uploader_wait)
            {
                // Joins a start already under way; that start's answer also serves this caller.
                if (uploader_wait.Count > 0) { uploader_wait.Add(answer); return; }
                // A connected uploader is reused and answered at once, on the calling thread, not
                // the main thread.
                if(uploader_app!=null && uploader_app.IsConnected) { answer(uploader_app); return; }

                uploader_wait.Add(answer);

                // Step one: the share service answers with the uploader's peer id as an MsgArg
                // int.
                rpc.request(appShare, "rpcRequestUploaderStart", null, (RPC.Result rpcRes,byte[] data) => {

                    lock (uploader_wait)
                    {
                        if (rpcRes != RPC.Result.RESULT_OK)
                        {
                            uploader_load_answer();
                            return;
                        }
                        int uploader_id = MsgArg.Deserialize(data).asInt.val;
                        AppMirrorClient _uploader_app = ServiceClient.Singleton.GetApp(uploader_id);
                        if (_uploader_app != null)
                        {
                            // Step two: the uploader app itself is asked to start, and only its OK
                            // makes it the uploader.
                            _uploader_app.rpc.request(_uploader_app, "rpcRequestUploaderStart", null, (RPC.Result _rpcRes, byte[] _data) => {
                                lock (uploader_wait)
                                {
                                    if (_rpcRes == RPC.Result.RESULT_OK) { uploader_app = _uploader_app; }
                                    else { uploader_app = null; }
                                    uploader_load_answer();
                                }
                            });
                        }
                        else uploader_load_answer();
                    }
                });
            }
        }

        public void RequestUploaderStop(Action answer)
        {
            // A stop queues behind any start under way, so it stops the uploader that start
            // produced; the action's parameter is unused.
            Action<AppCommon> action = (AppCommon _app) =>
            {
                lock (uploader_wait)
                {
                    var _uploader = uploader_app;
                    // Cleared before the stop is sent, so a later start request begins a new
                    // uploader.
                    uploader_app = null;
                    // answer runs once the uploader replies, whatever the result, or at once when
                    // there is nothing to stop.
                    if (_uploader != null && _uploader.IsConnected) _uploader.rpc.request(_uploader, "rpcRequestUploaderStop", null, (RPC.Result rpcRes, byte[] data) => { answer(); });
                    else answer();
                }
            };

            lock(uploader_wait)
            {
                if (uploader_wait.Count > 0) uploader_wait.Add(action);
                else action(null);
            }
        }


        public void RequestUploadProject(RevisionControl.CreateProjectParams prms, Project project, Action<ResultInfo, Project> answer, ProgressAsyncInterface progress,bool answerInMainThread=true)
        {
            // Relays the uploader's progress to the caller and feeds the operation and byte counts
            // to ScoreCounter.
            ProgressAsyncInterface wrapProgress = new ProgressAsync((ProgressAsyncInterface prs) =>
            {
                long sizeBytes, size2Bytes;
                SyncOperation op1 = (SyncOperation)prs.GetOperation(out sizeBytes, out size2Bytes);
                ScoreCounter.SetScoreInfo(op1, sizeBytes, size2Bytes);

                string s;
                float completePersent = prs.Get(out s);
                progress.set(completePersent, s);
            }, false);
            // A cancel on the caller's progress cancels the relay, which is the progress handed to
            // the RPC task.
            Action progressCancel = () => { wrapProgress.CancelRequest(); };
            progress.AddCancelRequestListener(progressCancel);

            // Every outcome below goes through here, so the cancel listener is removed; the answer
            // is posted to the main thread unless the caller asks otherwise.
            Action<ResultInfo, Project> doAnswer = (ResultInfo resultInfo, Project prj) => {
                progress.RemCancelRequestListener(progressCancel);
                if (answerInMainThread)
                {
                    MainThreadActions.Add(()=> { answer(resultInfo, prj); });
                    return;
                }
                answer(resultInfo, prj);
            };

            requestUploaderStart((AppCommon uploader) => {
                if (uploader == null) { doAnswer(new ResultInfo(Result.ERR_NO_UPLOADER, null), project); return; }

                // The creation parameters and license travel as the cr_* fields of UpdaterArgs,
                // along with the project's folder name.
                UpdaterArgs msg_arg = new UpdaterArgs();
                msg_arg.folder = project.GetProjectReference().FolderName;
                msg_arg.cr_name = prms.name;
                msg_arg.cr_lic_id = prms.license.id;
                msg_arg.cr_lic_name = prms.license.name;
                msg_arg.cr_lic_role = (int)prms.license.role;
                msg_arg.cr_lic_region = prms.license.region;
                msg_arg.cr_lic_frozen = prms.license.frozen;

                msg_arg.cr_is_cloud = prms.is_cloud;
                msg_arg.cr_shared_location_path = prms.shared_location_path;
                msg_arg.cr_is_full_scene = prms.is_full_scene;

                // Resets the score counter to the commit-preparation step before the task reports
                // progress.
                ScoreCounter.Init(0, SyncOperation.PrepareCommit);
                
                uploader.rpc.task(uploader, "rpcTaskUploaderUpload", UpdaterArgs.SerializeToBytes(msg_arg), (RPC.Result rpcRes, byte[] data) => {
                    string msg;
                    if (rpcRes != RPC.Result.RESULT_OK)
                    {
                        msg = string.Format("DorviLin rpc.error {0}", rpcRes.ToString());
                        doAnswer(new ResultInfo(Result.ERR_NO_UPLOADER, msg), project); return;
                    }
                    ResultInfo ri = ResultInfo.Deserialize(data);
                    if (ri.IsOk)
                    {
                        // On success the local project is disposed, reopened by name and file
                        // path, and switched to the viewer revision; the caller gets the reopened
                        // project.
                        string viewPath = project.GetProjectReference().FilePath; var viewName=project.Prj4_PropAsString(ProjectPropType.Name);
                        project.Dispose();
                        project = RevisionControl.OpenProject(new ProjectReference(viewName, viewPath, null),false);
                        project.Prj4_selectViewerRevision();
                        doAnswer(ri, project); return;
                    }

                    doAnswer(ri, project);
                }, wrapProgress);
            });
        }

        public void RequestSync(Project project,ProjectReference projectReference, int revision, Action<Project, ResultInfo,bool> answer,ProgressAsyncInterface progress, bool alreadyLocked=false)
        {
            // Stored under a lock on wrapProgress once requestLock returns; cancelling it is
            // logged as the end of the lock.
            ProgressAsyncInterface lockProgress = null;
            ProgressAsyncInterface wrapProgress = new ProgressAsync((ProgressAsyncInterface prs) =>
            {
                long sizeBytes, size2Bytes;
                SyncOperation op1 = (SyncOperation)prs.GetOperation(out sizeBytes, out size2Bytes);
                ScoreCounter.SetScoreInfo(op1, sizeBytes, size2Bytes);

                string s;
                float completePersent = prs.Get(out s);
                progress.set(completePersent, s);
            }, false);
            Action progressCancel = () => { wrapProgress.CancelRequest(); };
            progress.AddCancelRequestListener(progressCancel);

            Action<Project, ResultInfo, bool> doAnswer = (Project prj, ResultInfo resultInfo, bool updated) => {
                // The lock's progress is cancelled before the caller is answered; unlike the
                // upload, this answer runs on whichever thread finishes.
                if (lockProgress!=null) { lockProgress.CancelRequest(); Log.Write("END LOCK SyncV4"); }
                progress.RemCancelRequestListener(progressCancel);
                answer(prj, resultInfo, updated);
            };

            // Runs on a pool thread once the lock is held, or at once when the caller already
            // holds it. An exception thrown while this runs ends in ERR_UNEXPECTED with no
            // project.
            Action on_lock = () => {
                try
                {
                    lock (wrapProgress) if (lockProgress == null && !alreadyLocked) return;	// stored below once requestLock returns, which the lock's answer can overtake

                    Log.Write("BEGIN LOCK SyncV4");

                    requestUploaderStart((AppCommon uploader) => {
                        if (uploader == null) { doAnswer(project, new ResultInfo(Result.ERR_NO_UPLOADER, null), false); return; }

                        UpdaterArgs msg_arg = new UpdaterArgs();
                        msg_arg.bucket = projectReference.BucketName;
                        msg_arg.folder = projectReference.FolderName;
                        msg_arg.shared_location_path = projectReference.LocalStoragePath;
                        // With no project the task is flagged update_only, and the project is
                        // afterwards opened from the bucket, folder and location the uploader
                        // sends back.
                        msg_arg.update_only = project == null;
                        msg_arg.revision = revision;

                        ScoreCounter.Init(0, SyncOperation.PrepareUpdate);

                        uploader.rpc.task(uploader, "rpcTaskUploaderSync", UpdaterArgs.SerializeToBytes(msg_arg), (RPC.Result rpcRes, byte[] data) => {
                            string msg;
                            if (rpcRes != RPC.Result.RESULT_OK)
                            {
                                msg = string.Format("DorviLin rpc.error {0}", rpcRes.ToString());
                                doAnswer(project, new ResultInfo(Result.ERR_NO_UPLOADER, msg), false); return;
                            }

                            UpdaterArgs msg_arg_answer = UpdaterArgs.Deserialize(data);

                            ResultInfo resultInfo = new ResultInfo((Result)msg_arg_answer.result, msg_arg_answer.result_info);

                            Result code = resultInfo.res;
                            // ERR_NO_SENCE is treated like OK: a project is still opened, and the
                            // code is passed on unchanged.
                            if (code == Result.OK || code == Result.ERR_NO_SENCE)
                            {
                                if(project == null)
                                {
                                    project = RevisionControl.OpenProject(new ProjectReference(msg_arg_answer.bucket, ProjectReference.MakeFilePath(msg_arg_answer.folder), msg_arg_answer.shared_location_path),false);
                                    // The viewer revision is selected only for projects stored in
                                    // a folder.
                                    if(project!=null && project.IsFolderStorage)
                                    {
                                        project.Prj4_selectViewerRevision();
                                    }
                                }
                            }
                            doAnswer(project, resultInfo, false);

                        }, wrapProgress);
                    });
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    doAnswer(null, new ResultInfo(Result.ERR_UNEXPECTED, ex.ToString()), false);
                }
            };

            // A caller that already holds the lock skips requestLock, but the work still goes to a
            // pool thread.
            if (alreadyLocked) ThreadPool.QueueUserWorkItem(_state => { on_lock(); });
            else
            {
                // The lock is taken through the share service's rpcLockHostDB on the folder name
                // of the project's file path.
                string folderName = ProjectReference.GetFolderName(projectReference.FilePath);
                lock (wrapProgress) lockProgress = appShare.rpc.requestLock("rpcLockHostDB", MsgArg.SerializeToBytes(new MsgArg() { asString = folderName }), (RPC.Result res) =>
                {
                    // A failed lock answers the caller with ERR_NO_UPLOADER and the RPC result,
                    // and the sync work never starts.
                    if (res != RPC.Result.RESULT_OK) { string msg = string.Format("DorviLin rpc.error {0}", res.ToString()); answer(null, new ResultInfo(Result.ERR_NO_UPLOADER, msg),false); return; }
                    ThreadPool.QueueUserWorkItem(_state => { on_lock(); });
                });
            }
        }

        public void RequestDownloadFileTry(string url,string filename, int timeout,Action<ResultInfo, NameValueCollection,bool> answer, ProgressAsyncInterface progress = null,int numAttemps = -1, int priority = 1)
        {

            // Downloads run as an uploader task; the timeout, the attempt count (-1 by default)
            // and the priority are passed through unchanged.
            requestUploaderStart((AppCommon uploader) => 
            {
                if (uploader == null) 
                {
                    answer(new ResultInfo(Result.ERR_NO_UPLOADER, null), null, false); return; 
                }

                DownloaderArgs msg_arg = new DownloaderArgs();
                msg_arg.url = url;
                msg_arg.filename = filename;
                msg_arg.timeout = timeout;
                msg_arg.numAttemps = numAttemps;
                msg_arg.priority = priority;

                Action cancelaction =null;
                ProgressAsync progressUpdate = null;
                if (progress != null)
                {
                    // Progress is relayed only when the caller gives one, updating on the thread
                    // the caller's progress asks for; otherwise the task gets a null progress.
                    progressUpdate = new ProgressAsync((ProgressAsyncInterface prs) => {
                        long size, size2;
                        prs.GetOperation(out size, out size2);
                        progress.setOperation(0,size, size2);

                        string message;
                        float completePersent=prs.Get(out message);
                        progress.set(completePersent,message);

                    },progress.IsMainThreadUpdate());

                    progress.AddCancelRequestListener(cancelaction = ()=> { progressUpdate.CancelRequest(); });
                }

                uploader.rpc.task(uploader, "rpcTaskDownload", DownloaderArgs.SerializeToBytes(msg_arg), (RPC.Result rpcRes, byte[] data) => {
                    string msg;
                    if (rpcRes != RPC.Result.RESULT_OK)
                    {
                        msg = string.Format("DorviLin rpc.error {0}", rpcRes.ToString());
                        answer(new ResultInfo(Result.ERR_NO_UPLOADER, msg), null , false); return;
                    }

                    DownloaderArgs msg_arg_answer = DownloaderArgs.Deserialize(data);
                    NameValueCollection headers = null;
                    // Headers come back as parallel lists, so the i-th name pairs with the i-th
                    // value; a repeated name collects both values.
                    if (msg_arg_answer.names != null)
                    {
                        headers = new NameValueCollection();
                        int cnt=msg_arg_answer.names.Count;
                        for(int i = 0; i < cnt; i++) headers.Add(msg_arg_answer.names[i],msg_arg_answer.values[i]);
                    }

                    ResultInfo resultInfo = new ResultInfo((Result)msg_arg_answer.result, msg_arg_answer.result_info);

                    // The third argument is false on every path here, and this answer is not moved
                    // to the main thread.
                    answer(resultInfo, headers, false);
                }, progressUpdate);
            });
        }

        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);

            // Only this app's own connection triggers the window broadcast, so the other apps
            // learn its window as soon as it joins.
            if (this == app) PostBroadcast(MsgViewer.SerializeToBytes(new MsgViewer() { code = MsgViewer.Code.HWND, hwnd = hwnd }), 0);
        }

        protected virtual void OnProjectAfterLoad()
        {
            // Broadcasts the opened project's bucket and file path, which viewer mirrors in other
            // processes can record.
            MsgViewer msg = new MsgViewer()
            {
                code = MsgViewer.Code.ProjectOpened,
                projectRef = new ProjectRef() { bucketName = vim.Marker.api.CurrentProjectReference().BucketName, filePath = vim.Marker.api.CurrentProjectReference().FilePath }
            };
            PostBroadcast(MsgViewer.SerializeToBytes(msg), 0);
        }
        protected virtual void OnProjectBeforeClose()
        {
            MsgViewer msg = new MsgViewer()
            {
                code = MsgViewer.Code.ProjectClosed,
            };
            PostBroadcast(MsgViewer.SerializeToBytes(msg), 0);
        }

        /// <summary>
        /// Fixes the config as a version 1.0 viewer with the caller's custom id, and hooks the
        /// project load and close events.
        /// </summary>
        public AppViewerMaster(string custom_id, ulong hwnd):base(new AppConfig() { type = AppType.Viewer, major_version = 1, minor_version = 0, custom_id= custom_id })
        {
            vim.Marker.api.OnProjectAfterLoad += OnProjectAfterLoad;
            vim.Marker.api.OnProjectBeforeClose += OnProjectBeforeClose;
            this.hwnd = hwnd;
        }

        /// <summary>
        /// Import and CAD app kinds get an AppCadMirror; every other kind, and a connect with no
        /// config, goes to the service client's default.
        /// </summary>
        public static AppMirrorClient newAppMirror(MsgConnect msgConnect)
        {
            if(msgConnect.config!=null) switch(msgConnect.config.type)
                {
                    case AppType.ImportFBX: case AppType.ImportIFC:
                    case AppType.Revit: case AppType.Autocad: case AppType.Navisworks: case AppType.NavisworksClashes: case AppType.Archicad: case AppType.Sketchup:
                        return new AppCadMirror(msgConnect.router_id, msgConnect.config);
                }

            return ServiceClient.NewAppMirror(msgConnect);
        }
    }


    public class AppCadMirror : AppCadMirrorClient
    {
        public ProjectReference projectReference;

        protected override void OnDocumentActive(string prevDoc, string newDoc, bool renamed)
        {
            // When an existing document is replaced without a rename, the project reference no
            // longer applies and is dropped; a rename or a first document keeps it.
            if (renamed == false) { lock (this) { if (!string.IsNullOrEmpty(prevDoc)) { projectReference = null; } } }
        }
        public AppCadMirror(int peer_id, AppConfig config):base(peer_id, config) { }
    } 

    public static class SLog
    {
        /// <summary>
        /// Receives every log line; the static constructor subscribes it once.
        /// </summary>
        public static Action<string> OnMsg;

        public static List<string> GetLog() { return Log.GetLog(); }

        public static void Error(string format, params object[] prms)
        {
            write(format, "Error: ", prms);
        }
        public static void Error(string str)
        {
            // Passing the text as an argument to "{0}" keeps braces in it from being read as
            // format items.
            write("{0}", "Error: ", str);
        }

        public static void Warning(string format, params object[] prms)
        {
            write(format, "Warning: ", prms);
        }
        public static void Warning(string str)
        {
            write("{0}", "Warning: ", str);
        }

        public static void Write(string format, params object[] prms)
        {
            write(format, "", prms);
        }
        public static void Write(string str)
        {
            write("{0}", "", str);
        }

        static void write(string format, string prefix, params object[] prms)
        {
            Log.Write(prefix + format, prms);
        }

        /// <summary>
        /// A listener that throws is swallowed, so it cannot break the log write.
        /// </summary>
        static SLog()
        {
            Log.writeLogEvent += (string logMsg) => {
                try
                {
                    if (OnMsg != null) OnMsg(logMsg);
                }
                catch{}
            };
        }

    }
}
