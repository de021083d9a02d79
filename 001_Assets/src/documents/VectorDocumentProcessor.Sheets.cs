using System;
using System.Collections.Generic;

/// <summary>
/// Sheets gallery jobs over the sheets' PDF files: the pages of files to import, and sheets rendered to images for
/// export. Both need the native vector document library, which this build lacks: files come back not described, each
/// sheet is reported as failed.
/// </summary>
public sealed partial class VectorDocumentProcessor
{
	/// <summary>Steps of describing the files (their pages, previews); onFinish gets the result.</summary>
	public IEnumerable<float> AsyncGetDocumentListDescriptions(List<string> filePaths, Action<VectorDocumentDescResult> onFinish, Func<int> breakProcess)
	{
		var result = new VectorDocumentDescResult { docsDesc = new List<VectorDocumentDesc>(), success = false };
		for (int i = 0; i < filePaths.Count; i++)
		{
			if (breakProcess() != 0)
				break;
			UnityEngine.Debug.LogWarning("Vector document cannot be described (no native library): " + filePaths[i]);
			yield return (i + 1f) / filePaths.Count;
		}
		onFinish(result);
	}

	/// <summary>Steps of rendering the sheets at dpi (sides up to sizeLimit); onFinishSheet gets each image.</summary>
	public IEnumerable<float> AsyncGetFullSheetImages(List<vib.Project.Sheet> sheets, int dpi, int sizeLimit,
		Action<vib.Project.Sheet, int> onStartSheet, Action<VectorDocumentRenderedSheetDesc> onFinishSheet,
		Action<vib.Project.Sheet, amazon.lib.ResultInfo, Action<int>> onError, Func<bool> breakProcess)
	{
		for (int i = 0; i < sheets.Count; i++)
		{
			if (breakProcess())
				yield break;

			var sheet = sheets[i];
			onStartSheet(sheet, i + 1);
			// skip or retry: a retry would fail the same way, so the sheet is skipped either way
			onError(sheet, new amazon.lib.ResultInfo(amazon.lib.Result.Error, "no native vector document library"), answer => { });
			yield return (i + 1f) / sheets.Count;
		}
	}
}
