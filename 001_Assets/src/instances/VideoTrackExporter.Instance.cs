partial class VideoTrackExporter
{
	/// <summary>The scene's one VideoTrackExporter (aux.Singleton).</summary>
	public static VideoTrackExporter Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<VideoTrackExporter>.Instance; }
	}
}
