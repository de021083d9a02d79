/*
 * Shows a single marker and writes every edit to it at once through Markers2, with the immediate
 * flag set to true. Refresh redraws all fields from the marker's data. The Edit… handlers open an
 * editor, and the ReturnFrom… handlers send its result to Markers2 without redrawing. The redraw
 * comes through HandleFieldChanged when the marker reports a change; that handler also closes an
 * open editor whose field changed underneath it.
 */
using System;
using System.Collections.Generic;
using aux;
using services;
using ui;
using static vib.Project;
using vim;
using vim.Persistence;
using Daltalia.Localization;

/// <summary>
/// Single marker edition screen.
/// =================
/// [U]-------[1] - marker ID number area with a single marker number
/// =================
/// </summary>
public class iGUIMarkerInfoSingle : iGUIMarkerInfoBase
{
    #region Components
    //Private visual elements

    // Group1 - toogles

    [UnityEngine.SerializeField]
    private ui.common.ToggleButton publicToggle;
    [UnityEngine.SerializeField]
    private ui.common.ToggleButton iAmWatchingThis;

    #endregion

	/// <summary>
	/// The marker on screen; null until the first Refresh, which is why the language, accessibility
	/// and tag handlers check for it.
	/// </summary>
	public MarkerComponent markerComponent { get; private set; }

    protected override void Awake()
    {
        base.Awake();

        // These toggles change the marker directly on click instead of opening an editor.
        iAmWatchingThis.clickCallback +=this.IAmWatchingThisClicked;

        publicToggle.clickCallback += this.VisibilityClicked;
    }

	public void Refresh(MarkerComponent markerComp)
	{
		// Switching to a different marker force-closes any open editor and clears the tag editor,
		// so no edit begun on the previous marker stays open; the same marker is just redrawn.
		if (markerComponent != markerComp)
		{
			this.ForceCloseAnyEditPanel();
			this.ge.guiEditTags.Clear();
		}

		this.markerComponent = markerComp;
		// The accessibility, id and status helpers take a list, so the single marker is wrapped in
		// one.
		var markers = new List<MarkerComponent>() { markerComponent };
		var marker = markerComp.data;

        RefreshFieldsAccessibility();

        ge.scrollView.setEnabled(true);

		ge.idInfo.Refresh(markers);

		ge.status.Refersh(markers);

		ge.title.Refersh(marker.notNullTitle());
		// Toggle state 1 means on and 0 means off; the click handlers read the same mapping back.
		iAmWatchingThis.CurrentState = Singleton<Markers2>.Instance.UserIsWatcher(marker) ? 1 : 0;
		var currentWatchers = Singleton<Markers2>.Instance.GetWatchers(marker);
		ge.watchers.Refresh(currentWatchers);
		publicToggle.CurrentState = marker.IsPublic() ? 1 : 0;
		RefreshCreated(marker);
		RefreshDeadline(marker);
		ge.assignee.ChangeText(Singleton<Markers2>.Instance.GetUserName(marker.Assigned));
		ge.reporter.ChangeText(Singleton<Markers2>.Instance.GetUserName(marker.Reporter));
		ge.tags.Refersh(marker.Tags);

		RecalculateScrollArea();
	}

    public override void HandleOnLanguageWasChanged()
    {
        base.HandleOnLanguageWasChanged();
        // Only texts that depend on the language are redrawn, and only after a marker has been
        // shown.
        if (this.markerComponent != null)
        {
            RefreshDeadline(this.markerComponent.data);
            RefreshCreated(this.markerComponent.data);
        }
    }

    private void RefreshDeadline(Marker data)
    {
        ge.deadline.ChangeText(MarkersHelper.GetDeadlineString(data.Deadline));
        // The Overdue style is used when MarkerElementView.IsDeadline reports true for the marker.
        var style = MarkerElementView.IsDeadline(data) ? MarkerInfoCommonField.eStyle.Overdue : MarkerInfoCommonField.eStyle.Normal;
        ge.deadline.RefreshStyle(style);
    }

    private void RefreshCreated(Marker data)
    {
        var culture = Singleton<LocalizationImpl>.Instance.currentCulture;
        var created = data.Created.ToLocalTime();
        // The creation time is converted to local time first, then formatted in the current UI
        // culture, so the month abbreviation follows the selected language.
        ge.created.ChangeText(created.ToString("dd/MMM/yyyy", culture));
    }

