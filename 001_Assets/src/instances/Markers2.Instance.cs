partial class Markers2
{
	/// <summary>The scene's one Markers2 (aux.Singleton).</summary>
	public static Markers2 Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<Markers2>.Instance; }
	}
}
