/*
 * Toolbar for the issue list that turns button clicks into events or runs the action itself. Awake
 * wires the import, export, delete, multi-select and mark-all-read clicks to the public events.
 * Those events start as empty delegates, so they can be raised with no null check. Reporting,
 * attachments and reset-filters act here through singletons. The reset-filters button stays hidden
 * until the marker filter singleton reports changes. Code outside this class calls
 * ToggleOperationsEnabled and RefreshReportingAccessibility to decide which buttons are passive.
 */
using System;
using application.logic;
using aux;
using UnityEngine;
using amazon.lib;
using services;
using ui.common;
using vim;

public class IssueTrackerToolbar : MonoBehaviour
{
    public event Action OnExportClicked = () => { };
	public event Action OnDeleteClicked = () => { };
	public event Action OnMultiSelectClicked = () => { };
	public event Action OnImportClicked = () => { };
    public event Action OnMarkAllReadClicked = () => { };

    private const string evvirelExt = "vimmrk";
    private const string bcfExt = "bcfzip";
    public AddMarkerButton addNewMarkerButton;
	public Element importButton;
	public ToggleButton exportButton;
	public ToggleButton multiSelectButton;
    public ToggleButton deleteButton;
	public Element reportingButton;
    public Element attachesButton;
    [SerializeField]
    private Element showAllIssues;
    [SerializeField]
    private Element markAllRead;
    
	void Awake() {
		importButton.clickCallback += () => {
			OnImportClicked();
		};
		exportButton.clickCallback += () => {
			OnExportClicked();
		};
		deleteButton.clickCallback += () => {
			OnDeleteClicked();
		};
		reportingButton.clickCallback += OnReportingClicked;
		multiSelectButton.clickCallback += () => {
			OnMultiSelectClicked();
		};
        attachesButton.clickCallback += ShowDocumentsGallery;
        markAllRead.clickCallback += () => {
            OnMarkAllReadClicked();
        };
        
        // Starts hidden. HandleOnFilterValueChanged shows it whenever the filters report changes,
        // and it hides again once ResetAll clears them.
        showAllIssues.setEnabled(false);
        showAllIssues.clickCallback += HandleResetAllIssuesCallback;
        Singleton<MarkerFilers>.Instance.OnFilterValueChanged += HandleOnFilterValueChanged;
	}
    
    void HandleResetAllIssuesCallback()
    {
        Singleton<MarkerFilers>.Instance.ResetAll();
    }
    
    void HandleOnFilterValueChanged()
    {
        showAllIssues.setEnabled(Singleton<MarkerFilers>.Instance.HasChanges());
    }
	
	void OnReportingClicked()
	{
		Statistics.AddStat(StatActionType.ContributorsClicked, null);

        var project = Singleton<ProjectOpener>.Instance.LoadedProject;
		string projectWebReportingUrl = Web.GetProjectPageUrl(ProjectHelper.Id(project), Web.ProjectPage.CreateReport);

		UnityHelpers.OpenURL(projectWebReportingUrl);
	}

    void ShowDocumentsGallery() {
        // The gallery opens only while markers are enabled. Otherwise the user gets the locked
        // message and the screen state stays as it is.
        if (Singleton<Markers2>.Instance.IsMarkersEnabled()) {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.ATTACHMENTS_GALLERY_SCREEN;
        } else {
            Singleton<Markers2>.Instance.ShowAttachmentsLockedMessage();
        }
    }

	public void ToggleOperationsEnabled(bool active)
	{
		// Delete, multi-select and import become passive when the caller passes false or when the
		// loaded project disables all change operations. Export follows only the active flag, so
		// it stays usable in a project where change operations are disabled.
		var disabled = Singleton<ProjectOpener>.Instance.AllChangeOperationsDisabled();
		deleteButton.Passive = !active || disabled;
		multiSelectButton.Passive = !active || disabled;
		
		importButton.Passive = !active || disabled;
		
		exportButton.Passive = !active;
	}
	
	public void RefreshReportingAccessibility()
	{
		// Reporting is usable only for a cloud project whose local user has access level 3 or 4. A
		// null anywhere in the chain of project, reference and list item, or a missing user,
		// leaves the button passive.
		bool isCloudProject = false;

		var proj = Singleton<ProjectOpener>.Instance.LoadedProject;
		
		if (proj != null)
		{
			var prjRef = proj.GetProjectReference();
			if (prjRef != null)
			{
				var prjItem = RevisionControl.GetProjectsListItem(prjRef);
				isCloudProject = prjItem != null && prjItem.IsCloud;
			}
		}
		
		
		bool currentUserhasManageAccess = false;
		var user = Singleton<AccountController>.Instance.LocalUser;
		if (user != null)
		{
			currentUserhasManageAccess = user.AccessLevel == 4 || user.AccessLevel == 3 || user.AccessLevel == 3;
		}

		reportingButton.Passive  = !(currentUserhasManageAccess && isCloudProject);
	}
}
