// Stand-in for the Unity engine (a host these machines lack): GUIStyle, GUIContent, Event hold their data; nothing draws.
using System;

namespace UnityEngine
{
	[Serializable]
	public class GUIStyleState
	{
		public Texture2D background;
		public Texture2D[] scaledBackgrounds;
		public Color textColor = Color.black;
	}

	[Serializable]
	public class GUIStyle
	{
		public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
			onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
		public RectOffset border = new RectOffset(), margin = new RectOffset(), padding = new RectOffset(), overflow = new RectOffset();
		public string name { get; set; } = "";
		public Font font { get; set; }
		public int fontSize { get; set; }
		public FontStyle fontStyle { get; set; }
		public TextAnchor alignment { get; set; }
		public bool wordWrap { get; set; }
		public bool richText { get; set; } = true;
		public TextClipping clipping { get; set; }
		public ImagePosition imagePosition { get; set; }
		public Vector2 contentOffset { get; set; }
		public float fixedWidth { get; set; }
		public float fixedHeight { get; set; }
		public bool stretchWidth { get; set; } = true;
		public bool stretchHeight { get; set; }
		public float lineHeight { get { return Font.LineHeight(fontSize); } }
		public GUIStyle() { }
		public GUIStyle(GUIStyle other)
		{
			if (other == null) return;
			normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
			onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
			border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding); overflow = Copy(other.overflow);
			name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
			richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset;
			fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
		}
		static GUIStyleState Copy(GUIStyleState s) { return s == null ? new GUIStyleState() : new GUIStyleState { background = s.background, scaledBackgrounds = s.scaledBackgrounds, textColor = s.textColor }; }
		static RectOffset Copy(RectOffset r) { return r == null ? new RectOffset() : new RectOffset(r.left, r.right, r.top, r.bottom); }
		/// <summary>
		/// This gives a new instance on each read, so settings made on it are lost, whereas Unity's
		/// none is a single shared style.
		/// </summary>
		public static GUIStyle none { get { return new GUIStyle(); } }
		/// <summary>
		/// A name missing from the skin yields a fresh style of that name with no warning, whereas
		/// Unity looks the name up through GUISkin.GetStyle, which logs when the style is missing.
		/// </summary>
		public static implicit operator GUIStyle(string name) { var s = GUI.skin != null ? GUI.skin.FindStyle(name) : null; return s ?? new GUIStyle { name = name }; }

