/*
 * Gives ui.screens.SceneScreen a static Instance that reads aux.Singleton each access.
 */
namespace ui.screens
{
	partial class SceneScreen
	{
		/// <summary>The scene's one SceneScreen (aux.Singleton).</summary>
		public static SceneScreen Instance
		{
			get { return aux.Singleton<SceneScreen>.Instance; }
		}
	}
}
