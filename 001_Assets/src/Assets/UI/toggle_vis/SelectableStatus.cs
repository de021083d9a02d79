/*
 * Clickable marker status entry that forwards its area's clicks as onClick, shows a highlight on
 * request with the highlight off after Awake, and reports the status type of the wrapped
 * MarkerStatus.
 */
using UnityEngine;
using System;
using iGUI;

public class SelectableStatus : MonoBehaviour {
	[SerializeField]
	private iGUIAreaButton area;
	[SerializeField]
	private iGUIElement highlight;
	[SerializeField]
	private MarkerStatus status;

	public vim.Marker.StatusEnum eType { get { return status.statusData.status; } }
	public event Action onClick;
	#region behaviour
	private void Awake() {
		area.clickCallback += OnClick;
		ToggleHighlight(false);
	}
	#endregion
	#region handlers
	void OnClick(iGUIElement caller)
	{
		if(onClick != null) onClick();
	}
	#endregion
	public void ToggleHighlight(bool enable){
		highlight.setEnabled(enable);
	}
	public void Refresh(MarkerElement2.Status data){
		status.Refresh(data);
	}

}
