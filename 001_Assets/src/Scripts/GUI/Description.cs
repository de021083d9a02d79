/*
 * Shows an object's properties as a scrolling table of rows and collapsible groups, sized to its
 * content. A text filter highlights matching rows and steps through them. UpdateTable clears the
 * table and starts UpdateTableAsync, which sizes the panel from the entry count and drives
 * DescriptionsWrapper.Generate across frames. It then takes the wrapper's rows and groups and
 * listens to their Expanded events, so any expand or collapse resizes the table.
 * OnFilterValueChange rebuilds foundItems, and selectedIndex indexes into that list for SelectItem
 * and the next/previous buttons.
 */
using System.Collections.Generic;
using System.Collections;

using UnityEngine;

using iGUI;

using ui.common;
using ui.screens;
using ui.text;
using aux;
using layers;
using application.logic;

public class Description: MonoBehaviour
{
	public iGUIScrollView scrollview;
	public Element closeButton;
	// used for swith object in mini properties window
	public Element nextFoundItem;
	public Element previosFoundItem;
	public TextControl nameLabel;
	
	public iGUIPanel EmptyPanel;
    public iGUIContainer SearchResults;
    public iGUIContainer SearchContainer;
	
	// search
    [SerializeField]
	private Element matchCountLabel;
    [SerializeField]
    private SimpleFilterViewImpl objectsFilterView;
    private int selectedIndex;

    //Fields
    public GameObject rowPrefab;
    public GameObject groupPrefab;
    private IList<DecriptionRow> items = new List<DecriptionRow>();
    private List<DescriptionGroup> groups = new List<DescriptionGroup>();
    private List<SearchableItem> foundItems;
    
    private const int rowHeight = 48;
    private const int toolBoxHeight = 96;
    private const int menuHeight = 81;
    
    private iGUIContainer holder;
    private iGUIElement parentHolder;
    private Coroutine setBlockerRoutine;

    private const float defaultSearchContainerWidth = 480f;
    private const float minimizedSearchContainerWidth = 306f;

    public void Start()
    {
        closeButton.clickCallback += OnClose;
        holder = GetComponent<iGUIContainer>();
        parentHolder = transform.parent.GetComponent<iGUIContainer>();
        
        matchCountLabel.Title = string.Empty;
        
        // Enabling the panel sets UIHelper.IgnoreInput at once; SetBlocker releases it only after
        // two end-of-frame waits.
        holder.enableCallback += (e) => 
        {
            UIHelper.IgnoreInput = true;
            SetBlockerWithDelay(false);
        };

	    if (objectsFilterView)
		{
		    objectsFilterView.OnFilterValueChanged += OnFilterValueChange;
		}
	    if (nextFoundItem)
	    {
		    nextFoundItem.clickCallback += OnNextFoundItem;
	    }
        if (previosFoundItem)
        {
            previosFoundItem.clickCallback += OnPreviousFoundItem;
        }
        // The literal 0 picks the int overload, which sizes the panel to the toolbox height alone.
        ResizeTable(0);

        if (rowPrefab != null)
        {
            rowPrefab.CreatePool(20);
        }

        if (groupPrefab != null)
        {
            groupPrefab.CreatePool(20);
        }
    }
	
	
    void OnClose()
	{
		// Closing is ignored while the observer screen is current.
		if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.OBSERVER_SCREEN)
		{
			return;
		}
        ClearTable();
	    if (nameLabel != null)
	    {
            nameLabel.Value = string.Empty;
	    }

        // The object highlight survives closing only if a layers window is visible, the right
        // panel is not minimized, and one of those windows has a selected item.
        bool keepBacklight =
            (Singleton<LayerItemsWindow>.Instance.Visible || Singleton<LayersWindow>.Instance.Visible)
            && !Singleton<RightPanel>.Instance.Minimized
            && (Singleton<LayerItemsWindow>.Instance.HasSelectedItem() || Singleton<LayersWindow>.Instance.HasSelectedItem());

		if (!keepBacklight)
        {
            aux.Singleton<ToolTip>.Instance.BacklightObject(null, false);
        }

