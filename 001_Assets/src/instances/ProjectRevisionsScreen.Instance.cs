/*
 * Gives ui.screens.ProjectRevisionsScreen a static Instance that reads aux.Singleton on every
 * access.
 */
namespace ui.screens
{
	partial class ProjectRevisionsScreen
	{
		/// <summary>The scene's one ProjectRevisionsScreen (aux.Singleton).</summary>
		public static ProjectRevisionsScreen Instance
		{
			get { return aux.Singleton<ProjectRevisionsScreen>.Instance; }
		}
	}
}
