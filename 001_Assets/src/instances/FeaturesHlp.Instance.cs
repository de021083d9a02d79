partial class FeaturesHlp
{
	/// <summary>The scene's one FeaturesHlp (aux.Singleton).</summary>
	public static FeaturesHlp Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<FeaturesHlp>.Instance; }
	}
}
