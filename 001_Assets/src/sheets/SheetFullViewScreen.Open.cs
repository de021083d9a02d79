using Vector2 = UnityEngine.Vector2;

public partial class SheetFullViewScreen
{
	/// <summary>The sheet opened from the documents gallery: its filter and the issue tracker stay as they are.</summary>
	public void OpenFullViewAndSetSheet(string sheetUUID)
	{
		OpenFullViewAndSetSheet(sheetUUID, false);
	}

	/// <summary>The sheet opened at an issue (from the markers): the issue tracker is shown with the issue on it.</summary>
	public void OpenFullViewAndSetSheet(string sheetUUID, vim.Marker marker, Vector2 pos)
	{
		OpenFullViewAndSetSheet(sheetUUID, marker, pos, false, true);
	}
}
