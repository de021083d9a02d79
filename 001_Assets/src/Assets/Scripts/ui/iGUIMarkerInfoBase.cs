/*
 * Serves as the base for the single and multiple marker info views: it gives empty default
 * handlers for the events forwarded by iGUIMarkerInfo and holds the logic both views share. Awake
 * collects the scrollable child elements whose heights RecalculateScrollArea later sums.
 * RefreshFieldsAccessibility(List) makes each field passive from the markers' allowed operations.
 * ShowEditGui, ReturnToInfoView and ToggleBetweenInfoAndOtherGUI switch between the info container
 * and one edit panel, record it in currentEditGui and raise toggledEditGUI.
 */
using UnityEngine;
using System.Collections.Generic;
using iGUI;
using vim;
using vib;
using System;

// base class for single and multiple marker info gui's
public class iGUIMarkerInfoBase : MonoBehaviour
{
    [System.NonSerialized]
    public iGUIElement container;

    [SerializeField]
    protected MarkerInfoGuiElements ge;

    public event Action<bool> toggledEditGUI;
    
    /// <summary>
    /// Null means the info container is showing; it is changed only in
    /// ToggleBetweenInfoAndOtherGUI.
    /// </summary>
    public iEditInfo currentEditGui;

    /// <summary>
    /// Filled once in Awake, so children added to infoElementsContainer later are not counted in
    /// the scroll height.
    /// </summary>
    protected List<iGUIElement> scrollElems = new List<iGUIElement>();

    protected virtual void Awake()
    {
        container = GetComponent<iGUIElement>();
        scrollElems.Clear();
        // Iterating a Transform yields only its direct children, so nested elements are not
        // collected.
        foreach( Transform t in ge.infoElementsContainer.transform)
        {
            iGUIElement elem = t.gameObject.GetComponent<iGUIElement>();
            if (elem != null)
            {
                scrollElems.Add(elem);
            }
        }
    }
    
    public virtual void HandleOnLanguageWasChanged()
    {

    }

    public virtual void RefreshFieldsAccessibility()
    {

    }

    public virtual void Exit() { }
    public virtual void ToggleBlock(bool blocked) { }
    
    /// <summary>
    /// A field becomes passive when all change operations are disabled or when no marker in the
    /// list allows its operation; if one of two markers allows SET_TITLE, the title stays editable.
    /// An empty list makes TrueForAll true, so every field turns passive and Exists turns adding
    /// tags off.
    /// </summary>
    protected virtual void RefreshFieldsAccessibility(List<MarkerComponent> pMarkers)
    {
        if(pMarkers == null)
        {
            return;
        }
        Markers2 manager = aux.Singleton<Markers2>.Instance;
        ProjectOpener po = aux.Singleton<ProjectOpener>.Instance;

        ge.reporter.Passive = po.AllChangeOperationsDisabled() || 
                                pMarkers.TrueForAll(m => !manager.IsEnabled(Marker.OP.SET_REPORTER, m.data));
        
        ge.assignee.Passive = po.AllChangeOperationsDisabled() || 
                                pMarkers.TrueForAll(m => !manager.IsEnabled(Marker.OP.SET_ASSIGNEE, m.data));

        ge.deadline.Passive = po.AllChangeOperationsDisabled() || 
                                pMarkers.TrueForAll(m => !manager.IsEnabled(Marker.OP.SET_DUE, m.data));

        RefreshMyWatchAccess(pMarkers);

        ge.status.Passive = po.AllChangeOperationsDisabled() ||
                                pMarkers.TrueForAll(m => !manager.IsEnabled(Marker.OP.SET_STATUS, m.data));

        ge.tags.Passive = po.AllChangeOperationsDisabled() ||
                                pMarkers.TrueForAll(m => !manager.IsEnabled(Marker.OP.SET_TAGS, m.data));

        ge.title.Passive = po.AllChangeOperationsDisabled() ||
                                pMarkers.TrueForAll(m => !manager.IsEnabled(Marker.OP.SET_TITLE, m.data));

        ge.watchers.Passive = po.AllChangeOperationsDisabled() ||
                                pMarkers.TrueForAll(m => !manager.IsEnabled(Marker.OP.WATCHERS, m.data));

        // Unlike the passive flags, which are negated, this passes a positive flag: adding tags is
        // allowed when at least one marker allows SET_SECONDARY.
        ge.guiEditTags.RefreshAddTagAccessibility(!po.AllChangeOperationsDisabled() && 
                                pMarkers.Exists(m => manager.IsEnabled(Marker.OP.SET_SECONDARY, m.data)));

        RefreshVisibilytyAccess(pMarkers);
    }

    protected bool MyWatchPassive(List<MarkerComponent> pMarkers)
    {
        Markers2 manager = aux.Singleton<Markers2>.Instance;
        // Watching is passive only when every marker allows neither REMOVE_FROM_WATCHERS nor
        // WATCHERS.
        return aux.Singleton<ProjectOpener>.Instance.AllChangeOperationsDisabled() || 
                        pMarkers.TrueForAll(m => !manager.IsEnabled(Marker.OP.REMOVE_FROM_WATCHERS, m.data) 
                        && !manager.IsEnabled(Marker.OP.WATCHERS, m.data));
    }

