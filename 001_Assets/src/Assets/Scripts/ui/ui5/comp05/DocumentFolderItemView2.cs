/*
 * Second-column row for a folder: the notification circle appears when either the blue or the
 * green condition holds, and it is coloured blue in the first case.
 */
using UnityEngine.UI;
using UnityEngine;
using ui5;

public class DocumentFolderItemView2 : DocumentItemView2
{
	[SerializeField]
	private ColorToggle5 circleColorToggle;

	[SerializeField]
	private GameObject notifCircle;

	public void Refresh(DocumentFolder model)
	{
		base.Refresh(model);

		notifCircle.gameObject.SetActive(model.ShowBlueCircle || model.ShowGreenCircle);
		circleColorToggle.SetState(model.ShowBlueCircle);
	}
}
