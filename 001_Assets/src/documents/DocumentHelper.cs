/*
 * Opens a local file with the system's handler by turning its path into an absolute file URI. The
 * other helpers forward document naming, description and name-generation calls unchanged to
 * aux.DocumentHelper.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Helpers for the project's documents and attached files.</summary>
public static class DocumentHelper
{
	/// <summary>Opens a local file (a PDF attachment...) in the system's viewer for its type.</summary>
	public static void Preview(string filePath)
	{
		if (string.IsNullOrEmpty(filePath))
			return;
		// A relative path is first resolved against the current directory, then turned into a file
		// URI whose special characters, such as spaces, are escaped.
		Application.OpenURL(new Uri(System.IO.Path.GetFullPath(filePath)).AbsoluteUri);
	}

	// Files that import aux reach this class by its plain name (the global namespace comes first): the same helpers.
	public static string GetFullName(vib.Project.Document doc) { return aux.DocumentHelper.GetFullName(doc); }

	public static string GetDescription(vib.Project.Document doc) { return aux.DocumentHelper.GetDescription(doc); }

	public static void SetDescription(vib.Project.Document doc, string description) { aux.DocumentHelper.SetDescription(doc, description); }

	public static string GenerateNewName(string name, List<string> names) { return aux.DocumentHelper.GenerateNewName(name, names); }
}
