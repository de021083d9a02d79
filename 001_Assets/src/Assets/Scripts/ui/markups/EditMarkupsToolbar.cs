/*
 * Sizes the markup toolbar panel to the number of visible buttons. The set-position button can be
 * enabled or disabled at run time, and the height is recomputed each time.
 */
using UnityEngine;

/// <summary>
/// Markups toolbar.
/// </summary>
public class EditMarkupsToolbar : MonoBehaviour 
{
    /// <summary>
    /// Container for all buttons.
    /// </summary>
    [SerializeField]
    private iGUI.iGUIPanel panel;
    public ui.common.ToggleButton2 deafultMode;
    public ui.common.ToggleButton2 callout;
    public ui.common.ToggleButton2 text;
    public ui.common.ToggleButton2 arrow;
    public ui.common.ToggleButton2 ellipse;
    public ui.common.ToggleButton2 polyline;
    public ui.common.ToggleButton2 rectangle;
    public ui.common.ToggleButton2 setPositionMode;

    /// <summary>
    /// Start this instance.
    /// </summary>
    private void Start()
    {
        RefreshToolbarHeight();
    }

    public void ToggleSetPositionModeEnabled(bool enable)
    {
        setPositionMode.SetEnabled(enable);
        RefreshToolbarHeight();
    }

    public void RefreshToolbarHeight()
    {
        // There are eight toggle buttons, and a disabled setPositionMode does not count. Eight
        // give 2*9 + 8*48 + 7*9 = 465, and seven give 408.
        int count = 8;
        if(!setPositionMode.IsEnabled())
            count--;
        float borderSize = 9f;
        float spaceSize = 9f;
        float panelHeight = 2f*borderSize + count*48 + spaceSize*(count-1);
        panel.setHeight(panelHeight);
    }
}
