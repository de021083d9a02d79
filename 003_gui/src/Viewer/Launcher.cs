using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using amazon.lib;
using DorviLin;
using vib;
using vib.db;

namespace BribeRo
{
    // What launchViewer (Service/BribeRo/BribeRo/AppShareGUIMaster.cs) uses to open a project's revision in the viewer.

    /// <summary>The GUI's settings, from the environment: BRIBERO_PATH_SYNC=1 (projects synced by path: the viewer is
    /// closed after a revision check), BRIBERO_VIEWER (the viewer's program), BRIBERO_COMSERVER (the CAD app's command server).</summary>
    public static class Param
    {
        public static string ViewerPath { get { return Environment.GetEnvironmentVariable("BRIBERO_VIEWER"); } }
        public static string ComServerPath { get { return Environment.GetEnvironmentVariable("BRIBERO_COMSERVER"); } }

        public static bool IsPathSyncProject()
        {
            return Environment.GetEnvironmentVariable("BRIBERO_PATH_SYNC") == "1";
        }
    }

    /// <summary>A project's revision: what the viewer opens.</summary>
    public class BelbevikRevision
    {
        public readonly ProjectReference reference;
        public readonly ProjectRev rev;

        public BelbevikRevision(ProjectReference reference, ProjectRev rev)
        {
            this.reference = reference;
            this.rev = rev;
        }
    }

    /// <summary>This GUI on the service's socket.</summary>
    public static class SocketService
    {
        public static class Hosting
        {
            public static Master master { get { return new Master(ServiceClient.Singleton.appMaster); } }
        }

        public class Master
        {
            readonly AppCommon app;

            public Master(AppCommon app)
            {
                this.app = app;
            }

            public int SocketID { get { return app != null ? app.PeerID : 0; } }
        }
    }

    /// <summary>The CAD (SketchUp) file a folder-storage project was made from, moved into the project's folder.</summary>
    public static class MoveOriginalSkp
    {
        public static string GetSkpFilePath(ProjectReference reference)
        {
            string folder = reference.FolderPath;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return null;
            return new DirectoryInfo(folder).GetFiles("*.skp").OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName).FirstOrDefault();
        }
    }

    public static class Launcher
    {
        public static int ConnectTimeoutSec = 120;

        /// <summary>Starts the viewer on the revision (its project file as fileToOpenUrl=, its bucket as bucketName=, as
        /// 001's Platform reads them; each "key=value" line of the command as an argument: afterLoadingSceneMode=) and waits, on a worker, for a viewer to connect to the service: answer_message gets its peer id and
        /// "vt_AppViewer", or NoPeer and the number of the amazon.lib.Result that failed. The peer id comes in the
        /// RPC.Result's place: the caller hands it on as vim.SendCommand.LoadSession's peer_id.</summary>
        public static void LaunchBelbevikRevision(BelbevikRevision revision, string workingFolder, string cmd, Action<RPC.Result, string> answer_message)
        {
            string exe = Param.ViewerPath;
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
            {
                answer_message((RPC.Result)AppViewerMirrorClient.PeerId.NoPeer, ((int)amazon.lib.Result.ErrorFileNotFound).ToString());
                return;
            }
            var before = ServiceClient.Singleton.apps.OfType<AppViewerMirrorClient>().Select(a => a.PeerID).ToList();
            var args = new List<string> { "fileToOpenUrl=" + revision.reference.FilePath };
            if (!string.IsNullOrEmpty(revision.reference.BucketName))
                args.Add("bucketName=" + revision.reference.BucketName);
            args.AddRange((cmd ?? "").Split('\n').Where(line => line.Contains("=")));
            Process process = Process.Start(new ProcessStartInfo(exe, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = workingFolder,
            });
            ThreadPool.QueueUserWorkItem(_ =>
            {
                DateTime end = DateTime.UtcNow.AddSeconds(ConnectTimeoutSec);
                while (DateTime.UtcNow < end)
                {
                    var viewer = ServiceClient.Singleton.apps.OfType<AppViewerMirrorClient>().FirstOrDefault(a => !before.Contains(a.PeerID));
                    if (viewer != null)
                    {
                        answer_message((RPC.Result)viewer.PeerID, "vt_AppViewer");
                        return;
                    }
                    if (process.HasExited)
                        break;
                    Thread.Sleep(500);
                }
                answer_message((RPC.Result)AppViewerMirrorClient.PeerId.NoPeer, ((int)amazon.lib.Result.Failed).ToString());
            });
        }
    }
}
