/*
 * Read-only text access for a Unity UI element.
 */
namespace ui5
{
	/// <summary>A Unity UI element that shows a text.</summary>
	public interface ITextElement5
	{
		string GetText();
	}
}
