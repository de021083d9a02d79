/*
 * Provides a clickable, keyboard-aware iGUI container that turns raw IMGUI events into click,
 * double-click, external-click and hot-key callbacks. On each draw, customDraw filters the input
 * and EventDispatcher looks at the event as seen by this control's id. Qualifying events are not
 * handled on the spot but copied and queued to LayoutManager or HotkeysController. Handling
 * finishes in ProcessEvent (HotKeyWrapper.Invoke calls it for hot keys), which sets the
 * FocusManager hot control and fires the callbacks through ProcessClick or ProcessKeyDown. Passive
 * and Blocked together decide Active, and a change is pushed down to child Areas through
 * changeAccessibilityCallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using iGUI;
using aux;

namespace ui.common
{
    [ExecuteInEditMode]
    public class Area : iGUICustomContainer
    {
        /// <summary>
        /// Adapts an Area to IHotKeyAction so HotkeysController can queue it: the Area's layer is
        /// exposed as Priority, and invoking the wrapper routes the event back into ProcessEvent.
        /// </summary>
        private class HotKeyWrapper : IHotKeyAction
        {
            private readonly Area holder;

            public HotKeyWrapper(Area holder)
            {
                this.holder = holder;
            }

            public int Priority { get { return holder.layer; } }

            public void Invoke(EventWrapper e)
            {
                holder.ProcessEvent(e);
            }

            public override string ToString()
            {
                return string.Format("name: {0}, priority: {1}", holder.FullName, Priority);
            }
        }

        public event Action<int, int> IdChanged;

        [HideInInspector]
        public event Action clickCallback;
        [HideInInspector]
        public event Action<EventWrapper> clickCallbackWithDetails;
        [HideInInspector]
        public event Action doubleClickCallback;

        [HideInInspector]
        public event Action OnExternalClick;
        [HideInInspector]
        public event Action<bool> changeAccessibilityCallback;
        [HideInInspector]
        public event Action onHot;
        [HideInInspector]
        public event Action onMouseUp;

        public event Action OnRectWillRefresh;
        public event Action OnRectDidRefresh;

        /// <summary>
        /// Holds -1 until Awake asks for a control id; the Id setter raises IdChanged only for
        /// positive ids.
        /// </summary>
        private int _id = -1;

        /// <summary>
        /// This seed is passed to GUIUtility.GetControlID, and Awake sets it from the hash of a new
        /// Guid.
        /// </summary>
        protected int hint;
        /// <summary>
        /// This is the longest gap in seconds between two clicks that still counts as a double
        /// click: clicks at 10.00 s and 10.25 s are 0.25 apart, which is under 0.3, so the second
        /// one fires doubleClickCallback.
        /// </summary>
        private const float clickBetweenTime = 0.3f;

        private string _fullName;

        /// <summary>
        /// Both values are recorded on mouse-down and checked on mouse-up. If the element's
        /// position has changed, or the press point lies outside the rect, no click is produced.
        /// </summary>
        private Vector2 elementPositionOnMouseDown = Vector2.zero;
        private Vector2 downEventMousePosition = Vector2.zero;
        /// <summary>
        /// This flag is static and shared by every Area. Once any Area has handled a click on
        /// mouse-down, no Area queues a click for the mouse-up that follows.
        /// </summary>
        private static bool WasLastMouseDownEventProcessed = false;

        [SerializeField]
        public KeyCode hotKey = KeyCode.None;

        /// <summary>
        /// Alternatively hot key
        /// Used in case when there are two different system
        /// buttons for the same action
        /// Example: Backspace, delete-Delete
        /// </summary>
        [SerializeField]
        private KeyCode alternativelyHotKey = KeyCode.None;

        [SerializeField]
        private EventModifiers[] modifierKeys = null;

        /// <summary>
        /// close line to former alternatively hot key
        /// </summary>
        [SerializeField]
        private EventModifiers[] alternativelyModifierKeys = null;

        [SerializeField]
        private bool _passive;
        private bool _blocked;

        [SerializeField]
        private bool clipChildren;

        [SerializeField]
        private bool isModal = default(bool);

        private float lastClickTime;


        virtual protected int GenerateId()
        {
            // Areas with no click handler that are not modal get a passive control id, which
            // keyboard focus skips; all others get a native id. This runs only from Awake, so
            // handlers added later do not change the focus type.
            FocusType focusType = !IsClicksHandlerPresent && !isModal ? FocusType.Passive : FocusType.Native;
            return GUIUtility.GetControlID(hint, focusType);
        }

        virtual public int Id
        {
            get
            {
                return _id;
            }
            protected set
            {
                if (_id == value)
                {
                    return;
                }
                int currentId = _id;
                _id = value;
                // Ids of zero or less are still stored but do not raise IdChanged.
                if (_id <= 0)
                {
                    return;
                }
                if (IdChanged != null)
                {
                    IdChanged(currentId, value);
                }
            }
        }

        [SerializeField]
        private bool ProccessCkickOnMouseDown;

        public string FullName
        {
            get
            {
                // The name is computed once and cached; an empty result is computed again on the
                // next call.
                if (string.IsNullOrEmpty(_fullName))
                {
                    _fullName = iGUIHelper.FullName(this);
                }
                return _fullName;
            }
        }

        public bool Visible { get { return iGUIHelper.IsVisible(this); } }

        public bool IsHotControl
        {
            get
            {
                return Singleton<FocusManager>.Instance.HotControl == Id;
            }
        }

        private void customDraw()
        {

            // While UIHelper.IgnoreInput is set, every input event is consumed so that no control
            // reacts, but Repaint and Layout pass through so drawing continues.
            if (UIHelper.IgnoreInput && e.type != EventType.Used && e.type != EventType.Repaint &&
                e.type != EventType.Layout)
            {
                e.Use();
            }

            if (!Visible)
            {
                return;
            }
            // GetTypeForControl gives this control's own view of the event, which can be Ignore
            // while another control holds the mouse; the Ignore case in EventDispatcher depends on
            // that. An inactive Area goes no further except for repaint, and EventDispatcher does
            // nothing with repaint.
            EventType eventTypeForControl = e.GetTypeForControl(Id);
            if (!Active && eventTypeForControl != EventType.repaint)
            {
                return;
            }
            EventDispatcher(eventTypeForControl);
        }

        protected virtual void Awake()
        {
            // Whenever this Area's Active changes, every direct child Area is set Blocked for as
            // long as its parent is inactive. Each child's own callback then passes the change
            // further down the tree. The lambda always returns true, so All visits every item.
            Func<iGUIElement, bool> modify = (element) =>
            {
                Area element_area = element as Area;
                if (element_area == null)
                {
                    return true;
                }
                element_area.Blocked = !Active;
                return true;
            };
            changeAccessibilityCallback += (bool active) => { items.All(modify); };

            hint = Guid.NewGuid().GetHashCode();
            Id = GenerateId();
        }

        protected virtual void Start()
        {

        }

        protected virtual void OnDestroy()
        {

        }

        /// <summary>
        /// Builds a display string from the keys. For example, hotKey S, alternative Delete,
        /// modifierKeys {Control} and alternative {Shift} give "S Delete+Control+Shift". It expects
        /// both modifier arrays to be assigned.
        /// </summary>
        public string GetHotKeys()
        {
            string keys = string.Empty;
            if (hotKey != KeyCode.None)
            {
                keys += hotKey;
            }
            if (alternativelyHotKey != KeyCode.None)
            {
                keys += " " + alternativelyHotKey;
            }
            foreach (EventModifiers item in modifierKeys)
            {
                keys += "+" + item;
            }
            foreach (EventModifiers item in alternativelyModifierKeys)
            {
                keys += "+" + item;
            }

            return keys;
        }

        /// <summary>
        /// Decides whether the pressed modifiers match either configured key. FunctionKey, which
        /// Unity adds for arrow and function keys, is removed from the live modifiers. Command is
        /// removed from both configured sets before the comparison.
        /// </summary>
        private bool ModifierActive(EventModifiers activeModifiers, KeyCode keyCode)
        {
            if (activeModifiers.Has(EventModifiers.FunctionKey))
            {
                activeModifiers = activeModifiers.Remove(EventModifiers.FunctionKey);
            }

            EventModifiers[] modifiers = modifierKeys;
            EventModifiers[] keyModifiers = alternativelyModifierKeys;

            // An empty array is replaced by a one-element array holding the default value, so
            // GenerateKeyFromList never indexes an empty array and the combined set becomes None.
            if (modifierKeys.Count() == 0)
            {
                modifiers = new EventModifiers[1];
            }

            if (alternativelyModifierKeys.Count() == 0)
            {
                keyModifiers = new EventModifiers[1];
            }

            EventModifiers hotKeyModifiers = GenerateKeyFromList(modifiers);
            EventModifiers hotKeyAlternativelyModifiers = GenerateKeyFromList(keyModifiers);

            if (hotKeyModifiers.Has(EventModifiers.Command))
            {
                hotKeyModifiers = hotKeyModifiers.Remove(EventModifiers.Command);
            }

            if (hotKeyAlternativelyModifiers.Has(EventModifiers.Command))
            {
                hotKeyAlternativelyModifiers = hotKeyAlternativelyModifiers.Remove(EventModifiers.Command);
            }

            // The primary modifier set is paired only with hotKey, and the alternative set only
            // with alternativelyHotKey.
            return (hotKeyModifiers.Is(activeModifiers) && hotKey == e.keyCode) ||
                   (hotKeyAlternativelyModifiers.Is(activeModifiers) && alternativelyHotKey == e.keyCode);
        }

        /// <summary>
        /// ORs all entries together, so {Control, Shift} gives Control | Shift. It needs at least
        /// one entry, which ModifierActive guarantees.
        /// </summary>
        private EventModifiers GenerateKeyFromList(EventModifiers[] mods)
        {
            EventModifiers current = new EventModifiers();
            current = mods[0];

            if (mods.Count() > 1)
            {
                for (int i = 1; i < mods.Count(); i++)
                {
                    EventModifiers mod = mods[i];
                    current = (current | mod);
                }
            }

            return current;
        }

        /// <summary>
        /// This decides whether mouse clicks and hot keys are queued at all; onHot and onMouseUp
        /// subscribers do not count.
        /// </summary>
        protected bool IsClicksHandlerPresent
        {
            get
            {
                return clickCallback != null || doubleClickCallback != null || clickCallbackWithDetails != null;
            }
        }

        /// <summary>
        /// After deactivation Element not able to call itself events.
        /// </summary>
        virtual public bool Passive
        {
            get
            {
                return _passive;
            }
            set
            {
                if (_passive == value)
                {
                    return;
                }
                _passive = value;
                // The callback fires whenever the new Active equals !value. That is always the
                // case while Blocked is false; while Blocked is true it happens only when Passive
                // becomes true, with Active reported as false.
                if (Active == !value && changeAccessibilityCallback != null)
                {
                    changeAccessibilityCallback(Active);
                }
            }
        }
        /// <summary>
        /// All element which blocked flagged as true , not able to  call itself events.
        /// </summary>
        virtual public bool Blocked
        {
            // The getter is private, so outside code can set Blocked but can only observe it
            // through Active.
            private get
            {
                return _blocked;
            }
            set
            {
                if (_blocked == value)
                {
                    return;
                }
                _blocked = value;
                if (Active == !value && changeAccessibilityCallback != null)
                {
                    changeAccessibilityCallback(Active);
                }
            }
        }
        /// <summary>
        /// When Blocked = false and Passive = false means that Area can call its events.
        /// </summary>
        virtual public bool Active
        {
            get
            {
                return !Passive && !Blocked;
            }
        }

        protected override void beforeDrawItems()
        {
            // The clipping group opened here is closed in afterDrawItems, so the two must stay
            // paired for the GUI group stack to balance.
            if (clipChildren)
            {
                GUI.BeginGroup(rect);
            }
            customDraw();
        }

        protected override void afterDrawItems()
        {
            if (clipChildren)
            {
                GUI.EndGroup();
            }
        }

        /// <summary>
        /// Sizes this Area, lays out its children, and then sizes itself again between
        /// OnRectWillRefresh and OnRectDidRefresh. Subscribers can therefore change the layout
        /// after the children are initialised and see the change applied.
        /// </summary>
        public override void refreshRect()
        {
            refreshRectSelf();
            fetchItems(ignoreDisabledElements);
            beforeInitItems();
            initItems();
            afterInit();
            afterInitItems();
            if (OnRectWillRefresh != null)
            {
                OnRectWillRefresh();
            }
            refreshRectSelf();
            if (OnRectDidRefresh != null)
            {
                OnRectDidRefresh();
            }
        }

        public void refreshRectSelf()
        {

            rect = generateRect(containerRect, positionAndSize);

            m_center = getRectCenter(rect);

            // Falls back to a scale of 1 without a root; the non-static branch below reads root
            // directly, so it needs root to be set.
            float dpi = root != null ? root.dpiScale : 1f;

            scaledRect = iGUIUtil.scaleRect(rect, Vector2.zero, dpi);
            scaledCenter = iGUIUtil.scalePoint(m_center, Vector2.zero, dpi);

            if (!isRectStatic)
            {
                // xyDiff is scaled by dpi and then divided by root.dpiScale, which is the same
                // value here. The root rect is therefore shifted by minus the unscaled offset
                // before it serves as the pivot for the scaled centre.
                Vector2 xyDiff = iGUIUtil.scalePoint(getXYDiff(false), Vector2.zero, dpi);
                Rect rt = root.containerRect;
                rt.x = -xyDiff.x / root.dpiScale;
                rt.y = -xyDiff.y / root.dpiScale;
                scaledCenter = iGUIUtil.scalePoint(m_center, getRectCenter(rt), dpi);
            }
        }

        /// <summary>
        /// The Fire methods raise the same callbacks a real click would, with no Active check and
        /// no double-click timing.
        /// </summary>
        public void FireOnClick()
        {
            if (clickCallback != null)
            {
                clickCallback();
            }
        }

        public void FireOnClickWithDetails(EventWrapper e)
        {
            if (clickCallbackWithDetails != null)
            {
                clickCallbackWithDetails(e);
            }
        }

        public void FireOnDoubleClick()
        {
            if (doubleClickCallback != null)
            {
                doubleClickCallback();
            }
        }

        protected void FireOnExternalClick()
        {
            if (OnExternalClick != null)
            {
                OnExternalClick();
            }
        }

        /// <summary>
        /// Only filters; it does not handle. Accepted events are copied into an EventWrapper and
        /// queued, and the callbacks fire later, when the queued copy reaches ProcessEvent.
        /// </summary>
        protected virtual void EventDispatcher(EventType eventTypeForControl)
        {
            Vector2 mousePoint = e.mousePosition;

            bool cursorOnElement = rect.Contains(mousePoint);
            switch (eventTypeForControl)
            {
                case EventType.keyDown:
                    {
                        if (e.keyCode == KeyCode.None || !IsClicksHandlerPresent)
                        {
                            break;
                        }
                        // Besides Active and a matching key, a hot key is refused while an input
                        // field is focused, so typing into a text field does not trigger Areas.
                        if (!Active || (hotKey != e.keyCode && alternativelyHotKey != e.keyCode) ||
                            UIHelper.IsSomeInputFieldFocused || !ModifierActive(e.modifiers, e.keyCode))
                        {
                            break;
                        }

                        HotkeysController.Instance.QueueAction(new HotKeyWrapper(this), new EventWrapper(Event.current));

                        break;
                    }


                case EventType.mouseDown:
                    {
                        // This is reset on every mouse-down before any filtering, so the flag only
                        // reflects clicks handled for the current press.
                        WasLastMouseDownEventProcessed = false;

                        downEventMousePosition = Vector2.zero;

                        if (!Active || ignoreMouseOver)
                        {
                            break;
                        }

                        // Any active Area reports presses outside itself, even an Area with no
                        // click handlers.
                        if (!cursorOnElement)
                        {
                            FireOnExternalClick();
                        }

                        if (!IsClicksHandlerPresent && !isModal)
                        {
                            break;
                        }

                        // Stored even for presses outside the rect. ProcessEvent compares it on
                        // mouse-up and drops the click if the element's position has changed in
                        // between.
                        elementPositionOnMouseDown = getAbsoluteRect().position;

                        if (!cursorOnElement)
                        {
                            break;
                        }

                        // Only a press inside the rect records its point; a press outside leaves
                        // Vector2.zero for the mouse-up check below.
                        downEventMousePosition = mousePoint;

                        Singleton<LayoutManager>.Instance.QueueEvent(this, new EventWrapper(Event.current));
                        break;
                    }
                case EventType.mouseUp:
                    {
                        if (!Active || ignoreMouseOver)
                        {
                            break;
                        }
						// onMouseUp fires for the hot control, or for any release over the Area,
						// even when no click follows. A hot control released outside the rect is
						// reset to 0.
						if (onMouseUp!=null)
						{
							if (Singleton<FocusManager>.Instance.HotControl==Id||cursorOnElement)
							{
								onMouseUp();
							}							
						}
						if (Singleton<FocusManager>.Instance.HotControl==Id&&!cursorOnElement)
						{
							Singleton<FocusManager>.Instance.HotControl=0;
						}
                        if (!cursorOnElement)
                        {
                            break;
                        }

                        // Areas that click on mouse-down skip the mouse-up, so each press yields
                        // exactly one click.
                        if (ProccessCkickOnMouseDown)
                        {
                            break;
                        }

                        if (WasLastMouseDownEventProcessed)
                        {
                            break;
                        }
                        // The press must have started inside this Area; pressing elsewhere and
                        // releasing here is not a click.
                        if (!rect.Contains(downEventMousePosition))
                        {
                            break;
                        }
                        if (!IsClicksHandlerPresent && !isModal)
                        {
                            break;
                        }


                        Singleton<LayoutManager>.Instance.QueueEvent(this, new EventWrapper(Event.current));
                        break;
                    }
                case EventType.Ignore:
                    {
                        // A raw mouse-down that this control sees as Ignore still counts as an
                        // external click when it lands outside the rect. ComboBox relies on this
                        // to fold its list.
                        if (!Active || ignoreMouseOver || e.rawType != EventType.mouseDown)
                        {
                            break;

                        }
                        bool checkPointIn = rect.Contains(e.mousePosition);
                        if (!checkPointIn)
                        {
                            FireOnExternalClick();
                        }
                        break;
                    }
                default:
                    break;
            }
        }

        public virtual void ProcessEvent(EventWrapper current)
        {
            EventType type = current.Type;
            switch (type)
            {
                case EventType.keyDown:
                    ProcessKeyDown(current);
                    break;
                case EventType.mouseDown:
                    // Mouse-down makes this Area the FocusManager hot control. It then either
                    // clicks at once when ProccessCkickOnMouseDown is set, or fires onHot and
                    // leaves the click to mouse-up.
                    Singleton<FocusManager>.Instance.HotControl = Id;
                    if (ProccessCkickOnMouseDown)
                    {
                        ProcessClick(current);
                    }
                    else
                        if (onHot != null)
                        {
                            onHot();
                        }
                    break;
                case EventType.mouseUp:
                    Vector2 elementAbsolutePosition = getAbsoluteRect().position;

                    // Mathf.Approximately tolerates float noise only. Any real shift between press
                    // and release, such as x going from 120 to 140, cancels the click.
                    bool xChanged = !Mathf.Approximately(elementPositionOnMouseDown.x, elementAbsolutePosition.x),
                         yChanged = !Mathf.Approximately(elementPositionOnMouseDown.y, elementAbsolutePosition.y);

                    if (xChanged || yChanged)
                    {
                        break;
                    }

                    ProcessClick(current);
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// A hot key counts as a single click. It also stamps lastClickTime, so a mouse click
        /// within 0.3 s afterwards is taken as a double click.
        /// </summary>
        protected virtual bool ProcessKeyDown(EventWrapper currentEvent)
        {
            lastClickTime = Time.realtimeSinceStartup;
            if (clickCallback != null)
            {
                clickCallback();
            }
            return true;
        }

        protected virtual bool ProcessClick(EventWrapper currentEvent)
        {
            if (currentEvent.Type == EventType.mouseDown)
            {
                WasLastMouseDownEventProcessed = true;
            }

            // The mouse path is used when there are no touches, or whenever Win7TouchInput exists;
            // otherwise the touch branch relies on the tap count of the touch.
            if (TouchInput.touchCount < 1 || Win7TouchInput.IsExist)
            {
                // A second click within clickBetweenTime fires doubleClickCallback and zeroes
                // lastClickTime, so a third quick click starts a new pair. For clicks at 5.0, 5.2
                // and 5.35, the first is single, the second double, and the third single, since
                // 5.35 - 0 exceeds 0.3. The first click of a pair has already fired its single
                // callback.
                if (Time.realtimeSinceStartup - lastClickTime < clickBetweenTime)
                {
                    lastClickTime = 0;
                    if (doubleClickCallback != null)
                    {
                        doubleClickCallback();
                    }
                }
                else
                {
                    lastClickTime = Time.realtimeSinceStartup;
                    // If any modifier is held, the click goes only to clickCallbackWithDetails; a
                    // plain click goes only to clickCallback.
                    if (currentEvent.Modifiers != EventModifiers.None)
                    {
                        if (clickCallbackWithDetails != null)
                        {
                            clickCallbackWithDetails(currentEvent);
                        }
                    }
                    else
                        if (clickCallback != null)
                        {
                            clickCallback();
                        }
                }
            }
            else
            {
                TouchInput.Touch touch;
                if (!iGUIHelper.Touch(out touch))
                {
                    return false;
                }
                // A touch that moved more than 30 units from the press point is not treated as a
                // tap.
                float touchDistanceMove = Vector2.Distance(downEventMousePosition, currentEvent.Position);
                if (touchDistanceMove > 30)
                {
                    return false;
                }
                // Double taps come from the touch's own tapCount rather than from the click timer.
                if (touch.tapCount == 2)
                {
                    if (doubleClickCallback != null)
                    {
                        doubleClickCallback();
                    }
                }
                else
                {
                    if (currentEvent.Modifiers != EventModifiers.None)
                    {
                        if (clickCallbackWithDetails != null)
                        {
                            clickCallbackWithDetails(currentEvent);
                        }
                    }
                    else
                        if (clickCallback != null)
                        {
                            clickCallback();
                        }
                }
            }

            return true;
        }
    }
}
