/*
 * Gives notifications.NotificationViewer a static Instance that reads aux.Singleton on every
 * access.
 */
namespace notifications
{
	partial class NotificationViewer
	{
		/// <summary>The scene's one NotificationViewer (aux.Singleton).</summary>
		public static NotificationViewer Instance
		{
			get { return aux.Singleton<NotificationViewer>.Instance; }
		}
	}
}
