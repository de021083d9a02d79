partial class ScreenshotMaker
{
	/// <summary>The scene's one ScreenshotMaker (aux.Singleton).</summary>
	public static ScreenshotMaker Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<ScreenshotMaker>.Instance; }
	}
}
