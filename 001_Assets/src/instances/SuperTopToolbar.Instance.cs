partial class SuperTopToolbar
{
	/// <summary>The scene's one SuperTopToolbar (aux.Singleton).</summary>
	public static SuperTopToolbar Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<SuperTopToolbar>.Instance; }
	}
}
