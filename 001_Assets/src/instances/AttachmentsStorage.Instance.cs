partial class AttachmentsStorage
{
	/// <summary>The scene's one AttachmentsStorage (aux.Singleton).</summary>
	public static AttachmentsStorage Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<AttachmentsStorage>.Instance; }
	}
}
