partial class SettingsLayout
{
	/// <summary>The scene's one SettingsLayout (aux.Singleton).</summary>
	public static SettingsLayout Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<SettingsLayout>.Instance; }
	}
}
