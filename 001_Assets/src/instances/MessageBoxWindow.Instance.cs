partial class MessageBoxWindow
{
	/// <summary>The scene's one MessageBoxWindow (aux.Singleton).</summary>
	public static MessageBoxWindow Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<MessageBoxWindow>.Instance; }
	}
}
