/*
 * Declares ElipseleInspector, which adds no members to PrimitiveInspector.
 */
using UnityEngine;
using iGUI;
using iGUIEditor;
using ui.common;


namespace ui.markup
{
	public class ElipseleInspector : PrimitiveInspector
	{
	}
}
