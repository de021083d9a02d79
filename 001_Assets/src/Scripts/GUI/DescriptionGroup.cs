/*
 * A collapsible category header that owns a set of rows. Toggling it hides or shows every row and
 * raises Expanded so the table can resize. Groups start expanded, and that state is tracked
 * separately from the toggle button.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using iGUI;
using ui.common;

using UnityEngine;

using application.logic;


public class DescriptionGroup : MonoBehaviour
{
    [SerializeField]
    private ToggleButton expandButton;
    [SerializeField]
    private iGUIContainer descriptionsHolder;

    private List<DecriptionRow> descriptions;
    private iGUIContainer holder;
    private bool expanded = true;
	public System.Action Expanded = () => { };

    void Awake()
    {
        descriptions = new List<DecriptionRow>();
        expandButton.clickCallback += OnExpandClick;
        holder = GetComponent<iGUIContainer>();
    }

    public void SetOrder(int order)
    {
        holder.order = order;
    }

    public void SetName(string categoryName)
    {
        expandButton.Title = categoryName;
    }

    public void AddDescription(DecriptionRow description)
    {
        descriptions.Add(description);
        var panel = description.GetComponent<iGUIElement>();
        // The row's y is reset to 0 before it is attached to this group.
        panel.positionAndSize.y = 0;
        description.descriptionGroupParent = this;
        // Replacing the row's Expanded delegate drops any earlier subscribers. Its expand events
        // then reach only listeners added after this call.
        description.Expanded = delegate {};
    }

    public void Expand(bool state)
    {
        // A request for the current state is ignored; any other request behaves like a click on
        // the header.
        if (state == expanded)
            return;
        OnExpandClick();
    }
	
	
    void OnExpandClick()
    {
       expandButton.Toggle();
       expanded = !expanded;
       if (expanded)
       {
           ShowItems();
       }
       else
       {
           HideItems();
       }
       Expanded();
    }
	
    void HideItems()
    {
        foreach (DecriptionRow description in descriptions)
        {
            description.Hide(true);
        }
    }

    void ShowItems()
    {
        // Null rows are skipped when showing.
        foreach (DecriptionRow description in descriptions.Where(description => description != null))
        {
            description.Hide(false);
        }
    }

    /// <summary>
    /// Resets a spawned group: it is enabled, forgets its rows, and its button returns to the
    /// expanded state to match expanded.
    /// </summary>
    public void RestoreVisibility()
    {
        holder.enabled = true;
        descriptions.Clear();
        if (!expanded)
            expandButton.Toggle();
        expanded = true;
    }
}
