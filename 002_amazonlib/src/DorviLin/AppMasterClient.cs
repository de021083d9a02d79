/*
 * Local app whose public rpc methods take a sender and a payload, plus an answer callback for
 * requests. The other methods are called from code in this process. The share service is found by
 * scanning the connected apps on each use, not cached. Lock-host notices and active-document
 * notices arrive as string lists, and each is handed to the matching mirror.
 */
using System;
using System.Collections.Generic;

namespace DorviLin
{
    /// <summary>
    /// This process's app on the service's link. Requests that other apps send here are answered by
    /// the public rpc* methods of the master's class (found by name: see RPC).
    /// </summary>
    public class AppMasterClient : AppCommon
    {
        public AppMasterClient(AppConfig config)
            : base(config)
        {
        }

        /// <summary>The connected share service (the lock hosts, the uploader), or null.</summary>
        public AppShareMirrorClient appShare
        {
            get
            {
                // The scan runs under a lock on the service client object, and the first connected
                // share mirror wins.
                lock (ServiceClient.Singleton)
                {
                    foreach (var app in ServiceClient.Singleton.apps)
                    {
                        var share = app as AppShareMirrorClient;
                        if (share != null && share.IsConnected)
                            return share;
                    }
                }
                return null;
            }
        }

        public override void OnConnected(AppClient app)
        {
            var mirror = app as AppCommon;
            // Marks whichever app joined as connected, this master included, since it is an
            // AppCommon too.
            if (mirror != null)
                mirror.isConnected = true;
        }

        public override void OnDisconnected(AppClient app)
        {
            // The base passes the departed app to the RPC link first; only this app's own
            // departure clears its flag here.
            base.OnDisconnected(app);
            if (app == this)
                isConnected = false;
        }

        /// <summary>The log files of this app (none unless the app keeps some).</summary>
        public virtual void RequestLogFiles(Action<List<string>> answer)
        {
            answer(new List<string>());
        }

        public void rpcRequestLogFiles(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // A null list from an override is answered as an empty list, so the caller always gets
            // a decodable MsgStrings.
            RequestLogFiles(files => answer(MsgStrings.SerializeToBytes(new MsgStrings { list = files ?? new List<string>() })));
        }

        /// <summary>Asks the share service's uploader to convert a project to the v4 format (its viewer scene too, if asked).</summary>
        public void requestConvert2to4(vib.ProjectReference projectReference, bool convertViewer, Action<amazon.lib.ResultInfo> answer, vib.ProgressAsyncInterface progress = null)
        {
            var share = appShare;
            if (share == null)
            {
                answer(new amazon.lib.ResultInfo(amazon.lib.Result.ERR_NO_UPLOADER, "no share service"));
                return;
            }
            var args = new UpdaterArgs
            {
                bucket = projectReference.BucketName,
                folder = projectReference.FolderName,
                shared_location_path = projectReference.LocalStoragePath,
                convert_viewer = convertViewer,
            };
            // Runs as an RPC task on the share service. A link failure or an empty answer becomes
            // ErrorRpcProtocol with the RPC result in the text; otherwise the uploader's own code
            // and info are passed back.
            rpc.task(share, "rpcTaskConvert2to4", UpdaterArgs.SerializeToBytes(args), (res, data) =>
            {
                if (res != RPC.Result.Ok || data == null)
                    answer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorRpcProtocol, "rpcTaskConvert2to4: " + res));
                else
                {
                    var a = UpdaterArgs.Deserialize(data);
                    answer(new amazon.lib.ResultInfo((amazon.lib.Result)a.result, a.result_info));
                }
            }, progress ?? new RPC.ProgressAsync());
        }

        /// <summary>The share service tells who holds a lock host: [lock host id, folder, peer id (0: free)].</summary>
        public void rpcActionLockHost(AppCommon from, byte[] data)
        {
            var share = from as AppShareMirrorClient;
            var list = MsgStrings.Deserialize(data).list;
            int peer;
            // A notice is dropped when it has fewer than three entries, when the peer is not a
            // number, or when it comes from anything but the share mirror.
            if (share != null && list != null && list.Count >= 3 && int.TryParse(list[2], out peer))
                share.onLockHost(list[0], list[1], peer);
        }

        /// <summary>A CAD app tells its active document: [path, renamed ("1")].</summary>
        public void rpcActionDocumentActive(AppCommon from, byte[] data)
        {
            var cad = from as AppCadMirrorClient;
            var list = MsgStrings.Deserialize(data).list;
            // Renamed is true only when a second entry equals "1"; a list with one entry means not
            // renamed.
            if (cad != null && list != null && list.Count >= 1)
                cad.setDocumentActive(list[0], list.Count > 1 && list[1] == "1");
        }
    }
}
