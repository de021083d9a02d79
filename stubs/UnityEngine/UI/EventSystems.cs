// Stand-in for the Unity engine (a host these machines lack): UnityEngine.EventSystems — the selected object,
// pointer data and the handler interfaces; ExecuteEvents calls the handlers on a game object.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
	public abstract class UIBehaviour : MonoBehaviour
	{
		protected virtual void Awake() { }
		protected virtual void OnEnable() { }
		protected virtual void Start() { }
		protected virtual void OnDisable() { }
		protected virtual void OnDestroy() { }
		public virtual bool IsActive() { return isActiveAndEnabled; }
		public bool IsDestroyed() { return this == null; }
		protected virtual void OnRectTransformDimensionsChange() { }
		protected virtual void OnTransformParentChanged() { }
	}

	public class EventSystem : UIBehaviour
	{
		static readonly List<EventSystem> systems = new List<EventSystem>();
		GameObject m_selected;
		public static EventSystem current { get { return systems.LastOrDefault(s => s != null && s.isActiveAndEnabled); } set { if (value != null) { systems.Remove(value); systems.Add(value); } } }
		// The viewer's own text controls tell the UI through this whether one of them has the keyboard.
		public static event Func<bool> IsExternalInputFieldFocusedCallback;
		public static bool IsExternalInputFieldFocused { get { var cb = IsExternalInputFieldFocusedCallback; return cb != null && cb.GetInvocationList().Cast<Func<bool>>().Any(f => f()); } }
		public GameObject currentSelectedGameObject { get { return m_selected; } }
		public GameObject firstSelectedGameObject { get; set; }
		public bool sendNavigationEvents { get; set; } = true;
		public int pixelDragThreshold { get; set; } = 10;
		public bool alreadySelecting { get; private set; }
		/// <summary>
		/// Always true here; Unity reports whether the application has focus.
		/// </summary>
		public bool isFocused { get { return true; } }
		protected override void OnEnable() { systems.Remove(this); systems.Add(this); }
		protected override void OnDisable() { systems.Remove(this); }
		public void SetSelectedGameObject(GameObject selected) { SetSelectedGameObject(selected, new BaseEventData(this)); }
		public void SetSelectedGameObject(GameObject selected, BaseEventData data)
		{
			// A nested call while a selection is running returns silently, where Unity also logs
			// an error.
			if (alreadySelecting || selected == m_selected) return;
			alreadySelecting = true;
			try
			{
				ExecuteEvents.Execute<IDeselectHandler>(m_selected, data, (h, d) => h.OnDeselect(d));
				m_selected = selected;
				ExecuteEvents.Execute<ISelectHandler>(m_selected, data, (h, d) => h.OnSelect(d));
			}
			finally { alreadySelecting = false; }
		}
		/// <summary>
		/// Only UI Graphics under the mouse count, with no input module or physics raycasters as in
		/// Unity; the overload below ignores pointerId.
		/// </summary>
		public bool IsPointerOverGameObject() { return Raycast(Input.mousePosition) != null; }
		public bool IsPointerOverGameObject(int pointerId) { return IsPointerOverGameObject(); }
		/// <summary>
		/// The list gets at most the single topmost hit with distance and depth left at zero, where
		/// Unity lists every raycaster's hits in sorted order.
		/// </summary>
		public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
		{
			raycastResults.Clear();
			var top = Raycast(eventData.position);
			if (top != null) raycastResults.Add(new RaycastResult { gameObject = top, screenPosition = eventData.position });
		}

		// The mouse as the host sets it (Input) reaches the UI: enter/exit as the pointer moves, down/up/click on
		// button 0, scroll; the object under it is the topmost raycast target of the canvases.
		GameObject m_hover, m_pressed; Vector2 m_lastPosition;
		/// <summary>
		/// Unity's EventSystem hands this work to an input module; here the mouse is handled
		/// directly, left button only, with no drag, drop, submit, cancel or move events and
		/// clickCount left at zero.
		/// </summary>
		protected virtual void Update()
		{
			if (current != this) return;
			Vector2 pos = Input.mousePosition; var hit = Raycast(pos);
			var data = new PointerEventData(this) { position = pos, delta = pos - m_lastPosition, button = PointerEventData.InputButton.Left, pointerEnter = hit, scrollDelta = Input.mouseScrollDelta };
			m_lastPosition = pos;
			if (hit != m_hover)
			{
				ExecuteEvents.ExecuteHierarchy(m_hover, data, ExecuteEvents.pointerExitHandler);
				ExecuteEvents.ExecuteHierarchy(hit, data, ExecuteEvents.pointerEnterHandler);
				m_hover = hit;
			}
			if (Input.GetMouseButtonDown(0))
			{
				data.pressPosition = pos;
				m_pressed = ExecuteEvents.ExecuteHierarchy(hit, data, ExecuteEvents.pointerDownHandler) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
				if (m_pressed == null) SetSelectedGameObject(null, data);
			}
			if (Input.GetMouseButtonUp(0) && m_pressed != null)
			{
				data.pointerPress = m_pressed;
				ExecuteEvents.Execute(m_pressed, data, ExecuteEvents.pointerUpHandler);
				var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
				if (click != null && click == ExecuteEvents.GetEventHandler<IPointerClickHandler>(m_pressed)) ExecuteEvents.Execute(click, data, ExecuteEvents.pointerClickHandler);
				m_pressed = null;
			}
			if (data.scrollDelta.sqrMagnitude > 0f) ExecuteEvents.ExecuteHierarchy<IScrollHandler>(hit, data, (h, d) => h.OnScroll((PointerEventData)d));
		}

		// The topmost active raycast target of shown canvases whose rect holds the screen point: later canvases (by sorting order) and
		// later objects in the hierarchy lie on top; a CanvasGroup that does not block raycasts hides its objects.
		internal static GameObject Raycast(Vector2 screen)
		{
			GameObject best = null; var bestKey = new List<int>();
			foreach (var g in Object.FindObjectsOfType<UI.Graphic>())
			{
				if (!g.raycastTarget || !g.isActiveAndEnabled || g.rectTransform == null || g.GetComponentsInParent<Canvas>().Any(c => !c.enabled)) continue;	// a hidden canvas takes no pointer
				var canvas = g.canvas; if (canvas == null || !Holds(g.rectTransform, canvas.rootCanvas, screen) || !Blocks(g.transform)) continue;
				var key = new List<int> { canvas.rootCanvas.sortingOrder };
				for (var t = g.transform; t != null; t = t.parent) key.Insert(1, t.GetSiblingIndex());
				if (best == null || Compare(key, bestKey) > 0) { best = g.gameObject; bestKey = key; }
			}
			return best;
		}
		static bool Holds(RectTransform rt, Canvas root, Vector2 screen)
		{
			var corners = new Vector3[4]; rt.GetWorldCorners(corners);
			Camera cam = root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera ?? Camera.main;
			Func<Vector3, Vector2> toScreen = w => cam != null ? (Vector2)cam.WorldToScreenPoint(w) : (Vector2)root.transform.InverseTransformPoint(w) + new Vector2(Screen.width / 2f, Screen.height / 2f);
			Vector2 a = toScreen(corners[0]), b = toScreen(corners[2]);
			return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y)).Contains(screen);
		}
		static bool Blocks(Transform t)
		{
			for (; t != null; t = t.parent) { var g = t.GetComponent<CanvasGroup>(); if (g != null && g.enabled) { if (!g.blocksRaycasts) return false; if (g.ignoreParentGroups) break; } }
			return true;
		}
		static int Compare(List<int> a, List<int> b)
		{
			for (int i = 0; i < Math.Min(a.Count, b.Count); i++) if (a[i] != b[i]) return a[i].CompareTo(b[i]);
			return a.Count.CompareTo(b.Count);
		}
	}

	public class BaseEventData
	{
		readonly EventSystem m_system;
		public BaseEventData(EventSystem eventSystem) { m_system = eventSystem; }
		public bool used { get; private set; }
		public void Use() { used = true; }
		public void Reset() { used = false; }
		public GameObject selectedObject { get { return m_system != null ? m_system.currentSelectedGameObject : null; } set { if (m_system != null) m_system.SetSelectedGameObject(value, this); } }
	}
	public struct RaycastResult
	{
		public GameObject gameObject { get; set; }
		public float distance { get; set; }
		public int depth { get; set; }
		public Vector2 screenPosition { get; set; }
		public Vector3 worldPosition { get; set; }
		public bool isValid { get { return gameObject != null; } }
	}
	public class PointerEventData : BaseEventData
	{
		public enum InputButton { Left, Right, Middle }
		public enum FramePressState { Pressed, Released, PressedAndReleased, NotChanged }
		public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
		public int pointerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 delta { get; set; }
		public Vector2 pressPosition { get; set; }
		public Vector2 scrollDelta { get; set; }
		public int clickCount { get; set; }
		public float clickTime { get; set; }
		public bool dragging { get; set; }
		public bool eligibleForClick { get; set; }
		public bool useDragThreshold { get; set; } = true;
		public InputButton button { get; set; }
		public GameObject pointerEnter { get; set; }
		public GameObject pointerPress { get; set; }
		public GameObject rawPointerPress { get; set; }
		public GameObject pointerDrag { get; set; }
		public GameObject lastPress { get; set; }
		public Camera enterEventCamera { get; set; }
		public Camera pressEventCamera { get; set; }
		public RaycastResult pointerCurrentRaycast { get; set; }
		public RaycastResult pointerPressRaycast { get; set; }
		public List<GameObject> hovered { get; } = new List<GameObject>();
		public bool IsPointerMoving() { return delta.sqrMagnitude > 0f; }
		public bool IsScrolling() { return scrollDelta.sqrMagnitude > 0f; }
	}
	public class AxisEventData : BaseEventData
	{
		public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
		public Vector2 moveVector { get; set; }
		public MoveDirection moveDir { get; set; }
	}
	public enum MoveDirection { Left, Up, Right, Down, None }

	public interface IEventSystemHandler { }
	public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
	public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
	public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
	public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
	public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
	public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
	public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
	public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
	public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
	public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
	public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
	public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
	public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

	public static class ExecuteEvents
	{
		public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
		// Calls the handler on every active, enabled component of the object that implements T.
		public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
		{
			if (target == null || !target.activeInHierarchy) return false;
			var handlers = target.GetComponents<Component>().OfType<T>().Where(h => !(h is Behaviour) || ((Behaviour)(object)h).isActiveAndEnabled).ToList();
			foreach (var h in handlers) { try { functor(h, eventData); } catch (Exception e) { Debug.LogException(e); } }
			return handlers.Count > 0;
		}
		public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
		{
			for (var t = root != null ? root.transform : null; t != null; t = t.parent) if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
			return null;
		}
		public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
		{
			for (var t = root != null ? root.transform : null; t != null; t = t.parent) if (t.GetComponents<Component>().OfType<T>().Any()) return t.gameObject;
			return null;
		}
		public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler { return go != null && go.GetComponents<Component>().OfType<T>().Any(); }
		public static EventFunction<IPointerClickHandler> pointerClickHandler { get { return (h, d) => h.OnPointerClick((PointerEventData)d); } }
		public static EventFunction<IPointerDownHandler> pointerDownHandler { get { return (h, d) => h.OnPointerDown((PointerEventData)d); } }
		public static EventFunction<IPointerUpHandler> pointerUpHandler { get { return (h, d) => h.OnPointerUp((PointerEventData)d); } }
		public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get { return (h, d) => h.OnPointerEnter((PointerEventData)d); } }
		public static EventFunction<IPointerExitHandler> pointerExitHandler { get { return (h, d) => h.OnPointerExit((PointerEventData)d); } }
		public static EventFunction<ISubmitHandler> submitHandler { get { return (h, d) => h.OnSubmit(d); } }
	}

	/// <summary>
	/// Only the five pointer handlers are implemented, so entries of any other EventTriggerType
	/// never fire, unlike Unity's EventTrigger, which answers every listed event type.
	/// </summary>
	public class EventTrigger : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
	{
		[Serializable] public class TriggerEvent : Events.UnityEvent<BaseEventData> { }
		[Serializable] public class Entry { public EventTriggerType eventID = EventTriggerType.PointerClick; public TriggerEvent callback = new TriggerEvent(); }
		public List<Entry> triggers { get; set; } = new List<Entry>();
		void Run(EventTriggerType id, BaseEventData d) { foreach (var e in triggers.ToArray()) if (e.eventID == id) e.callback.Invoke(d); }
		public virtual void OnPointerClick(PointerEventData d) { Run(EventTriggerType.PointerClick, d); }
		public virtual void OnPointerDown(PointerEventData d) { Run(EventTriggerType.PointerDown, d); }
		public virtual void OnPointerUp(PointerEventData d) { Run(EventTriggerType.PointerUp, d); }
		public virtual void OnPointerEnter(PointerEventData d) { Run(EventTriggerType.PointerEnter, d); }
		public virtual void OnPointerExit(PointerEventData d) { Run(EventTriggerType.PointerExit, d); }
	}
	public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop, Scroll, UpdateSelected, Select, Deselect, Move, InitializePotentialDrag, BeginDrag, EndDrag, Submit, Cancel }
}
