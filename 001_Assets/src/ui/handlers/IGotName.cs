/// <summary>
/// An item listed, searched and picked by its name (a sheet in a select list).
/// </summary>
public interface IGotName
{
	/// <summary>
	/// The text shown for the item and matched when searching.
	/// </summary>
	string nameStr { get; }
}
