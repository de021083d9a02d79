partial class ToolTip
{
	/// <summary>The scene's one ToolTip (aux.Singleton).</summary>
	public static ToolTip Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<ToolTip>.Instance; }
	}
}
