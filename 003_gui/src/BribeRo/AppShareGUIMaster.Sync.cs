/*
 * Finishes handing a project to a caller: convertAndAnswer runs the 2-to-4 conversion under a
 * cancellable wait window and then passes on to lockAndAnswer, which answers at once or first
 * takes the DB lock. Each callback is queued to the main thread before answer runs. On every
 * failure path the project is disposed and null goes out in its place, so the project reaches the
 * caller only when the whole chain succeeded.
 */
using System;
using amazon.lib;
using DorviLin;
using vib;
using vim;

namespace BribeRo
{
    // The last steps of tryConvert2to4AndSync (AppShareGUIMaster.cs.cs), whose body names them: a synced v4 project is
    // handed on; a v3 one is converted to v4 first. With lockBefore the working folder's DB is locked (lockDB) before
    // the project is handed on, and the caller holds that lock (answer's ProgressAsyncInterface) until its job ends.
    public partial class AppShareGUIMaster
    {
        void lockAndAnswer(ProjectReference projectReference, bool lockBefore, Project project, Action<RPC.Result, ResultInfo, ProgressAsyncInterface, Project> answer)
        {
            if (!lockBefore)
            {
                // No lock was asked for, so the progress is null and the caller has nothing to
                // release.
                answer(RPC.Result.Ok, ResultInfo.Ok, null, project);
                return;
            }
            lockDB(projectReference, (res, lockProgress) => MainThreadActions.Add(() =>
            {
                if (res != RPC.Result.Ok)
                {
                    // The project is disposed because nobody will use it, but lockProgress still
                    // goes out so the caller can end whatever the lock request started.
                    project.Dispose();
                    answer(res, ResultInfo.Ok, lockProgress, null);
                    return;
                }
                answer(RPC.Result.Ok, ResultInfo.Ok, lockProgress, project);
            }));
        }

        void convertAndAnswer(ProjectReference projectReference, bool lockBefore, Project project, Action<RPC.Result, ResultInfo, ProgressAsyncInterface, Project> answer)
        {
            var progress = new RPC.ProgressAsync(null, true);
            if (App.THIS.markersWindow != null)
                App.THIS.markersWindow.show_wait(() => progress.CancelRequest(), MarkersWindow.WaitMessageId.ConvertProject, true);
            amazon.lib.RevisionControl.RequestConvertProject2to4(project, true, false, resInfo => MainThreadActions.Add(() =>
            {
                if (!resInfo.IsOk)
                {
                    SLog.Write("BribeRo: Convert error {0}", resInfo.ToString());
                    project.Dispose();
                    // The RPC result stays Ok here and the failure travels in resInfo, so callers
                    // must check both.
                    answer(RPC.Result.Ok, resInfo, null, null);
                    return;
                }
                lockAndAnswer(projectReference, lockBefore, project, answer);
            }), progress, false);
        }
    }
}
