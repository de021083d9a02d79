/*
 * Reports whether the pointer entered (true) or left the SVG area.
 */
using UnityEngine;

internal class SVGViewerMouseEnterLeave : EventBase<SVGViewerMouseEnterLeave>
{
	public bool insideArea;
}