    public override void HandleFieldChanged(MarkerComponent comp, Marker.Field fields)
    {
        // Changes to other markers are ignored. After the redraw, at most one editor is closed:
        // each CloseIfChanged pairs a field flag with its editor, and the first that returns true
        // ends the checks.
        if (this.markerComponent == comp)
        {
            this.Refresh(markerComponent);

            if (currentEditGui != null && fields != Marker.Field.none)
            {
                if (CloseIfChanged(fields, Marker.Field.title, ge.guiEditTitle)) return;
                if (CloseIfChanged(fields, Marker.Field.status, ge.guiEditStatus)) return;
                if (CloseIfChanged(fields, Marker.Field.tags, ge.guiEditTags)) return;
                if (CloseIfChanged(fields, Marker.Field.assigned, ge.guiEditAssignee)) return;
                if (CloseIfChanged(fields, Marker.Field.reporter, ge.guiEditReporter)) return;
                if (CloseIfChanged(fields, Marker.Field.watchers, ge.guiEditWatchers)) return;
                if (CloseIfChanged(fields, Marker.Field.deadline, ge.guiEditDate)) return;
            }
        }
    }

    public override void ToggleBlock(bool blocked)
    {
        iAmWatchingThis.Passive = blocked;

        publicToggle.Passive = blocked;
    }

    public override void RefreshFieldsAccessibility()
    {
        if (this.markerComponent != null)
        {
            this.RefreshFieldsAccessibility(new List<MarkerComponent>() { markerComponent });
        }
    }

    protected override void RefreshMyWatchAccess(List<MarkerComponent> pMarkers)
    {
        iAmWatchingThis.Passive = MyWatchPassive(pMarkers);
    }

    protected override void RefreshVisibilytyAccess(List<MarkerComponent> pMarkers)
    {
        publicToggle.Passive = VisibilityPassive(pMarkers);
    }
    /// <summary>
    /// Read and comment notifications redraw only the id area, and only for the marker on screen.
    /// </summary>
    public override void HandleCommentsReaded(MarkerComponent comp)
    {
        RefreshIdInfo(comp);
    }

    public override void HandleMarkerReaded(MarkerComponent comp)
    {
        RefreshIdInfo(comp);
    }

    public override void HandleMarkerCommentsAdded(MarkerComponent comp)
    {
        RefreshIdInfo(comp);
    }

    private void RefreshIdInfo(MarkerComponent comp)
    {
        if (this.markerComponent == comp)
        {
            this.ge.idInfo.Refresh(new List<MarkerComponent>() { markerComponent });
        }
    }
    public override void HandleTagsChanged()
    {
        // The tags on screen are redrawn from the marker, and the tag editor's list of available
        // tags is reloaded if that editor is open.
        if (this.markerComponent != null)
        {
            this.ge.tags.Refersh(markerComponent.data.Tags);
        }
        if (this.currentEditGui == ge.guiEditTags)
        {
            this.ge.guiEditTags.Refresh(Singleton<Markers2>.Instance.GetTags());
        }
    }

    public override void EditWatchersClicked()
    {
        ge.guiEditWatchers.Refresh(AccountController.Instance.Users, Singleton<Markers2>.Instance.GetWatchers(markerComponent.data));
        this.ShowEditGui(ge.guiEditWatchers);
    }

    public override void ReturnFromEditWatchers(List<TeamUser> selected)
    {
        ReturnToInfoView();
        // The editor's selection replaces the whole watcher list.
        var stringList = selected.ConvertAll(s => s.EMail);
        Singleton<Markers2>.Instance.ChangeWatchers(this.markerComponent.data, stringList, true);
    }

    public override void VisibilityClicked()
    {
        // The toggle flips first, so its new state is what gets sent: state 1 after the flip makes
        // the marker public.
        this.publicToggle.Toggle();
        Singleton<Markers2>.Instance.SetAccess(markerComponent.data, publicToggle.CurrentState == 1, true);
    }

    public override void IAmWatchingThisClicked()
    {
        // The toggle flips first, and the new state decides whether the user's email is added or
        // removed. If the marker data already matches the new state, an error is logged and
        // nothing is written.
        this.iAmWatchingThis.Toggle();
        // A new list, so adding or removing here doesn't alter the collection that notNullWatchers
        // returned.
        var watchers = new List<string>(markerComponent.data.notNullWatchers());
        var meEmail = AccountController.Instance.UserEmail;
        var userIsWatcher = Markers2.Instance.UserIsWatcher(markerComponent.data);
        if (iAmWatchingThis.CurrentState == 1)
        {
            if (!userIsWatcher)
            {
                watchers.Add(meEmail);
                Markers2.Instance.ChangeWatchers(markerComponent.data, watchers, true);
            }
            else
            {
                UnityEngine.Debug.LogError("user already exists in wathcers");
            }
        }
        else
        {
            if (userIsWatcher)
            {
                var removed = watchers.Remove(meEmail);
                if (removed)
                {
                    Singleton<Markers2>.Instance.ChangeWatchers(markerComponent.data, watchers, true);
                }
            }
            else
            {
                UnityEngine.Debug.LogError("user are not in watchers");
            }
        }
    }