	    Singleton<ToolTip>.Instance.IsActive = false;    
		if (SearchResults)
		{
			SearchResults.setEnabled(false);
		}
	    if (objectsFilterView)
	    {
		    objectsFilterView.TextField.Value = string.Empty;
	    }
	}
	
	// used for switch object in mini properties window
	private void OnNextFoundItem()
	{
		// Stepping past the last match wraps to the first.
		if (selectedIndex + 1 >= foundItems.Count)
		{
			// go to first found object
			SelectItem(0);
		}
	    else
		{
			SelectItem(selectedIndex + 1);
	    }
	}
	
    private void OnPreviousFoundItem()
    {
        // Stepping before the first match wraps to the last. With no matches this asks for index
        // -1, which SelectItem rejects.
        if (selectedIndex - 1 < 0)
        {
            // go to last item
            
            SelectItem(foundItems.Count-1);
        }
        else
        {
            SelectItem(selectedIndex - 1);
        }
    }

	void SelectItem(int index)
	{
		if (foundItems == null)
		{
			return;
		}
	    
		if (foundItems.Count == 0)
		{
			return;
		}
	    
		if (index < 0 || index > foundItems.Count-1)
		{
			return;
		}
	    
		// The previously selected match drops back to plain match highlighting, since it is still
		// a match.
		if (selectedIndex != index)
		{
			SearchableItem previousFoundItem = foundItems[selectedIndex];
			previousFoundItem.HighlightItem();
		}
	    
		selectedIndex = index;
	    SearchableItem item = foundItems[index] as SearchableItem;
		item.SelectItem();
		
		// The counter is 1-based: index 0 of 3 matches is formatted with 1 and 3.
		matchCountLabel.Title = string.Format(
			UserText.NumberOf,
			( index + 1 ) ,
			foundItems.Count);
		
		// A row inside a collapsed group is hidden, so its group is expanded first to give the row
		// a real position before it is measured.
		if (item.IsHided())
		{
			DescriptionGroup descriptionGroup = item.GetGroupParent();
			if (descriptionGroup != null)
			{
	            descriptionGroup.Expand(true);
			}
		}
		
		Vector2 scrollViewPosition = scrollview.scrollPosition;
		// A match counts as visible only when it lies more than toolBoxHeight inside both the top
		// and bottom edges of the panel. Otherwise the view scrolls by the item's offset minus the
		// panel height. For example, from scroll 0, an item at y 900 in a panel 700 high scrolls
		// to 200.
		bool itemIsVisible = item.GetYPosition() < holder.getAbsoluteRect().y + holder.positionAndSize.height - toolBoxHeight;
		itemIsVisible = itemIsVisible && item.GetYPosition() > holder.getAbsoluteRect().y + toolBoxHeight;
		if (!itemIsVisible)
		{
			Vector2 scrollToPosition = new Vector2(0, scrollViewPosition.y + item.GetYPosition() - holder.getAbsoluteRect().height);
			scrollview.scrollTo(scrollToPosition);
		}
	}
	
	void SearchResultsAnimation( bool state )
	{
		// true narrows the search container and shows the results area; false restores the default
		// width and hides it.
		var containerWidth = state ? minimizedSearchContainerWidth : defaultSearchContainerWidth;
        SearchContainer.setWidth(containerWidth);
        SearchResults.setEnabled(state);
	}


    void OnFilterValueChange()
	{
        foundItems = new List<SearchableItem>();
	    var filterValue = objectsFilterView.TextField.Value;
	    if (SearchResults)
		{
			// This flag is true when the filter has text, which is the case that shows the results
			// area.
			bool emptyResults = !string.IsNullOrEmpty(filterValue);;
			SearchResultsAnimation(emptyResults);
		}
		selectedIndex = 0;
	    
		foreach(DecriptionRow row in items)
		{
			if ( row.Contains(filterValue) && !string.IsNullOrEmpty(filterValue) )
			{
				foundItems.Add(row);
				row.HighlightItem();
			}
			else
			{
				row.RemoveHighlighting();
			}
		}   
	    
		// Sorting by holder order puts the matches in table order, so next and previous walk down
		// the table whatever the order of items.
		foundItems.Sort(delegate(SearchableItem item1, SearchableItem item2)
        {
		    return item1.GetOrder().CompareTo(item2.GetOrder());
		});
	    if (foundItems.Count > 0)
		{
			SelectItem(selectedIndex);
		}
		else
		{
			matchCountLabel.Title = string.Format(
			UserText.NumberOf, 
			0,
			0);
		}
	    holder.refreshRect();
	}


    /// <summary>
    /// Waits for the end of two frames before setting the flag, then clears the handle so a later
    /// request can start a new wait.
    /// </summary>
    IEnumerator SetBlocker(bool isBlockerActive)
    {
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        UIHelper.IgnoreInput = isBlockerActive;
        setBlockerRoutine = null;
    }

    void SetBlockerWithDelay(bool isBlockerActive)
    {
        // While a wait is running, further requests are dropped; the running wait still applies
        // its own value when it finishes.
        if (setBlockerRoutine != null)
        {
            return;
        }
        setBlockerRoutine = StartCoroutine(SetBlocker(isBlockerActive));
    }

    public void UpdateTable(DescriptionsWrapper properties)
    {
        if (!scrollview)
        {
            return;
        }
        // Clearing first recycles the old rows and groups before new ones are spawned.
        ClearTable();
        StartCoroutine(UpdateTableAsync(properties));
    }


    IEnumerator UpdateTableAsync(DescriptionsWrapper properties)
    {
        int elementCount = properties.EntriesCount();
        // Sizes the panel before any row exists, assuming each entry is one rowHeight tall.
        ResizeTable(elementCount);
        if (EmptyPanel && elementCount == 0)
        {
            EmptyPanel.setEnabled(true);
            // With no entries, the empty panel is shown and one frame passes before generation
            // continues.
            yield return null;
        }
        else if (EmptyPanel)
        {
            EmptyPanel.setEnabled(false);
        }

        IEnumerator enumerator = properties.Generate(scrollview.transform, rowPrefab, groupPrefab);

        // Every value the wrapper yields is passed on, so generation spans several frames. Items,
        // groups and the name are read only after it has finished.
        while (enumerator.MoveNext())
        {
            yield return enumerator.Current;
        }
        nameLabel.Value = properties.Name;
        items = properties.GetItems();
        groups = properties.GetGroups();
        // Subscribes the table to expand and collapse events, so each one recomputes the real
        // content height.
        foreach (DescriptionGroup group in groups)
        {
            group.Expanded += OnExpandedClicked;
            foreach (DecriptionRow description in items)
            {
                description.Expanded += OnExpandedClicked;
            }
        }

        foreach (DecriptionRow description in items)
        {
            description.Expanded += OnExpandedClicked;
        }
        scrollview.refreshRect();
    }


    void OnExpandedClicked()
    {
        float height = 0;
        // The real height is the sum of every scroll view child's rect height. It replaces the
        // per-row estimate used while loading.
        foreach (iGUIElement item in scrollview.items)
        {
            height += item.rect.height;
        }
        holder.refreshRect();
        ResizeTable(height);
    }

    void ResizeTable(float height)
    {
        // Available room is the parent height minus menuHeight and toolBoxHeight; a parent 800
        // high gives 623. Content of 500 then gives a panel 596 high with no scrollbars. Content
        // of 700 caps the panel at 719 and shows the scrollbars.
        if (height > parentHolder.getAbsoluteRect().height-menuHeight-toolBoxHeight)
        {
            holder.setHeight(parentHolder.getAbsoluteRect().height-menuHeight);
            scrollview.hideScrollBars = false;
        }
        else
        {
            holder.setHeight(toolBoxHeight+height);
            scrollview.hideScrollBars = true;
        }
        scrollview.setAreaHeight(height);
    }


    void ResizeTable(int elementCount)
    {
        // Applies the same rule counted in rows. With a parent 800 high, 623 / 48 is about 12.98
        // rows. So 12 entries give a panel 672 high, while 13 entries fill it at 719 with a scroll
        // area of 624.
        float rowsPerScreen = (parentHolder.getAbsoluteRect().height-menuHeight-toolBoxHeight) / rowHeight;
        if (elementCount > rowsPerScreen)
        {
            holder.setHeight(parentHolder.getAbsoluteRect().height-menuHeight);
            scrollview.setAreaHeight(elementCount * rowHeight);
            scrollview.hideScrollBars = false;
        }
        else
        {
            holder.setHeight(toolBoxHeight+elementCount * rowHeight);
            scrollview.setAreaHeight(elementCount * rowHeight);
            scrollview.hideScrollBars = true;
        }
    }
    

    void ClearTable()
    {
        // Matches are dropped first so that navigation cannot reach recycled rows.
        if (foundItems != null)
        {
          foundItems.Clear();  
        }

        if (items == null)
        {
          return;  
        }


        // Pooled objects are recycled before the lists that track them are emptied. A null items
        // list returns before the groups are touched.
        if (rowPrefab != null)
        {
            rowPrefab.RecycleAll();
        }
        items.Clear();

        if (groups == null)
        {
            return;
        }

        if (groupPrefab != null)
        {
            groupPrefab.RecycleAll();
        }
        groups.Clear();

        scrollview.removeAll();
	    if (objectsFilterView)
	    {
		    objectsFilterView.TextField.Value = string.Empty;
	    }
    }
}
