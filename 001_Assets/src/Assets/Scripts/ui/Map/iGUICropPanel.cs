/*
 * Wraps the panel's drawing in a GUI group at cropRect, so content is clipped to it and positioned
 * relative to its corner.
 */
using UnityEngine;
using iGUI;
using aux;

public class iGUICropPanel : iGUIPanel
{
    public Rect cropRect;

    protected override void beforeDraw()
    {
        base.beforeDraw();
        GUI.BeginGroup(cropRect);
    }

    protected override void afterDraw()
    {
        base.afterDraw();
        GUI.EndGroup();
    }
}
