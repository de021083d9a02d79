/*
 * A radio group item whose value is the normal-state background texture from an assigned element's
 * style.
 */
using UnityEngine;

namespace ui.common
{
    public class ElementRadioGroupItem : RadioGroupItem
    {
        [SerializeField]
        private Element element;

        public Texture2D Texture
        {
            get
            {
                return element.Style.normal.background;
            }
        }
    }
}
