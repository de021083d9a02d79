partial class ProjectOpener
{
	/// <summary>The scene's one ProjectOpener (aux.Singleton).</summary>
	public static ProjectOpener Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<ProjectOpener>.Instance; }
	}
}
