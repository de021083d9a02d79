/*
 * Drives a marker info panel that shows either a single-marker view or a multi-marker view, and
 * forwards every panel call and edit event to whichever view is held in guiCurrent. Awake connects
 * the shared gui elements' click, return and done events to small forwarding methods, so each
 * event reaches the current view. Start makes the single view current. SetSingleView and
 * SetMultipleView swap guiCurrent, call Exit on the view being left and switch which edit elements
 * are enabled. The apply and cancel buttons track the multiple view's open edit panel and the
 * block state.
 */
using UnityEngine;
using System.Collections.Generic;
using iGUI;
using vim;
using vib;
using ui.common;
using System;

/// <summary>
/// Awake reads container with GetComponent, so this attribute makes sure an iGUIElement is present
/// on the same object.
/// </summary>
[RequireComponent(typeof(iGUIElement))]
public class iGUIMarkerInfo : MonoBehaviour, iMarkerPanel
{
    [SerializeField]
    private iGUIMarkerInfoSingle guiSingle;

    [SerializeField]
    private iGUIMarkerInfoMultiple guiMultiple;

    [SerializeField]
    private iGUIMarkerInfoBase guiCurrent;
    
    [SerializeField]
    protected MarkerInfoGuiElements ge;

    [System.NonSerialized]
    public iGUIElement container;

    [SerializeField]
    private ui.common.Element blockArea;

    [SerializeField]
    private List<iGUIElement> multipleEditElements;

    [SerializeField]
    private List<iGUIElement> singleEditElements;

    [SerializeField]
    public ui.common.Element applyButton;

    [SerializeField]
    public ui.common.Element cancelButton;
        
    /// <summary>
    /// Raised only when the single view opens or closes an edit panel; the multiple view's toggles
    /// refresh the apply and cancel buttons instead.
    /// </summary>
    public event Action<bool> togglingSingleEditGUI;

    void Awake()
    {
        container = GetComponent<iGUIElement>();
        // Disabling the container closes whatever edit panel the current view has open.
        container.disableCallback += x =>
        {
            guiCurrent.ForceCloseAnyEditPanel();
        };

        // A change in the watchers list height changes the total content height, so the current
        // view sums its scroll area again.
        ge.watchers.heightChanged += () =>
        {
            guiCurrent.RecalculateScrollArea();
        };

        ge.watchers.editClicked += EditWatchersClicked;
        
        ge.status.onEdit += EditStatusClicked;
         
        ge.guiEditTitle.onReturn += ReturnFromEditTitle;
        ge.guiEditStatus.onReturn += ReturnFromEditStatus;
        ge.guiEditTags.onDone += ReturnFromEditTags;
        ge.guiEditAssignee.onDone += ReturnFromEditAssignee;
        ge.guiEditReporter.onDone += ReturnFromEditReporter;
        ge.guiEditWatchers.onDone += ReturnFromEditWatchers;
        ge.guiEditDate.onDone += ReturnFromEditDate;


        ge.deadline.onClick += EditDeadlineClick;
        ge.assignee.onClick += EditAssigneeClick;
        ge.reporter.onClick += EditReporterClick; 
        
        ge.tags.onEdit += EditTagsClick;
        ge.title.onEdit += EditTitleClick;
        
        blockArea.clickCallback += () =>
        {
        };

        guiMultiple.toggledEditGUI += HandleTogglingEditGUI;
        guiSingle.toggledEditGUI += HandleSingleToggledEditGUI;

        // When Markers2 has no instance, permission and project changes are never subscribed and
        // field accessibility is refreshed only through ToggleBlock.
        if (aux.Singleton<Markers2>.Instance != null)
        {
            aux.Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshFieldsAccessibility;
            // The project argument is ignored; a project change reruns the same accessibility
            // refresh as a permission change.
            aux.Singleton<Markers2>.Instance.OnLoadedProjectChanged += (vib.Project p) => { RefreshFieldsAccessibility(); };
        }
        aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
    }
    
