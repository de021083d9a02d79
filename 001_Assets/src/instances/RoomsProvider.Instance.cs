partial class RoomsProvider
{
	/// <summary>The scene's one RoomsProvider (aux.Singleton).</summary>
	public static RoomsProvider Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<RoomsProvider>.Instance; }
	}
}
