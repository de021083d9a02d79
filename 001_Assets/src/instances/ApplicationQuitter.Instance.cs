partial class ApplicationQuitter
{
	/// <summary>The scene's one ApplicationQuitter (aux.Singleton).</summary>
	public static ApplicationQuitter Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<ApplicationQuitter>.Instance; }
	}
}
