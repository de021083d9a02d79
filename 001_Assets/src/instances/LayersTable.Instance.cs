partial class LayersTable
{
	/// <summary>The scene's one LayersTable (aux.Singleton).</summary>
	public static LayersTable Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<LayersTable>.Instance; }
	}
}
