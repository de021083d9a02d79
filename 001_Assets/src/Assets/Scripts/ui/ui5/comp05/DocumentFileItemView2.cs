/*
 * Second-column row for a sheet, showing a badge with the notification count only when that count
 * is above zero.
 */
using UnityEngine;
using UnityEngine.UI;
using ui5;

public class DocumentFileItemView2 : DocumentItemView2
{
	[SerializeField]
	private GameObject notifCountObj;

	[SerializeField]
	private Text notifCountText;

	public void Refresh(DocumentFile model)
	{
		base.Refresh(model);

		var show = model.notifications > 0;

		notifCountObj.gameObject.SetActive(show);

		notifCountText.text = model.notifications.ToString();
	}
}
