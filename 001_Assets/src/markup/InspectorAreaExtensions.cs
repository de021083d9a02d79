using iGUI;

namespace ui.common
{
	/// <summary>Visibility of an inspector's panel, as the markup inspectors ask it (holder.IsVisible()).</summary>
	public static class InspectorAreaExtensions
	{
		/// <summary>Shown: the element and every container above it are enabled and active.</summary>
		public static bool IsVisible(this iGUIElement element)
		{
			return global::iGUIHelper.IsVisible(element);
		}
	}
}
