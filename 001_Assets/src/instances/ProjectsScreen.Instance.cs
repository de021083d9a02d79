/*
 * Gives ui.screens.gallery.mvc.ProjectsScreen a static Instance that reads aux.Singleton each
 * access.
 */
namespace ui.screens.gallery.mvc
{
	partial class ProjectsScreen
	{
		/// <summary>The scene's one ProjectsScreen (aux.Singleton).</summary>
		public static ProjectsScreen Instance
		{
			get { return aux.Singleton<ProjectsScreen>.Instance; }
		}
	}
}
