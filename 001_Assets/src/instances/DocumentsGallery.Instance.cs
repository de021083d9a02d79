partial class DocumentsGallery
{
	/// <summary>The scene's one DocumentsGallery (aux.Singleton).</summary>
	public static DocumentsGallery Instance
	{
		// Asks aux.Singleton on every read; no reference is kept here.
		get { return aux.Singleton<DocumentsGallery>.Instance; }
	}
}
