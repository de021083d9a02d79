partial class SceneLoader
{
	/// <summary>The scene's one SceneLoader (aux.Singleton).</summary>
	public static SceneLoader Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<SceneLoader>.Instance; }
	}
}
