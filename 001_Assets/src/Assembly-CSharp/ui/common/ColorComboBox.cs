/*
 * Makes the expand button's background show the color of the selected item, or black when the
 * selection is empty or is not a ColorRadioGroupItem.
 */
using UnityEngine;
using iGUI;

namespace ui.common
{
    public class ColorComboBox : CompactComboBox
    {
        [SerializeField]
        private Element expandButtonBackground;

        protected override void RefreshExpandButton()
        {
            base.RefreshExpandButton();
            ColorRadioGroupItem color = Items.SelectedItem as ColorRadioGroupItem;
            expandButtonBackground.backgroundColor = color != null ? color.ColorValue : Color.black;
        }
    }
}
