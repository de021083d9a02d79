/*
 * Builds the two strings that name a project's viewer side, both by plain concatenation with '/'.
 */
namespace DorviLin
{
    /// <summary>How the export GUI (003 AppShareGUIMaster) names a project's viewer side to the service: the viewer
    /// peer's folder for a project folder, and the revision the viewer has (ProjectParams.viewerRevision).</summary>
    public static class ViewerMirror
    {
        public static string PeerIdFolderName(string folderName)
        {
            // For example, folder "proj" gives "viewer/proj".
            return "viewer/" + folderName;
        }

        public static string ProjectRevName(vib.ProjectParams projectParams)
        {
            // A revision of "3" with a viewerRevision of "2" gives "3/2".
            return projectParams.revision + "/" + projectParams.viewerRevision;
        }
    }
}
