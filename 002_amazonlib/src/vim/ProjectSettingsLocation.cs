/*
 * Holds the one project setting this computer writes, no_sync_vimed.
 */
namespace vim
{
	/// <summary>The project settings this computer changes (Project.Prj4_UpdateProjectSettings): no_sync_vimed 1 keeps the editor's files out of the sync.</summary>
	public class ProjectSettingsLocation
	{
		public int no_sync_vimed;
	}
}