    public override void EditPaintClick()
    {        
        UnityEngine.Debug.LogWarning("EditPaintClick");
    }

    #region  EditAssignee

    public override void EditAssigneeClick()
    {
        TeamUser selectedUser = null;
        var accM = AccountController.Instance;
        selectedUser = accM.FindUser(markerComponent.data.Assigned);

        ge.guiEditAssignee.Refresh(accM.Users, selectedUser);
        ShowEditGui(ge.guiEditAssignee);
    }

    public override void ReturnFromEditAssignee(TeamUser selectedUser)
    {
        ReturnToInfoView();
        // A null selection leaves the assignee unchanged.
        if (selectedUser!= null)
        {
            var mail = selectedUser.EMail;
            Singleton<Markers2>.Instance.ChangeAssignee(this.markerComponent.data, mail, true);
        }
    }

    #endregion EditAssignee

    #region Reporter

    public override void EditReporterClick()
    {
        TeamUser selectedUser = null;
        var accM = AccountController.Instance;
        selectedUser = accM.FindUser(markerComponent.data.Reporter);
        ge.guiEditReporter.Refresh(accM.Users, selectedUser);
        ShowEditGui(ge.guiEditReporter);
    }

    public override void ReturnFromEditReporter(TeamUser selectedUser)
    {
        ReturnToInfoView();
        // A null selection leaves the reporter unchanged.
        if (selectedUser != null)
        {
            var mail = selectedUser.EMail;
            Singleton<Markers2>.Instance.ChangeReporter(this.markerComponent.data, mail, true);
        }
    }

    #endregion Reporter

    #region  Title

    public override void EditTitleClick()
    {
        ge.guiEditTitle.Refersh(markerComponent.data.notNullTitle());
        ShowEditGui(ge.guiEditTitle);
        // Focus is set after the editor is shown, so typing goes straight into the title.
        ge.guiEditTitle.FocusOnText();
    }

    public override void ReturnFromEditTitle(string title)
    {
        ReturnToInfoView();
        // Only a title that differs from the current one is written.
        if (markerComponent.data.notNullTitle() != title)
        {
            Singleton<Markers2>.Instance.ChangeTitle(markerComponent.data, title, true);
        }
    }

    #endregion  Title

    #region  Status

    public override void EditStatusClicked()
    {
        ShowEditGui(ge.guiEditStatus);
        ge.guiEditStatus.SelectStatus(markerComponent.data.Status);
    }

    public override void ReturnFromEditStatus(bool isSelected, Marker.StatusEnum eStatus)
    {
        ReturnToInfoView();
        // isSelected false means the edit was cancelled and the status stays as it is.
        if (isSelected)
        {
            Singleton<Markers2>.Instance.ChangeStatus(this.markerComponent.data, eStatus, true);
        }
    }

    #endregion  Status

    #region  Tags

    public override void EditTagsClick()
    {
        ge.guiEditTags.Refresh(Singleton<Markers2>.Instance.GetTags(), this.markerComponent.data.notNullTags());
        ShowEditGui(ge.guiEditTags);
    }

    public override void ReturnFromEditTags(List<string> tagslist)
    {
        ReturnToInfoView();
        // The editor's result replaces the whole tag list, so tags removed in the editor are
        // removed from the marker.
        Singleton<Markers2>.Instance.ChangeTags(this.markerComponent.data, tagslist, true);
    }

    #endregion

    #region Deadline

    public override void EditDeadlineClick()
    {
        // Seeded with the deadline in local time; on return, success false leaves the deadline
        // unchanged.
        ge.guiEditDate.Refresh(markerComponent.data.DeadlineLocal());
        ShowEditGui(ge.guiEditDate);
    }

    public override void ReturnFromEditDate(bool success, DateTime date)
    {
        ReturnToInfoView();
        if (success)
        {
            Singleton<Markers2>.Instance.ChangeDeadline(this.markerComponent.data, date, true);
        }
    }
    #endregion

}
