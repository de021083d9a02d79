/// <summary>
/// What draws over a sheet view (the markups of an issue): told when the sheet moves.
/// </summary>
public interface ISheetControl
{
	bool HasTexture();

	void OnSheetPositionUpdated();
}
