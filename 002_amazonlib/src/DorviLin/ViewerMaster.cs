/*
 * Runs the viewer's side of the service link as one static instance per process. OnAwake creates
 * it, registers it with the service client and starts the connection; OnAppQuit releases the
 * project lock and ends the client. Opening a project goes through LoadedProjectLock, which
 * records the folder and project, replays a marker activation that came early, and asks the share
 * app for a lock held until LoadedProjectUnLock cancels it. Outgoing requests go to the share app
 * through rpc. The rpc-named methods take the sending app and its bytes and do their work on the
 * main thread through vim.MainThreadActions, where the project fields are read and written.
 */
using System;
using System.Collections.Generic;
using vib;

namespace DorviLin
{
    /// <summary>How a CAD app shows a clash when a marker is viewed.</summary>
    [Flags]
    public enum ClashView
    {
        None = 0,
        Isolate = 1,
        SectionBox = 2,
        Transparent = 4,
    }

    /// <summary>
    /// The viewer's app on the service's link (one a process): it holds the lock of the project it has open,
    /// knows whether another app holds its database, and asks the share service for what the viewer needs.
    /// </summary>
    public class ViewerMaster : AppViewerMaster
    {
        /// <summary>
        /// Set once by OnAwake; the private setter and the early returns keep it to one instance.
        /// </summary>
        public static ViewerMaster instance { get; private set; }

        /// <summary>Another app took (true) or left (false) the database of the viewer's project.</summary>
        public static event Action<bool> OnLockHostDB;

        /// <summary>A marker the CAD app proposed is to be created in the viewer.</summary>
        public static event Action<vim.SMarker> OnCreateNewMarker;

        /// <summary>
        /// The lock name that onLockHost compares against and that IsLockHostDB passes to the share
        /// app.
        /// </summary>
        const string LockHostDB = "LockHostDB";
        const string LockHostProject = "LockHostProject";

        /// <summary>A CAD app asked the viewer to show its issues (its peer id), told once a project is open.</summary>
        public static event Action<int> OnActivateMarkers;

        /// <summary>The app that started the viewer asked it to quit.</summary>
        public static event Action OnExit;

        /// <summary>
        /// The pending lock request from LoadedProjectLock; it becomes null when the lock is
        /// cancelled or ends.
        /// </summary>
        ProgressAsyncInterface projectLock;
        /// <summary>
        /// The open project's folder name; null while no project is open.
        /// </summary>
        string lockedFolder;
        Project loadedProject;
        /// <summary>
        /// -1 means no activation is waiting; otherwise it holds the peer id of an activation that
        /// came before a project was open.
        /// </summary>
        int activateMarkersPeer = -1;
        /// <summary>
        /// The progress of the clash transfer in flight; null when none is running.
        /// </summary>
        RPC.ProgressAsync importClashes;
        /// <summary>
        /// Holds one marker at a time; a newer marker sent from a CAD app replaces one not yet
        /// taken.
        /// </summary>
        vim.SMarker cadMarker;
        bool connectEnabled = true;

        /// <summary>
        /// Private, so the only instance is the one OnAwake makes.
        /// </summary>
        ViewerMaster(string custom_id)
            : base(custom_id, 0)
        {
        }

