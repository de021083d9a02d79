// Stand-in for the Unity engine (a host these machines lack): UnityEngine.UI controls. They hold their state,
// fire their events as the user's pointer events reach them (ExecuteEvents), and type from Input.inputString.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	[Serializable]
	public struct ColorBlock
	{
		public Color normalColor { get; set; }
		public Color highlightedColor { get; set; }
		public Color pressedColor { get; set; }
		public Color selectedColor { get; set; }
		public Color disabledColor { get; set; }
		public float colorMultiplier { get; set; }
		public float fadeDuration { get; set; }
		public static ColorBlock defaultColorBlock { get { return new ColorBlock { normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f), selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f }; } }
	}
	[Serializable]
	public struct SpriteState
	{
		public Sprite highlightedSprite { get; set; }
		public Sprite pressedSprite { get; set; }
		public Sprite selectedSprite { get; set; }
		public Sprite disabledSprite { get; set; }
	}
	[Serializable]
	public struct Navigation
	{
		[Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
		public Mode mode { get; set; }
		public Selectable selectOnUp { get; set; }
		public Selectable selectOnDown { get; set; }
		public Selectable selectOnLeft { get; set; }
		public Selectable selectOnRight { get; set; }
		public static Navigation defaultNavigation { get { return new Navigation { mode = Mode.Automatic }; } }
	}

	public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler, IMoveHandler
	{
		public enum Transition { None, ColorTint, SpriteSwap, Animation }
		protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }
		static readonly List<Selectable> s_all = new List<Selectable>();
		bool m_interactable = true, m_pointerInside, m_pointerDown, m_selected;
		public static List<Selectable> allSelectables { get { return s_all.ToList(); } }
		public bool interactable { get { return m_interactable; } set { m_interactable = value; DoStateTransition(currentSelectionState, false); } }
		public Graphic targetGraphic { get; set; }
		public Image image { get { return targetGraphic as Image; } set { targetGraphic = value; } }
		public Transition transition { get; set; } = Transition.ColorTint;
		public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
		public SpriteState spriteState { get; set; }
		public Navigation navigation { get; set; } = Navigation.defaultNavigation;
		public Animator animator { get { return GetComponent<Animator>(); } }
		protected override void Awake() { if (targetGraphic == null) targetGraphic = GetComponent<Graphic>(); }
		protected override void OnEnable() { s_all.Add(this); DoStateTransition(currentSelectionState, true); }
		protected override void OnDisable() { s_all.Remove(this); m_pointerDown = m_pointerInside = false; }
		// Interactable unless this or a parent CanvasGroup says otherwise.
		public virtual bool IsInteractable()
		{
			if (!m_interactable) return false;
			for (var t = transform; t != null; t = t.parent) { var g = t.GetComponent<CanvasGroup>(); if (g != null && g.enabled) { if (!g.interactable) return false; if (g.ignoreParentGroups) break; } }
			return true;
		}
		protected SelectionState currentSelectionState { get { return !IsInteractable() ? SelectionState.Disabled : m_pointerDown ? SelectionState.Pressed : m_selected ? SelectionState.Selected : m_pointerInside ? SelectionState.Highlighted : SelectionState.Normal; } }
		protected bool IsPressed() { return IsActive() && m_pointerDown; }
		protected bool IsHighlighted() { return IsActive() && m_pointerInside; }
		/// <summary>
		/// Only ColorTint has any effect here; SpriteSwap and Animation change nothing, unlike
		/// Unity, which swaps the image's sprite or sets an Animator trigger.
		/// </summary>
		protected virtual void DoStateTransition(SelectionState state, bool instant)
		{
			if (targetGraphic == null || transition != Transition.ColorTint) return;
			var c = colors; var col = state == SelectionState.Disabled ? c.disabledColor : state == SelectionState.Pressed ? c.pressedColor : state == SelectionState.Highlighted ? c.highlightedColor : state == SelectionState.Selected ? c.selectedColor : c.normalColor;
			targetGraphic.CrossFadeColor(col * c.colorMultiplier, instant ? 0f : c.fadeDuration, true, true);
		}
		public virtual void Select() { var es = EventSystem.current; if (es != null && !es.alreadySelecting) es.SetSelectedGameObject(gameObject); }
		/// <summary>
		/// Selects whenever interactable, even with navigation mode None, unlike Unity, which does
		/// not select in that case.
		/// </summary>
		public virtual void OnPointerDown(PointerEventData e) { if (e.button != PointerEventData.InputButton.Left) return; if (IsInteractable()) Select(); m_pointerDown = true; DoStateTransition(currentSelectionState, false); }
		public virtual void OnPointerUp(PointerEventData e) { if (e.button != PointerEventData.InputButton.Left) return; m_pointerDown = false; DoStateTransition(currentSelectionState, false); }
		public virtual void OnPointerEnter(PointerEventData e) { m_pointerInside = true; DoStateTransition(currentSelectionState, false); }
		public virtual void OnPointerExit(PointerEventData e) { m_pointerInside = false; DoStateTransition(currentSelectionState, false); }
		public virtual void OnSelect(BaseEventData e) { m_selected = true; DoStateTransition(currentSelectionState, false); }
		public virtual void OnDeselect(BaseEventData e) { m_selected = false; DoStateTransition(currentSelectionState, false); }
		/// <summary>
		/// Does nothing in this stub, unlike Unity, which moves the selection to the neighbour in
		/// the move direction.
		/// </summary>
		public virtual void OnMove(AxisEventData e) { }
		/// <summary>
		/// These return the explicit targets whatever the navigation mode, unlike Unity, which
		/// finds the nearest selectable in automatic modes and gives null when the mode excludes
		/// that direction.
		/// </summary>
		public Selectable FindSelectableOnUp() { return navigation.selectOnUp; }
		public Selectable FindSelectableOnDown() { return navigation.selectOnDown; }
		public Selectable FindSelectableOnLeft() { return navigation.selectOnLeft; }
		public Selectable FindSelectableOnRight() { return navigation.selectOnRight; }
	}

	public class Button : Selectable, IPointerClickHandler, ISubmitHandler
	{
		[Serializable] public class ButtonClickedEvent : UnityEvent { }
		public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
		void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
		public virtual void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Press(); }
		public virtual void OnSubmit(BaseEventData e) { Press(); }
	}

	public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
	{
		public enum ToggleTransition { None, Fade }
		[Serializable] public class ToggleEvent : UnityEvent<bool> { }
		bool m_isOn; ToggleGroup m_group;
		public ToggleTransition toggleTransition { get; set; } = ToggleTransition.Fade;
		public Graphic graphic { get; set; }
		public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
		public ToggleGroup group { get { return m_group; } set { if (m_group != null) m_group.UnregisterToggle(this); m_group = value; if (m_group != null && IsActive()) { m_group.RegisterToggle(this); if (m_isOn) m_group.NotifyToggleOn(this); } } }
		public bool isOn { get { return m_isOn; } set { Set(value, true); } }
		public void SetIsOnWithoutNotify(bool value) { Set(value, false); }
		protected override void OnEnable() { base.OnEnable(); if (m_group != null) m_group.RegisterToggle(this); }
		protected override void OnDisable() { if (m_group != null) m_group.UnregisterToggle(this); base.OnDisable(); }
		// A group keeps one toggle on: turning another on turns this off; the last one on stays on unless the group allows none.
		void Set(bool value, bool notify)
		{
			if (m_isOn == value) return;
			if (m_group != null && IsActive() && m_group.isActiveAndEnabled)
			{
				if (!value && !m_group.allowSwitchOff && !m_group.AnyTogglesOn(this)) return;
				m_isOn = value;
				if (value) m_group.NotifyToggleOn(this);
			}
			else m_isOn = value;
			if (graphic != null) graphic.CrossFadeAlpha(m_isOn ? 1f : 0f, 0f, true);
			if (notify) onValueChanged.Invoke(m_isOn);
		}
		void InternalToggle() { if (IsActive() && IsInteractable()) isOn = !isOn; }
		public virtual void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) InternalToggle(); }
		public virtual void OnSubmit(BaseEventData e) { InternalToggle(); }
	}

	public class ToggleGroup : UIBehaviour
	{
		readonly List<Toggle> m_toggles = new List<Toggle>();
		public bool allowSwitchOff { get; set; }
		public void RegisterToggle(Toggle t) { if (!m_toggles.Contains(t)) m_toggles.Add(t); }
		public void UnregisterToggle(Toggle t) { m_toggles.Remove(t); }
		/// <summary>
		/// Each other toggle that is on is detached so that turning it off passes the one-on check
		/// in Set, then reattached; reattaching registers it again at the end of the list, so the
		/// order ActiveToggles walks changes, unlike Unity.
		/// </summary>
		public void NotifyToggleOn(Toggle t) { foreach (var o in m_toggles.ToArray()) if (o != t && o.isOn) { o.group = null; o.isOn = false; o.group = this; } }
		internal bool AnyTogglesOn(Toggle except) { return m_toggles.Any(t => t != except && t.isOn); }
		public bool AnyTogglesOn() { return m_toggles.Any(t => t.isOn); }
		public IEnumerable<Toggle> ActiveToggles() { return m_toggles.Where(t => t.isOn); }
		public void SetAllTogglesOff() { bool keep = allowSwitchOff; allowSwitchOff = true; foreach (var t in m_toggles.ToArray()) t.isOn = false; allowSwitchOff = keep; }
	}

	public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
	{
		public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
		[Serializable] public class SliderEvent : UnityEvent<float> { }
		float m_value, m_min, m_max = 1f; bool m_whole;
		/// <summary>
		/// fillRect and handleRect are held but never moved when the value changes, unlike Unity,
		/// which sets their anchors to show the value.
		/// </summary>
		public RectTransform fillRect { get; set; }
		public RectTransform handleRect { get; set; }
		public Direction direction { get; set; }
		public SliderEvent onValueChanged { get; set; } = new SliderEvent();
		public float minValue { get { return m_min; } set { m_min = value; Set(m_value, true); } }
		public float maxValue { get { return m_max; } set { m_max = value; Set(m_value, true); } }
		public bool wholeNumbers { get { return m_whole; } set { m_whole = value; Set(m_value, true); } }
		public float value { get { return m_whole ? Mathf.Round(m_value) : m_value; } set { Set(value, true); } }
		public float normalizedValue { get { return Mathf.Approximately(m_min, m_max) ? 0f : Mathf.InverseLerp(m_min, m_max, value); } set { value = Mathf.Lerp(m_min, m_max, value); } }
		public void SetValueWithoutNotify(float v) { Set(v, false); }
		void Set(float v, bool notify)
		{
			float n = Mathf.Clamp(v, Mathf.Min(m_min, m_max), Mathf.Max(m_min, m_max)); if (m_whole) n = Mathf.Round(n);
			if (m_value == n) return;
			m_value = n; if (notify) onValueChanged.Invoke(n);
		}
		// Dragging sets the value from the pointer's place along the slider's rect.
		public virtual void OnDrag(PointerEventData e)
		{
			var rt = transform as RectTransform; if (rt == null || !IsInteractable()) return;
			var local = (Vector2)rt.InverseTransformPoint(e.position); var r = rt.rect;
			// The screen position goes to InverseTransformPoint as it is, with no camera
			// conversion, and any button drags, unlike Unity, which converts through the event
			// camera and drags only with the left button.
			float t = direction == Direction.LeftToRight || direction == Direction.RightToLeft ? Mathf.InverseLerp(r.xMin, r.xMax, local.x) : Mathf.InverseLerp(r.yMin, r.yMax, local.y);
			normalizedValue = direction == Direction.RightToLeft || direction == Direction.TopToBottom ? 1f - t : t;
		}
		public virtual void OnInitializePotentialDrag(PointerEventData e) { e.useDragThreshold = false; }
	}

	/// <summary>
	/// Holds a value and size but has no pointer or drag handling and never moves handleRect,
	/// unlike Unity's Scrollbar.
	/// </summary>
	public class Scrollbar : Selectable
	{
		public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
		[Serializable] public class ScrollEvent : UnityEvent<float> { }
		float m_value, m_size = 0.2f;
		public RectTransform handleRect { get; set; }
		public Direction direction { get; set; }
		public int numberOfSteps { get; set; }
		public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
		public float size { get { return m_size; } set { m_size = Mathf.Clamp01(value); } }
		public float value { get { return numberOfSteps > 1 ? Mathf.Round(m_value * (numberOfSteps - 1)) / (numberOfSteps - 1) : m_value; } set { Set(value, true); } }
		public void SetValueWithoutNotify(float v) { Set(v, false); }
		void Set(float v, bool notify) { v = Mathf.Clamp01(v); if (m_value == v) return; m_value = v; if (notify) onValueChanged.Invoke(value); }
	}

	public class InputField : Selectable, IPointerClickHandler, ISubmitHandler, IUpdateSelectedHandler
	{
		public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
		public enum InputType { Standard, AutoCorrect, Password }
		public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
		public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
		public delegate char OnValidateInput(string text, int charIndex, char addedChar);
		[Serializable] public class SubmitEvent : UnityEvent<string> { }
		[Serializable] public class OnChangeEvent : UnityEvent<string> { }
		string m_text = ""; bool m_focused; ContentType m_contentType;
		public Text textComponent { get; set; }
		public Graphic placeholder { get; set; }
		public int characterLimit { get; set; }
		public ContentType contentType { get { return m_contentType; } set { m_contentType = value; characterValidation = value == ContentType.IntegerNumber || value == ContentType.Pin ? CharacterValidation.Integer : value == ContentType.DecimalNumber ? CharacterValidation.Decimal : value == ContentType.Alphanumeric ? CharacterValidation.Alphanumeric : value == ContentType.Name ? CharacterValidation.Name : value == ContentType.EmailAddress ? CharacterValidation.EmailAddress : CharacterValidation.None; inputType = value == ContentType.Password || value == ContentType.Pin ? InputType.Password : InputType.Standard; } }
		public InputType inputType { get; set; }
		public CharacterValidation characterValidation { get; set; }
		public LineType lineType { get; set; }
		public TouchScreenKeyboardType keyboardType { get; set; }
		public bool multiLine { get { return lineType != LineType.SingleLine; } }
		public bool readOnly { get; set; }
		public char asteriskChar { get; set; } = '*';
		public bool shouldHideMobileInput { get; set; }
		public Color caretColor { get; set; } = Color.black;
		public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);
		public int caretPosition { get; set; }
		public int selectionAnchorPosition { get; set; }
		public int selectionFocusPosition { get; set; }
		public float caretBlinkRate { get; set; } = 0.85f;
		public int caretWidth { get; set; } = 1;
		public bool isFocused { get { return m_focused; } }
		public bool wasCanceled { get; private set; }
		public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
		public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
		[Obsolete] public OnChangeEvent onValueChange { get { return onValueChanged; } set { onValueChanged = value; } }
		public OnValidateInput onValidateInput { get; set; }
		public string text { get { return m_text; } set { SetText(value, true); } }
		public void SetTextWithoutNotify(string value) { SetText(value, false); }
		void SetText(string value, bool notify)
		{
			value = value ?? ""; if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
			if (m_text == value) return;
			m_text = value; caretPosition = selectionAnchorPosition = selectionFocusPosition = Mathf.Min(caretPosition, value.Length);
			UpdateLabel(); if (notify) onValueChanged.Invoke(m_text);
		}
		void UpdateLabel()
		{
			if (textComponent != null) textComponent.text = inputType == InputType.Password ? new string(asteriskChar, m_text.Length) : m_text;
			if (placeholder != null) placeholder.enabled = m_text.Length == 0;
		}
		public void ForceLabelUpdate() { UpdateLabel(); }
		/// <summary>
		/// Focus takes effect at once, with the caret at the end and nothing selected, unlike
		/// Unity, which activates on its next update and by default selects all the text.
		/// </summary>
		public void ActivateInputField() { if (IsActive() && IsInteractable()) { m_focused = true; wasCanceled = false; caretPosition = m_text.Length; } }
		public void DeactivateInputField() { if (!m_focused) return; m_focused = false; onEndEdit.Invoke(m_text); }
		public void MoveTextEnd(bool shift) { caretPosition = selectionFocusPosition = m_text.Length; if (!shift) selectionAnchorPosition = caretPosition; }
		public void MoveTextStart(bool shift) { caretPosition = selectionFocusPosition = 0; if (!shift) selectionAnchorPosition = 0; }
		public override void OnSelect(BaseEventData e) { base.OnSelect(e); ActivateInputField(); }
		public override void OnDeselect(BaseEventData e) { DeactivateInputField(); base.OnDeselect(e); }
		public virtual void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) ActivateInputField(); }
		public virtual void OnSubmit(BaseEventData e) { if (IsActive() && IsInteractable() && !m_focused) ActivateInputField(); }
		public virtual void OnUpdateSelected(BaseEventData e) { }
		// While focused, typed characters (Input.inputString) edit the text: '\b' deletes, Return ends a single-line field, Escape cancels.
		protected virtual void LateUpdate()
		{
			if (!m_focused || readOnly) return;
			if (Input.GetKeyDown(KeyCode.Escape)) { wasCanceled = true; DeactivateInputField(); return; }
			// Arrow keys, Delete and clipboard shortcuts do nothing here, and a typed character
			// goes in at the caret without replacing any selection, unlike Unity.
			foreach (char c in Input.inputString)
			{
				if (c == '\b') { if (caretPosition > 0) { int p = caretPosition - 1; text = m_text.Remove(p, 1); caretPosition = p; } continue; }
				if ((c == '\n' || c == '\r') && lineType != LineType.MultiLineNewline) { DeactivateInputField(); return; }
				if (characterLimit > 0 && m_text.Length >= characterLimit) continue;
				char a = onValidateInput != null ? onValidateInput(m_text, caretPosition, c) : Validate(m_text, caretPosition, c);
				if (a == '\0') continue;
				int at = Mathf.Min(caretPosition, m_text.Length); text = m_text.Insert(at, a.ToString()); caretPosition = at + 1;
			}
		}
		/// <summary>
		/// Name validation only filters characters here, unlike Unity, which also sets letter case
		/// by word and refuses repeated spaces or apostrophes.
		/// </summary>
		protected char Validate(string t, int pos, char ch)
		{
			switch (characterValidation)
			{
				case CharacterValidation.Integer: return char.IsDigit(ch) || (ch == '-' && pos == 0 && !t.Contains("-")) ? ch : '\0';
				case CharacterValidation.Decimal: return char.IsDigit(ch) || (ch == '-' && pos == 0 && !t.Contains("-")) || (ch == '.' && !t.Contains(".")) ? ch : '\0';
				case CharacterValidation.Alphanumeric: return char.IsLetterOrDigit(ch) ? ch : '\0';
				case CharacterValidation.Name: return char.IsLetter(ch) || ch == ' ' || ch == '\'' ? ch : '\0';
				case CharacterValidation.EmailAddress: return char.IsLetterOrDigit(ch) || "@.-_+!#$%&'*/=?^`{|}~".IndexOf(ch) >= 0 ? ch : '\0';
			}
			return ch;
		}
	}

	public class ScrollRect : UIBehaviour, IScrollHandler, IDragHandler, IBeginDragHandler, IEndDragHandler
	{
		public enum MovementType { Unrestricted, Elastic, Clamped }
		public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
		[Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
		// serialized as the scene holds them (the host's Boot gives each its object)
		[SerializeField] RectTransform m_Content, m_Viewport;
		[SerializeField] Scrollbar m_HorizontalScrollbar, m_VerticalScrollbar;
		public RectTransform content { get { return m_Content; } set { m_Content = value; } }
		public RectTransform viewport { get { return m_Viewport; } set { m_Viewport = value; } }
		public bool horizontal { get; set; } = true;
		public bool vertical { get; set; } = true;
		public MovementType movementType { get; set; } = MovementType.Elastic;
		public float elasticity { get; set; } = 0.1f;
		public bool inertia { get; set; } = true;
		public float decelerationRate { get; set; } = 0.135f;
		public float scrollSensitivity { get; set; } = 1f;
		public Scrollbar horizontalScrollbar { get { return m_HorizontalScrollbar; } set { m_HorizontalScrollbar = value; } }
		public Scrollbar verticalScrollbar { get { return m_VerticalScrollbar; } set { m_VerticalScrollbar = value; } }
		public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
		public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
		public Vector2 velocity { get; set; }
		public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
		RectTransform View { get { return viewport ?? transform as RectTransform; } }
		// 0 = content's left/bottom edge at the view's, 1 = right/top edge at the view's.
		float Get(int axis)
		{
			if (content == null || View == null) return 0f;
			float hidden = content.rect.size[axis] - View.rect.size[axis]; if (hidden <= 0f) return 0f;
			float offset = -content.anchoredPosition[axis];
			return axis == 0 ? Mathf.Clamp01(offset / hidden) : Mathf.Clamp01(1f - (-offset) / hidden);
		}
		void Set(int axis, float v)
		{
			if (content == null || View == null) return;
			float hidden = Mathf.Max(0f, content.rect.size[axis] - View.rect.size[axis]);
			var p = content.anchoredPosition; p[axis] = axis == 0 ? -v * hidden : (1f - v) * hidden; content.anchoredPosition = p;
			onValueChanged.Invoke(normalizedPosition);
		}
		public float horizontalNormalizedPosition { get { return Get(0); } set { Set(0, value); } }
		public float verticalNormalizedPosition { get { return Get(1); } set { Set(1, value); } }
		public Vector2 normalizedPosition { get { return new Vector2(Get(0), Get(1)); } set { Set(0, value.x); Set(1, value.y); } }
		public void StopMovement() { velocity = Vector2.zero; }
		public virtual void OnScroll(PointerEventData e)
		{
			if (content == null || !IsActive()) return;
			var p = content.anchoredPosition; var d = e.scrollDelta * scrollSensitivity;
			if (vertical) p.y -= d.y * 20f; if (horizontal) p.x += d.x * 20f;
			content.anchoredPosition = p; onValueChanged.Invoke(normalizedPosition);
		}
		public virtual void OnBeginDrag(PointerEventData e) { }
		public virtual void OnDrag(PointerEventData e)
		{
			if (content == null || !IsActive()) return;
			var p = content.anchoredPosition; if (horizontal) p.x += e.delta.x; if (vertical) p.y += e.delta.y;
			content.anchoredPosition = p; onValueChanged.Invoke(normalizedPosition);
		}
		public virtual void OnEndDrag(PointerEventData e) { }
		public virtual void Rebuild(CanvasUpdate executing) { }
		/// <summary>
		/// Empty here, so movementType, elasticity, inertia, velocity and the scrollbars are never
		/// applied or synced, and content can move past its edges, unlike Unity, which does that
		/// work each frame.
		/// </summary>
		protected virtual void LateUpdate() { }
	}

	public class Dropdown : Selectable, IPointerClickHandler
	{
		[Serializable] public class OptionData { public string text { get; set; } public Sprite image { get; set; } public OptionData() { } public OptionData(string text) { this.text = text; } public OptionData(string text, Sprite image) { this.text = text; this.image = image; } }
		[Serializable] public class DropdownEvent : UnityEvent<int> { }
		int m_value;
		public List<OptionData> options { get; set; } = new List<OptionData>();
		public Text captionText { get; set; }
		public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
		public bool expanded { get; private set; }
		public int value { get { return m_value; } set { if (options.Count == 0) return; int v = Mathf.Clamp(value, 0, options.Count - 1); if (v == m_value) return; m_value = v; RefreshShownValue(); onValueChanged.Invoke(v); } }
		public void RefreshShownValue() { if (captionText != null) captionText.text = m_value < options.Count ? options[m_value].text : ""; }
		public void AddOptions(List<string> o) { options.AddRange(o.Select(s => new OptionData(s))); RefreshShownValue(); }
		public void AddOptions(List<OptionData> o) { options.AddRange(o); RefreshShownValue(); }
		public void ClearOptions() { options.Clear(); m_value = 0; RefreshShownValue(); }
		/// <summary>
		/// Show and Hide only set expanded; no option list is built, and a click toggles the flag,
		/// unlike Unity, where a click shows the list.
		/// </summary>
		public void Show() { expanded = true; }
		public void Hide() { expanded = false; }
		public virtual void OnPointerClick(PointerEventData e) { if (IsInteractable()) expanded = !expanded; }
	}
}
