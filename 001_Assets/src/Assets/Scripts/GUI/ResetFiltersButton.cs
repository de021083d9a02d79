/*
 * Enables the show-all-issues button only while MarkerFilers reports changed filters, rechecking
 * on each filter value change, and resets every filter when the button is clicked. The button
 * starts disabled until the first change event.
 */
using UnityEngine;
using aux;

public class ResetFiltersButton : MonoBehaviour
{
	[SerializeField]
	private ui.common.ToggleButton showAllIssues;

	private void Awake()
	{
		showAllIssues.setEnabled(false);
		showAllIssues.clickCallback += HandleResetAllIssuesCallback;
		Singleton<MarkerFilers>.Instance.OnFilterValueChanged += HandleOnFilterValueChanged;
	}
	
	private void HandleResetAllIssuesCallback()
	{
		Singleton<MarkerFilers>.Instance.ResetAll();
	}

	private void HandleOnFilterValueChanged()
	{
		RefreshAllIssuesBtn();
	}

	private void RefreshAllIssuesBtn()
	{
		showAllIssues.setEnabled(Singleton<MarkerFilers>.Instance.HasChanges());
	}
}
