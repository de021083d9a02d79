/*
 * Writes the selected item's title onto the expand button, or an empty string when nothing is
 * selected. The update is skipped if the button is not an Element.
 */
using System;
using iGUI;
using UnityEngine;

namespace ui.common
{
	public class TextComboBox : CompactComboBox
	{
		public TextComboBox() : base()
		{
		}
		
		
		protected override void RefreshExpandButton()
		{
			base.RefreshExpandButton();
			if ((this.expandButton as Element) == null)
			{
				return;
			}
			var item = this.Items.SelectedItem;
			var expandButton = this.expandButton as Element;
			expandButton.Title = item != null ? item.Title : String.Empty;
		}
	}
}
