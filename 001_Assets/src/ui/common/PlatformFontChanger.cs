/*
 * Only on iPhone player builds, replaces the sibling TextControl's style font with iosFont at
 * Awake; on every other platform the style is left unchanged.
 */
using UnityEngine;

namespace ui.text
{
    [RequireComponent(typeof(TextControl))]
    public class PlatformFontChanger : MonoBehaviour
    {
        public Font defaultFont;
        public Font iosFont;

        private void Awake()
        {
            if (Application.platform != RuntimePlatform.IPhonePlayer)
                return;
            TextControl holder = GetComponent<TextControl>();
            holder.Style.font = iosFont;
        }
    }
}
