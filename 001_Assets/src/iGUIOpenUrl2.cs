/*
 * Action that opens its url field through UnityHelpers.OpenURL.
 */
using UnityEngine;
using iGUI;

public class iGUIOpenUrl2Action : iGUIAction
{
	public string url;
	
	public override void act(iGUIElement caller)
	{
		aux.UnityHelpers.OpenURL(url);

	}
}
