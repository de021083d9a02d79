/*
 * At Awake on touch platforms, switches the input panel to its mobile layout: PC buttons and
 * navigation mode are disabled, mobile buttons, the top gap and zoom sensitivity are enabled, and
 * unassigned elements are skipped.
 */
using UnityEngine;
using iGUI;

public class iGUIChangeIputPanelLayoutForTablets : MonoBehaviour 
{
	public iGUIElement navigationMode;
	public iGUIElement mobileTopGap;
	public iGUIElement zoomSensitivity;
	public iGUIElement buttonsPC;
	public iGUIElement buttonsMobile;

	void Awake()
	{
		if (TouchInput.TouchablePlatform)
		{
			if (buttonsPC != null)
			buttonsPC.setEnabled(false);
			
			if (buttonsMobile != null)
			buttonsMobile.setEnabled(true);
			
			if (navigationMode != null)
			navigationMode.setEnabled(false);
			
			if (mobileTopGap != null)
			mobileTopGap.setEnabled(true);
			
			if (zoomSensitivity != null)
			zoomSensitivity.setEnabled(true);
		}
	}
}
