partial class IssueTrackerScreen
{
	/// <summary>The scene's one IssueTrackerScreen (aux.Singleton).</summary>
	public static IssueTrackerScreen Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<IssueTrackerScreen>.Instance; }
	}
}
