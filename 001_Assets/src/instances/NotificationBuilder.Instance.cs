partial class NotificationBuilder
{
	/// <summary>The scene's one NotificationBuilder (aux.Singleton).</summary>
	public static NotificationBuilder Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<NotificationBuilder>.Instance; }
	}
}
