/*
 * Wraps Unity's immediate-mode GUI with a scoped skin swap and a set of static layout helpers.
 * SkinHolder installs a skin when it is built and puts the previous one back on Dispose, so it
 * belongs in a using block around drawing code. Helpers draws boxes, buttons, toggles and sliders,
 * picking the textured or plain style by whether a texture is given, and brackets rows and columns
 * with Begin and End calls. Every Begin call must be matched by its End call in the same GUI pass.
 */
using System;

using UnityEngine;

namespace HUD
{
	public class SkinHolder : IDisposable
	{
		private readonly GUISkin skin;

		public SkinHolder(GUISkin newSkin)
		{
			// The current skin is captured before it is replaced, so nested holders restore
			// correctly when disposed in reverse order.
			skin = GUI.skin;
			GUI.skin = newSkin;
		}

		public void Dispose()
		{
			GUI.skin = skin;
		}
	}

	internal static class Helpers
	{
		/// <summary>
		/// Shared, mutable spacing values read by the alignment button overload and by the row and
		/// column helpers, so changing one affects every later layout.
		/// </summary>
		public static float space = 15;
		public static float margin = 15;
		public static float rowWidthInternal = 4;

		/// <summary>
		/// None of these styles are set here; they must be assigned before the helpers that use
		/// them draw anything.
		/// </summary>
		public static GUIStyle texturedBox;
		public static GUIStyle box;

		public static GUIStyle texturedButton;
		public static GUIStyle button;

		public static GUIStyle texturedToggle;

		public static void Box(Rect rect, Texture2D texture)
		{
			// A null texture draws an empty box in the plain style instead of the textured one.
			var content = texture != null ? new GUIContent(texture) : new GUIContent(String.Empty);
			var currentStyle = texture != null ? texturedBox : box;

			GUI.Box(rect, content, currentStyle);
		}

		public static void Box(Texture2D texture)
		{
			var content = texture != null ? new GUIContent(texture) : new GUIContent(String.Empty);
			var currentStyle = texture != null ? texturedBox : box;

			GUILayout.Box(content, currentStyle);
		}

		public static float Slider(string name, float value, float min, float max)
		{
			GUILayout.BeginVertical();
			GUILayout.Label(name);

			value = GUILayout.HorizontalSlider(value, min, max);
			GUILayout.EndVertical();

			return value;
		}

		public static float Slider(string name, float value, float min, float max, object display)
		{
			GUILayout.BeginVertical();
			// The label is the name followed by the display value, e.g. "Speed" and 2.5 give
			// "Speed: 2.5"; display must not be null, because ToString is called on it.
			GUILayout.Label(String.Format("{0}: {1}", name, display.ToString()));
			
			value = GUILayout.HorizontalSlider(value, min, max);
			GUILayout.EndVertical();

			return value;
		}

		public static bool Button(Texture2D texture, string text, float space)
		{
			GUILayout.BeginVertical();
			// A fixed space pushes the button down inside its vertical group, while the overload
			// below uses flexible space, which bottom-aligns it.
			GUILayout.Space(space);

			var content = texture != null ? new GUIContent(texture) : new GUIContent(text);
			var currentStyle = texture != null ? texturedButton : button;

			bool isClicked = GUILayout.Button(content, currentStyle);
			GUILayout.EndVertical();

			return isClicked;
		}

		public static bool Button(Texture2D texture, string text)
		{
			GUILayout.BeginVertical();
			GUILayout.FlexibleSpace();
			
			var content = texture != null ? new GUIContent(texture) : new GUIContent(text);
			var currentStyle = texture != null ? texturedButton : button;

			bool isClicked = GUILayout.Button(content, currentStyle);
			GUILayout.EndVertical();

			return isClicked;
		}

		/// <summary>
		/// Swaps the alignment of the shared style, draws with the default Helpers.space offset,
		/// then puts the old alignment back so later buttons are unaffected.
		/// </summary>
		public static bool Button(Texture2D texture, string text, TextAnchor aligment)
		{
			var currentStyle = texture != null ? texturedButton : button;

			var el = currentStyle.alignment;
			currentStyle.alignment = aligment;

			var result = Button(texture, text, Helpers.space);
			currentStyle.alignment = el;

			return result;
		}

		public static void Space(int pixels)
		{
			GUILayout.Space(pixels);
		}

		public static bool Toggle(bool value, Texture2D texture)
		{
			GUILayout.BeginVertical();
			GUILayout.FlexibleSpace();

			// The texture must not be null, because its width and height set the toggle's size.
			value = GUILayout.Toggle(value, texture, texturedToggle, GUILayout.Width(texture.width), GUILayout.Height(texture.height));
			GUILayout.EndVertical();

			return value;
		}

		public static bool Toggle(bool value, Texture2D texture, float space)
		{
			GUILayout.BeginVertical();
			GUILayout.Space(space);

			value = GUILayout.Toggle(value, texture, texturedToggle, GUILayout.Width(texture.width), GUILayout.Height(texture.height));
			GUILayout.EndVertical();

			return value;
		}

		public static bool Toggle(bool value, String name)
		{
			GUILayout.BeginVertical();
			GUILayout.FlexibleSpace();

			value = GUILayout.Toggle(value, name);
			GUILayout.EndVertical();

			return value;
		}

		public static bool Toggle(bool value, String name, float space)
		{
			GUILayout.BeginVertical();
			GUILayout.Space(space);

			value = GUILayout.Toggle(value, name);
			GUILayout.EndVertical();

			return value;
		}

		/// <summary>
		/// Opens three nested groups: an outer horizontal one with a left margin, a vertical one,
		/// and an inner horizontal one of width rowWidthInternal. EndRow adds the trailing space
		/// and closes them in reverse order.
		/// </summary>
		public static void BeginRow()
		{
			GUILayout.BeginHorizontal();
			GUILayout.Space(Helpers.margin);

			GUILayout.BeginVertical();
			GUILayout.BeginHorizontal(GUILayout.Width(Helpers.rowWidthInternal));
		}

		public static void EndRow(int pixels)
		{
			GUILayout.Space(pixels);

			GUILayout.EndHorizontal();
			GUILayout.EndVertical();

			GUILayout.EndHorizontal();
		}

		/// <summary>
		/// Adds a left margin, then a fixed-width vertical group. EndColumn closes the group and
		/// adds the same default margin on the right.
		/// </summary>
		public static void BeginColumn(float width)
		{
			GUILayout.BeginHorizontal();
			GUILayout.Space(Helpers.margin);

			GUILayout.BeginVertical(GUILayout.Width(width));
		}

		public static void EndColumn()
		{
			GUILayout.EndVertical();

			GUILayout.Space(Helpers.margin);
			GUILayout.EndHorizontal();
		}

		/// <summary>
		/// Pair this with EndColumn(margin) for matching margins on both sides.
		/// </summary>
		public static void BeginColumn(float width, float margin)
		{
			GUILayout.BeginHorizontal();
			GUILayout.Space(margin);

			GUILayout.BeginVertical(GUILayout.Width(width));
		}

		public static void EndColumn(float margin)
		{
			GUILayout.EndVertical();

			GUILayout.Space(margin);
			GUILayout.EndHorizontal();
		}
	}
}
