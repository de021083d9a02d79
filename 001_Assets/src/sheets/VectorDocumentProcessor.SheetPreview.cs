using System;

// The sheets import's page previews at a rotation (the page image and the image the sheet name is read from). They
// are drawn by the native vector document library, which this build lacks: no preview comes back.
public sealed partial class VectorDocumentProcessor
{
	// rotation: quarter turns; onReady gets the paths of the two images
	public void AsyncGetSheetPreview(string filePath, int page, int rotation, Action<VectorDocumentSheetPreviewDesc> onReady)
	{
		UnityEngine.Debug.LogWarning(string.Format("Vector document page preview cannot be drawn (no native library): {0} page {1}", filePath, page + 1));
	}
}
