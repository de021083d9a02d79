partial class RoomsManager
{
	/// <summary>The scene's one RoomsManager (aux.Singleton).</summary>
	public static RoomsManager Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<RoomsManager>.Instance; }
	}
}
