/*
 * Button action that asks the shared iGUIMinimap to zoom out.
 */
using UnityEngine;

public class iGUIActionMinimapZoomOUT : iGUI.iGUIAction
{
    public override void act(iGUI.iGUIElement caller)
    {
        aux.Singleton<iGUIMinimap>.Instance.ZoomOUT();
    }
}
