/*
 * Turns a service lock request into calls of the caller's actions. The lock name comes from the
 * two flags, and the request carries the project's folder name. lockPeers keeps the last peer
 * reported for each request, and lockPeerId reads it back. All the callbacks share the held flag,
 * which keeps doFailedLock from running once the lock was held.
 */
using System;
using System.Collections.Generic;
using DorviLin;
using vib;
using vim;

namespace BribeRo
{
    // The locks loadMarkers and saveMarkers (Service/BribeRo/BribeRo/AppShareGUIMaster.cs) take through the service
    // before they touch a project: the viewer's lock, the project's lock, or (neither) the transfer's lock.
    public partial class AppShareGUIMaster
    {
        /// <summary>
        /// Written from the service's callbacks and read by lockPeerId, so every access takes its
        /// lock. Nothing in doLock or lockPeerId removes entries.
        /// </summary>
        readonly Dictionary<ProgressAsyncInterface, int> lockPeers = new Dictionary<ProgressAsyncInterface, int>();

        /// <summary>Asks the service for the lock: doLockForFirst runs when this GUI holds it (or finds a viewer holding
        /// it), doLockForSecond when another peer asks for it while this GUI holds it, doFailedLock when the request ends
        /// before it was held. The caller holds the lock until it cancels the returned progress.</summary>
        ProgressAsyncInterface doLock(bool lockViewer, bool lockProject, Project project,
                                      Action doLockForFirst, Action doLockForSecond, Action<RPC.Result> doFailedLock)
        {
            // lockViewer takes precedence: with both flags true the viewer lock is requested.
            string name = lockViewer ? "rpcLockHostViewer" : lockProject ? "rpcLockHostProject" : "rpcLockHostTransfer";
            string folderName = project.GetProjectReference().FolderName;
            bool held = false;
            return appShare.rpc.requestLock(name: name, bytes: MsgArg.SerializeToBytes(new MsgArg() { asString = folderName }),
                progress: delegate (ProgressAsyncInterface prs, int peerId)
                {
                    // A later report for the same request overwrites the earlier peer, so only the
                    // most recent one is kept.
                    lock (lockPeers)
                        lockPeers[prs] = peerId;
                    if (!(ServiceClient.Singleton.GetApp(peerId) is AppViewerMirrorClient))
                        return;
                    // a viewer holds it (it has the project open): the job goes on through that viewer, asking no more
                    held = true;
                    // held is set before the cancel, so the msg_cancel that the cancel leads to
                    // sees it and does not report a failed lock.
                    prs.CancelRequest();
                    if (doLockForFirst != null)
                        MainThreadActions.Add(doLockForFirst);
                },
                beginParallelRequestLock: delegate (ProgressAsyncInterface prs)
                {
                    held = true;
                    if (doLockForFirst != null)
                        MainThreadActions.Add(doLockForFirst);
                },
                msg_progress: delegate (ProgressAsyncInterface prs, int peerId)
                {
                    if (doLockForSecond != null)
                        MainThreadActions.Add(doLockForSecond);
                },
                msg_cancel: delegate (RPC.Result res)
                {
                    // Once doLockForFirst has been queued, a cancel is the normal end of the lock,
                    // not a failure.
                    if (!held && doFailedLock != null)
                        MainThreadActions.Add(() => doFailedLock.Invoke(res));
                });
        }

        /// <summary>The peer that held the lock while this GUI waited for it (NoPeer when none did).</summary>
        int lockPeerId(ProgressAsyncInterface progress)
        {
            int peerId;
            // A null progress or an unknown one gives NoPeer rather than throwing.
            lock (lockPeers)
                return progress != null && lockPeers.TryGetValue(progress, out peerId) ? peerId : AppViewerMirrorClient.PeerId.NoPeer;
        }
    }
}
