partial class AdvancedCamera
{
	/// <summary>The scene's one AdvancedCamera (aux.Singleton).</summary>
	public static AdvancedCamera Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<AdvancedCamera>.Instance; }
	}
}
