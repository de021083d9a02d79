/*
 * Serves two requests that other apps send to this GUI master: editing a viewer's project in an
 * editor launched through the app-share service, and exporting through a plugin and then importing
 * the result into a hidden editor. The edit path restores the user, then syncs the project through
 * tryConvert2to4AndSync on a pool thread. It then creates an import branch, launches the editor,
 * sends rpcEdit and moves the import to the viewer, answering once and exiting the app. The export
 * path runs exportArgs.doExport, launches a hidden editor and sends rpcImport, recording timing
 * statistics for every outcome. RPC and pool callbacks can arrive off the main thread, so each
 * step queues its work on MainThreadActions, and closures share the project and lock progress that
 * later steps fill in.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using LocResources;
using Microsoft.Win32.TaskScheduler;

using amazon.lib;
using DorviLin;
using vib;
using vim;
using Convert = System.Convert;
using Task = System.Threading.Tasks.Task;
using Action = System.Action; // Microsoft.Win32.TaskScheduler has an Action too

namespace BribeRo
{
    public partial class AppShareGUIMaster : AppMasterClient
    {
        /// <summary>
        /// Chooses the job kind given to tryConvert2to4AndSync, where every kind but Markers and
        /// Clashes needs Editor access. User equals Export (0), so ViewerUpdate,
        /// ConvertViewerUpdate and ConvertToDB follow it as 1, 2 and 3, the same values as Link,
        /// Night and Clashes, and a comparison by value cannot tell these pairs apart.
        /// </summary>
        enum ExportType
        {
            Export = 0, 
            Link = 1, 
            Night = 2,
            Clashes = 3,
            Markers = 4,
            Edit = 5,
            User = Export, // rpcRequestExport's name for a user's export
            ViewerUpdate, ConvertViewerUpdate, ConvertToDB // exportMarkers' kinds (AppShareGUIMaster.MarkersToViewer.cs piece)
        };

    
        /// <summary>
        /// The request bytes are read twice as one MsgArg: first asInt gives the viewer's pid,
        /// later asBool and asBinary give the silent flag and camera data. Every path ends in
        /// answer followed by App.OpAppExit, so the process answers one edit request and then
        /// exits.
        /// </summary>
        void RequestEdit(byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            // Both are captured by doAnswer and filled in by later callbacks, so they stay null
            // when a failure happens before the sync returns.
            ProgressAsyncInterface lockDBProgress = null;
            Project project = null;

            // Success needs both an Ok RPC result and an ok ResultInfo: it releases the DB lock
            // through CancelRequest and exits with 0. Every other outcome deletes the import
            // branch, disposes the project and exits with -1.
            Action<RPC.Result, ResultInfo> doAnswer = (RPC.Result rpcRes, ResultInfo resInfo) =>
            {
                if (rpcRes == RPC.Result.Ok && resInfo.IsOk)
                {
                    project.Dispose();
                    lockDBProgress.CancelRequest();
                    answer(resInfoToMsgArg(resInfo));
                    App.OpAppExit(0);
                    return;
                }

                if (project != null)
                {
                    doDeleteBranch(project);
                    project.Dispose();
                }
                if (lockDBProgress != null)
                {
                    lockDBProgress.CancelRequest();
                }

                // When resInfo is ok but the RPC failed, the RPC code itself is not forwarded: the
                // caller gets Result.Error with "rpc error".
                if (!resInfo.IsOk)
                {
                    answer(resInfoToMsgArg(resInfo));
                }
                else
                {
                    answer(resInfoToMsgArg(new ResultInfo(amazon.lib.Result.Error, "rpc error")));
                }
                App.OpAppExit(-1);
            };

            // Runs on the main thread only after project is set. It creates a branch, asks
            // appShare to launch an editor, sends rpcEdit to that editor and finally moves the
            // imported changes to the viewer.
            Action edit = () =>
            {
                if (!doCreateBranch(project))
                {
                    var info = new ResultInfo(amazon.lib.Result.ErrorCreateBranch, "Not create import branch");
                    SLog.Write(info.ToString());
                    doAnswer(RPC.Result.Ok, info);
                    return;
                }

                MsgArg editArgs = MsgArg.Deserialize(data);
                // silent selects the editor flag, "-hide" when true and "-from_viewer" when false,
                // and is also forwarded inside rpcEdit.
                bool silent = editArgs.asBool.val;
                byte[] camData = editArgs.asBinary;

                rpc.request(appShare, "rpcRequestLaunchEditor", MsgArg.SerializeToBytes(new MsgArg { asString = silent ? "-hide" : "-from_viewer" }), (res_launch, data_launch) =>
                {
                    // The launch reply may arrive on another thread, so the continuation is queued
                    // to run with the main-thread actions like every later step.
                    MainThreadActions.Add(() =>
                    {
                        if (res_launch != RPC.Result.Ok)
                        {
                            SLog.Write("editor rpc.error: {0}", res_launch);
                            doAnswer(res_launch, ResultInfo.Ok);
                            return;
                        }

                        MsgArgInt m_pid = MsgArgInt.Deserialize(data_launch);
                        int pid = m_pid.val;
                        // A negative pid means no editor was launched. doAnswer(ErrorAppNotFound,
                        // Ok) fails the RPC test, and since resInfo is ok the caller receives "rpc
                        // error".
                        if (pid < 0)
                        {
                            SLog.Write("editor not found");
                            doAnswer(RPC.Result.ErrorAppNotFound, ResultInfo.Ok);
                            return;
                        }

                        AppMirrorClient app = ServiceClient.Singleton.GetApp(pid);
                        // Sends the current revision id, the bucket name (empty string when null),
                        // the file path, the silent flag and the camera bytes unchanged.
                        MsgArg editMsg = new MsgArg
                        {
                            asInt = new MsgArgInt {val = project.currentProjectRev.id},
                            asStrings = new MsgStrings{ list = new List<string>(2) {project.GetProjectReference().BucketName ?? "",
                                                             project.GetProjectReference().FilePath }},
                            asBool = new MsgArgBool { val = silent },
                            asBinary = camData
                        };
                        // The caller's progress object is passed along, so the editor task reports
                        // into the same progress the requester watches.
                        app.rpc.task("rpcEdit", MsgArg.SerializeToBytes(editMsg), (res_edit, data_edit) =>
                        {
                            MainThreadActions.Add(() =>
                            {
                                ResultInfo resInfo;
                                if (res_edit != RPC.Result.Ok)
                                {
                                    SLog.Write("editor import rpc.error: {0}", res_edit);
                                    doAnswer(res_edit, ResultInfo.Ok);
                                    return;
                                }

                                MsgArg m_resInfo = MsgArg.Deserialize(data_edit);
                                resInfo = new ResultInfo((amazon.lib.Result) m_resInfo.asInt.val, m_resInfo.asString);
                                if (!resInfo.IsOk)
                                {
                                    SLog.Write("editor error: {0}", resInfo);
                                    doAnswer(RPC.Result.Ok, resInfo);
                                    return;
                                }

                                // A commit failure here is only logged. doAnswer still gets the
                                // editor's ok resInfo, so the request takes the success branch and
                                // exits with 0.
                                moveImportToViewer(project, (res, viewer) =>
                                {
                                    MainThreadActions.Add(() =>
                                    {
                                        if (!res.IsOk)
                                        {
                                            SLog.Write("commit changes error: {0}", res.ToString());
                                        }
                                        doAnswer(RPC.Result.Ok, resInfo);
                                        return;
                                    });
                                });
                            });
                        }, progress);
                    });
                });
            };

            // Only this synchronous start is inside the try. A deserialize error or a pid that is
            // not a viewer throws here and is answered with Result.Error and exit -1, while
            // exceptions in later callbacks are not caught here.
            MainThreadActions.Add(() =>
            {
                try
                {
                    MsgArg requestArgs = MsgArg.Deserialize(data);
                    var viewerClient = ServiceClient.Singleton.GetApp(requestArgs.asInt.val) as AppViewerMirrorClient;
                    // The local storage path starts as null and is filled in by
                    // tryConvert2to4AndSync after the update.
                    ProjectReference prjRef = new ProjectReference(viewerClient.projectRef.bucketName, viewerClient.projectRef.filePath, null);
                    active = true;
                    (Application.Current as App).HostStartup("gui_edit", true, false);
                    // On a failed restore no project exists yet, so doAnswer only answers
                    // ErrorLogin and exits with -1.
                    bool res = usr.Restore();
                    if (!res)
                    {
                        doAnswer(RPC.Result.Ok, new ResultInfo(amazon.lib.Result.ErrorLogin));
                        return;
                    }

                    // Edit is neither Markers nor Clashes, so the sync demands Editor access.
                    // lockProgress is stored before the main-thread hop so doAnswer can cancel it
                    // even when prj is null.
                    tryConvert2to4AndSync(prjRef, true, ExportType.Edit, (RPC.Result rpcRes, ResultInfo resInfo, ProgressAsyncInterface lockProgress, Project prj) =>
                    {
                        lockDBProgress = lockProgress;
                        MainThreadActions.Add(() =>
                        {
                            if (prj == null)
                            {
                                doAnswer(rpcRes, resInfo);
                                return;
                            }

                            project = prj;
                            edit();
                            return;
                        });
                    });
                }
                catch (Exception e)
                {
                    SLog.Write(e.ToString());
                    answer(resInfoToMsgArg(new ResultInfo(amazon.lib.Result.Error, e.Message)));
                    App.OpAppExit(-1);
                }
            });
        }

        /// <summary>
        /// The deserialized exportArgs is passed to the plugin through doExport and later re-sent
        /// unchanged to the editor's rpcImport. Unlike RequestEdit, this path never exits the app.
        /// </summary>
        void RequestExport(byte[] requestData, Action<RPC.Result, ResultInfo, string> answer, RPC.ProgressAsync progress)
        {
            vim.ExportArgs exportArgs = ExportArgs.Deserialize(requestData);

            SLog.Write("RequestExport.Stage: doExport");
            var startExportTime = DateTime.UtcNow;
            // doAnswer adds a failure key to this dictionary, so it must run at most once per
            // request, because a second Add of the same key would throw.
            var statProps = new Dictionary<string, string>{
                { "projectBucket", exportArgs.projectRef.bucketName },
                { "projectDB", exportArgs.projectRef.filePath }
            };
            Action<RPC.Result, ResultInfo, string> doAnswer = (DorviLin.RPC.Result rpcRes, amazon.lib.ResultInfo resInfo, string custom) =>
            {
                // Elapsed seconds since the request started, for example 12.5 for an export that
                // took twelve and a half seconds, are sent with the statistic.
                float timeProcess = Convert.ToSingle((DateTime.UtcNow - startExportTime).TotalSeconds);
                if (rpcRes != DorviLin.RPC.Result.Ok)
                {
                    statProps.Add("rpcRes", rpcRes.ToString());
                    Statistic.Add(StatActionType.janexport_exportFailed, timeProcess, statProps);
                }
                else if (!resInfo.IsOk)
                {
                    statProps.Add("resInfo", resInfo.ToString());
                    Statistic.Add(StatActionType.janexport_exportFailed, timeProcess, statProps);
                }
                else
                {
                    Statistic.Add(StatActionType.janexport_exportSuccess, timeProcess, statProps);
                }
                answer(rpcRes, resInfo, custom);
            };
            exportArgs.doExport(
                progress, 
                (RPC.Result res, byte[] data) => {
                    OnAppDisconnected = null;
                    MainThreadActions.Add(() => {
                if (res != RPC.Result.Ok) {
                    SLog.Write("export plugin rpc.error: {0}", res);
                    doAnswer(res, ResultInfo.Ok, null);
                    return;
                }

                if (data == null)
                {
                    SLog.Write("RequestExport.Stage: doExport exporter return data == null");
                    doAnswer(RPC.Result.Ok, new ResultInfo(amazon.lib.Result.ErrorExportPlugin), "exporter return data == null");
                    return;
                }

                ExportArgs res_exportArgs = ExportArgs.Deserialize(data);

                // Cancellation is checked before the error code, so a cancelled run is reported as
                // Cancelled even when the plugin also returned a nonzero res.
                if (res_exportArgs.res != 0 || progress.isCancelRequest())
                {
                    if (progress.isCancelRequest())
                    {
                        SLog.Write("RequestExport.Stage: doExport cancel");
                        doAnswer(RPC.Result.Ok, new ResultInfo(amazon.lib.Result.Cancelled, res_exportArgs.error_message), res_exportArgs.error_message);
                        return;
                    }

                    // The plugin's integer res is cast straight to amazon.lib.Result and its
                    // message is passed both inside the ResultInfo and as the custom string.
                    SLog.Write("RequestExport.Stage: doExport error {0} {1}", (amazon.lib.Result) res_exportArgs.res, res_exportArgs.error_message);
                    doAnswer(RPC.Result.Ok, new ResultInfo((amazon.lib.Result) res_exportArgs.res, res_exportArgs.error_message), res_exportArgs.error_message);
                    return;
                }

                SLog.Write("RequestExport.Stage: doImport");
                // The progress value is kept and only the status text changes to the second stage.
                progress.set(progress.Get(), LocResources.Resources.Status_SecondStage);

                // The handler for the editor-launch reply is built first and is passed to
                // rpc.request at the end of this block.
                Action<RPC.Result, byte[]> launchEditor = (res_launch, data_launch) => {
                        MainThreadActions.Add(() => { 
                        if (res_launch != RPC.Result.Ok)
                        { 
                            SLog.Write("editor rpc.error: {0}", res_launch);
                            doAnswer(res_launch, ResultInfo.Ok, null);
                            return;
                        }

                        MsgArgInt m_pid = MsgArgInt.Deserialize(data_launch);
                        int pid = m_pid.val; 
                        if (pid < 0)
                        {
                            SLog.Write("editor not found");
                            doAnswer(RPC.Result.ErrorAppNotFound, ResultInfo.Ok, null);
                            return;
                        }

                        if (App.THIS.markersWindow != null)
                        {
                            App.THIS.markersWindow.set_progress(0.5f, 0.5f);
                        }
                        AppMirrorClient app = ServiceClient.Singleton.GetApp(pid);
                        // The original request's exportArgs is sent, not res_exportArgs returned
                        // by the plugin.
                        app.rpc.task("rpcImport", ExportArgs.SerializeToBytes(exportArgs), (res_import, data_import) =>
                        {
                            MainThreadActions.Add(() =>
                            { 
                                if (res_import != RPC.Result.Ok)
                                {
                                    SLog.Write("editor import rpc.error: {0}", res_import);
                                    doAnswer(res_import, ResultInfo.Ok, null);
                                    return;
                                }

                                ExportArgs import_args = ExportArgs.Deserialize(data_import);

                                // Uses the same cancel-first order as the export stage, but the
                                // import's message goes only into the custom string and not into
                                // the ResultInfo.
                                if (import_args.res != 0 || progress.isCancelRequest())
                                {
                                    if (progress.isCancelRequest())
                                    {
                                        SLog.Write("RequestExport.Stage: doImport cancel");
                                        doAnswer(RPC.Result.Ok, new ResultInfo(amazon.lib.Result.Cancelled), import_args.error_message);
                                        return;
                                    }

                                    SLog.Write("RequestExport.Stage: doImport error {0} {1}", (amazon.lib.Result) import_args.res, import_args.error_message);
                                    doAnswer(RPC.Result.Ok, new ResultInfo((amazon.lib.Result) import_args.res), import_args.error_message);
                                    return;
                                }

                                doAnswer(RPC.Result.Ok, ResultInfo.Ok, null);
                            });
                        }, progress);
                    });
                    };

                // For export the editor is always launched with "-hide".
                rpc.request(appShare, "rpcRequestLaunchEditor", MsgArg.SerializeToBytes(new MsgArg { asString = "-hide" }), launchEditor);
            });});
        }
        
        /// <summary>
        /// Checks access and runs the revision update on a pool thread, then on the main thread
        /// chooses lockAndAnswer for projects at version "v4.00" or later and convertAndAnswer
        /// otherwise. Every failure calls syncAnswer with a null project, and failures before the
        /// update call it from the pool thread, not the main thread.
        /// </summary>
        void tryConvert2to4AndSync(ProjectReference projectReference, bool lockBefore, ExportType exportType, Action<RPC.Result, ResultInfo, ProgressAsyncInterface, Project> syncAnswer)
        {
            ProgressAsyncInterface lockDBProgress = null; // the body names these three, no piece declares them: see AppShareGUIMaster.Sync.cs
            Action<ProgressAsyncInterface, Project> viewerUpdate = (lockProgress, prj) => lockAndAnswer(projectReference, lockBefore, prj, syncAnswer);
            Action<Project, ProgressAsyncInterface> convert = (prj, lockProgress) => convertAndAnswer(projectReference, lockBefore, prj, syncAnswer);
            ThreadPool.QueueUserWorkItem(_state2 =>
            {
                // The worker fills a copy, and the caller's projectReference only receives
                // LocalStoragePath later on the main thread.
                ProjectReference prjRef = new ProjectReference(projectReference.BucketName, projectReference.FilePath, projectReference.LocalStoragePath);
                if (string.IsNullOrEmpty(projectReference.FilePath))
                {
                    // An empty file path is derived from the bucket name alone.
                    prjRef.FilePath = ProjectReference.MakeFilePath(projectReference.BucketName);
                }

                ResultInfo resInfoSync = ResultInfo.Ok;
                bool serviceIsArchived;
                bool serviceIsSuspended;
                ProjectAccess accessLevel = BelbevikProjectInfo.GetAccessLevel(prjRef, out serviceIsArchived, out serviceIsSuspended);
                // This depends on the order of ProjectAccess. For example, Edit (5) makes
                // forceSimpleExport true, so any level below Editor stops here, while Markers and
                // Clashes skip this check.
                bool forceSimpleExport = exportType != ExportType.Markers && exportType != ExportType.Clashes;
                if (forceSimpleExport)
                {
                    if (accessLevel < ProjectAccess.Editor)
                    {
                        resInfoSync = new ResultInfo(amazon.lib.Result.ErrorLowAccessLevel, "You do not have sufficient rights to do this action");
                        SLog.Write("BribeRo: Sync error {0}", resInfoSync.ToString());
                        syncAnswer(RPC.Result.Ok, resInfoSync, lockDBProgress, null);
                        return;
                    }
                }

                // Archived or suspended projects are refused for every export type, after the
                // access check.
                if (serviceIsArchived || serviceIsSuspended)
                {
                    string message = "Project is archived";
                    if (serviceIsArchived)
                    {
                        message = "Project is suspended";
                    }
                    resInfoSync = new ResultInfo(amazon.lib.Result.ErrorRevisiProjectAccess, message);
                    SLog.Write("BribeRo: Sync error {0}", resInfoSync.ToString());
                    syncAnswer(RPC.Result.Ok, resInfoSync, lockDBProgress, null);
                    return;
                }

                bool isAborted = false;
                // The update blocks this pool thread, and its project and result are then handed
                // to the main thread.
                Project project = amazon.lib.RevisionControl.Update(prjRef, out resInfoSync, out isAborted, false, -1, null);
                MainThreadActions.Add(() =>
                {
                    projectReference.LocalStoragePath = prjRef.LocalStoragePath;

                    // && binds tighter than ||, so any negative res fails, and a non-negative res
                    // fails when it is not ok unless it is Warning.
                    if ((int)resInfoSync.res < 0 || resInfoSync.res != amazon.lib.Result.Warning && !resInfoSync.IsOk)
                    {
                        SLog.Write("BribeRo: Sync error {0}", resInfoSync.ToString());
                        syncAnswer(RPC.Result.Ok, resInfoSync, lockDBProgress, null);
                        return;
                    }

                    // A culture-aware string comparison picks the path: "v4.00" compares as 0 and
                    // goes to viewerUpdate, while "v3.10" compares negative and goes to convert.
                    if (string.Compare(project.Params.version, "v4.00") >= 0)
                    {
                        viewerUpdate(lockDBProgress, project);
                        return;
                    }
                    convert(project, lockDBProgress);
                });
            });
        }
    }
}
