/*
 * Keeps both layout roots in step with the panel's animation. SetTarget turns the negated
 * TargetPosition.y into the iGUI root's bottom margin and the RectTransform's bottom offset, so y
 * = -120 gives 120. Switching to the initialization screen drops the hosted child.
 */
using application.logic;
using iGUI;
using ui.common;
using UnityEngine;


namespace ui.screens
{
    public sealed class BottomPanel : ChildHolderPanel
    {
        private const int marginOffset = 0;

        [SerializeField]
        private iGUIElement ui3LayoutRoot;
        [SerializeField]
        private RectTransform ui5LayoutRoot;

        protected override void SetTarget()
        {
            base.SetTarget();
            int normY = 0 - (int)TargetPosition.y;
            RectOffset ms = ui3LayoutRoot.margin;
            ms.bottom = normY;
            ui3LayoutRoot.setMargin(ms);
            ui5LayoutRoot.offsetMin = new Vector2(0, normY);
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.INITIALIZATiON)
            {
                Child = null;
            }
        }
    }
}
