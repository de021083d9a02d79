/*
 * Builds the text a document shows and picks names that do not clash. The full name joins the name
 * and the description, a new description is saved only when it differs, and a new name takes the
 * first free numbered suffix.
 */
using System.Collections.Generic;

namespace aux
{
	/// <summary>What a sheet shows of itself: its name with its description, its description; new names that do not clash.</summary>
	public static class DocumentHelper
	{
		/// <summary>The sheet's name, and its description after a dash when it has one.</summary>
		public static string GetFullName(vib.Project.Document doc)
		{
			string name = doc.Name ?? string.Empty;
			string description = GetDescription(doc);
			// Example: name "Plan" and description "Level 1" give "Plan - Level 1", while an empty
			// description gives just "Plan".
			return string.IsNullOrEmpty(description) ? name : name + " - " + description;
		}

		public static string GetDescription(vib.Project.Document doc)
		{
			return doc.GetDescription() ?? string.Empty;
		}

		/// <summary>Gives the sheet the description and saves it when it changed.</summary>
		public static void SetDescription(vib.Project.Document doc, string description)
		{
			// Null and empty count as the same description, so setting null on a document with no
			// description saves nothing.
			if (GetDescription(doc) == (description ?? string.Empty))
				return;
			doc.SetDescription(description);
			doc.SaveChanges();
		}

		/// <summary>The name, or the name with the first free " (n)" after it when one of the names has it already.</summary>
		public static string GenerateNewName(string name, List<string> names)
		{
			// Case is ignored, so "plan (1)" blocks "Plan (1)". Example: with "Plan" and "Plan
			// (1)" taken, the loop stops at n = 2 and gives "Plan (2)".
			var taken = new HashSet<string>(names, System.StringComparer.OrdinalIgnoreCase);
			if (!taken.Contains(name))
				return name;

			int n = 1;
			while (taken.Contains(name + " (" + n + ")"))
				n++;
			return name + " (" + n + ")";
		}
	}
}
