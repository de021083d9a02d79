/*
 * Holds the marker-related state of the master and drives the CAD app's command server.
 * internal_appCommand runs that server as a child process: it feeds the server input on standard
 * input and collects standard output into a rewound MemoryStream. It hands the result both to
 * answer and back as its return value. row_answerAppendMarkersTransfer only logs what a transfer
 * link reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using amazon.lib;
using DorviLin;
using vib;
using vim;

namespace BribeRo
{
    // What saveMarkers and loadMarkers (Service/BribeRo/BribeRo/AppShareGUIMaster.cs) and the export's answer
    // (Sources/DorviLin/VimService/AppShareGUIMaster.cs) use of the markers: the markers cache, the CAD app's
    // "append markers" command, the clash tests' parts of an export.
    public partial class AppShareGUIMaster
    {
        /// <summary>The markers of the open project (api.api: the issue tracker's cache saveRawSession writes from).</summary>
        public class MarkersApi
        {
            /// <summary>
            /// Read once when the instance is built; a later reassignment of Marker.api does not
            /// reach this field.
            /// </summary>
            public MarkerAPI api = Marker.api;
        }

        public readonly MarkersApi api = new MarkersApi();

        /// <summary>A command of the CAD app's command server (Param.ComServerPath) and the CAD app it runs for.</summary>
        public class InternalAppCommand
        {
            public readonly string name;
            /// <summary>
            /// Unlike name, cadId is public and writable, and getCADid simply returns it.
            /// </summary>
            public int cadId;

            public InternalAppCommand(string name)
            {
                this.name = name;
            }

            public int getCADid()
            {
                return cadId;
            }
        }

        /// <summary>Appends a markers session to the CAD app's project.</summary>
        public readonly InternalAppCommand appMasterAppendMarkers = new InternalAppCommand("appendMarkers");

        /// <summary>A clash test's part of the running export: the stored object that gets the export's result.</summary>
        public class ClashesPart
        {
            public class WarehouseObject
            {
                public ResultInfo res;
            }

            public KeyValuePair<string, WarehouseObject> warehouse_object;
        }

        /// <summary>The clash tests' parts the running export carries (none until a clash export adds them).</summary>
        List<ClashesPart> clashesParts = new List<ClashesPart>();

        /// <summary>Whether the markers API knows the project's current model (it was exported once).</summary>
        static bool HasApiIds(MarkersRevAndVersion.XIds ids)
        {
            // Both identifiers must be non-empty; for example, a set revision_uuid with an empty
            // project_version gives false.
            return ids != null && !string.IsNullOrEmpty(ids.revision_uuid) && !string.IsNullOrEmpty(ids.project_version);
        }

        /// <summary>Runs the command server for the CAD app: the project file and the arguments on its command line,
        /// input on its standard input; its error lines go to log, its output to answer. Exit code 0 is Ok.</summary>
        ResultInfo internal_appCommand(int cadId, string projectPath, string args, Stream input,
                                       Action<ProgressAsyncInterface, string> log, Action<ResultInfo, MemoryStream> answer)
        {
            ResultInfo res;
            MemoryStream output = new MemoryStream();
            string exe = Param.ComServerPath;
            // With no usable path, answer still runs, with the empty output stream, and the same
            // result is returned.
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
            {
                res = new ResultInfo(amazon.lib.Result.ErrorFileNotFound, "command server not found: " + exe);
                answer.Invoke(res, output);
                return res;
            }
            // The command word is always appMasterAppendMarkers.name whatever the caller wants.
            // Only the project path is quoted, so it may contain spaces; for example, cadId 3,
            // path C:\a b.prj and null args give: appendMarkers 3 "C:\a b.prj" with a trailing
            // space.
            var psi = new ProcessStartInfo(exe, string.Format("{0} {1} \"{2}\" {3}", appMasterAppendMarkers.name, cadId, projectPath, args ?? ""))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(psi))
            {
                // Standard error is read asynchronously from here on, so the child cannot stall on
                // a full error pipe while this thread writes its input or reads its output. Each
                // line is logged with a null progress.
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) log.Invoke(null, e.Data); };
                process.BeginErrorReadLine();
                if (input != null)
                    input.CopyTo(process.StandardInput.BaseStream);
                // Closing standard input signals end of input; a child that reads input to its end
                // would otherwise wait for more while this thread blocks on its output.
                process.StandardInput.Close();
                // Output is read to its end before WaitForExit, so the child cannot block on a
                // full output pipe that nobody drains.
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                // Rewound so that answer reads the output from its start.
                output.Position = 0;
                res = process.ExitCode == 0 ? ResultInfo.Ok
                    : new ResultInfo(amazon.lib.Result.Failed, "command server exit code " + process.ExitCode);
            }
            answer.Invoke(res, output);
            return res;
        }

        /// <summary>A markers append the CAD app's transfer link did not take: logs why (the link's result, and the
        /// CAD app's own result when it answered).</summary>
        void row_answerAppendMarkersTransfer(RPC transfer, RPC.Result rpcRes, byte[] data)
        {
            // Null or empty data means the CAD app gave no answer of its own, and the logged
            // result then falls back to Failed.
            SMarkerApi api = data != null && data.Length > 0 ? SMarkerApi.Deserialize(data) : null;
            SLog.Write("BribeRo: rpcAppendMarkers over the transfer link: {0}, result {1}", rpcRes, api != null ? (amazon.lib.Result)api.result : amazon.lib.Result.Failed);
        }
    }
}
