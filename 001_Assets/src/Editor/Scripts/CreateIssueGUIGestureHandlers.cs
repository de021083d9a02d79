/*
 * A gesture handler that, after the base setup, adds the root iGUI element and the comboboxes of
 * each markup inspector singleton to runtimeblockContainers.
 */
using ui.markup;
using aux;
using UnityEngine;
using iGUI;
using System.Collections.Generic;



public class CreateIssueGUIGestureHandlers : GUIGesturesHandler
{
	protected override void Awake()
	{
		// The base Awake runs first, so these entries are added after its own setup.
		base.Awake();
		// Each of RectangleInspector, ArrowInspector, TextInspector, CalloutInspector,
		// ElipseleInspector and PolylineInspector adds both its own iGUI element and its
		// comboboxes, so the comboboxes are listed alongside the panel.
		runtimeblockContainers.Add(Singleton<RectangleInspector>.Instance.GetComponent<iGUIElement>());
		runtimeblockContainers.AddRange(Singleton<RectangleInspector>.Instance.GetComboboxes());
        runtimeblockContainers.Add(Singleton<ArrowInspector>.Instance.GetComponent<iGUI.iGUIElement>());
        runtimeblockContainers.AddRange(Singleton<ArrowInspector>.Instance.GetComboboxes());
        runtimeblockContainers.Add(Singleton<TextInspector>.Instance.GetComponent<iGUI.iGUIElement>());
        runtimeblockContainers.AddRange(Singleton<TextInspector>.Instance.GetComboboxes());
        runtimeblockContainers.Add(Singleton<CalloutInspector>.Instance.GetComponent<iGUI.iGUIElement>());
        runtimeblockContainers.AddRange(Singleton<CalloutInspector>.Instance.GetComboboxes());
        runtimeblockContainers.Add(Singleton<ElipseleInspector>.Instance.GetComponent<iGUI.iGUIElement>());
        runtimeblockContainers.AddRange(Singleton<ElipseleInspector>.Instance.GetComboboxes());
        runtimeblockContainers.Add(Singleton<PolylineInspector>.Instance.GetComponent<iGUI.iGUIElement>());
        runtimeblockContainers.AddRange(Singleton<PolylineInspector>.Instance.GetComboboxes());
	}
}
