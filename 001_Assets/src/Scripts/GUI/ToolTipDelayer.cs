/*
 * On touch platforms, overrides the root's tooltip appear time with a fixed value at Awake.
 */
using UnityEngine;
using iGUI;

public class ToolTipDelayer : MonoBehaviour 
{
	void Awake()
	{
		if (TouchInput.TouchablePlatform)
		{
			iGUIRoot.instance.tooltipAppearTime = 9.77616e+08f;
		}
	}
}
