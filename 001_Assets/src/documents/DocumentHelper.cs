using System;
using UnityEngine;

/// <summary>Helpers for the project's documents and attached files.</summary>
public static class DocumentHelper
{
	/// <summary>Opens a local file (a PDF attachment...) in the system's viewer for its type.</summary>
	public static void Preview(string filePath)
	{
		if (string.IsNullOrEmpty(filePath))
			return;
		Application.OpenURL(new Uri(System.IO.Path.GetFullPath(filePath)).AbsoluteUri);
	}
}
