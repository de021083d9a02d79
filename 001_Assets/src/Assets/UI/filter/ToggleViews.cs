/*
 * Style controller that shows a normal view or a hover view on top of the base styling and hides
 * both in the passive style, so exactly one view or neither is enabled.
 */
using iGUI;
using UnityEngine;

public class ToggleViews : iGUIStyleController
{
    [SerializeField]
    private iGUIElement viewNormal;
    [SerializeField]
    private iGUIElement viewHover;

    protected override void SetNormalStyle()
    {
        base.SetNormalStyle();
        viewNormal.setEnabled(true);
        viewHover.setEnabled(false);
    }

    protected override void SetHoverStyle()
    {
        base.SetHoverStyle();
        viewNormal.setEnabled(false);
        viewHover.setEnabled(true);
    }

    protected override void SetPassiveStyle()
    {
        base.SetPassiveStyle();
        viewNormal.setEnabled(false);
        viewHover.setEnabled(false);
    }
}
