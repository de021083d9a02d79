/*
 * Opens or creates the folder storage on a pool thread so the main thread is not held up, then
 * reports back through the main-thread queue.
 */
using System;
using System.Threading;
using DorviLin;
using vib;
using vim;

namespace BribeRo
{
    // Projects made before the working folders' DB (BribeRo/AppShareGUIMaster.MarkersToViewer.cs): their
    // reference names no project file or folder storage yet.
    public partial class AppShareGUIMaster
    {
        /// <summary>Saves the project again, on a worker, as a folder storage at its reference's path; answer (on the
        /// main thread) tells whether the reference now names a project.</summary>
        void resave(ProjectReference projectReference, Action<bool> answer)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                bool ok = false;
                try
                {
                    using (Project project = Project.OpenOrCreateFolderStorage(projectReference.FilePath, projectReference.BucketName))
                        ok = project != null;
                    // Opening is not enough on its own: ok stays true only if the reference
                    // afterwards resolves to an existing project.
                    ok = ok && Project.IsExistProjectReference(projectReference);
                }
                catch (Exception e)
                {
                    // An exception leaves ok false, so answer still runs, with false.
                    SLog.Write("BribeRo: resave {0}: {1}", projectReference, e.Message);
                }
                MainThreadActions.Add(() => answer(ok));
            });
        }
    }
}
