// Stand-in for the iGUI asset (a Unity GUI library no package serves), written from its callers in 001:
// the base element. An element is a MonoBehaviour; it keeps its properties (label, style, colours, position and
// size, margin, order, layer, opacity, enabled) and raises the callbacks the code registers when the host
// triggers them (through events that iGUIRoot.OnGUI passes down the tree, or by calling them). Nothing draws.
// Position and size follow the callers' rule: a width or height (or x, y) between -1 and 1 is a fraction of the
// container's content rect, anything else is pixels (setWidth(coeff) ... setWidth(30f)).
using System.Collections.Generic;
using UnityEngine;

namespace iGUI
{
	public delegate void iGUIEventCallback(iGUIElement caller);

	public enum iGUILayout { Free, Vertical, Horizontal }

	public class iGUIElement : MonoBehaviour
	{
		public Rect positionAndSize = new Rect(0f, 0f, 1f, 1f);
		public Rect rect;
		public Rect baseRect;
		// The rect the element is placed in: its container's content rect, or the screen.
		public Rect containerRect { get { return container != null ? container.contentRect : new Rect(0f, 0f, Screen.width, Screen.height); } }
		public Rect scaledRect;
		public Vector2 scaledCenter;
		// The rect's centre, kept with the rect.
		protected Vector2 m_center;
		// How much the element is drawn enlarged about its centre (its rect stays).
		public Vector2 scale = Vector2.one;
		public float rotation;
		public bool isRectStatic = true;
		public GUIContent label = new GUIContent();
		public GUIStyle style = new GUIStyle();
		public Color backgroundColor = Color.white;
		public Color labelColor = Color.white;
		public Color color = Color.white;
		public float opacity = 1f;
		public int order;
		public int layer;
		public bool passive;
		public bool ignoreMouseOver;
		public RectOffset margin = new RectOffset();
		public RectOffset padding = new RectOffset();
		public string tooltip = "";
		// The child elements (containers list theirs; a plain element has none).
		public virtual iGUIElement[] items { get { return new iGUIElement[0]; } }

		// The nearest container and the root above this element in the transform hierarchy.
		public iGUIContainer container { get { return Above<iGUIContainer>(transform.parent); } }
		public iGUIRoot root { get { return this is iGUIRoot ? (iGUIRoot)this : Above<iGUIRoot>(transform.parent); } }
		static T Above<T>(Transform t) where T : Component
		{
			for (; t != null; t = t.parent) { var c = t.GetComponent<T>(); if (c != null) return c; }
			return null;
		}
		[System.NonSerialized] public iGUIEventCallback enableCallback, disableCallback, mouseOverCallback, mouseOutCallback;
		[System.NonSerialized] protected List<string> eventNames = new List<string>();
		// The event being passed down during iGUIRoot.OnGUI.
		[System.NonSerialized] protected Event e;
		bool initialized;

		public virtual void setEnabled(bool value)
		{
			if (enabled == value) return;
			enabled = value;
			if (value) { executeEvent("Enable"); if (enableCallback != null) enableCallback(this); }
			else { executeEvent("Disable"); if (disableCallback != null) disableCallback(this); }
		}

		public void setPositionAndSize(Rect value) { positionAndSize = value; refreshRect(); }
		public void setPosition(Vector2 position) { positionAndSize.x = position.x; positionAndSize.y = position.y; refreshRect(); }
		// Moves without the refresh the moving setters do (the caller refreshes later).
		public void setPositionSilent(Vector2 position) { positionAndSize.x = position.x; positionAndSize.y = position.y; }
		public void updatePosition(Vector2 position) { setPosition(position); }
		public void updatePositionDiff(Vector2 diff) { updatePositionDiff(diff, true); }
		public void updatePositionDiff(Vector2 diff, bool refresh)
		{
			positionAndSize.x += diff.x; positionAndSize.y += diff.y;
			if (refresh) refreshRect();
		}
		public void setX(float x) { positionAndSize.x = x; refreshRect(); }
		public void setY(float y) { positionAndSize.y = y; refreshRect(); }
		public void setWidth(float width) { positionAndSize.width = width; refreshRect(); }
		public void setHeight(float height) { positionAndSize.height = height; refreshRect(); }
		public void setMargin(RectOffset value) { margin = value; refreshRect(); }
		public void setScale(float value) { scale = new Vector2(value, value); }
		public void setScale(Vector2 value) { scale = value; }
		/// <summary>Moves the scale to the value over the time (seconds), frame by frame.</summary>
		public void scaleTo(Vector2 value, float time) { StartCoroutine(ScaleTo(value, time)); }
		System.Collections.IEnumerator ScaleTo(Vector2 value, float time)
		{
			var from = scale;
			for (float t = 0; t < time; t += Time.deltaTime)
			{
				scale = Vector2.Lerp(from, value, t / time);
				yield return null;
			}
			scale = value;
		}
		public void setOpacity(float value) { opacity = value; }
		public void setLayer(int value) { layer = value; }
		public void setOrder(int value) { order = value; }
		public void setBackgroundColor(Color value) { backgroundColor = value; }

