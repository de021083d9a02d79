/*
 * One row of a report member list. It shows the member's email, period text and active toggle, and
 * forwards clicks on the period, remove and active buttons as events for the owner to handle.
 * Refresh copies a ProjectReportMember into the row, and period and email keep the values last
 * shown.
 */
using UnityEngine;

public class ReportingUserElement : MonoBehaviour
{
	[SerializeField]
	public iGUI.iGUIElement container;

	[SerializeField]
	private iGUI.iGUILabel label;

	[SerializeField]
	
	private iGUIToggleButtonController activeButton;
	[SerializeField]
	private ui.common.Element periodButton;
	[SerializeField]
	private ui.common.StyleController periodStyle;

	[SerializeField]
	private ui.common.Element remove;

	[System.NonSerialized]
	public bool exist = true;

	public event System.Action periodButtonClicked;
	public event System.Action removeButtonClicked;
	public event System.Action activeButtonClicked;
	
	public int period { get; private set; }
	public string email { get; private set; }

	public bool IsUserActive
	{
		get
		{
			// Read from the toggle, so it reflects clicks made since the last Refresh.
			return activeButton.On;
		}
	}

	private void Awake()
	{
		periodButton.clickCallback += HandlePeriodClickCallback;
		activeButton.clickCallback2 += OnClick;
		remove.clickCallback += HandleRemoveClickCallback;
	}

	public void Refresh(amazon.lib.RevisionControl.ProjectReportMember member)
	{
		ToggleActive(member.active);
		SetPeriod(member.period);
		email = member.email;
		label.label.text = member.email;
	}

	public void ToggleActive(bool active)
	{
		activeButton.SetState(active);
	}

	public void SetPeriod(int iperiod)
	{
		// The label text comes from GUIReporting.Period2Text for the given number.
		periodStyle.SetText(GUIReporting.Period2Text(iperiod));
		period = iperiod;
		periodStyle.RefreshStyle();
	}
	
	private void HandleRemoveClickCallback()
	{
		if (removeButtonClicked != null)
		{
			removeButtonClicked();
		}
	}
	
	private void HandlePeriodClickCallback()
	{
		if (periodButtonClicked != null)
		{
			periodButtonClicked();
		}
	}
	
	private void OnClick(iGUIToggleButtonController btn)
	{
		if (activeButtonClicked != null)
		{
			activeButtonClicked();
		}
	}
}
