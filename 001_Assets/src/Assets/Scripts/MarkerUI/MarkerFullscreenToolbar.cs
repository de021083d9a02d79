/*
 * Toolbar shown over the fullscreen marker view. RefreshIssueTitle first centres the title, then
 * measures it with the label style against the label's rect to choose an anchor. A null marker
 * clears the title. Setting Visible also sets the SuperTopToolbar singleton's hide-on-fullscreen
 * flag to the same value.
 */
using aux;
using iGUI;
using UnityEngine;
using ui.common;
using vim;
using Vector2 = UnityEngine.Vector2;

public class MarkerFullscreenToolbar : MonoBehaviour
{
	public iGUIElement	container;
	public Element 		close;
	[SerializeField] private Element issueTitle;
	public Element 		zoomIn;
	public Element 		fitToScreen;
	public Element 		zoomOut;

	public void RefreshIssueTitle(Marker issue)
	{
		if (issue != null)
		{
			issueTitle.Style.alignment = TextAnchor.MiddleCenter;

			string title = issue.Title;
			GUIContent content = new GUIContent(title);

			Vector2 originalSize = issueTitle.Style.CalcSize(content);
			Rect controlRect = issueTitle.getAbsoluteRect();
			bool horToBig = originalSize.x > controlRect.width;
			bool verToBig = originalSize.y > controlRect.height;

			// Overflow in width anchors the text left, and overflow in height anchors it to the
			// top; text that fits keeps MiddleCenter.
			if (horToBig && verToBig) // too big for both sides
				issueTitle.Style.alignment = TextAnchor.UpperLeft;
			else if (horToBig && !verToBig)
				issueTitle.Style.alignment = TextAnchor.MiddleLeft;
			else if (!horToBig && verToBig)
				issueTitle.Style.alignment = TextAnchor.UpperCenter;
			issueTitle.Title = title;
		}
		else
			issueTitle.Title = string.Empty;
	}

	public bool Visible
	{
		get { return container.enabled; }
		set
		{
			container.setEnabled(value);
			Singleton<SuperTopToolbar>.Instance.forceHideOnFullScreen = value;
		}
	}
}
