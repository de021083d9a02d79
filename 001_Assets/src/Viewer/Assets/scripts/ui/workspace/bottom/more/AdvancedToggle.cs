/*
 * Generic ComplexToggle whose data accessors do nothing unless a subclass overrides them.
 */
using amazon.lib;
using common;
using iGUI;
using UnityEngine;
using ui.common;

public class AdvancedToggle<T> : ComplexToggle {
	[SerializeField]	public iGUIElement container;
	public virtual void SetData(T data) { }
	public virtual T GetData() { return default(T); }
}
