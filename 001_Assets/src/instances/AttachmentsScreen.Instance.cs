/*
 * Gives ui.screens.gallery.mvc.AttachmentsScreen a static Instance that reads aux.Singleton on
 * every access.
 */
namespace ui.screens.gallery.mvc
{
	partial class AttachmentsScreen
	{
		/// <summary>The scene's one AttachmentsScreen (aux.Singleton).</summary>
		public static AttachmentsScreen Instance
		{
			get { return aux.Singleton<AttachmentsScreen>.Instance; }
		}
	}
}
