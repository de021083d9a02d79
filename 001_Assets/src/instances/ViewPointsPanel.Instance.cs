/*
 * Gives ui.panel.ViewPointsPanel a static Instance that reads aux.Singleton on every access.
 */
namespace ui.panel
{
	partial class ViewPointsPanel
	{
		/// <summary>The scene's one ViewPointsPanel (aux.Singleton).</summary>
		public static ViewPointsPanel Instance
		{
			get { return aux.Singleton<ViewPointsPanel>.Instance; }
		}
	}
}
