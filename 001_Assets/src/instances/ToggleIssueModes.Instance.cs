partial class ToggleIssueModes
{
	/// <summary>The scene's one ToggleIssueModes (aux.Singleton).</summary>
	public static ToggleIssueModes Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<ToggleIssueModes>.Instance; }
	}
}
