// Stand-in for the iGUI asset (a Unity GUI library no package serves), written from its callers in 001:
// the controls. A button raises clickCallback and its onClick actions when the GUI event clicks it (or when the
// host calls click()); a slider keeps value within min..max and raises valueChangeCallback and its
// onValueChange actions when the value changes (a drag, or setValue). Label and image only keep what they show.
using System.Collections.Generic;
using UnityEngine;

namespace iGUI
{
	public class iGUILabel : iGUIElement { }

	public class iGUIImage : iGUIElement
	{
		public Texture image;
	}

	public class iGUIButton : iGUIElement
	{
		public iGUIAction[] onClick;
		[System.NonSerialized] public iGUIEventCallback clickCallback;

		public override List<string> getEventNames()
		{
			base.getEventNames();
			eventNames.Add("Click");
			return eventNames;
		}
		protected override void afterInit() { initActions(onClick); }

		// What a click on the button does; the GUI event pass calls it on a mouse press inside the button.
		public void click()
		{
			if (passive) return;
			executeEvent("Click");
			if (clickCallback != null) clickCallback(this);
			executeActions(onClick);
		}

		protected override void customDraw()
		{
			if (GUI.Button(getAbsoluteRect(), label, style)) click();
		}
	}

	// Base of the elements that 001 writes itself (iGUIAreaButton): drawing and events are theirs.
	public class iGUICustomElement : iGUIElement { }

	// The sliders: T is float or int; the value stays within min..max (and under allowedMax). A press or drag on the
	// slider moves the value to the mouse (newValue); releasing after a drag raises dragEndCallback and onDragEnd.
	public abstract class iGUISlider<T> : iGUIElement where T : struct, System.IComparable<T>
	{
		public T value, min, max;
		// The value a drag points at.
		public T newValue;
		// How far the value may be dragged (the rest of the range shows but is not reachable yet).
		public float allowedMax = float.PositiveInfinity;
		public bool vertical;
		public iGUIAction[] onValueChange, onDragEnd;
		[System.NonSerialized] public iGUIEventCallback valueChangeCallback, dragEndCallback;
		bool dragging;

		public override List<string> getEventNames()
		{
			base.getEventNames();
			eventNames.Add("ValueChange");
			eventNames.Add("DragEnd");
			return eventNames;
		}
		protected override void afterInit() { initActions(onValueChange); initActions(onDragEnd); }

		public void setValue(T v)
		{
			if (v.CompareTo(min) < 0) v = min;
			if (v.CompareTo(max) > 0) v = max;
			if (ToFloat(v) > allowedMax) v = FromFloat(allowedMax);
			if (v.Equals(value)) return;
			value = v;
			executeEvent("ValueChange");
			if (valueChangeCallback != null) valueChangeCallback(this);
			executeActions(onValueChange);
		}

		static float ToFloat(T v) { return System.Convert.ToSingle(v); }
		static T FromFloat(float v) { return (T)System.Convert.ChangeType(typeof(T) == typeof(int) ? (object)(int)v : v, typeof(T)); }

		protected override void customDraw()
		{
			if (e.type == EventType.MouseUp && dragging)
			{
				dragging = false;
				executeEvent("DragEnd");
				if (dragEndCallback != null) dragEndCallback(this);
				executeActions(onDragEnd);
				return;
			}
			if (passive) return;
			var r = getAbsoluteRect();
			var type = e.type;
			float v = vertical ? GUI.VerticalSlider(r, ToFloat(value), ToFloat(min), ToFloat(max)) : GUI.HorizontalSlider(r, ToFloat(value), ToFloat(min), ToFloat(max));
			if (e.type != EventType.Used || (type != EventType.MouseDown && type != EventType.MouseDrag)) return;
			dragging = true;
			newValue = FromFloat(typeof(T) == typeof(int) ? Mathf.Round(v) : v);
			setValue(newValue);
		}
	}
	public class iGUIFloatHorizontalSlider : iGUISlider<float> { public iGUIFloatHorizontalSlider() { max = 1f; } }
	public class iGUIFloatVerticalSlider : iGUISlider<float> { public iGUIFloatVerticalSlider() { max = 1f; vertical = true; } }
	public class iGUIIntHorizontalSlider : iGUISlider<int> { public iGUIIntHorizontalSlider() { max = 10; } }
	public class iGUIIntVerticalSlider : iGUISlider<int> { public iGUIIntVerticalSlider() { max = 10; vertical = true; } }

	// A behaviour attached to an element: the element calls init once and act on its event.
	public class iGUIAction : MonoBehaviour
	{
		// The named event of the element on the same object that runs this action ("Click", "ValueChange", ...).
		public string eventName = "";
		public virtual void init(iGUIElement caller) { }
		public virtual void act(iGUIElement caller) { }
		public void startActRoutine(iGUIElement caller) { act(caller); }
	}

	public static class iGUIUtil
	{
		// Scales a rect / point about a pivot (used to apply the root's dpi scale).
		public static Rect scaleRect(Rect r, Vector2 pivot, float scale)
		{
			return new Rect(pivot.x + (r.x - pivot.x) * scale, pivot.y + (r.y - pivot.y) * scale, r.width * scale, r.height * scale);
		}
		public static Vector2 scalePoint(Vector2 p, Vector2 pivot, float scale) { return pivot + (p - pivot) * scale; }
	}
}

// Named by HotKeyHandler (`using KeyCode = iGUIKeyCode;`), which uses no member of it.
public enum iGUIKeyCode { None }

namespace iGUIEditor { internal static class NamespaceMarker { } }
namespace iGUILayouts { internal static class NamespaceMarker { } }
