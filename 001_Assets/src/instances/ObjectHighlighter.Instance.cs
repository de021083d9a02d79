partial class ObjectHighlighter
{
	/// <summary>The scene's one ObjectHighlighter (aux.Singleton).</summary>
	public static ObjectHighlighter Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<ObjectHighlighter>.Instance; }
	}
}
