/*
 * Gives ui.screens.ProfileScreen a static Instance that reads aux.Singleton on every access.
 */
namespace ui.screens
{
	partial class ProfileScreen
	{
		/// <summary>The scene's one ProfileScreen (aux.Singleton).</summary>
		public static ProfileScreen Instance
		{
			get { return aux.Singleton<ProfileScreen>.Instance; }
		}
	}
}
