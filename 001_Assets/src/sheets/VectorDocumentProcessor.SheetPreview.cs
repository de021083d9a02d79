using System;
using System.IO;
using System.Linq;
using UnityEngine;

// The sheets import's page previews at a rotation: the page image, the image the sheet name is read from (the page's
// bottom right quarter, where the title block sits) and the name itself (the page's line in the largest letters).
public sealed partial class VectorDocumentProcessor
{
	const int PreviewSize = 512;

	// rotation: quarter turns; onReady gets the paths of the two images
	public void AsyncGetSheetPreview(string filePath, int page, int rotation, Action<VectorDocumentSheetPreviewDesc> onReady)
	{
		VectorDocumentSheetPreviewDesc desc;
		try
		{
			desc = MakeSheetPreview(filePath, page, rotation);
		}
		catch (Exception e)
		{
			Debug.LogWarning(string.Format("Vector document page preview cannot be drawn: {0} page {1}: {2}", filePath, page + 1, e.Message));
			return;
		}
		Answer(() => onReady(desc));
	}

	static VectorDocumentSheetPreviewDesc MakeSheetPreview(string filePath, int page, int rotation)
	{
		var pageDesc = ReadPages(filePath)[page];
		int w, h;
		var pixels = RenderPage(filePath, page, ScaleWithin(pageDesc, 4.0, PreviewSize), rotation, out w, out h);
		string dir = Path.Combine(Application.temporaryCachePath, "sheets_previews");
		Directory.CreateDirectory(dir);
		string name = Guid.NewGuid().ToString("N");
		var desc = new VectorDocumentSheetPreviewDesc
		{
			thumbPath = Path.Combine(dir, name + ".png"),
			previewOCRpath = Path.Combine(dir, name + "_ocr.png"),
			sheetNameOCR = ReadSheetName(filePath, page)
		};
		File.WriteAllBytes(desc.thumbPath, EncodePng(pixels, w, 0, 0, w, h));
		File.WriteAllBytes(desc.previewOCRpath, EncodePng(pixels, w, w / 2, h / 2, w - w / 2, h - h / 2));
		return desc;
	}

	/// <summary>The part (x, y, cw, ch; top first rows) of the pixels as a PNG.</summary>
	static byte[] EncodePng(Color32[] pixels, int w, int x, int y, int cw, int ch)
	{
		var rows = new Color32[cw * ch];
		for (int j = 0; j < ch; j++)
			Array.Copy(pixels, (y + j) * w + x, rows, (ch - 1 - j) * cw, cw);
		var image = new Texture2D(cw, ch);
		image.SetPixels32(rows);
		var png = image.EncodeToPNG();
		UnityEngine.Object.DestroyImmediate(image);
		return png;
	}

	/// <summary>The words set in the page's largest letters, in reading order; empty when the page has no text.</summary>
	static string ReadSheetName(string filePath, int page)
	{
		var words = ReadWords(filePath, page).Select(p => p.Value).Where(word => word.Letters.Count > 0).ToList();
		if (words.Count == 0)
			return string.Empty;
		double largest = words.Max(word => word.Letters.Max(l => l.PointSize));
		return string.Join(" ", words.Where(word => word.Letters.Max(l => l.PointSize) >= largest - 0.5)
			.OrderByDescending(word => Math.Round(word.BoundingBox.Bottom)).ThenBy(word => word.BoundingBox.Left).Select(word => word.Text).ToArray());
	}
}