    protected bool VisibilityPassive(List<MarkerComponent> pMarkers)
    {
        Markers2 manager = aux.Singleton<Markers2>.Instance;
        return aux.Singleton<ProjectOpener>.Instance.AllChangeOperationsDisabled() ||
                        pMarkers.TrueForAll(m => !manager.IsEnabled(Marker.OP.SET_PRIVACY, m.data));
    }

    protected virtual void RefreshMyWatchAccess(List<MarkerComponent> pMarkers)
    {

    }

    protected virtual void RefreshVisibilytyAccess(List<MarkerComponent> pMarkers)
    {

    }

    public virtual void HandleCommentsReaded(MarkerComponent comp) { }
    public virtual void HandleMarkerReaded(MarkerComponent comp) { }    
    public virtual void HandleMarkerCommentsAdded(MarkerComponent comp) { }
    
    public virtual void HandleFieldChanged(MarkerComponent comp, Marker.Field fields) { }      

    
    public void HangleTeamChanged()
    {
        // Both flag arguments are ASSIGNEE, so the flag test always passes and edit panels are
        // closed whenever guiEditWatchers is open.
        if (CloseIfChanged(Marker.Field.ASSIGNEE, Marker.Field.ASSIGNEE, ge.guiEditWatchers))
        {
            return;
        }
    }
       
    public virtual void HandleTagsChanged() { }

    protected bool CloseIfChanged(Marker.Field fields, Marker.Field field, iEditInfo panel)
    {
        // Tests whether field's bit is set in fields: with fields = TITLE|STATUS and field =
        // STATUS the AND is non-zero, and the panel is closed only if it is open. The result is
        // true only when it closed something.
        if ((fields & field) != (Marker.Field)0 && panel.IsOpen())
        {
            ForceCloseAnyEditPanel();
            return true;
        }
        return false;
    }

    public void ForceCloseAnyEditPanel()
    {
        // Not virtual itself, but it goes through the virtual ReturnToInfoView, which subclasses
        // can extend.
        ReturnToInfoView();
    }

    public virtual void Clear()
    {
        ForceCloseAnyEditPanel();
        // Collapses the scroll content to zero height and hides the scroll view along with closing
        // any edit panel.
        ge.scrollView.areaHeight = 0;
        ge.scrollView.setEnabled(false);

    }
    #region click events
    public virtual void EditWatchersClicked()
    {

    }
    public virtual void ReturnFromEditWatchers(List<Project.TeamUser> selected)
    {

    }

    public virtual void VisibilityClicked()
    {
    }

    public virtual void IAmWatchingThisClicked()
    {
    }

    public virtual void EditPaintClick()
    {
        
    }

    public virtual void EditAssigneeClick()
    {
        
    }

    public virtual void ReturnFromEditAssignee(Project.TeamUser selectedUser)
    {
        
    }
    
    public virtual void EditReporterClick()
    {
        
    }

    public virtual void ReturnFromEditReporter(Project.TeamUser selectedUser)
    {
        
    }

    public virtual void EditTitleClick()
    {        
    }

    public virtual void ReturnFromEditTitle(string title)
    {
        
    }

    public virtual void EditStatusClicked()
    {
        
    }

    public virtual void ReturnFromEditStatus(bool isSelected, Marker.StatusEnum eStatus)
    {
        
    }
    public virtual void EditTagsClick()
    {
        
    }

    public virtual void ReturnFromEditTags(List<string> tagslist)
    {
        
    }
    
    public virtual void EditDeadlineClick()
    {        
    }

    public virtual void ReturnFromEditDate(bool success, System.DateTime date)
    {
    }

    #endregion

    public virtual void ReturnToInfoView()
    {
        // Does nothing when no edit panel is open.
        if (currentEditGui != null)
        {
            ToggleBetweenInfoAndOtherGUI(true, currentEditGui);
        }
    }

    protected void ShowEditGui(iEditInfo gui)
    {
        if (gui != null)
        {
            ToggleBetweenInfoAndOtherGUI(false, gui);
        }
    }
    
    protected void ToggleBetweenInfoAndOtherGUI(bool basicInfoVisible, iEditInfo otherGui)
    {
        // toggledEditGUI is raised after currentEditGui is updated, so handlers such as
        // iGUIMarkerInfo's button refresh, which reads currentEditGui, see the new state.
        ge.infoContainer.setEnabled(basicInfoVisible);
        otherGui.ToggleVisible(!basicInfoVisible);      
        currentEditGui = basicInfoVisible ? null : otherGui;

        if(toggledEditGUI != null)
        {
            toggledEditGUI(!basicInfoVisible);
        }
        container.refreshRect();
    }

    public void RecalculateScrollArea()
    {
        // Sums the heights of enabled collected elements, skipping destroyed ones; enabled
        // children of 40, 60 and 25 plus a disabled one of 100 give an area height of 125.
        float height = 0;
        foreach (iGUIElement e in scrollElems)
        {
            if(e != null && e.enabled)
            {
                height += e.getAbsoluteRect().height;
            }
        }
        ge.scrollView.setAreaHeight(height);
    }
}
