/*
 * Points the input method's composition window at an anchor element. The position is set when the
 * field gains focus, or at once when the anchor changes while the field is focused.
 */
using UnityEngine;

namespace ui.text
{
	public partial class TextControl
	{
		private iGUI.iGUIElement anchor;
		private bool centerOnAnchor;

		/// <summary>
		/// The element the input method's candidate window is shown at while the field is focused (its middle, or its
		/// lower left corner).
		/// </summary>
		public void SetAnchor(iGUI.iGUIElement anchor, bool centerOnElement)
		{
			this.anchor = anchor;
			centerOnAnchor = centerOnElement;
			if (Focused)
				PlaceCompositionCursor();
		}

		private void PlaceCompositionCursor()
		{
			// With no anchor, the composition position is left as it was.
			if (anchor == null)
				return;
			var rect = anchor.getAbsoluteRect();
			Input.compositionCursorPos = centerOnAnchor ? rect.center : new Vector2(rect.xMin, rect.yMax);
		}
	}
}
