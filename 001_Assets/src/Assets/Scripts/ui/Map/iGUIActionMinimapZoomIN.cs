/*
 * Button action that asks the shared iGUIMinimap to zoom in.
 */
using UnityEngine;

public class iGUIActionMinimapZoomIN : iGUI.iGUIAction
{
    public override void act(iGUI.iGUIElement caller)
    {
        aux.Singleton<iGUIMinimap>.Instance.ZoomIN();
    }
}
