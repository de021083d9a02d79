partial class RevisionControl
{
	/// <summary>The scene's one RevisionControl (aux.Singleton).</summary>
	public static RevisionControl Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<RevisionControl>.Instance; }
	}
}
