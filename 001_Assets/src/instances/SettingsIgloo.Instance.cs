partial class SettingsIgloo
{
	/// <summary>The scene's one SettingsIgloo (aux.Singleton).</summary>
	public static SettingsIgloo Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<SettingsIgloo>.Instance; }
	}
}
