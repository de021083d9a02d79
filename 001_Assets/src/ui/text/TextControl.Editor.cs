/*
 * Keeps a Unity TextEditor in step with the field's value so a selection can be tracked, and takes
 * the selected span out of the value.
 */
using UnityEngine;

namespace ui.text
{
	public partial class TextControl
	{
		private readonly TextEditor editor = new TextEditor();

		/// <summary>
		/// The field's text and selection while it is edited: a key typed over a selection (SelectAll) replaces it.
		/// </summary>
		public TextEditor Editor
		{
			get
			{
				// When the value was changed elsewhere, the editor takes the new value and both
				// indexes move to its end, which drops any selection.
				if (editor.text != _value)
				{
					editor.text = _value;
					editor.cursorIndex = editor.selectIndex = _value.Length;
				}
				return editor;
			}
		}

		// the value with the selected part taken out (the whole value when all of it is selected)
		private string UnselectedValue()
		{
			var selected = Editor.SelectedText;
			if (selected.Length == 0)
				return _value;
			// For "hello" with indexes 4 and 1, from is 1 and the result is "ho"; with everything
			// selected the result is empty.
			int from = Mathf.Min(editor.cursorIndex, editor.selectIndex);
			editor.SelectNone();
			return _value.Remove(from, selected.Length);
		}
	}
}
