partial class SettingsService
{
	/// <summary>The scene's one SettingsService (aux.Singleton).</summary>
	public static SettingsService Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<SettingsService>.Instance; }
	}
}
