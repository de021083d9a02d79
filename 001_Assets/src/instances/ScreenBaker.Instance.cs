partial class ScreenBaker
{
	/// <summary>The scene's one ScreenBaker (aux.Singleton).</summary>
	public static ScreenBaker Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<ScreenBaker>.Instance; }
	}
}
