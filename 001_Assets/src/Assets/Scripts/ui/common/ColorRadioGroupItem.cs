/*
 * A radio group item whose value is the background color of an assigned element.
 */
using UnityEngine;

namespace ui.common
{
    public class ColorRadioGroupItem : RadioGroupItem
    {
        [SerializeField]
        private Element colorElement;

        public Color ColorValue
        {
            get
            {
                return colorElement.backgroundColor;
            }
        }
    }
}
