partial class AudioPlayer
{
	/// <summary>The scene's one AudioPlayer (aux.Singleton): the movies' and the notifications' sounds.</summary>
	public static AudioPlayer Instance
	{
		// Asks aux.Singleton on every read; no reference is kept in this property.
		get { return aux.Singleton<AudioPlayer>.Instance; }
	}
}
