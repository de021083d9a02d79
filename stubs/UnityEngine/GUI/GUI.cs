// Stand-in for the Unity engine (a host these machines lack): immediate-mode GUI. Nothing draws; controls answer
// from the current Event (a MouseDown inside a button's rect clicks it; a KeyDown types into a text field),
// and GUILayout hands out rects top-down.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	/// <summary>
	/// Stands in for Unity's immediate-mode GUI, but nothing is drawn. Skins hold named styles and
	/// GUIUtility hands out sequential ids. GUI controls answer from Event.current, and groups and
	/// scroll views only shift the offset that mouse positions are tested against.
	/// </summary>
	public sealed class GUISkin : ScriptableObject
	{
		public Font font;
		public GUIStyle box = new GUIStyle { name = "box" }, label = new GUIStyle { name = "label" }, button = new GUIStyle { name = "button" }, toggle = new GUIStyle { name = "toggle" },
			textField = new GUIStyle { name = "textfield" }, textArea = new GUIStyle { name = "textarea" }, window = new GUIStyle { name = "window" },
			horizontalSlider = new GUIStyle { name = "horizontalslider" }, horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb" },
			verticalSlider = new GUIStyle { name = "verticalslider" }, verticalSliderThumb = new GUIStyle { name = "verticalsliderthumb" },
			horizontalScrollbar = new GUIStyle { name = "horizontalscrollbar" }, verticalScrollbar = new GUIStyle { name = "verticalscrollbar" }, scrollView = new GUIStyle { name = "scrollview" };
		public GUIStyle[] customStyles = new GUIStyle[0];
		public GUISettings settings { get; } = new GUISettings();
		IEnumerable<GUIStyle> All() { return new[] { box, label, button, toggle, textField, textArea, window, horizontalSlider, horizontalSliderThumb, verticalSlider, verticalSliderThumb, horizontalScrollbar, verticalScrollbar, scrollView }.Concat(customStyles ?? new GUIStyle[0]); }
		public GUIStyle FindStyle(string styleName) { return All().FirstOrDefault(s => s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)); }
		public GUIStyle GetStyle(string styleName) { var s = FindStyle(styleName); if (s == null) Debug.LogWarning("Unable to find style '" + styleName + "' in skin '" + name + "'"); return s ?? GUIStyle.none; }
	}
	public sealed class GUISettings
	{
		public bool doubleClickSelectsWord { get; set; } = true;
		public bool tripleClickSelectsLine { get; set; } = true;
		public Color cursorColor { get; set; } = Color.white;
		public float cursorFlashSpeed { get; set; } = -1f;
		public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f);
	}

	public static class GUIUtility
	{
		static int nextControlId, eventControlId;
		// Inside OnGUI the controls are counted from the event's start (above the ids given outside OnGUI), so a control
		// has the same id in each event while the controls before it stay, as the player gives it.
		static int NextControlId() { return eventControlId > 0 ? ++eventControlId : ++nextControlId; }
		internal static void BeginEvent(bool begin) { eventControlId = begin ? 1 << 24 : 0; }
		public static int hotControl { get; set; }
		public static int keyboardControl { get; set; }
		/// <summary>
		/// This is only a string kept here, whereas Unity's systemCopyBuffer reads and writes the
		/// system clipboard.
		/// </summary>
		public static string systemCopyBuffer { get; set; } = "";
		public static int GetControlID(FocusType focus) { return NextControlId(); }
		public static int GetControlID(int hint, FocusType focus) { return NextControlId(); }
		public static int GetControlID(int hint, FocusType focus, Rect position) { return NextControlId(); }
		public static int GetControlID(GUIContent contents, FocusType focus) { return NextControlId(); }
		public static Vector2 GUIToScreenPoint(Vector2 p) { return p + GUI.Offset; }
		public static Vector2 ScreenToGUIPoint(Vector2 p) { return p - GUI.Offset; }
		public static Rect GUIToScreenRect(Rect r) { return new Rect(r.position + GUI.Offset, r.size); }
		public static Rect ScreenToGUIRect(Rect r) { return new Rect(r.position - GUI.Offset, r.size); }
		public static void ExitGUI() { throw new ExitGUIException(); }
		public static void RotateAroundPivot(float angle, Vector2 pivot) { GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.identity, Vector3.one) * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one) * GUI.matrix; }
		public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot) { GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.identity, new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one) * GUI.matrix; }
	}
	public sealed class ExitGUIException : Exception { }
	public class UnityException : Exception { public UnityException() { } public UnityException(string message) : base(message) { } }
	public enum FocusType { Native, Keyboard, Passive }

	public static class GUI
	{
		static readonly Stack<Vector2> groups = new Stack<Vector2>();
		static readonly Stack<Rect> clips = new Stack<Rect>();
		static GUISkin s_skin;
		static string focused;
		internal static Vector2 Offset { get { return groups.Count == 0 ? Vector2.zero : groups.Peek(); } }
		public static GUISkin skin { get { return s_skin ?? (s_skin = ScriptableObject.CreateInstance<GUISkin>()); } set { s_skin = value; } }
		public static Color color { get; set; } = Color.white;
		public static Color backgroundColor { get; set; } = Color.white;
		public static Color contentColor { get; set; } = Color.white;
		public static bool changed { get; set; }
		public static bool enabled { get; set; } = true;
		public static int depth { get; set; }
		public static string tooltip { get; set; } = "";
		public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

		// A mouse press inside the control's rect (in the current group) on an enabled GUI.
		static bool Clicked(Rect r)
		{
			var e = Event.current;
			// Buttons and toggles fire on the press itself, with any mouse button, whereas Unity's
			// fire when the mouse is released over the control it was pressed on.
			if (e == null || !enabled || e.type != EventType.MouseDown || !r.Contains(e.mousePosition - Offset)) return false;
			e.Use(); changed = true; return true;
		}
		/// <summary>
		/// Label, Box and DrawTexture draw nothing here, unlike Unity, which paints them during
		/// Repaint.
		/// </summary>
		public static void Label(Rect r, string text) { }
		public static void Label(Rect r, Texture image) { }
		public static void Label(Rect r, GUIContent content) { }
		public static void Label(Rect r, string text, GUIStyle style) { }
		public static void Label(Rect r, GUIContent content, GUIStyle style) { }
		public static void Label(Rect r, Texture image, GUIStyle style) { }
		public static void Box(Rect r, string text) { }
		public static void Box(Rect r, GUIContent content) { }
		public static void Box(Rect r, string text, GUIStyle style) { }
		public static void Box(Rect r, GUIContent content, GUIStyle style) { }
		public static void Box(Rect r, Texture image) { }
		public static void Box(Rect r, Texture image, GUIStyle style) { }
		public static void DrawTexture(Rect r, Texture image) { }
		public static void DrawTexture(Rect r, Texture image, ScaleMode scaleMode) { }
		public static void DrawTexture(Rect r, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
		public static void DrawTexture(Rect r, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
		public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) { }
		public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords, bool alphaBlend) { }
		public static bool Button(Rect r, string text) { return Clicked(r); }
		public static bool Button(Rect r, Texture image) { return Clicked(r); }
		public static bool Button(Rect r, GUIContent content) { return Clicked(r); }
		public static bool Button(Rect r, string text, GUIStyle style) { return Clicked(r); }
		public static bool Button(Rect r, Texture image, GUIStyle style) { return Clicked(r); }
		public static bool Button(Rect r, GUIContent content, GUIStyle style) { return Clicked(r); }
		public static bool RepeatButton(Rect r, string text) { return Clicked(r); }
		public static bool RepeatButton(Rect r, GUIContent content, GUIStyle style) { return Clicked(r); }
		public static bool Toggle(Rect r, bool value, string text) { return Clicked(r) ? !value : value; }
		public static bool Toggle(Rect r, bool value, GUIContent content) { return Clicked(r) ? !value : value; }
		public static bool Toggle(Rect r, bool value, Texture image) { return Clicked(r) ? !value : value; }
		public static bool Toggle(Rect r, bool value, string text, GUIStyle style) { return Clicked(r) ? !value : value; }
		public static bool Toggle(Rect r, bool value, GUIContent content, GUIStyle style) { return Clicked(r) ? !value : value; }
		public static bool Toggle(Rect r, bool value, Texture image, GUIStyle style) { return Clicked(r) ? !value : value; }
		public static float HorizontalSlider(Rect r, float value, float left, float right) { return HorizontalSlider(r, value, left, right, null, null); }
		public static float HorizontalSlider(Rect r, float value, float left, float right, GUIStyle slider, GUIStyle thumb)
		{
			var e = Event.current;
			// A drag counts only while the pointer is inside the rect, whereas Unity keeps
			// dragging the slider after the pointer leaves it.
			if (e != null && enabled && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && r.Contains(e.mousePosition - Offset) && r.width > 0f)
			{ changed = true; value = Mathf.Lerp(left, right, (e.mousePosition.x - Offset.x - r.x) / r.width); e.Use(); }
			return value;
		}
		public static float VerticalSlider(Rect r, float value, float top, float bottom) { return VerticalSlider(r, value, top, bottom, null, null); }
		public static float VerticalSlider(Rect r, float value, float top, float bottom, GUIStyle slider, GUIStyle thumb)
		{
			var e = Event.current;
			if (e != null && enabled && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && r.Contains(e.mousePosition - Offset) && r.height > 0f)
			{ changed = true; value = Mathf.Lerp(top, bottom, (e.mousePosition.y - Offset.y - r.y) / r.height); e.Use(); }
			return value;
		}
		public static float HorizontalScrollbar(Rect r, float value, float size, float left, float right) { return HorizontalSlider(r, value, left, right - size); }
		public static float HorizontalScrollbar(Rect r, float value, float size, float left, float right, GUIStyle style) { return HorizontalScrollbar(r, value, size, left, right); }
		public static float VerticalScrollbar(Rect r, float value, float size, float top, float bottom) { return VerticalSlider(r, value, top, bottom - size); }
		public static float VerticalScrollbar(Rect r, float value, float size, float top, float bottom, GUIStyle style) { return VerticalScrollbar(r, value, size, top, bottom); }
		public static string TextField(Rect r, string text) { return TextField(r, text, -1, null); }
		public static string TextField(Rect r, string text, int maxLength) { return TextField(r, text, maxLength, null); }
		public static string TextField(Rect r, string text, GUIStyle style) { return TextField(r, text, -1, style); }
		// A click focuses the field; typed characters and Backspace edit the focused one.
		public static string TextField(Rect r, string text, int maxLength, GUIStyle style)
		{
			text = text ?? ""; var e = Event.current; string key = r.ToString();
			if (e == null || !enabled) return text;
			// Focus is keyed by the rect's text rather than a control id, and keyboardControl is
			// never set, so two fields with equal rects share focus; Unity tracks text focus
			// through keyboardControl.
			if (e.type == EventType.MouseDown) { if (r.Contains(e.mousePosition - Offset)) { focused = key; e.Use(); } else if (focused == key) focused = null; }
			else if (e.type == EventType.KeyDown && focused == key)
			{
				// Typing only appends or removes at the end, with no cursor, selection or
				// clipboard keys, all of which Unity's text field supports.
				if (e.keyCode == KeyCode.Backspace && text.Length > 0) text = text.Substring(0, text.Length - 1);
				else if (e.character != '\0' && e.character != '\n' && (maxLength < 0 || text.Length < maxLength)) text += e.character;
				changed = true; e.Use();
			}
			return text;
		}
		public static string TextArea(Rect r, string text) { return TextField(r, text); }
		public static string TextArea(Rect r, string text, GUIStyle style) { return TextField(r, text, style); }
		public static string TextArea(Rect r, string text, int maxLength, GUIStyle style) { return TextField(r, text, maxLength, style); }
		public static string PasswordField(Rect r, string password, char maskChar) { return TextField(r, password); }
		public static string PasswordField(Rect r, string password, char maskChar, GUIStyle style) { return TextField(r, password, style); }
		public static string PasswordField(Rect r, string password, char maskChar, int maxLength, GUIStyle style) { return TextField(r, password, maxLength, style); }
		public static int Toolbar(Rect r, int selected, string[] texts) { for (int i = 0; i < texts.Length; i++) if (Clicked(new Rect(r.x + i * r.width / texts.Length, r.y, r.width / texts.Length, r.height))) return i; return selected; }
		public static int SelectionGrid(Rect r, int selected, string[] texts, int xCount)
		{
			int rows = Mathf.Max(1, (texts.Length + xCount - 1) / xCount); float w = r.width / xCount, h = r.height / rows;
			for (int i = 0; i < texts.Length; i++) if (Clicked(new Rect(r.x + i % xCount * w, r.y + i / xCount * h, w, h))) return i;
			return selected;
		}
		public static void BeginGroup(Rect r) { BeginGroup(r, GUIContent.none, GUIStyle.none); }
		public static void BeginGroup(Rect r, GUIStyle style) { BeginGroup(r, GUIContent.none, style); }
		public static void BeginGroup(Rect r, string text) { BeginGroup(r, new GUIContent(text), GUIStyle.none); }
		/// <summary>
		/// This only shifts the offset and clips nothing, whereas Unity clips controls to the group
		/// rect.
		/// </summary>
		public static void BeginGroup(Rect r, GUIContent content, GUIStyle style) { groups.Push(Offset + r.position); }
		public static void EndGroup() { if (groups.Count > 0) groups.Pop(); }
		public static void BeginClip(Rect r) { clips.Push(r); BeginGroup(r); }
		public static void EndClip() { if (clips.Count > 0) clips.Pop(); EndGroup(); }
		/// <summary>
		/// There are no scrollbars or wheel handling, so the position comes back unchanged, whereas
		/// Unity's changes as the user scrolls.
		/// </summary>
		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { groups.Push(Offset + position.position - scrollPosition); return scrollPosition; }
		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) { return BeginScrollView(position, scrollPosition, viewRect); }
		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) { return BeginScrollView(position, scrollPosition, viewRect); }
		public static void EndScrollView() { EndGroup(); }
		public static void EndScrollView(bool handleScrollWheel) { EndGroup(); }
		public delegate void WindowFunction(int id);
		/// <summary>
		/// func runs at once inside a group at the window's corner, and the rect never moves
		/// because DragWindow does nothing, whereas Unity's DragWindow lets the user move the
		/// window.
		/// </summary>
		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { BeginGroup(clientRect); try { func(id); } finally { EndGroup(); } return clientRect; }
		public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) { return Window(id, clientRect, func, content.text); }
		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) { return Window(id, clientRect, func, text); }
		public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) { return Window(id, clientRect, func, text); }
		public static void DragWindow() { }
		public static void DragWindow(Rect position) { }
		public static void FocusWindow(int windowID) { }
		public static void BringWindowToFront(int windowID) { }
		public static void SetNextControlName(string name) { nextName = name; }
		static string nextName;
		/// <summary>
		/// This returns whatever FocusControl last set, whether or not such a control exists,
		/// whereas Unity names the control that holds keyboard focus.
		/// </summary>
		public static string GetNameOfFocusedControl() { return focusedName ?? ""; }
		static string focusedName;
		public static void FocusControl(string name) { focusedName = name; }
		public static void UnfocusWindow() { }
	}
}