    void HandleOnLanguageWasChanged()
    {
        if (guiCurrent != null)
        {
            guiCurrent.HandleOnLanguageWasChanged();
        }
    }

    void HandleSingleToggledEditGUI(bool editVisible)
    {
        if (togglingSingleEditGUI != null)
        {
            togglingSingleEditGUI(editVisible);
        }
    }

    void Start()
    {
        // Start runs after Awake, so all handlers are wired before the first view is set up;
        // ToggleView(true) enables the single-only elements and hides the multi-only ones.
        guiCurrent = guiSingle;
        ToggleView(true);
        guiCurrent.RecalculateScrollArea();
    }

    private void HandleTogglingEditGUI(bool editVisible)
    {               
        RefreshApplyCancelMultieditButtons();
    }

    /// <summary>
    /// Apply and cancel are enabled only while the multiple view is current, it has no edit panel
    /// open and blockArea is not enabled; for example, while the tags editor is open in the
    /// multiple view both buttons are off, and when it closes HandleTogglingEditGUI runs this again
    /// and turns them on.
    /// </summary>
    void RefreshApplyCancelMultieditButtons()
    {
        if(guiCurrent == guiMultiple)
        {
            applyButton.setEnabled(guiMultiple.currentEditGui == null && !blockArea.enabled);
            cancelButton.setEnabled(guiMultiple.currentEditGui == null && !blockArea.enabled);
        }
        else
        {
            applyButton.setEnabled(false);
            cancelButton.setEnabled(false);
        }
    }

    public void ToggleBlock(bool blocked)
    {
        // Order matters: blockArea's enabled state must be set before
        // RefreshApplyCancelMultieditButtons, which reads it, or the buttons would reflect the
        // previous block state.
        guiCurrent.ToggleBlock(blocked);
        if (!blocked)
        {
            RefreshFieldsAccessibility();
        }

        blockArea.setEnabled(blocked);

        RefreshApplyCancelMultieditButtons();
        container.refreshRect();
    }

    public void ToggleVisibility(bool visible)
    {
        container.setEnabled(visible);

        // Hiding also closes any open edit panel; showing again does not reopen it.
        if (!visible)
        {
            guiCurrent.ForceCloseAnyEditPanel();
        }
    }
    
    public bool IsVisible
    {
        get
        {
            return container.enabled;
        }
    }

    void ToggleView(bool single)
    {
        // Each element in singleEditElements and multipleEditElements belongs to exactly one mode,
        // and the shared sub-elements are told the mode; title and created date are shown only in
        // single mode.
        singleEditElements.ForEach(e => { e.setEnabled(single); });
        multipleEditElements.ForEach(e => { e.setEnabled(!single); });
        ge.guiEditStatus.ToggleView(single);
        ge.guiEditReporter.ToggleView(single);
        ge.guiEditAssignee.ToggleView(single);
        ge.guiEditDate.ToggleView(single);
        ge.watchers.ToggleSingleView(single);
        ge.tags.ToggleSingleView(single);
        ge.title.container.setEnabled(single);
        ge.created.container.setEnabled(single);
    }

    #region iMarkerPanel

    /// <summary>
    /// Always refreshes the single view, even while the multiple view is current.
    /// </summary>
    public void Refresh(MarkerComponent comp)
    {
        guiSingle.Refresh(comp);
    }

    public void SetSingleView(MarkerComponent markerComp)
    {
        // Exit and ToggleView run only on a real switch from the multiple view, so repeated calls
        // just refresh the single view; a null marker clears it instead.
        if (guiCurrent == guiMultiple)
        {
            guiMultiple.Exit();
            ToggleView(true);
        }
        guiCurrent = guiSingle;
        if (markerComp == null)
        {            
            Clear();
        }
        else
        {
            guiSingle.Refresh(markerComp);
        }
        RefreshApplyCancelMultieditButtons();
    }