        /// <summary>The viewer starts: its app connects to the service (when there is one).</summary>
        public static void OnAwake()
        {
            if (instance != null)
                return;
            // The custom id is the process id as a string, for example "4242".
            instance = new ViewerMaster(System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
            ServiceClient.Singleton.Init(instance, newAppMirror);
            // the answer comes under the router's lock: the share is looked up (under the service client's lock, which
            // the router's reader holds while it writes) on the main thread, else the two threads wait on each other
            var master = instance;
            ServiceClient.Singleton.Begin(10, string.Empty, connected => vim.MainThreadActions.Add(() =>
            {
                // The share app is read when the callback runs, and onLockHost is subscribed only
                // if the link connected and a share app exists at that moment.
                var share = master.appShare;
                if (connected && share != null)
                    share.eventOnLockHost += master.onLockHost;
            }));
        }

        public static void OnAppQuit()
        {
            if (instance == null)
                return;
            // The lock is released before the client ends, so the cancel is sent while the link
            // still runs.
            instance.LoadedProjectUnLock();
            ServiceClient.Singleton.End();
        }

        public static void CreateNewMarker(vim.SMarker marker)
        {
            // Copied to a local so a handler removed in between cannot make the call null.
            var ev = OnCreateNewMarker;
            if (ev != null) ev(marker);
        }

        void onLockHost(string lockHostId, string folder, int peer_id)
        {
            // Only database lock notices for the folder this viewer holds get through, compared
            // without case: "Proj" matches "proj". Notices for other folders or lock names are
            // dropped.
            if (lockHostId != LockHostDB || !string.Equals(folder, lockedFolder, StringComparison.OrdinalIgnoreCase))
                return;
            var ev = OnLockHostDB;
            // A peer id of 0 raises the event with false (the lock was left); any other id raises
            // it with true. The event runs on the main thread.
            if (ev != null) vim.MainThreadActions.Add(() => ev(peer_id != 0));
        }

        /// <summary>Whether another app (the uploader, the editor) holds the database of the viewer's project.</summary>
        public bool IsLockHostDB
        {
            get
            {
                var share = appShare;
                // False whenever there is no share app or no project is locked.
                return share != null && lockedFolder != null && share.IsLockHost(LockHostDB, lockedFolder);
            }
        }

        /// <summary>Holds the open project's lock, so the other apps find this viewer for it (without a service: nothing to hold).</summary>
        public bool LoadedProjectLock(Project project, bool readOnly = false)
        {
            // Any earlier lock is released first, so at most one project is locked; a null project
            // then returns false with all state cleared.
            LoadedProjectUnLock();
            if (project == null)
                return false;
            lockedFolder = project.GetProjectReference().FolderName;
            loadedProject = project;
            // Replays an activation that came before this project. For example, rpcActivateMarkers
            // with peer 7 and no project stores 7; this call then runs activateMarkers(7), which
            // resets the field to -1 and raises OnActivateMarkers(7).
            if (activateMarkersPeer >= 0)
                activateMarkers(activateMarkersPeer);
            var share = appShare;
            // Without a share app or a connection, the project counts as open, and no lock is
            // requested, so projectLock stays null.
            if (share == null || !ServiceClient.Singleton.IsConnected)
                return true;
            // Of the four callbacks only the last acts: when the lock ends, it clears projectLock.
            // Busy, locked and release-asked notices are ignored.
            projectLock = share.rpc.requestLock(share, "rpcLockHostProject", MsgArg.SerializeToBytes(new MsgArg { asString = lockedFolder }),
                (prs, peerId) => { }, prs => { }, (prs, peerId) => { }, res => { projectLock = null; });
            return true;
        }

        public void LoadedProjectUnLock()
        {
            // The field is cleared before the cancel, so a second call finds nothing to cancel.
            var l = projectLock;
            projectLock = null;
            if (l != null)
                l.CancelRequest();
            lockedFolder = null;
            loadedProject = null;
        }

        /// <summary>Whether the caches of the working folder may be cleared (no service, or no other app on it).</summary>
        public bool IsEnableGC()
        {
            // Without a connection, nothing can be using the folder, so clearing is allowed.
            if (!ServiceClient.Singleton.IsConnected)
                return true;
            // Any connected app mirror other than the share mirror blocks clearing; the share
            // mirror alone does not.
            foreach (var app in ServiceClient.Singleton.apps)
                if (app is AppMirrorClient && !(app is AppShareMirrorClient) && ((AppCommon)app).IsConnected)
                    return false;
            return true;
        }

        /// <summary>The share service turns a shared folder's path into its UNC form: answer(path), the path itself when it cannot.</summary>
        public void ValidateUNC(string path, Action<string> answer)
        {
            var share = appShare;
            // With no share app, the answer is the path itself, called at once on the caller's
            // thread and not queued to the main thread.
            if (share == null)
            {
                answer(path);
                return;
            }
            rpc.request(share, "rpcRequestValidateUNC", MsgArg.SerializeToBytes(new MsgArg { asString = path }), (res, data) =>
            {
                // A failed request, missing data or an empty answer all fall back to the path as
                // given; the answer runs on the main thread.
                string unc = res == RPC.Result.Ok && data != null ? MsgArg.Deserialize(data).asString : null;
                vim.MainThreadActions.Add(() => answer(string.IsNullOrEmpty(unc) ? path : unc));
            });
        }

        /// <summary>Asks the share service to import a model file (IFC, FBX) into the open project.</summary>
        public void ActivateImport(string path)
        {
            var share = appShare;
            // A one-way action with no answer; without a share app nothing is sent.
            if (share != null)
                rpc.action("rpcActionActivateImport", MsgArg.SerializeToBytes(new MsgArg { asString = path }), share);
        }

        /// <summary>Lets the share service connect other apps to this viewer (or not).</summary>
        public void onEnableConnect(bool enable)
        {
            // Stored even when there is no share app to tell.
            connectEnabled = enable;
            var share = appShare;
            if (share != null)
                rpc.action("rpcOnEnableConnect", MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = enable } }), share);
        }

        /// <summary>Asks the share service to stop and start the viewer again (after its folder moved).</summary>
        public void onExitServiceAndStartViewer()
        {
            var share = appShare;
            if (share != null)
                rpc.action("rpcOnExitServiceAndStartViewer", null, share);
        }

        /// <summary>Starts the project editor on the open project (from a button: its caller is ignored).</summary>
        public void LauchEditor(object caller = null)
        {
            var share = appShare;
            if (share != null)
                rpc.request(share, "rpcRequestLaunchEditor", MsgArg.SerializeToBytes(new MsgArg { asString = "-from_viewer" }), (res, data) => { });
        }

        /// <summary>
        /// Starts the project editor to apply the changed scene settings of the open project (no window): process(the
        /// progress) while it runs, finish(the result) when the share service answers (on the main thread).
        /// </summary>
        public void LaunchEditorForApplyChanges(Action<amazon.lib.Result> finish, Action<float> process)
        {
            var share = appShare;
            if (share == null)
            {
                // Without a share app, finish is called at once and process never is.
                finish(amazon.lib.Result.INTERNAL_ERROR_NOT_CONNECTED);
                return;
            }
            // This method itself only ever reports 0f.
            process(0f);
            rpc.request(share, "rpcRequestLaunchEditor", MsgArg.SerializeToBytes(new MsgArg { asString = "-from_viewer -apply_changes" }), (res, data) =>
            {
                // Any result other than Ok, a timeout included, becomes ERROR_NOT_FOUND.
                vim.MainThreadActions.Add(() => finish(res == RPC.Result.Ok ? amazon.lib.Result.OK : amazon.lib.Result.ERROR_NOT_FOUND));
            });
        }

        /// <summary>Opens the issues of the viewer's project (with the service running: the same local issue tracker).</summary>
        public amazon.lib.Result DoMarkersApi_OpenProject(ProjectReference projectReference, Project project, bool keepProjectPtr, bool enableEvents, bool readOnly)
        {
            // Passed straight to the marker API with the same arguments.
            return vim.Marker.api.OpenProject(projectReference, project, keepProjectPtr, enableEvents, readOnly);
        }

        public void DoMarkersApi_FlushCache(Project project, bool commit)
        {
            vim.Marker.api.FlushCache(project, commit);
        }

        /// <summary>
        /// Asks the CAD app (through the share service) to show the marker's view, the clash shown as asked (a double
        /// click: the app also brings its window up); answer(the app's result code: 0 done, below 0 refused; -1 no app).
        /// </summary>
        public void OpMarkerView(vim.Marker marker, bool doubleClick, ClashView clash, Action<int> answer)
        {
            var share = appShare;
            if (share == null)
            {
                // Answered at once, on the caller's thread.
                answer(-1);
                return;
            }
            // The clash flags travel in the result field and the double click in small; for
            // example, Isolate | Transparent is sent as 5.
            var arg = new vim.SMarkerApi { result = (int)clash, small = doubleClick };
            arg.markers.Add(marker.data);
            rpc.request(share, "rpcRequestMarkerView", vim.SMarkerApi.SerializeToBytes(arg), (res, data) =>
            {
                // A failed request gives -1, an Ok answer without data gives 0, and otherwise the
                // app's result is passed on; the answer runs on the main thread.
                int result = res != RPC.Result.Ok ? -1 : data == null ? 0 : vim.SMarkerApi.Deserialize(data).result;
                vim.MainThreadActions.Add(() => answer(result));
            });
        }

        /// <summary>A marker a CAD app sent to be created (kept until the viewer asks for it).</summary>
        public void rpcActionSMarker(AppCommon from, byte[] data)
        {
            var api = vim.SMarkerApi.Deserialize(data);
            // Only the first marker is kept; an empty list clears any marker still waiting.
            cadMarker = api.markers.Count > 0 ? api.markers[0] : null;
        }

        /// <summary>The GUI exported to the open project (or opened it for a CAD app): show its issues ([CAD app's peer id]).</summary>
        public void rpcActivateMarkers(AppCommon from, byte[] data)
        {
            // The peer id comes from the message's asInt.
            int peer = MsgArg.Deserialize(data).asInt.val;
            vim.MainThreadActions.Add(() => activateMarkers(peer));
        }

        void activateMarkers(int peer)
        {
            // With no project open, the peer is kept for LoadedProjectLock to replay and no event
            // is raised; with one open, the slot resets to -1 and the event gets the peer.
            activateMarkersPeer = loadedProject == null ? peer : -1;
            var ev = OnActivateMarkers;
            if (loadedProject != null && ev != null) ev(peer);
        }

        /// <summary>The app that started the viewer ends it.</summary>
        public void rpcActionExit(AppCommon from, byte[] data)
        {
            // The event is read and raised on the main thread.
            vim.MainThreadActions.Add(() => { var ev = OnExit; if (ev != null) ev(); });
        }

        /// <summary>The GUI's import (revision id) becomes the open project's viewer scene: answers [result, info].</summary>
        public void rpcRequestMoveImportToViewer(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // The revision id is decoded on the link's thread; the project work and the answer run
            // on the main thread. Without a project, the answer is NO_PROJECT_FILE with "no
            // project open".
            int id = MsgArgInt.Deserialize(data).val;
            vim.MainThreadActions.Add(() => answer(resultBytes(loadedProject == null ? new amazon.lib.ResultInfo(amazon.lib.Result.NO_PROJECT_FILE, "no project open")
                : loadedProject.Prj4_moveImportToViewer(loadedProject.Prj4_GetRevision(id)))));
        }

        /// <summary>The GUI updated the project: the viewer's branch moves onto its last revision; answers [result, info].</summary>
        public void rpcRequestUpdateViewerRevizionBranch(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // No open project and a failed branch update give the same answer, BAD_PROJECT_FILE.
            vim.MainThreadActions.Add(() => answer(resultBytes(loadedProject != null && loadedProject.Prj4_updateViewerRevizionBranch(true) ? amazon.lib.ResultInfo.Ok
                : new amazon.lib.ResultInfo(amazon.lib.Result.BAD_PROJECT_FILE, "can't update viewer revision"))));
        }

        static byte[] resultBytes(amazon.lib.ResultInfo res)
        {
            // One MsgArg carries both parts: the result code as asInt and the info text as
            // asString.
            return MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = (int)res.res }, asString = res.info });
        }

        /// <summary>The GUI wrote the project's markers cache (cache_write): the viewer's issues are read again with its own changes on top.</summary>
        public void rpcRequestApplyMarkerOperations4(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // The request is decoded on the link's thread so that its code can be echoed back.
            // After the reload, result is 0 if the marker API is open and NO_PROJECT_FILE if not.
            var api = vim.SMarkerApi.Deserialize(data);
            vim.MainThreadActions.Add(() =>
            {
                vim.Marker.api.ReloadCache();
                answer(vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi { code = api.code, result = vim.Marker.api.IsOpen() ? 0 : (int)amazon.lib.Result.NO_PROJECT_FILE }));
            });
        }

        /// <summary>The GUI's clashes transfer (a lock on this viewer): "start" when the viewer's issues are open to take them
        /// (rpcImportClashes actions), "closed" when they are not (the GUI saves them to the project); "end" once all came.</summary>
        public void rpcImportClashes(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            vim.MainThreadActions.Add(() =>
            {
                // The cast needs the progress object to be an RPC.ProgressAsync.
                var prs = (RPC.ProgressAsync)progress;
                if (!vim.Marker.api.IsOpen())
                {
                    // With no issues open, the GUI is told "closed" and the request is answered at
                    // once, which ends the transfer.
                    prs.post("closed");
                    answer(null);
                    return;
                }
                // The request stays unanswered while batches arrive; it is answered only when the
                // transfer is cancelled.
                importClashes = prs;
                progress.AddCancelRequestListener(() => answer(null));
                prs.post("start");
            });
        }

        /// <summary>A batch of the transfer's clashes (SMarkerOperations), or null: all came.</summary>
        public void rpcImportClashes(AppCommon from, byte[] data)
        {
            // Batches are decoded on the link's thread and applied on the main thread, in the
            // order they were queued there.
            var ops = data != null ? vim.SMarkerOperations.Deserialize(data) : null;
            vim.MainThreadActions.Add(() =>
            {
                if (ops != null)
                {
                    vim.Marker.api.ApplyOperations(ops.operations);
                    return;
                }
                // Only a null batch flushes the cache. Clearing importClashes before posting means
                // a second null batch flushes again but posts no second "end".
                vim.Marker.api.FlushCache();
                var prs = importClashes;
                importClashes = null;
                if (prs != null)
                    prs.post("end");
            });
        }

        public vim.SMarker RequestSMarkerFromCad()
        {
            // Take and clear: each marker is returned once, and a second call returns null until a
            // CAD app sends another.
            var m = cadMarker;
            cadMarker = null;
            return m;
        }
    }
}
