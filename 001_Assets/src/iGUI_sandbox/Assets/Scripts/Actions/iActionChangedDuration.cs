/*
 * Writes the slider value, formatted as a duration, into its own label when the caller is a float
 * horizontal slider; any other caller is ignored.
 */
using UnityEngine;

using iGUI;
using aux;

[RequireComponent (typeof(iGUILabel))]
public class iActionChangedDuration : iGUIAction {
	
	iGUILabel info;
	
	// Use this for initialization
	void Awake () {
		info = GetComponent<iGUILabel>();
	}
	
	public override void act (iGUIElement caller)
	{
		iGUIFloatHorizontalSlider horizontalSlider = caller as iGUIFloatHorizontalSlider;
		if(horizontalSlider != null) {
			info.label.text = TypeHelper.FormatDuration(horizontalSlider.value);
		}
	}
}
