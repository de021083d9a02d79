/*
 * Defines a GUI action: init keeps the caller as a toggle button and logs an error when it is not
 * one, and act does nothing.
 */
using iGUI;
using ui.common;
using jw.common;
using vim;
using UnityEngine;

public class iGUIActionToggleRulerFeets : iGUIAction
{
	private iGUIToggleButton owner = null;
	
	public override void init( iGUIElement caller )
	{
		owner = caller as iGUIToggleButton;

		if (owner == null)
		{
			DebugConsole.LogError("Invalid owner: {0}", caller);
		}
	}
	
	public override void act( iGUIElement caller )
	{
		
	}
}
