/*
 * Reports a press or release over a named SVG area and which mouse button was used.
 */
using UnityEngine;

internal class SVGViewerMouseDownUp : EventBase<SVGViewerMouseDownUp>
{
	public enum MouseButton
	{
		eLeft	= 0,
		eRight	= eLeft + 1,
		eMid	= eRight + 1,
	};

	public string areaName = string.Empty;
	public bool mouseDownState;
	public MouseButton mouseButton;
}
