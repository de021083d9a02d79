/*
 * Gives ui.screens.RightPanel a static Instance that reads aux.Singleton each access.
 */
namespace ui.screens
{
	partial class RightPanel
	{
		/// <summary>The scene's one RightPanel (aux.Singleton).</summary>
		public static RightPanel Instance
		{
			get { return aux.Singleton<RightPanel>.Instance; }
		}
	}
}
