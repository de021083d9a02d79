/*
 * Shows the marker's Id when exactly one marker is given and a multiple label otherwise. For a
 * single marker it also shows a notification badge with the unread comment count.
 */
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;

public class MarkerInfoId : MonoBehaviour
{
	[SerializeField]
	private iGUILabel idLabel;

	[SerializeField]
	private iGUILabel multipleLabel;

	[SerializeField]
	private iGUIElement notificationContainer;

	[SerializeField]
	private iGUILabel labelNotificationsNum;

	public void Refresh (List<MarkerComponent> markers)
	{
		bool singleInfo = markers.Count == 1;
		idLabel	      .setEnabled(singleInfo);
		multipleLabel .setEnabled(!singleInfo);

		if (singleInfo)
		{
			var marker = markers[0].data;
			idLabel.label.text = marker.Id.ToString();

			var show = marker.ShowNotification ();

			labelNotificationsNum.label.text = marker.UnreadComments.ToString();
			// The badge is blue when notifications are shown and the marker is unread, and green
			// otherwise; it is hidden when notifications are off or there are no unread comments.
			notificationContainer.backgroundColor = show && marker.Unread ? ColorsDef.base_blue : ColorsDef.notificationGreen;
			notificationContainer.setEnabled(show && marker.UnreadComments != 0);
		}
		else
		{
			notificationContainer.setEnabled(false);
		}
	}
}
