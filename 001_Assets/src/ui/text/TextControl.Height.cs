/*
 * Measures the height a text control's value needs at its current width using its style, or
 * returns the current height when it has no style.
 */
namespace ui.text
{
	public static class TextControlHeight
	{
		/// <summary>The height the text control needs to show all of its value at its width.</summary>
		public static float RequiredHeight(this TextControl control)
		{
			if (control.Style == null)
				return control.rect.height;
			return control.Style.CalcHeight(new UnityEngine.GUIContent(control.Value), control.rect.width);
		}
	}
}
