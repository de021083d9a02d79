/*
 * Keeps a toggle button in step with the minimap's right panel. Update shows state 1 while it is
 * open and 0 while it is closed, and each click toggles it.
 */
using UnityEngine;
using iGUI;
using aux;

public class iGUIActionTogglePanel : iGUIAction
{
    iGUIToggleButton owner;
    
    public override void init(iGUIElement caller)
    {
        // The action expects its caller to be an iGUIToggleButton; any other caller is only
        // logged.
        owner = caller as iGUIToggleButton;
        if (owner == null)
        {
            DebugConsole.LogError("Invalid owner: {0}", caller);
        }
    }

    void Update()
    {
        owner.CurrentState = Singleton<iGUIMinimap>.Instance.IsRightPanelOpen() ? 1 : 0;
    }
    
    public override void act(iGUIElement caller)
    {
        Singleton<iGUIMinimap>.Instance.ToggleRightPanel();
    }
}
