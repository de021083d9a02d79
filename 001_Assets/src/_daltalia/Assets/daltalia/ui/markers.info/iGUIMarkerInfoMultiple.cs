/*
 * Edits several selected markers at once by holding pending changes and writing them only when
 * Apply is called. Each field keeps a pending value together with a flag, a non-null user or a
 * non-empty list. Refresh shows a highlighted pending value if there is one, otherwise the value
 * all markers share, otherwise a multiple-values state. The Edit…Click handlers open a sub-editor
 * seeded by the same three-way choice, and the ReturnFrom… handlers store its result and call
 * Refresh again. Apply counts how many markers allow every pending change, writes each change
 * through Markers2 and then submits every marker; Exit and Clear drop all pending state.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using services;
using UnityEngine;
using ui;
using static vib.Project;
using vim;
using Color = UnityEngine.Color;
using Daltalia.Localization;
using Marker = vim.Marker;
using vim.Persistence;
using System;


/// <summary>
/// Multiple selection screen.
///  =================
/// [U]-------[1][2][5] - markers IDs area
/// =================
/// </summary>
public class iGUIMarkerInfoMultiple : iGUIMarkerInfoBase
{
    #region  Editable components

    /// <summary>
    /// Toggle row for whether the current user watches the markers; its edit button opens
    /// myWatchEdit instead of flipping the toggle.
    /// </summary>
    [SerializeField]
    public GuiMarkerInfoToggle iAmWatchingThis;
    /// <summary>
    /// Toggle row for public visibility; its edit button opens visibilityEdit, whose result becomes
    /// a pending change.
    /// </summary>
    [SerializeField]
    public GuiMarkerInfoToggle publicToggle;
    /// <summary>
    /// Sub-editor for the user's own watch state; onFinish reports whether a choice was made and
    /// which value was chosen.
    /// </summary>
    [SerializeField]
    private GUIMarkerEditBool myWatchEdit;
    [SerializeField]
    private GUIMarkerEditBool visibilityEdit;

    #endregion

    #region Selected editable components

    /// <summary>
    /// Pending assignee; null means Apply leaves every marker's assignee untouched.
    /// </summary>
    private TeamUser assigneeSelected;
    private TeamUser reporterSelected;
    /// <summary>
    /// Users to add as watchers on every marker on top of the existing watchers; the current
    /// watchers are not replaced.
    /// </summary>
    private List<TeamUser> watchersAdd = new List<TeamUser>();
    /// <summary>
    /// Status needs a separate flag because the enum has no unset value; statusSelected is read
    /// only while this flag is true.
    /// </summary>
    private bool isStatusSelected = false;
    private Marker.StatusEnum statusSelected;
    /// <summary>
    /// Tags to add to every marker on Apply; an empty list means tags are left as they are.
    /// </summary>
    private List<string> tagsSelected = new List<string>();
    /// <summary>
    /// Read only while isDeadlineSelected is true; MinValue is just the starting value.
    /// </summary>
    private DateTime deadlineSelected = DateTime.MinValue;
    private bool isDeadlineSelected = false;
    /// <summary>
    /// isIAmWatching and isPublic hold the chosen values, which take effect only while their
    /// matching …Selected flag is true.
    /// </summary>
    private bool isMyWatchSelected = false;
    private bool isIAmWatching = false;
    private bool isVisisbilitySelected = false;
    private bool isPublic = false;

    #endregion Selected editable components

    /// <summary>
    /// Passed to every Markers2 change call made by the Apply… helpers; this class never assigns
    /// it, so it keeps the default false.
    /// </summary>
    private bool applyImmediately;

    /// <summary>
    /// Background for fields that hold a pending change; white marks fields that show current
    /// marker data.
    /// </summary>
    [SerializeField]
    private Color highlightColor = Color.blue;

	/// <summary>
	/// Markers on screen; Refresh replaces the list and Clear resets it to empty.
	/// </summary>
	public List<MarkerComponent> markerComponents { get; private set; }

    protected override void Awake()
    {
        base.Awake();

        // Created here so HandleFieldChanged and the refresh helpers never see a null list before
        // the first Refresh.
        markerComponents = new List<MarkerComponent>();

        // The toggles don't flip on click; each opens a sub-editor, and the onFinish handlers
        // wired below turn its result into a pending change.
        publicToggle.editButton.clickCallback += HandlePublicEdit;
        iAmWatchingThis.editButton.clickCallback += HandleMyWatchEdit;

        visibilityEdit.onFinish += OnReturnFromVisibilityEdit;
        myWatchEdit.onFinish += OnReturnFromMyWatchEdit;

        // Restoring the date editor drops the pending deadline instead of setting one.
        this.ge.guiEditDate.onRestore += HandleRestoreDate;
    }

	/// <summary>
	/// Redraws every field from the pending changes and the given markers; an empty list clears the
	/// screen and all pending changes instead.
	/// </summary>
	public void Refresh(List<MarkerComponent> markerComps)
	{
        if (!markerComps.Any())
        {
            Clear();
            return;
        }

        // Stored before the Refresh… helpers run, because they all read markerComponents.
        this.markerComponents = markerComps;

        // Editability is recomputed for the new selection before any field is drawn.
        RefreshFieldsAccessibility();

        ge.scrollView.setEnabled(true);

		ge.idInfo.Refresh(markerComps);

        RefreshStatus();
        RefreshMyWatch();
        RefreshVisibility();

        // The watchers field lists only the users queued to be added, not the markers' current
        // watchers, so it stays empty unless something is queued.
        var watchersBackColor = watchersAdd.Any() ? highlightColor : UnityEngine.Color.white;
        ge.watchers.container.setBackgroundColor(watchersBackColor);
        ge.watchers.Refresh(watchersAdd);

        RefreshDeadline();
        RefreshAssignee();
        RefreshReporter();

        var tagsBackColor = tagsSelected.Any() ? highlightColor : UnityEngine.Color.white;
        ge.tags.container.setBackgroundColor(tagsBackColor);
        ge.tags.Refersh(tagsSelected);

        RecalculateScrollArea();
	}

    /// <summary>
    /// Drops the marker list and every pending change, so a later Apply has nothing to write.
    /// </summary>
    public override void Clear()
    {
        base.Clear();
        this.markerComponents = new List<MarkerComponent>();
        this.ClearChanges();
    }

    public override void HandleOnLanguageWasChanged()
    {
        base.HandleOnLanguageWasChanged();

        // The deadline text comes from MarkersHelper.GetDeadlineString, so it is formatted again
        // after a language change.
        RefreshDeadline();
    }

    /// <summary>
    /// Any change to a selected marker redraws the whole screen; pending changes are kept, so a
    /// pending field still shows its pending value.
    /// </summary>
    public override void HandleFieldChanged(MarkerComponent comp, Marker.Field fields)
    {
        if (this.markerComponents.Contains(comp))
        {
            this.Refresh(markerComponents);
        }
    }

    public override void RefreshFieldsAccessibility()
    {
        this.RefreshFieldsAccessibility(markerComponents);
    }

    public override void ToggleBlock(bool blocked)
    {
        // Blocking sets only the two toggles passive here.
        iAmWatchingThis.Passive = blocked;

        publicToggle.Passive = blocked;
    }

    protected override void RefreshMyWatchAccess(List<MarkerComponent> pMarkers)
    {
        // MyWatchPassive is evaluated over the whole selection, not per marker.
        iAmWatchingThis.Passive = MyWatchPassive(pMarkers);
    }

    protected override void RefreshVisibilytyAccess(List<MarkerComponent> pMarkers)
    {
        publicToggle.Passive = VisibilityPassive(pMarkers);
    }


    public override void HandleTagsChanged()
    {
        // Only the tag editor's list of available tags is reloaded, and only while that editor is
        // open; the pending tags are not touched.
        if (this.currentEditGui == ge.guiEditTags)
        {
            this.ge.guiEditTags.Refresh(Singleton<Markers2>.Instance.GetTags());
        }
    }

    // //////////////////////////////////
    // APPLY
    // //////////////////////////////////
    #region Apply Changes

    private int GetAllowed2Change(Markers2 minst, List<MarkerComponent> mrks, Marker.OP op)
    {
        // Counts the markers whose data allows op according to Markers2.IsEnabled; for example, 5
        // markers of which 3 allow the op gives 3.
        var result = 0;
        for (int i = 0; i < mrks.Count; i++)
        {
            if (minst.IsEnabled(op, mrks[i].data)) { result++; }
        }
        return result;
    }

    /// <summary>
    /// count gets the number of selected markers and countAppliedAll the number that allow every
    /// pending kind of change, as the minimum over the pending fields. Example: 5 markers, pending
    /// watchers allowed on 4 and pending status allowed on 3 gives count 5 and countAppliedAll 3;
    /// with nothing pending both stay 5. Both counts are taken before any change is written, and
    /// the change calls below are still made for every marker.
    /// </summary>
    public void Apply(out int count, out int countAppliedAll)
    {
        var instance = Markers2.Instance;

        count = this.markerComponents.Count;
        countAppliedAll = this.markerComponents.Count;

        // Each check runs only when its field has a pending change, using the same condition as
        // the matching Apply… helper.
        if (watchersAdd.Any())
        {
            countAppliedAll = Mathf.Min(countAppliedAll, GetAllowed2Change(instance, markerComponents, Marker.OP.watches));
        }

        if (assigneeSelected != null)
        {
            countAppliedAll = Mathf.Min(countAppliedAll, GetAllowed2Change(instance, markerComponents, Marker.OP.assigned));
        }
        if (reporterSelected != null)
        {
            countAppliedAll = Mathf.Min(countAppliedAll, GetAllowed2Change(instance, markerComponents, Marker.OP.reporter));
        }

        if (isStatusSelected)
        {
            countAppliedAll = Mathf.Min(countAppliedAll, GetAllowed2Change(instance, markerComponents, Marker.OP.status));
        }

        if (tagsSelected.Any())
        {
            countAppliedAll = Mathf.Min(countAppliedAll, GetAllowed2Change(instance, markerComponents, Marker.OP.tags));
        }

        if (isDeadlineSelected)
        {
            countAppliedAll = Mathf.Min(countAppliedAll, GetAllowed2Change(instance, markerComponents, Marker.OP.deadline));
        }

        // Changing one's own watch state counts as allowed on a marker when either the watch or
        // the watches operation is enabled.
        if (isMyWatchSelected)
        {
            int count2 = 0;
            for (int i = 0; i < markerComponents.Count; i++)
            {

                if (instance.IsEnabled(Marker.OP.watch, markerComponents[i].data) || instance.IsEnabled(Marker.OP.watches, markerComponents[i].data))
                {
                    count2++;
                }
            }
            countAppliedAll = Mathf.Min(countAppliedAll, count2);
        }

        if (isVisisbilitySelected)
        {
            countAppliedAll =
                Mathf.Min(countAppliedAll, GetAllowed2Change(instance, markerComponents, Marker.OP.access));
        }

        // Each helper writes its own field through Markers2; the loop then passes every selected
        // marker to Marker.api.Change with true, even when no field is pending.
        this.ApplyWatchers();
        this.ApplyAssignee();
        this.ApplyReporter();
        this.ApplyStatus();
        this.ApplyTags();
        this.ApplyDeadline();
        this.ApplyMyWatch();
        this.ApplyVisibility();
        foreach (var comp in markerComponents)
        {
            var m = comp.data;
            Marker.api.Change(m, true);
        }
    }

    /// <summary>
    /// Resets the flags and lists that gate Apply; the chosen status, deadline, watch and
    /// visibility values stay behind but are ignored while their flags are false.
    /// </summary>
    private void ClearChanges()
    {
        this.watchersAdd = new List<TeamUser>();
        this.assigneeSelected = null;
        this.reporterSelected = null;
        this.isStatusSelected = false;
        this.tagsSelected = new List<string>();
        this.isDeadlineSelected = false;
        this.isMyWatchSelected = false;
        this.isVisisbilitySelected = false;
    }
    #endregion

    /// <summary>
    /// Forgets pending changes and repaints every field background white to undo the Refresh
    /// highlights; it does not redraw the field contents.
    /// </summary>
    public override void Exit()
    {
        ClearChanges();

        var normalBackColor = UnityEngine.Color.white;
        publicToggle.background.setBackgroundColor(normalBackColor);
        iAmWatchingThis.background.setBackgroundColor(normalBackColor);
        ge.assignee.container.setBackgroundColor(normalBackColor);
        ge.reporter.container.setBackgroundColor(normalBackColor);
        ge.status.background.setBackgroundColor(normalBackColor);
        ge.deadline.RefreshStyle(MarkerInfoCommonField.eStyle.Normal);
        ge.tags.container.setBackgroundColor(normalBackColor);
        ge.watchers.container.setBackgroundColor(normalBackColor);
    }

    /// <summary>
    /// значения из всех выделенных было взято. 
    /// Показывает или значение его, или то что оно разное.
    /// </summary>
    private void RefreshVisibility()
    {
        // The pending choice wins; otherwise Yes or No is shown when all markers agree, and the
        // multiple-values state when they differ.
        var backColor = isVisisbilitySelected ? highlightColor : UnityEngine.Color.white;
        publicToggle.background.setBackgroundColor(backColor);
        if (isVisisbilitySelected)
        {
            publicToggle.SetTex(isPublic ? UserText.Yes : UserText.No);
        }
        else
        {
            bool isPublic;
            if (MarkersHelper.IsSameVisibility(markerComponents, out isPublic))
            {
                publicToggle.SetTex(isPublic ? UserText.Yes : UserText.No);
            }
            else
            {
                publicToggle.ShowMultiple();
            }
        }
    }

    private void HandlePublicEdit()
    {
        // The visibility editor is seeded with the pending choice, or with whether all markers
        // agree and their common value.
        if (this.isVisisbilitySelected)
        {
            this.visibilityEdit.Refresh(this.isVisisbilitySelected, this.isPublic);
        }
        else
        {
            bool isPublicCurrent;
            bool same = MarkersHelper.IsSameVisibility(markerComponents, out isPublicCurrent);
            this.visibilityEdit.Refresh(same, isPublicCurrent);
        }

        ShowEditGui(this.visibilityEdit);
    }

    /// <summary>
    /// anySelected false cancels the pending visibility change, so Apply leaves access untouched.
    /// </summary>
    private void OnReturnFromVisibilityEdit(bool anySelected, bool isPublic)
    {
        ReturnToInfoView();
        this.isVisisbilitySelected = anySelected;
        this.isPublic = isPublic;
        this.Refresh(markerComponents);
    }

    private void ApplyVisibility()
    {
        if (this.isVisisbilitySelected)
        {
            // Every selected marker is set to the chosen access, including markers that already
            // have it.
            foreach (var comp in markerComponents)
            {
                Singleton<Markers2>.Instance.SetAccess(comp.data, isPublic, applyImmediately);
            }
        }
    }

    private void RefreshMyWatch()
    {
        // Same three-way display as RefreshVisibility, driven by the current user's watch state on
        // each marker.
        var backColor = isMyWatchSelected ? highlightColor : UnityEngine.Color.white;
        iAmWatchingThis.background.setBackgroundColor(backColor);
        if (isMyWatchSelected)
        {
            iAmWatchingThis.SetTex(isIAmWatching ? UserText.Yes : UserText.No);
        }
        else
        {
            bool isIAmWatchingCurrent;
            if (MarkersHelper.IsSameUserWatch(markerComponents, out isIAmWatchingCurrent))
            {
                iAmWatchingThis.SetTex(isIAmWatchingCurrent ? UserText.Yes : UserText.No);
            }
            else
            {
                iAmWatchingThis.ShowMultiple();
            }
        }

    }

    private void HandleMyWatchEdit()
    {
        if (this.isMyWatchSelected)
        {
            this.myWatchEdit.Refresh(this.isMyWatchSelected, this.isIAmWatching);
        }
        else
        {
            bool isIAmWatchingCurrent;
            bool same = MarkersHelper.IsSameUserWatch(markerComponents, out isIAmWatchingCurrent);
            this.myWatchEdit.Refresh(same, isIAmWatchingCurrent);
        }

        ShowEditGui(this.myWatchEdit);
    }

    private void OnReturnFromMyWatchEdit(bool anySelected, bool isWatcher)
    {
        ReturnToInfoView();
        // anySelected false cancels the pending watch change; isWatcher is stored anyway and then
        // ignored.
        this.isMyWatchSelected = anySelected;
        this.isIAmWatching = isWatcher;
        this.Refresh(markerComponents);
    }

    /// <summary>
    /// Adds or removes the current user's email in each marker's watcher list and writes only
    /// markers whose state differs from the choice. Example: choosing to watch three markers when
    /// the user already watches one writes two lists.
    /// </summary>
    private void ApplyMyWatch()
    {
        var marker = Markers2.Instance;
        if (isMyWatchSelected)
        {
            foreach (var comp in markerComponents)
            {
                // A new list, so adding or removing here doesn't alter the collection that
                // notNullWatchers returned.
                var currentWatchers = new List<string>(comp.data.notNullWatchers());
                var meEmail = AccountController.Instance.UserEmail;
                var userIsWatcher = marker.UserIsWatcher(comp.data);
                if (this.isIAmWatching == true && !userIsWatcher)
                {
                    currentWatchers.Add(meEmail);
                    marker.ChangeWatchers(comp.data, currentWatchers, this.applyImmediately);
                }
                else if (!this.isIAmWatching && userIsWatcher)
                {
                    var removed = currentWatchers.Remove(meEmail);
                    // If the exact email isn't in the list, Remove returns false and nothing is
                    // written for this marker.
                    if (removed)
                    {
                        marker.ChangeWatchers(comp.data, currentWatchers, applyImmediately);
                    }
                }
            }
        }
    }

    #region Watchers

    public override void EditWatchersClicked()
    {
        // The editor is seeded with the queued additions, not with the markers' existing watchers.
        ge.guiEditWatchers.Refresh(AccountController.Instance.Users, this.watchersAdd);
        ShowEditGui(ge.guiEditWatchers);
    }

    public override void ReturnFromEditWatchers(List<TeamUser> selected)
    {
        ReturnToInfoView();
        // The returned list replaces the queued additions; an empty list cancels them.
        this.watchersAdd = selected;
        Refresh(markerComponents);
    }

    private void ApplyWatchers()
    {
        // AddWatchers is called for every marker even when no user is queued.
        var stringList = watchersAdd.ConvertAll(s => s.EMail);
        foreach (var comp in markerComponents)
        {
            Singleton<Markers2>.Instance.AddWatchers(comp.data, stringList, this.applyImmediately);
        }
    }

    #endregion Watchers

    #region Assignee

    private void RefreshAssignee()
    {
        // A pending assignee wins. Otherwise, once IsSameAssignee holds, the first marker stands
        // for all of them; if the assignees differ, the multiple-values state is shown.
        var backColor = this.assigneeSelected != null ? highlightColor : UnityEngine.Color.white;
        ge.assignee.container.setBackgroundColor(backColor);

        if (this.assigneeSelected != null || MarkersHelper.IsSameAssignee(markerComponents))
        {
            if (this.assigneeSelected != null)
            {
                ge.assignee.ChangeText(assigneeSelected.FullName);
            }
            else
            {
                var user = Markers2.Instance.GetUserName(markerComponents[0].data.Assigned);
                ge.assignee.ChangeText(user);
            }
        }
        else
        {
            ge.assignee.ShowMultiple();
        }
    }

    public override void EditAssigneeClick()
    {
        // Preselects the pending assignee or the shared one found through AccountController; when
        // assignees differ, nothing is preselected.
        TeamUser selectedUser = null;
        var accM = AccountController.Instance;
        if (this.assigneeSelected != null)
        {
            selectedUser = this.assigneeSelected;
        }
        else
        {
            if (MarkersHelper.IsSameAssignee(markerComponents))
            {
                selectedUser = accM.FindUser(markerComponents[0].data.Assigned);
            }

        }
        ge.guiEditAssignee.Refresh(accM.Users, selectedUser);
        ShowEditGui(ge.guiEditAssignee);
    }

    public override void ReturnFromEditAssignee(TeamUser selectedUser)
    {
        ReturnToInfoView();
        // A null result clears the pending assignee, so Apply leaves assignees unchanged.
        this.assigneeSelected = selectedUser;
        Refresh(markerComponents);
    }

    private void ApplyAssignee()
    {
        if (this.assigneeSelected != null)
        {
            var mail = this.assigneeSelected.EMail;
            foreach (var comp in markerComponents)
            {
                Singleton<Markers2>.Instance.ChangeAssignee(comp.data, mail, this.applyImmediately);
            }
        }
    }

    #endregion Assignee

    #region Reporter

    private void RefreshReporter()
    {
        // Same three-way display as RefreshAssignee, applied to the reporter.
        var backColor = this.reporterSelected != null ? highlightColor : UnityEngine.Color.white;
        ge.reporter.container.setBackgroundColor(backColor);

        if (this.reporterSelected != null || MarkersHelper.IsSameReporter(markerComponents))
        {
            if (this.reporterSelected != null)
            {
                ge.reporter.ChangeText(reporterSelected.FullName);
            }
            else
            {
                var user = Markers2.Instance.GetUserName(markerComponents[0].data.Reporter);
                ge.reporter.ChangeText(user);
            }
        }
        else
        {
            ge.reporter.ShowMultiple();
        }
    }

    public override void EditReporterClick()
    {
        TeamUser selectedUser = null;
        var accM = AccountController.Instance;
        if (this.reporterSelected != null)
        {
            selectedUser = this.reporterSelected;
        }
        else
        {
            if (MarkersHelper.IsSameReporter(markerComponents))
            {
                selectedUser = accM.FindUser(markerComponents[0].data.Reporter);
            }

        }

        ge.guiEditReporter.Refresh(accM.Users, selectedUser);
        ShowEditGui(ge.guiEditReporter);
    }

    public override void ReturnFromEditReporter(TeamUser selectedUser)
    {
        ReturnToInfoView();
        // A null result clears the pending reporter.
        this.reporterSelected = selectedUser;
        Refresh(markerComponents);
    }

    private void ApplyReporter()
    {
        if (this.reporterSelected != null)
        {
            var mail = this.reporterSelected.EMail;
            foreach (var comp in markerComponents)
            {
                Singleton<Markers2>.Instance.ChangeReporter(comp.data, mail, this.applyImmediately);
            }
        }
    }

    #endregion Reporter


    #region Status
    private void RefreshStatus()
    {
        // A pending status is shown directly; otherwise the status field is built from all the
        // selected markers.
        var backColor = isStatusSelected ? highlightColor : UnityEngine.Color.white;
        ge.status.background.setBackgroundColor(backColor);
        if (this.isStatusSelected)
        {
            ge.status.Refresh(statusSelected);
        }
        else
        {
            ge.status.Refersh(markerComponents);
        }
    }

    public override void EditStatusClicked()
    {
        // The editor is shown before its selection is set; with mixed statuses the selection is
        // cleared, so no status looks chosen.
        ShowEditGui(ge.guiEditStatus);
        if (this.isStatusSelected)
        {
            ge.guiEditStatus.SelectStatus(this.statusSelected);
        }
        else
        {
            if (MarkersHelper.IsSameSatuses(markerComponents))
            {
                ge.guiEditStatus.SelectStatus(markerComponents[0].data.Status);
            }
            else 
            {
                ge.guiEditStatus.ClearSelection();
            }
        }
    }

    public override void ReturnFromEditStatus(bool isSelected, Marker.StatusEnum eStatus)
    {
        ReturnToInfoView();
        // isSelected false cancels the pending status; eStatus is stored anyway and ignored.
        this.isStatusSelected = isSelected;
        this.statusSelected = eStatus;
        Refresh(markerComponents);
    }

    private void ApplyStatus()
    {
        if (isStatusSelected)
        {
            foreach (var comp in markerComponents)
            {
                Singleton<Markers2>.Instance.ChangeStatus(comp.data, statusSelected, this.applyImmediately);
            }
        }
    }
    #endregion Status

    #region Tags

    public override void EditTagsClick()
    {
        // The tag editor is seeded with the pending tags rather than the markers' current tags.
        ge.guiEditTags.Refresh(Singleton<Markers2>.Instance.GetTags(), tagsSelected);
        ShowEditGui(ge.guiEditTags);
    }

    public override void ReturnFromEditTags(List<string> tagslist)
    {
        ReturnToInfoView();
        this.tagsSelected = tagslist;
        Refresh(markerComponents);
    }

    private void ApplyTags()
    {
        if (tagsSelected.Any())
        {
            foreach (var comp in markerComponents)
            {
                // AddTags adds the pending tags to each marker rather than replacing its tags.
                Singleton<Markers2>.Instance.AddTags(comp.data, tagsSelected, this.applyImmediately);
            }
        }
    }

    #endregion Tags

    #region Deadline

    private void RefreshDeadline()
    {
        // A pending deadline is marked by the EditSelected style instead of a background colour.
        var deadlineStyle = this.isDeadlineSelected
                                       ? MarkerInfoCommonField.eStyle.EditSelected
                                       : MarkerInfoCommonField.eStyle.Normal;
        ge.deadline.RefreshStyle(deadlineStyle);
        if (this.isDeadlineSelected || MarkersHelper.IsSameDeadline(markerComponents))
        {

            // Shows the pending date, or the first marker's Deadline when all markers share it.
            var showDate = this.isDeadlineSelected ? this.deadlineSelected : markerComponents[0].data.Deadline;
            var deadline = MarkersHelper.GetDeadlineString(showDate);
            ge.deadline.ChangeText(deadline);
        }
        else
        {
            ge.deadline.ShowMultiple();
        }
    }

    public override void EditDeadlineClick()
    {
        // Seeds the date editor with the pending date, the shared deadline in local time, or
        // DateTime.MinValue when the deadlines differ.
        DateTime date;
        if (this.isDeadlineSelected)
        {
            date = this.deadlineSelected;
        }
        else
        {
            if (MarkersHelper.IsSameDeadline(markerComponents))
            {
                date = markerComponents[0].data.DeadlineLocal();
            }
            else
            {
                date = DateTime.MinValue;
            }
        }

        ge.guiEditDate.Refresh(date);
        ShowEditGui(ge.guiEditDate);
    }

    private void HandleRestoreDate()
    {
        ReturnToInfoView();
        this.isDeadlineSelected = false;
        Refresh(markerComponents);
    }

    public override void ReturnFromEditDate(bool success, DateTime date)
    {
        ReturnToInfoView();
        // success false drops the pending deadline; the date is stored anyway and ignored.
        this.isDeadlineSelected = success;
        this.deadlineSelected = date;
        Refresh(markerComponents);
    }

    private void ApplyDeadline()
    {
        if (isDeadlineSelected)
        {
            foreach (var comp in markerComponents)
            {
                Singleton<Markers2>.Instance.ChangeDeadline(comp.data, deadlineSelected, this.applyImmediately);
            }
        }
    }
    #endregion Deadline
}
