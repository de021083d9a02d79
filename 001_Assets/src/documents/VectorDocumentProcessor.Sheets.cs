/*
 * Both jobs run as enumerators that the caller steps through, each yield giving progress from 0 to
 * 1, and both report results through callbacks. They rely on ReadPages, RenderPage and ScaleWithin
 * from the processor's main part.
 */
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Sheets gallery jobs over the sheets' PDF files: the pages of files to import (each page's previews and the sheet
/// name read from it), and sheets rendered to PNG images for export.
/// </summary>
public sealed partial class VectorDocumentProcessor
{
	/// <summary>
	/// Steps of describing the files (their pages, previews); onFinish gets the result. A file that cannot be read
	/// as a PDF is told to the user and fails the whole description.
	/// </summary>
	public IEnumerable<float> AsyncGetDocumentListDescriptions(List<string> filePaths, Action<VectorDocumentDescResult> onFinish, Func<int> breakProcess)
	{
		var result = new VectorDocumentDescResult { docsDesc = new List<VectorDocumentDesc>(), success = false };
		int total = 0;
		var pagesOfFiles = new List<List<VectorDocumentPageDesc>>();
		// All files are read before any preview is made, so the total page count is known for
		// progress and an unreadable file fails before any work is done; onFinish then gets
		// success false and no descriptions.
		foreach (var path in filePaths)
		{
			List<VectorDocumentPageDesc> pages = null;
			try
			{
				pages = ReadPages(path);
			}
			catch (Exception e)
			{
				aux.Trace.Error(string.Format("{0}: {1}", Path.GetFileName(path), e.Message));
				onFinish(result);
				yield break;
			}
			pagesOfFiles.Add(pages);
			total += pages.Count;
		}

		int done = 0;
		for (int i = 0; i < filePaths.Count; i++)
		{
			var desc = new VectorDocumentDesc { pagesCount = pagesOfFiles[i].Count };
			for (int page = 0; page < desc.pagesCount; page++)
			{
				// A nonzero breakProcess stops with success false, keeping the descriptions of the
				// files already finished.
				if (breakProcess() != 0)
				{
					onFinish(result);
					yield break;
				}
				desc.previewDescs.Add(MakeSheetPreview(filePaths[i], page, 0));
				// For example, files of 3 and 1 pages yield 0.25, 0.5, 0.75 and 1; Math.Max guards
				// the division.
				yield return ++done / (float)Math.Max(1, total);
			}
			result.docsDesc.Add(desc);
		}
		result.success = true;
		onFinish(result);
	}

	/// <summary>Steps of rendering the sheets at dpi (sides up to sizeLimit); onFinishSheet gets each image (PNG).</summary>
	public IEnumerable<float> AsyncGetFullSheetImages(List<vib.Project.Sheet> sheets, int dpi, int sizeLimit,
		Action<vib.Project.Sheet, int> onStartSheet, Action<VectorDocumentRenderedSheetDesc> onFinishSheet,
		Action<vib.Project.Sheet, amazon.lib.ResultInfo, Action<int>> onError, Func<bool> breakProcess)
	{
		const int Skip = 0;
		for (int i = 0; i < sheets.Count; i++)
		{
			if (breakProcess())
				yield break;

			var sheet = sheets[i];
			onStartSheet(sheet, i + 1);
			VectorDocumentRenderedSheetDesc desc = null;
			string error = null;
			try
			{
				string path = sheet.Body.FullLocalPath(vib.Project.ContentSubtype.RASTER);
				var page = ReadPages(path)[sheet.PageNumber];
				int w, h;
				// dpi/72 turns PDF points into pixels. For example, 144 dpi gives scale 2, so a
				// 612×792 page renders at 1224×1584. With sizeLimit 1000 the scale becomes
				// 1000/792, about 1.26, and the image about 773×1000.
				var pixels = RenderPage(path, sheet.PageNumber, ScaleWithin(page, dpi / 72.0, sizeLimit), sheet.Rotation, out w, out h);
				var rows = new UnityEngine.Color32[pixels.Length];
				// RenderPage gives the top row first while Texture2D expects the bottom row first,
				// so the rows are copied in reverse order.
				for (int y = 0; y < h; y++)
					Array.Copy(pixels, y * w, rows, (h - 1 - y) * w, w);
				var image = new UnityEngine.Texture2D(w, h);
				image.SetPixels32(rows);
				var png = image.EncodeToPNG();
				// Only the PNG bytes are kept; the texture is destroyed at once.
				UnityEngine.Object.Destroy(image);
				desc = new VectorDocumentRenderedSheetDesc { sheet = sheet, imageSize = new UnityEngine.Vector2(w, h), pixels = png, length = png.Length };
			}
			catch (Exception e)
			{
				error = e.Message;
			}

			if (desc != null)
				onFinishSheet(desc);
			else
			{
				// the user skips the sheet or retries it
				int answer = -1;
				onError(sheet, new amazon.lib.ResultInfo(amazon.lib.Result.Error, error), a => answer = a);
				// Waits, repeating the current progress, until the onError callback delivers an
				// answer.
				while (answer < 0)
					yield return i / (float)sheets.Count;
				if (answer != Skip)
				{
					// Any answer but Skip retries: i is stepped back so the loop's increment
					// returns to the same sheet, and breakProcess is checked first again.
					i--;
					continue;
				}
			}
			yield return (i + 1f) / sheets.Count;
		}
	}
}
