/*
 * Reports a change of the SVG hit area; both names default to empty.
 */
using UnityEngine;

internal class SVGViewerHitTestObjectChanged : EventBase<SVGViewerHitTestObjectChanged>
{
	public string oldAreaName = string.Empty;
	public string newAreaName = string.Empty;
}
