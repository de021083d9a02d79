partial class Backlighter
{
	/// <summary>The scene's one Backlighter (aux.Singleton).</summary>
	public static Backlighter Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<Backlighter>.Instance; }
	}
}
