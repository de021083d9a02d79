/*
 * Gives ui.screens.gallery.mvc.AttachmentFullViewScreen a static Instance that reads aux.Singleton
 * on every access.
 */
namespace ui.screens.gallery.mvc
{
	partial class AttachmentFullViewScreen
	{
		/// <summary>The scene's one AttachmentFullViewScreen (aux.Singleton).</summary>
		public static AttachmentFullViewScreen Instance
		{
			get { return aux.Singleton<AttachmentFullViewScreen>.Instance; }
		}
	}
}
