/*
 * Status row in the marker info panel. Refresh shows one given status. Refersh takes a selection
 * and shows the shared status when MarkersHelper reports that all statuses are equal, and a
 * multiple label otherwise. The edit button raises onEdit.
 */
using System;
using System.Collections.Generic;
using iGUI;
using ui.common;
using UnityEngine;
using vim;

public class MarkerInfoStatus : MonoBehaviour
{
	[NonSerialized]
	public iGUIElement	background;
	
	[SerializeField]
	private MarkerStatus	  status;
	
	[SerializeField]
	private iGUILabel	multiple;

	[SerializeField]
	private Element editButton;

	public event Action onEdit;

	void Awake ()
	{
		background = GetComponent<iGUIElement>();
		editButton.clickCallback += OnEditClicked;
	}

	void OnEditClicked ()
	{
		if (onEdit != null)
			onEdit();
	}

	public void Refresh (Marker.StatusEnum st)
	{
		status.Refresh(MarkerElement2.statuses[st]);
		status.container.setEnabled(true);
		multiple.setEnabled(false);
	}

	public void Refersh (List<MarkerComponent> datas)
	{
		bool same 			   = MarkersHelper.IsSameSatuses(datas);
		// The status view and the multiple label are always toggled opposite each other.
		status.container.setEnabled(same);
		multiple.setEnabled(!same);
		if (same)
			status.Refresh(MarkerElement2.statuses[datas[0].data.Status]);
	}
	
	public bool Passive
	{
		get
		{
			if (editButton != null)
				return editButton.Active;
			return false;
		}
		set
		{
			if (editButton != null)
				editButton.Passive = value;
		}
	}
}
