/*
 * Shows the selected item's texture and title on the expand button. Both are cleared when nothing
 * is selected or the selection is not an ElementRadioGroupItem, and nothing happens if the button
 * is not an Element.
 */
using System;
using iGUI;
using UnityEngine;

namespace ui.common
{
	public class ElementComboBox : CompactComboBox
	{
		public ElementComboBox() : base()
		{
		}
		
		
		protected override void RefreshExpandButton()
		{
			base.RefreshExpandButton();
			if ((this.expandButton as Element) == null)
			{
				return;
			}
			var item = this.Items.SelectedItem as ElementRadioGroupItem;
			var expandButton = this.expandButton as Element;
			expandButton.Style.normal.background = item != null ? item.Texture : null;
			expandButton.Title = item != null ? item.Title : String.Empty;
		}
	}
}
