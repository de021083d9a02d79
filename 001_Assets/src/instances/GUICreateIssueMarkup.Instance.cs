partial class GUICreateIssueMarkup
{
	/// <summary>The scene's one GUICreateIssueMarkup (aux.Singleton).</summary>
	public static GUICreateIssueMarkup Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<GUICreateIssueMarkup>.Instance; }
	}
}
