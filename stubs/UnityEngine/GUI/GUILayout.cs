// Stand-in for the Unity engine (a host these machines lack): automatic GUI layout. Controls are placed one after
// another in the current vertical or horizontal group (sized by their style and options), then act as GUI's do.
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Lays controls out in a single pass as they are called. Each group keeps a cursor that
	/// advances by the control's CalcSize, with options overriding width and height. A closed group
	/// then takes one rect in its parent, sized by its cursor and widest extent.
	/// </summary>
	public sealed class GUILayoutOption
	{
		internal enum Type { Width, Height, MinWidth, MaxWidth, MinHeight, MaxHeight, ExpandWidth, ExpandHeight }
		internal readonly Type type; internal readonly float value;
		internal GUILayoutOption(Type type, float value) { this.type = type; this.value = value; }
	}

	public static class GUILayout
	{
		class Group { public Rect area; public bool horizontal; public Vector2 cursor; public float extent; }
		static readonly Stack<Group> groups = new Stack<Group>();
		static Group Current { get { if (groups.Count == 0) groups.Push(new Group { area = new Rect(0, 0, Screen.width, Screen.height) }); return groups.Peek(); } }

		// The next rect in the current group; the group grows to hold it.
		static Rect Next(Vector2 size, GUILayoutOption[] options)
		{
			var g = Current;
			if (options != null)
				foreach (var o in options)
				{
					if (o.type == GUILayoutOption.Type.Width) size.x = o.value; else if (o.type == GUILayoutOption.Type.Height) size.y = o.value;
					else if (o.type == GUILayoutOption.Type.MinWidth) size.x = Mathf.Max(size.x, o.value); else if (o.type == GUILayoutOption.Type.MaxWidth) size.x = Mathf.Min(size.x, o.value);
					else if (o.type == GUILayoutOption.Type.MinHeight) size.y = Mathf.Max(size.y, o.value); else if (o.type == GUILayoutOption.Type.MaxHeight) size.y = Mathf.Min(size.y, o.value);
				}
			// No style margins are added, and the rects are final in every event, whereas Unity
			// spaces controls by their margins and settles rects in a Layout pass first.
			var r = new Rect(g.area.x + g.cursor.x, g.area.y + g.cursor.y, size.x, size.y);
			if (g.horizontal) { g.cursor.x += size.x; g.extent = Mathf.Max(g.extent, size.y); } else { g.cursor.y += size.y; g.extent = Mathf.Max(g.extent, size.x); }
			return r;
		}
		static Rect Next(GUIContent content, GUIStyle style, GUILayoutOption[] options) { return Next((style ?? GUI.skin.label).CalcSize(content), options); }

		public static GUILayoutOption Width(float width) { return new GUILayoutOption(GUILayoutOption.Type.Width, width); }
		public static GUILayoutOption Height(float height) { return new GUILayoutOption(GUILayoutOption.Type.Height, height); }
		public static GUILayoutOption MinWidth(float w) { return new GUILayoutOption(GUILayoutOption.Type.MinWidth, w); }
		public static GUILayoutOption MaxWidth(float w) { return new GUILayoutOption(GUILayoutOption.Type.MaxWidth, w); }
		public static GUILayoutOption MinHeight(float h) { return new GUILayoutOption(GUILayoutOption.Type.MinHeight, h); }
		public static GUILayoutOption MaxHeight(float h) { return new GUILayoutOption(GUILayoutOption.Type.MaxHeight, h); }
		/// <summary>
		/// ExpandWidth and ExpandHeight are never read, and FlexibleSpace does nothing, so nothing
		/// stretches, whereas Unity's layout stretches such controls to fill their group.
		/// </summary>
		public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(GUILayoutOption.Type.ExpandWidth, expand ? 1 : 0); }
		public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(GUILayoutOption.Type.ExpandHeight, expand ? 1 : 0); }

		public static void BeginArea(Rect screenRect) { groups.Push(new Group { area = screenRect }); }
		/// <summary>
		/// The style and text are ignored here, whereas Unity draws them as the area's background.
		/// </summary>
		public static void BeginArea(Rect screenRect, GUIStyle style) { BeginArea(screenRect); }
		public static void BeginArea(Rect screenRect, string text) { BeginArea(screenRect); }
		public static void EndArea() { if (groups.Count > 0) groups.Pop(); }
		static void Begin(bool horizontal, GUILayoutOption[] options)
		{
			var g = Current; var origin = new Rect(g.area.x + g.cursor.x, g.area.y + g.cursor.y, 0, 0);
			groups.Push(new Group { area = origin, horizontal = horizontal });
		}
		static void End()
		{
			if (groups.Count < 2) return;
			var inner = groups.Pop(); var size = inner.horizontal ? new Vector2(inner.cursor.x, inner.extent) : new Vector2(inner.extent, inner.cursor.y);
			Next(size, null);
		}
		public static void BeginHorizontal(params GUILayoutOption[] options) { Begin(true, options); }
		public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { Begin(true, options); }
		public static void EndHorizontal() { End(); }
		public static void BeginVertical(params GUILayoutOption[] options) { Begin(false, options); }
		public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { Begin(false, options); }
		public static void EndVertical() { End(); }
		/// <summary>
		/// This opens a plain vertical group with no scrolling or clipping, so the position comes
		/// back unchanged, whereas Unity's changes as the user scrolls.
		/// </summary>
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { Begin(false, options); return scrollPosition; }
		public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) { Begin(false, options); return scrollPosition; }
		public static void EndScrollView() { End(); }
		public static void Space(float pixels) { var g = Current; if (g.horizontal) g.cursor.x += pixels; else g.cursor.y += pixels; }
		public static void FlexibleSpace() { }

		public static void Label(string text, params GUILayoutOption[] options) { Label(new GUIContent(text), GUI.skin.label, options); }
		public static void Label(Texture image, params GUILayoutOption[] options) { Label(new GUIContent(image), GUI.skin.label, options); }
		public static void Label(GUIContent content, params GUILayoutOption[] options) { Label(content, GUI.skin.label, options); }
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Label(new GUIContent(text), style, options); }
		public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) { Label(new GUIContent(image), style, options); }
		public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { GUI.Label(Next(content, style, options), content, style); }
		public static void Box(string text, params GUILayoutOption[] options) { Box(new GUIContent(text), GUI.skin.box, options); }
		public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { Box(new GUIContent(text), style, options); }
		public static void Box(Texture image, params GUILayoutOption[] options) { Box(new GUIContent(image), GUI.skin.box, options); }
		public static void Box(Texture image, GUIStyle style, params GUILayoutOption[] options) { Box(new GUIContent(image), style, options); }
		public static void Box(GUIContent content, params GUILayoutOption[] options) { Box(content, GUI.skin.box, options); }
		public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { GUI.Box(Next(content, style, options), content, style); }
		public static bool Button(string text, params GUILayoutOption[] options) { return Button(new GUIContent(text), GUI.skin.button, options); }
		public static bool Button(Texture image, params GUILayoutOption[] options) { return Button(new GUIContent(image), GUI.skin.button, options); }
		public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return Button(new GUIContent(text), style, options); }
		public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) { return Button(new GUIContent(image), style, options); }
		public static bool Button(GUIContent content, params GUILayoutOption[] options) { return Button(content, GUI.skin.button, options); }
		public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return GUI.Button(Next(content, style, options), content, style); }
		public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return Toggle(value, new GUIContent(text), GUI.skin.toggle, options); }
		public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return Toggle(value, new GUIContent(text), style, options); }
		public static bool Toggle(bool value, Texture image, params GUILayoutOption[] options) { return Toggle(value, new GUIContent(image), GUI.skin.toggle, options); }
		public static bool Toggle(bool value, Texture image, GUIStyle style, params GUILayoutOption[] options) { return Toggle(value, new GUIContent(image), style, options); }
		public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) { return Toggle(value, content, GUI.skin.toggle, options); }
		public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return GUI.Toggle(Next(content, style, options), value, content, style); }
		public static string TextField(string text, params GUILayoutOption[] options) { return GUI.TextField(Next(new GUIContent(text), GUI.skin.textField, options), text); }
		public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return GUI.TextField(Next(new GUIContent(text), GUI.skin.textField, options), text, maxLength); }
		public static float HorizontalSlider(float value, float left, float right, params GUILayoutOption[] options) { return GUI.HorizontalSlider(Next(new Vector2(100f, 16f), options), value, left, right); }
		public static float HorizontalSlider(float value, float left, float right, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) { return GUI.HorizontalSlider(Next(new Vector2(100f, 16f), options), value, left, right, slider, thumb); }
		// Called by the loop before each OnGUI pass.
		internal static void Reset() { groups.Clear(); }
	}
}
