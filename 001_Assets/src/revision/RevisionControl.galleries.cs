using System;

partial class RevisionControl
{
	/// <summary>The sheets of the project changed (the sheets gallery's filters are built anew): amazon.lib's event.</summary>
	public static event Action OnSheetsUpdated
	{
		add { amazon.lib.RevisionControl.OnSheetsUpdated += value; }
		remove { amazon.lib.RevisionControl.OnSheetsUpdated -= value; }
	}
}
