/*
 * Closes the map by reverting the screen state, but only while MAP_SCREEN is current; otherwise it
 * does nothing.
 */
using UnityEngine;

public class iGUIActionMinimizeMinimap : iGUI.iGUIAction
{
    public override void act(iGUI.iGUIElement caller)
    {
        if (aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.MAP_SCREEN)
        {
            aux.Singleton<application.logic.FeaturesController>.Instance.RevertState();
        }
    }
}
