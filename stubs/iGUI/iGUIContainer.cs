// Stand-in for the iGUI asset (a Unity GUI library no package serves), written from its callers in 001:
// containers (panel, window, scroll view, custom container) and the root. A container's items are the elements
// on its child objects, sorted by layer then order; it lays them out (free, vertical or horizontal) and passes
// the GUI event down to them. iGUIRoot.OnGUI starts that pass each frame. Nothing draws.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace iGUI
{
	public class iGUIContainer : iGUIElement
	{
		public iGUILayout layout = iGUILayout.Free;
		// Space around each item when the layout stacks them.
		public RectOffset itemsMargin = new RectOffset();
		public bool ignoreDisabledElements;

		public override iGUIElement[] items { get { return fetchItems(false); } }
		public int itemCount { get { return items.Length; } }

		protected iGUIElement[] fetchItems(bool ignoreDisabled)
		{
			var list = new List<iGUIElement>();
			foreach (Transform child in transform)
			{
				var el = child.GetComponent<iGUIElement>();
				if (el != null && (!ignoreDisabled || (el.enabled && el.gameObject.activeSelf))) list.Add(el);
			}
			return list.OrderBy(x => x.layer).ThenBy(x => x.order).ToArray();
		}

		// The rect the items are placed in.
		public Rect contentRect { get { return padding.Remove(rect); } }
		// How this container moves its items (a scroll view scrolls them).
		public virtual Vector2 childOffset() { return Vector2.zero; }

		public void removeElement(iGUIElement element)
		{
			if (element == null) return;
			element.transform.SetParent(null);
			Destroy(element.gameObject);
			refreshRect();
		}
		public void removeAll()
		{
			foreach (var el in items) { el.transform.SetParent(null); Destroy(el.gameObject); }
			refreshRect();
		}

		public override void refreshRect()
		{
			base.refreshRect();
			beforeInitItems();
			initItems();
			afterInitItems();
		}

		protected virtual void beforeInitItems() { }
		// Places the items: each refreshes its rect in this container; a stacking layout then moves them in a row.
		protected virtual void initItems()
		{
			float at = 0f;
			foreach (var el in fetchItems(true))
			{
				el.refreshRect();
				foreach (var other in el.GetComponents<iGUIElement>())
					if (other != el)
						other.refreshRect();	// another element on the item's object (a gallery screen's scroll view) is laid out with it
				if (layout == iGUILayout.Free) continue;
				var r = el.rect;
				if (layout == iGUILayout.Vertical) { at += itemsMargin.top; r.y = contentRect.y + at + el.margin.top; at += r.height + el.margin.vertical + itemsMargin.bottom; }
				else { at += itemsMargin.left; r.x = contentRect.x + at + el.margin.left; at += r.width + el.margin.horizontal + itemsMargin.right; }
				el.rect = r;
				if (el is iGUIContainer)
					((iGUIContainer)el).initItems();	// its items follow it to its place
			}
		}
		protected virtual void afterInitItems() { }

		protected virtual void beforeDrawItems() { customDraw(); }
		protected virtual void afterDrawItems() { }

		public override void draw()
		{
			init();
			e = Event.current;
			beforeDraw();
			beforeDrawItems();
			foreach (var el in fetchItems(true))
			{
				if (e != null && e.type == EventType.Used) break;
				el.draw();
			}
			afterDrawItems();
			afterDraw();
		}
	}

	public class iGUIPanel : iGUIContainer { }

	public class iGUIWindow : iGUIContainer { }

	// Base of the containers that 001 writes itself (ui.common.Area): drawing and events are theirs.
	public class iGUICustomContainer : iGUIContainer { }

	public class iGUIScrollView : iGUIContainer
	{
		public Vector2 scrollPosition;
		// Height of the scrolled area.
		public float areaHeight;
		public bool hideScrollBars, ignoreScrollBars;

		public override Vector2 childOffset() { return -scrollPosition; }
		float maxY { get { return Mathf.Max(0f, areaHeight - rect.height); } }

		public void setAreaHeight(float height) { areaHeight = height; setVerticalScrollPosition(scrollPosition.y); }
		public void setVerticalScrollPosition(float y) { scrollPosition.y = Mathf.Clamp(y, 0f, maxY); }
		public void scrollTo(Vector2 position) { scrollPosition = new Vector2(Mathf.Max(0f, position.x), Mathf.Clamp(position.y, 0f, maxY)); }
		// Scrolls to the position over the given seconds (at once when 0).
		public void scrollTo(Vector2 position, float time)
		{
			StopAllCoroutines();
			if (time <= 0f || !isActiveAndEnabled) { scrollTo(position); return; }
			StartCoroutine(ScrollOverTime(position, time));
		}

		System.Collections.IEnumerator ScrollOverTime(Vector2 to, float time)
		{
			var from = scrollPosition;
			for (float t = 0f; t < time; t += Time.deltaTime)
			{
				scrollTo(Vector2.Lerp(from, to, t / time));
				yield return null;
			}
			scrollTo(to);
		}

		public override void draw()
		{
			e = Event.current;
			if (e != null && e.type == EventType.ScrollWheel && getAbsoluteRect().Contains(e.mousePosition))
			{
				setVerticalScrollPosition(scrollPosition.y + e.delta.y * 20f);
				e.Use();
			}
			// its items take the mouse as GUI.BeginScrollView gives it to them: moved by the scroll (their rects are
			// unscrolled), and out of their reach outside the view (clipped: a row scrolled out of it takes no click)
			var ev = e;
			var mouse = ev == null ? Vector2.zero : ev.mousePosition;
			if (ev != null)
				ev.mousePosition = getAbsoluteRect().Contains(mouse) ? mouse + scrollPosition : new Vector2(-10000f, -10000f);
			try { base.draw(); }
			finally { if (ev != null) ev.mousePosition = mouse; }
		}
	}

	public class iGUIRoot : iGUIContainer
	{
		public static iGUIRoot instance { get; private set; }
		// The element under the mouse in the last event pass, and where the mouse was.
		public static iGUIElement mouseOverElement { get; private set; }
		public static Vector2 mainEventMousePosition { get; private set; }
		public float dpiScale = 1f;
		public float tooltipAppearTime = 1f;
		[NonSerialized] public iGUIEventCallback afterDrawCallback;

		protected virtual void Awake() { instance = this; }
		// The scene's elements are initialized (their actions too) before the first frame, shown or not, and placed: the
		// scene file holds each element's rect, a hidden one's too (the layout events then place the shown ones).
		protected virtual void Start()
		{
			foreach (var el in GetComponentsInChildren<iGUIElement>(true)) el.init();
			base.refreshRect();
			Place(this);
		}

		// Refreshes the rects of a container's items (each element on an item's object), hidden ones too, and of theirs.
		static void Place(iGUIContainer container)
		{
			foreach (var item in container.items)
				foreach (var el in item.GetComponents<iGUIElement>())
				{
					el.refreshRect();
					if (el is iGUIContainer)
						Place((iGUIContainer)el);
				}
		}
		protected virtual void OnDestroy() { if (instance == this) instance = null; }
		/// <summary>Lays the whole GUI out again (after the screen's resolution changed).</summary>
		public void refresh() { refreshRect(); }

		void OnGUI()
		{
			var ev = Event.current;
			if (ev == null) return;
			mainEventMousePosition = ev.mousePosition;
			if (ev.type == EventType.Layout) refreshRect();
			mouseOverElement = Hit(this, ev.mousePosition);
			draw();
			if (afterDrawCallback != null) afterDrawCallback(this);
		}

		// The topmost enabled element under a point. A holder that ignores the mouse is not hit itself, but its elements are.
		static iGUIElement Hit(iGUIContainer c, Vector2 p)
		{
			foreach (var el in c.items.Reverse())
			{
				if (!el.enabled || !el.gameObject.activeInHierarchy || !el.getAbsoluteRect().Contains(p)) continue;
				var inner = el is iGUIContainer ? Hit((iGUIContainer)el, p) : null;
				if (inner != null || !el.ignoreMouseOver) return inner ?? el;
			}
			return null;
		}
	}
}
