/*
 * Gives ui.screens.LeftPanel a static Instance that reads aux.Singleton each access.
 */
namespace ui.screens
{
	partial class LeftPanel
	{
		/// <summary>The scene's one LeftPanel (aux.Singleton).</summary>
		public static LeftPanel Instance
		{
			get { return aux.Singleton<LeftPanel>.Instance; }
		}
	}
}
