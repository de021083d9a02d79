// Stand-in for the Unity engine (a host these machines lack): the text editor a GUI text field edits through, with
// its text and selection (nothing draws).
namespace UnityEngine
{
	public class TextEditor
	{
		public string text = "";
		public int cursorIndex;
		public int selectIndex;

		public bool hasSelection { get { return cursorIndex != selectIndex; } }

		public string SelectedText
		{
			get
			{
				if (!hasSelection)
					return "";
				int from = Mathf.Clamp(Mathf.Min(cursorIndex, selectIndex), 0, text.Length);
				int to = Mathf.Clamp(Mathf.Max(cursorIndex, selectIndex), 0, text.Length);
				return text.Substring(from, to - from);
			}
		}

		public void SelectAll()
		{
			selectIndex = 0;
			cursorIndex = text.Length;
		}

		public void SelectNone()
		{
			selectIndex = cursorIndex;
		}
	}
}