    public void SetMultipleView(List<MarkerComponent> markerComps)
    {
        // Mirrors SetSingleView: the single view is exited only on a real switch, and a null list
        // clears the multiple view.
        if (guiCurrent == guiSingle)
        {
            guiSingle.Exit();
            ToggleView(false);
        }
        guiCurrent = guiMultiple;
        
        if (markerComps == null)
        {
            Clear();
        }
        else
        {
            guiMultiple.Refresh(markerComps);
        }
        RefreshApplyCancelMultieditButtons();
    }
    
    public void ApplyMultipleChanges(out int count, out int countAppliedAll)
    {
        // The outputs are zeroed first so that callers get 0 and 0 when the single view is current
        // and nothing is applied.
        count = 0;
        countAppliedAll = 0;
        if (guiCurrent == guiMultiple)
        {
            guiMultiple.Apply(out count, out countAppliedAll);
        }
    }

    public void ForceCloseAnyEditPanel()
    {
        guiCurrent.ForceCloseAnyEditPanel();
    }

    void RefreshFieldsAccessibility()
    {
        guiCurrent.RefreshFieldsAccessibility();
    }

    public void HandleCommentsReaded(MarkerComponent comp)
    {
        guiCurrent.HandleCommentsReaded(comp);
    }

    public void HandleMarkerReaded(MarkerComponent comp)
    {
        guiCurrent.HandleMarkerReaded(comp);
    }

    public void HandleMarkerCommentsAdded(MarkerComponent comp)
    {
        guiCurrent.HandleMarkerCommentsAdded(comp);
    }

    public void HandleFieldChanged(MarkerComponent comp, Marker.Field fields)
    {
        guiCurrent.HandleFieldChanged(comp, fields);
    }

    public void HangleTeamChanged()
    {
        guiCurrent.HangleTeamChanged();
    }

    public void HandleTagsChanged()
    {
        guiCurrent.HandleTagsChanged();
    }

    public void Clear()
    {
        guiCurrent.Clear();
    }

    #endregion

    #region click events

    void EditWatchersClicked()
    {
        guiCurrent.EditWatchersClicked();
    }
    
    void ReturnFromEditWatchers(List<Project.TeamUser> selected)
    {
        guiCurrent.ReturnFromEditWatchers(selected);
    }

    void VisibilityClicked()
    {
        guiCurrent.VisibilityClicked();
    }
    
    void IAmWatchingThisClicked()
    {
        guiCurrent.IAmWatchingThisClicked();
    }
    
    void EditAssigneeClick()
    {
        guiCurrent.EditAssigneeClick();
    }

    void ReturnFromEditAssignee(Project.TeamUser selectedUser)
    {        
        guiCurrent.ReturnFromEditAssignee(selectedUser);
    }

    void EditReporterClick()
    {
        guiCurrent.EditReporterClick();
    }

    void ReturnFromEditReporter(Project.TeamUser selectedUser)
    {        
        guiCurrent.ReturnFromEditReporter(selectedUser);
    }

    protected virtual void EditTitleClick()
    {        
        guiCurrent.EditTitleClick();
    }

    protected virtual void ReturnFromEditTitle(string title)
    {
        guiCurrent.ReturnFromEditTitle(title);
    }

    protected virtual void EditStatusClicked()
    {
        guiCurrent.EditStatusClicked();
    }
       
    protected virtual void ReturnFromEditStatus(bool isSelected, Marker.StatusEnum eStatus)
    {
        guiCurrent.ReturnFromEditStatus(isSelected, eStatus);
    }

    protected virtual void EditTagsClick()
    {                
        guiCurrent.EditTagsClick();
    }

    protected virtual void ReturnFromEditTags(List<string> tagslist)
    {        
        guiCurrent.ReturnFromEditTags(tagslist);
    }

    protected virtual void EditDeadlineClick()
    {        
        guiCurrent.EditDeadlineClick();
    }

    protected virtual void ReturnFromEditDate(bool success, System.DateTime date)
    {
        guiCurrent.ReturnFromEditDate(success, date);
    }

    #endregion
}
