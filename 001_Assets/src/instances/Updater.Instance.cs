partial class Updater
{
	/// <summary>The scene's one Updater (aux.Singleton).</summary>
	public static Updater Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<Updater>.Instance; }
	}
}