		// The rect in the container's space, from positionAndSize and margin.
		protected Rect generateRect(Rect inRect, Rect pos)
		{
			float w = Resolve(pos.width, inRect.width), h = Resolve(pos.height, inRect.height);
			float x = Mathf.Abs(pos.x) <= 1f ? pos.x * (inRect.width - w) : pos.x;
			float y = Mathf.Abs(pos.y) <= 1f ? pos.y * (inRect.height - h) : pos.y;
			return new Rect(inRect.x + x + margin.left, inRect.y + y + margin.top, w - margin.horizontal, h - margin.vertical);
		}
		static float Resolve(float v, float whole) { return Mathf.Abs(v) <= 1f ? v * whole : v; }

		protected static Vector2 getRectCenter(Rect r) { return r.center; }

		// How far the element's containers (scroll views) move it from where its rect says.
		protected Vector2 getXYDiff(bool self)
		{
			var d = Vector2.zero;
			for (var c = container; c != null; c = c.container)
				d += c.childOffset();
			return d;
		}

		public virtual void refreshRect()
		{
			baseRect = generateRect(containerRect, positionAndSize);
			rect = baseRect;
			scaledRect = rect;
			scaledCenter = m_center = rect.center;
		}

		// The rect on screen: rect moved by the scroll of the containers.
		public Rect getAbsoluteRect()
		{
			var r = rect;
			r.position += getXYDiff(false);
			return r;
		}

		public bool isMouseOver
		{
			get
			{
				var m = Input.mousePosition;
				return enabled && !ignoreMouseOver && getAbsoluteRect().Contains(new Vector2(m.x, Screen.height - m.y));
			}
		}

		public GUIStyle getCopyStyle(string name) { return new GUIStyle((GUIStyle)name); }

		public virtual void onCreate() { }
		protected virtual void afterInit() { }
		public virtual List<string> getEventNames()
		{
			eventNames = new List<string> { "Enable", "Disable", "MouseOver", "MouseOut" };
			return eventNames;
		}

		public void initActions(iGUIAction[] actions)
		{
			if (actions == null) return;
			foreach (var a in actions) if (a != null) a.init(this);
		}
		public void executeActions(iGUIAction[] actions)
		{
			if (actions == null) return;
			foreach (var a in actions) if (a != null && a.enabled) a.act(this);
		}
		// Named events: the actions on this object whose eventName is the one raised.
		public void executeEvent(string name)
		{
			foreach (var a in GetComponents<iGUIAction>())
				if (a.eventName == name && a.enabled) a.act(this);
		}
		public void triggerEvent(string name) { executeEvent(name); }

		protected internal void init()
		{
			if (initialized) return;
			initialized = true;
			getEventNames();
			afterInit();
		}

		// Called by the container once a frame while iGUIRoot.OnGUI passes an event down.
		public virtual void draw()
		{
			init();
			e = Event.current;
			if (e == null) return;
			bool over = isMouseOver;
			if (over != wasOver)
			{
				wasOver = over;
				if (over) { executeEvent("MouseOver"); if (mouseOverCallback != null) mouseOverCallback(this); }
				else { executeEvent("MouseOut"); if (mouseOutCallback != null) mouseOutCallback(this); }
			}
			beforeDraw();
			customDraw();
			afterDraw();
		}
		bool wasOver;

		protected virtual void beforeDraw() { }
		protected virtual void customDraw() { }
		protected virtual void afterDraw() { }
	}
}
