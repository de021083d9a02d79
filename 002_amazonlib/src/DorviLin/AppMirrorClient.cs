/*
 * Mirrors of the other apps, one class per app kind. Each mirror starts connected, with the peer
 * id given at creation, and holds what this process learns from that app's notices. The share
 * mirror keeps a table of lock holders, the viewer mirror keeps its project and window, and the
 * CAD mirror keeps its active document and a second RPC channel. The master's rpc handlers and
 * AppCommon's routing call the internal update methods.
 */
using System;
using System.Collections.Generic;

namespace DorviLin
{
    /// <summary>Another app on the service's link, as seen from this process: calls to it go through its rpc.</summary>
    public class AppMirrorClient : AppCommon
    {
        public AppMirrorClient(int peer_id, AppConfig config)
            : base(config)
        {
            this.peer_id = peer_id;
            isConnected = true;
        }

        /// <summary>The app joined the link.</summary>
        public virtual void OnStart()
        {
        }

        /// <summary>The app left the link.</summary>
        public virtual void OnEnd()
        {
        }
    }

    /// <summary>The share service: it hosts the locks of the project folders and the uploader.</summary>
    public class AppShareMirrorClient : AppMirrorClient
    {
        /// <summary>
        /// Maps the lock host id plus the lower-cased folder to the holder's peer id; an entry
        /// exists only while the lock is held.
        /// </summary>
        readonly Dictionary<string, int> lockHolders = new Dictionary<string, int>();

        /// <summary>(lock host id, folder, peer id holding it, 0 when freed).</summary>
        public event Action<string, string, int> eventOnLockHost;

        public AppShareMirrorClient(int peer_id, AppConfig config)
            : base(peer_id, config)
        {
        }

        static string key(string lockHostId, string folder)
        {
            // Folders compare without case: "L1" with "C:\Proj" gives "L1|c:\proj"; a null folder
            // counts as empty.
            return lockHostId + "|" + (folder ?? string.Empty).ToLowerInvariant();
        }

        /// <summary>Whether some app holds the lock of that id on the folder.</summary>
        public bool IsLockHost(string lockHostId, string folder)
        {
            lock (lockHolders)
                return lockHolders.ContainsKey(key(lockHostId, folder));
        }

        internal void onLockHost(string lockHostId, string folder, int peer_id)
        {
            lock (lockHolders)
            {
                // Peer 0 means the lock was freed, so the entry is removed instead of stored.
                if (peer_id == 0)
                    lockHolders.Remove(key(lockHostId, folder));
                else
                    lockHolders[key(lockHostId, folder)] = peer_id;
            }
            // Raised after the table is updated and outside its lock; the local copy keeps a
            // handler removed meanwhile from turning into a null call.
            var ev = eventOnLockHost;
            if (ev != null)
                ev(lockHostId, folder, peer_id);
        }
    }

    /// <summary>A viewer app.</summary>
    public class AppViewerMirrorClient : AppMirrorClient
    {
        public static class PeerId
        {
            public const int NoPeer = -1;
        }

        public AppViewerMirrorClient(int peer_id, AppConfig config)
            : base(peer_id, config)
        {
        }

        public int peerId
        {
            get { return peer_id; }
        }

        /// <summary>The project the viewer has open (null: none), its window.</summary>
        public ProjectRef projectRef;
        public ulong hwnd;

        /// <summary>
        /// Each notice replaces only its own field; other codes are ignored.
        /// </summary>
        internal void onViewerMsg(MsgViewer msg)
        {
            switch (msg.code)
            {
                case MsgViewer.Code.HWND: hwnd = msg.hwnd; break;
                case MsgViewer.Code.ProjectOpened: projectRef = msg.projectRef; break;
                case MsgViewer.Code.ProjectClosed: projectRef = null; break;
            }
        }
    }

    /// <summary>A CAD plugin app (Revit, AutoCAD, ...): its active document, and a second link for large transfers.</summary>
    public class AppCadMirrorClient : AppMirrorClient
    {
        public string documentActive;
        public RPC transfer;

        public AppCadMirrorClient(int peer_id, AppConfig config)
            : base(peer_id, config)
        {
            // Bound to this mirror like rpc, but kept as a separate channel.
            transfer = new RPC(this);
        }

        internal void setDocumentActive(string doc, bool renamed)
        {
            string prev;
            // The swap runs under the object's lock so that the previous document pairs with the
            // new one; the hook runs outside the lock.
            lock (this)
            {
                prev = documentActive;
                documentActive = doc;
            }
            OnDocumentActive(prev, doc, renamed);
        }

        /// <summary>
        /// Hook for subclasses, called on every notice, even when the document is unchanged.
        /// </summary>
        protected virtual void OnDocumentActive(string prevDoc, string newDoc, bool renamed)
        {
        }
    }

    /// <summary>The project editor app.</summary>
    public class AppEditorMirrorClient : AppMirrorClient
    {
        public AppEditorMirrorClient(int peer_id, AppConfig config)
            : base(peer_id, config)
        {
        }
    }

    /// <summary>The console (command line) app.</summary>
    public class AppConsoleMirrorClient : AppMirrorClient
    {
        public AppConsoleMirrorClient(int peer_id, AppConfig config)
            : base(peer_id, config)
        {
        }
    }
}