		// Sizes measured with the stand-in font metrics (Font.CharWidth per character, Font.LineHeight per line).
		public Vector2 CalcSize(GUIContent content)
		{
			string text = content != null ? content.text ?? "" : "";
			float w = 0f; foreach (var line in text.Split('\n')) w = Mathf.Max(w, Font.TextWidth(line, fontSize));
			var img = content != null ? content.image : null;
			float h = Font.LineHeight(fontSize) * Mathf.Max(1, text.Split('\n').Length);
			if (img != null) { w += img.width; h = Mathf.Max(h, img.height); }
			return new Vector2(fixedWidth > 0f ? fixedWidth : w + padding.horizontal, fixedHeight > 0f ? fixedHeight : h + padding.vertical);
		}
		public float CalcHeight(GUIContent content, float width)
		{
			if (!wordWrap) return CalcSize(content).y;
			string text = content != null ? content.text ?? "" : "";
			float avail = Mathf.Max(1f, width - padding.horizontal); int lines = 0;
			foreach (var line in text.Split('\n')) lines += Mathf.Max(1, Mathf.CeilToInt(Font.TextWidth(line, fontSize) / avail));
			return fixedHeight > 0f ? fixedHeight : lines * Font.LineHeight(fontSize) + padding.vertical;
		}
		public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth) { maxWidth = CalcSize(content).x; minWidth = wordWrap ? Mathf.Min(maxWidth, Font.CharWidth(fontSize) * 4f + padding.horizontal) : maxWidth; }
		public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex)
		{
			string text = content != null ? content.text ?? "" : "";
			return new Vector2(position.x + padding.left + Font.TextWidth(text.Substring(0, Mathf.Clamp(cursorStringIndex, 0, text.Length)), fontSize), position.y + padding.top);
		}
		public int GetCursorStringIndex(Rect position, GUIContent content, Vector2 cursorPixelPosition)
		{
			string text = content != null ? content.text ?? "" : "";
			// Only x is read, with one fixed character width, so text is treated as a single line,
			// whereas Unity maps multi-line text as well.
			return Mathf.Clamp(Mathf.RoundToInt((cursorPixelPosition.x - position.x - padding.left) / Font.CharWidth(fontSize)), 0, text.Length);
		}
		public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
		public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
		public void Draw(Rect position, GUIContent content, int controlID) { }
		public void Draw(Rect position, GUIContent content, int controlID, bool on) { }
		public override string ToString() { return "GUIStyle '" + name + "'"; }
	}

	[Serializable]
	public class GUIContent
	{
		public string text { get; set; } = "";
		public Texture image { get; set; }
		public string tooltip { get; set; } = "";
		public static GUIContent none { get { return new GUIContent(""); } }
		public GUIContent() { }
		public GUIContent(string text) { this.text = text; }
		public GUIContent(Texture image) { this.image = image; }
		public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
		public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
		public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip; }
		public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
		public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
	}

	// Fonts hold names and sizes; text is measured with fixed proportions of the size (no glyphs here).
	public sealed class Font : Object
	{
		public Font() { }
		public Font(string name) { this.name = name; }
		public Material material { get; set; }
		public string[] fontNames { get; set; } = new string[0];
		public int fontSize { get; set; } = 13;
		public bool dynamic { get { return true; } }
		public int lineHeight { get { return (int)LineHeight(fontSize); } }
		public bool HasCharacter(char c) { return true; }
		public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
		public static Font CreateDynamicFontFromOSFont(string fontname, int size) { return new Font(fontname) { fontSize = size }; }
		/// <summary>
		/// This always gives one fixed name, unlike Unity, which lists the fonts installed on the
		/// system.
		/// </summary>
		public static string[] GetOSInstalledFontNames() { return new[] { "Arial" }; }
		internal static float CharWidth(int size) { return (size > 0 ? size : 13) * 0.6f; }
		internal static float LineHeight(int size) { return Mathf.Ceil((size > 0 ? size : 13) * 1.2f); }
		internal static float TextWidth(string s, int size) { return (s ?? "").Length * CharWidth(size); }
	}

	public enum EventType
	{
		MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10,
		DragExited = 15, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21,
		[Obsolete] mouseDown = 0, [Obsolete] mouseUp = 1, [Obsolete] mouseMove = 2, [Obsolete] mouseDrag = 3, [Obsolete] keyDown = 4, [Obsolete] keyUp = 5,
		[Obsolete] scrollWheel = 6, [Obsolete] repaint = 7, [Obsolete] layout = 8, [Obsolete] used = 12, [Obsolete] ignore = 11
	}
	[Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

	// The event OnGUI handles: the loop sets Event.current to the host's queued input events, then Layout and Repaint.
	public sealed class Event
	{
		public EventType type { get; set; }
		/// <summary>
		/// This still equals type after Use sets it to Used, whereas Unity's rawType keeps the
		/// original type.
		/// </summary>
		public EventType rawType { get { return type; } }
		public Vector2 mousePosition { get; set; }
		public Vector2 delta { get; set; }
		public int button { get; set; }
		public int clickCount { get; set; } = 1;
		public EventModifiers modifiers { get; set; }
		public KeyCode keyCode { get; set; }
		public char character { get; set; }
		public string commandName { get; set; } = "";
		public float pressure { get; set; }
		public bool shift { get { return (modifiers & EventModifiers.Shift) != 0; } set { modifiers = value ? modifiers | EventModifiers.Shift : modifiers & ~EventModifiers.Shift; } }
		public bool control { get { return (modifiers & EventModifiers.Control) != 0; } set { modifiers = value ? modifiers | EventModifiers.Control : modifiers & ~EventModifiers.Control; } }
		public bool alt { get { return (modifiers & EventModifiers.Alt) != 0; } set { modifiers = value ? modifiers | EventModifiers.Alt : modifiers & ~EventModifiers.Alt; } }
		public bool command { get { return (modifiers & EventModifiers.Command) != 0; } set { modifiers = value ? modifiers | EventModifiers.Command : modifiers & ~EventModifiers.Command; } }
		public bool functionKey { get { return (modifiers & EventModifiers.FunctionKey) != 0; } }
		public bool capsLock { get { return (modifiers & EventModifiers.CapsLock) != 0; } }
		public bool numeric { get { return (modifiers & EventModifiers.Numeric) != 0; } }
		public bool isKey { get { return type == EventType.KeyDown || type == EventType.KeyUp; } }
		public bool isMouse { get { return type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag; } }
		public bool isScrollWheel { get { return type == EventType.ScrollWheel; } }
		public static Event current { get; set; }
		public Event() { }
		public Event(Event other) { type = other.type; mousePosition = other.mousePosition; delta = other.delta; button = other.button; clickCount = other.clickCount; modifiers = other.modifiers; keyCode = other.keyCode; character = other.character; commandName = other.commandName; }
		public void Use() { type = EventType.Used; }
		/// <summary>
		/// controlID is ignored here, whereas Unity hides mouse events from controls other than the
		/// hot one.
		/// </summary>
		public EventType GetTypeForControl(int controlID) { return type; }
		public static Event KeyboardEvent(string key)
		{
			var e = new Event { type = EventType.KeyDown };
			// Modifiers and the key are split on '+', so "^+a" sets Control with A and "^a" sets
			// nothing, whereas Unity reads modifiers as prefix characters, as in "^a".
			foreach (var part in key.Split('+'))
			{
				if (part == "^") e.control = true; else if (part == "#") e.shift = true; else if (part == "&") e.alt = true; else if (part == "%") e.command = true;
				else { KeyCode k; if (Enum.TryParse(part, true, out k)) e.keyCode = k; else if (part.Length == 1) e.character = part[0]; }
			}
			return e;
		}
	}
}
