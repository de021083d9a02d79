/*
 * A filterable scroll of toggles over IGotName items, in which any number can be on. Each
 * ToggleModel5 holds one item and its on state and pushes them into a ToogleIView5; clicks flip
 * the state and raise OnSelectedChanged. The list can be filled, cleared, preselected by reference
 * or by name, and read back as the selected items in list order. ToggleModel5SearchRequest matches
 * items by name.
 */
using iGUI;
using ui5;
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;
using ui.common;
using UnityEngine;
using aux;
using UnityEngine.EventSystems;


//ToggleModel5 - dataModel
public class ToggleModel5 : ViewModelBase<ToogleIView5>
{
    public event Action OnClick = delegate { };

    public bool state; //marked
    public IGotName data;

    public ToggleModel5(IGotName data)
    {
        this.data = data;
    }

    public void Refresh()
    {
        RefreshView();
    }

    /// <summary>
    /// Handlers are dropped before rebinding, so a view refreshed many times or reused for another
    /// model fires only this model's OnClick, and only once.
    /// </summary>
    protected override void RefreshView()
    {
        if (View != null)
            {
                View.ResetEvents();
                View.onClick += () => OnClick();
                View.Refresh(this.data.nameStr, state);
        }
    }
}

public class TogglesListBuilder5 : ReusableItemController5<ToggleModel5, ToogleIView5>
{
}


public class UIMultiSelectList : FilteredScroll<TogglesListBuilder5, ToggleModel5, ToogleIView5>
{
    public event Action OnSelectedChanged = delegate { };

    public UIMultiSelectList()       
    {

    }

    public void Reset(List<IGotName> dataList)
    {
        Clear();
        for (int i = 0; i < dataList.Count; i++)
        {
            AddNew(dataList[i]);
        }

        // OnSelectedChanged fires once for the whole batch, while AddNew marks the list dirty for
        // each item.
        OnSelectedChanged();
        listBuilder.SetDirty();
    }

    public void Clear()
    {
        // Clear raises no selection event; Reset raises one afterwards.
        items.ForEach(it =>
            {
                it.Release();
            });
        items.Clear();

    }

    public void Add(IGotName data)
    {
        AddNew(data);
    }

    public void ClearSelection()
    {
        foreach(ToggleModel5 it in items)
        {
            it.state = false;
            it.Refresh();
        }
        OnSelectedChanged();
    }

    private void AddNew(IGotName data)
    {
        ToggleModel5 newitem = new ToggleModel5(data); 
        newitem.OnClick += () => HandleClick(newitem);
        newitem.isFiltered = !this.filter.PassFilter(newitem); // update filter state (and this indirect set dirty also)
        items.Add(newitem);
        listBuilder.SetDirty();
    }


    public void Select(List<IGotName> dataList)
    {
        foreach(IGotName it in dataList)
        {
            IGotName data = it;
            // Matching is by reference; items not in the list are skipped, and selections already
            // on are left on.
            ToggleModel5 item = items.Find(t => t.data == data);
            if (item != null)
            {
                item.state = true;
                item.Refresh();
            }
        }

        OnSelectedChanged();
    }

    public void SelectByName(List<string> dataList)
    {
        foreach (string it in dataList)
        {
            string data = it;
            // Only the first item with a given name is switched on.
            ToggleModel5 item = items.Find(t => t.data.nameStr == data);
            if (item != null)
            {
                item.state = true;
                item.Refresh();
            }
        }

        OnSelectedChanged();
    }

    public  bool Exists(string name)
    {
        return items.Exists(t => t.data.nameStr == name);
    }

    public List<IGotName> GetSelected()
    {
        return items.FindAll(t => t.state).ConvertAll(t2 => t2.data);
    }
    
    private void HandleClick(ToggleModel5 model)
    {
        // A click flips the state, so on becomes off and off becomes on, and listeners are
        // notified each time.
        model.state = !model.state;
        model.Refresh();
        OnSelectedChanged();
    }

}

internal class ToggleModel5SearchRequest : SearchRequest5<ToggleModel5>
{
    public ToggleModel5SearchRequest(SimpleFilterViewImpl5 view, int orderId = 0)
        : base(view, orderId)
    {

    }

    public override bool MatchFilter(ToggleModel5 item)
    {
        // An empty request matches all items, even those with null data. Otherwise an item with
        // null data never matches, and names are compared case-insensitively.
        if (this.StringRequest == string.Empty)
        {
            return true;
        }
        if (item.data == null)
        {
            return false;
        }
        return item.data.nameStr.ToLower().Contains(this.StringRequest.ToLower());
    }
}

//ViewCtrl - EventHandler of view elements
public class ToogleIView5 : MonoBehaviour, IView5
{
    public event Action onClick;
    [SerializeField]
    TextButtonToggle5 toggle;
    [SerializeField]
    RectTransform rect;

    void Awake()
    {
        // onClick is checked for null because ResetEvents clears it.
        toggle.clickCallback += () =>
        {
            if (onClick != null) { onClick(); }
        };
    }
        
    public void ResetEvents()
    {
        onClick = null;
    }

    public void Refresh(string name, bool state)
    {
        toggle.Title = name;
        toggle.SetState(state);
    }

    public void Repaint(float y)
    {
        // Rows are laid out downward, so a y of 40 puts the row 40 units below the anchor.
        rect.anchoredPosition = new Vector2(0, -y);
    }
}
