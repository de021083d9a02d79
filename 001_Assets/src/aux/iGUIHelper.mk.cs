/*
 * Updates a chat comment's posting indicators. The status label and the offline border follow
 * whether a comment is still waiting to be sent, and the delivering animation runs only while it
 * waits with a connection. Every element is optional, and only real state changes are applied.
 */
using iGUI;

public static partial class iGUIHelper
{
	/// <summary>The chat message's status line ("not sent yet") is shown while the message waits to be sent.</summary>
	public static void RefreshStatusText(iGUILabel statusText, bool notPosted)
	{
		// Comparing first skips setEnabled when the label already matches, and a null label is
		// ignored.
		if (statusText != null && statusText.enabled != notPosted)
			statusText.setEnabled(notPosted);
	}

	/// <summary>
	/// A comment not yet on the server: with a connection its delivering animation runs, without one the offline
	/// border is shown. A posted comment shows neither.
	/// </summary>
	public static void RefreshDeliveredAndOfflineBorders(vim.Marker.Comment comment, iGUIElement offlineBorder, StatusAnimator deliveredStatus)
	{
		// A null comment counts as posted, so both indicators end up hidden.
		bool waiting = comment != null && !comment.isPosted;
		bool online = amazon.lib.Web.LastConnected;
		if (offlineBorder != null)
			offlineBorder.setEnabled(waiting && !online);
		if (deliveredStatus == null)
			return;
		if (waiting && online)
		{
			// Checking visibility first keeps a running animation from restarting on every
			// refresh.
			if (!deliveredStatus.IsVisible())
				deliveredStatus.ShowAndStartAnimation();
		}
		else
		{
			// Any case other than waiting while online stops the animation and then hides it.
			deliveredStatus.StopAnimation();
			deliveredStatus.Hide();
		}
	}
}

public static partial class iGUIHelper
{
	/// <summary>The element's rect on screen as laid out, before any scale of the element is applied.</summary>
	public static UnityEngine.Rect getAbsoluteRectNonScaled(this iGUIElement element)
	{
		return element.getAbsoluteRect();
	}
}
