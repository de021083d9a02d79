/*
 * Both overloads open the native file dialog, with single or multiple selection and with the
 * filters Filters builds. They keep only the files that exist on disk and answer through the
 * callback given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Picks files to attach (pictures, PDF documents) with the system's open file dialog and answers with their paths.
/// </summary>
public class AttachPictureWindow : MonoBehaviour
{
	public enum FilterMode
	{
		PICTURE,
		PDF,
		PICTURE_AND_PDF,
	}

	const string Pictures = "*.jpg;*.jpeg;*.png";
	const string Pdf = "*.pdf";

	/// <summary>One file: answer(true, path), or (false, null) when none was picked.</summary>
	public void BeginInvoke(Action<bool, string> answer, FilterMode mode)
	{
		NativeDialogs.OpenSelectFileDialog((ok, files) =>
		{
			// Only the first file counts; a picked path no longer on disk answers as nothing
			// picked.
			string path = ok && files != null && files.Length > 0 ? files[0] : null;
			bool found = path != null && File.Exists(path);
			answer(found, found ? path : null);
		}, Filters(mode), false);
	}

	/// <summary>
	/// Several files: answer(true, paths) with those that exist; with breakOnFail one missing file fails the whole pick.
	/// </summary>
	public void BeginInvoke(Action<bool, List<string>> answer, FilterMode mode, bool break_on_fail = false)
	{
		NativeDialogs.OpenSelectFileDialog((ok, files) =>
		{
			var paths = new List<string>();
			if (ok && files != null)
			{
				foreach (var file in files)
				{
					// E.g. a.png exists and b.png does not: without break_on_fail the answer is
					// (true, [a.png]); with it, (false, empty).
					if (File.Exists(file))
						paths.Add(file);
					else if (break_on_fail)
					{
						answer(false, new List<string>());
						return;
					}
				}
			}
			// A cancel, or no existing file, answers false with an empty list, never null.
			answer(paths.Count > 0, paths);
		}, Filters(mode), true);
	}

	static Dictionary<string, string> Filters(FilterMode mode)
	{
		switch (mode)
		{
			case FilterMode.PICTURE:
				return new Dictionary<string, string> { { "Pictures (*.jpg, *.png)", Pictures } };
			case FilterMode.PDF:
				return new Dictionary<string, string> { { "PDF (*.pdf)", Pdf } };
			// Covers PICTURE_AND_PDF and any other value, with the combined filter first.
			default:
				return new Dictionary<string, string>
				{
					{ "Pictures and PDF (*.jpg, *.png, *.pdf)", Pictures + ";" + Pdf },
					{ "Pictures (*.jpg, *.png)", Pictures },
					{ "PDF (*.pdf)", Pdf },
				};
		}
	}
}
