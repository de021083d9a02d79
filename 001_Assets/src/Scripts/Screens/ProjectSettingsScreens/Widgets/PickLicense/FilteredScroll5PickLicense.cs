/*
 * Drop-down list for choosing a license. A toggle button shows or hides a filterable scroll of
 * PickLicenseModel rows, and clicking a row selects it, writes its name on the button and hides
 * the list. Refresh rebuilds the rows from a license list and carries the current selection over
 * by license id. OnSelectedChanged fires only when the selected id actually changes, and the
 * toggle button stays disabled while the list is empty or the caller has disabled it.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using vim;
using aux;
using License = vim.UserInfo.License;

public class FilteredScrollPickLicense : FilteredScroll<PickLicenseListBuilder, PickLicenseModel, PickLicenseView>
{
    [SerializeField]
    private ui5.TextButton5 toggleBtn;
    [SerializeField]
    private GameObject container;

    public Action<PickLicenseModel> OnSelectedChanged;
    public Action<bool> OnVisiblityChanged;

    //---------------------------------------------------------------

    public PickLicenseModel selected {get; set;}

    bool _forceDisabled = false;
    bool _noSelectionChoise = true;

    //------------------------------------------------------------------------------

    private class LicenseItemSearchRequest : SearchRequest5<PickLicenseModel>
    {
        public LicenseItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId) {}

        public override bool MatchFilter(PickLicenseModel item)
        {
            // An empty query matches every license; otherwise this is a case-insensitive substring
            // test on the name.
            return StringRequest == string.Empty ? true : item.license.name.ToLower().Contains(StringRequest.ToLower());
        }
    }
    //-----------------------------------------------------------------

    public override void Init()
    {
        toggleBtn.onClick.AddListener(ToggleVisible);

        ConnectRequest(new LicenseItemSearchRequest(filterInput, 0));

        base.Init();
        // Applies the initial state: there are no items yet, so the toggle starts disabled.
        CheckInteractable();
    }

//-----------------------------------------------------------------

    public void ToggleVisible(bool visible)
    {
        IsActive = visible;
        container.SetActive(visible);

        if(OnVisiblityChanged != null)
        {
            OnVisiblityChanged(visible);
        }

        if(!visible)
        {
            // Hiding empties the filter text, so the list reopens unfiltered.
            filterInput.Clear();
        }
    }

    public bool Visible
    {
        get
        {
            return container.activeSelf;
        }
    }

//------------------------------------------------------------------------------

    private bool forceDisabled
    {
        get
        {
            return _forceDisabled;
        }
        set
        {
            _forceDisabled = value;                            
            CheckInteractable();
        }
    }

//------------------------------------------------------------------------------

    private bool noSelectionChoise
    {
        get
        {
            return _noSelectionChoise;
        }
        set
        {
            _noSelectionChoise = value;                            
            CheckInteractable();
        }
    }

//------------------------------------------------------------------------------

    void CheckInteractable()
    {
        toggleBtn.button.interactable = Interactable;
    }
//-----------------------------------------------------------------

    public bool Interactable
    {
        set
        {
            forceDisabled = !value;
        }
        get
        {
            // Reads true only when there is no forced disable and at least one item exists; the
            // setter controls just the forced part.
            return !forceDisabled && !noSelectionChoise;
        }        
    }

//-----------------------------------------------------------------

    public void Clear()
    {
        Refresh(new List<License>());
    }

    //-----------------------------------------------------------------

    public void Refresh(IList<License> licList)
    {
        // Old rows are released before the list is filled with fresh models.
        items.ForEach(it => {it.Release();});
        items.Clear();

        for (var a = 0; a < licList.Count; a++)
        {
            var newitem = new PickLicenseModel(licList[a]);

            newitem.Click += () =>
            {
                HandleLicenceClick(newitem);
            };

            // New rows take the current filter at once, so a list rebuilt while a query is typed
            // stays filtered.
            newitem.isFiltered = !filter.PassFilter(newitem);
            items.Add(newitem);
        }


        // The previous selection belongs to a released row, so it is looked up again by id among
        // the new rows. If the id is gone, the selection becomes null and OnSelectedChanged(null)
        // fires.
        if (selected != null)
        {
            this.Select(selected.license, false);
        }

        listBuilder.SetDirty();

        noSelectionChoise = items.Count == 0;
    }

    //-----------------------------------------------------------------
    public void Select(License lic, bool silent = false)
    {

        // lic must not be null, since its id is read. An id that is not in the list yields null,
        // which clears the selection.
        PickLicenseModel itemForSelection = items.Find(m => m.license.id == lic.id);
        Select(itemForSelection, silent);

    }

    //-----------------------------------------------------------------

    void Select(PickLicenseModel licmodel, bool silent)
    {
        // -1 stands for no previous selection, so any new license counts as a change. For example,
        // previous id 5 and new id 5 raise no event, while previous 5 and new 7 raise
        // OnSelectedChanged.
        var licId = -1;
        if (selected != null)
        {
            licId = selected.license.id;
            selected.ToggleSelected(false);
        }

        selected = licmodel;

        if (selected != null)
        {
            selected.ToggleSelected(true);
            toggleBtn.text = selected.license.name;
        }
        else
        {
            toggleBtn.text = string.Empty;
        }

        if (!silent)
        {
            if ((selected == null || selected.license.id != licId) && OnSelectedChanged != null)
            {
                OnSelectedChanged(selected);
            }
        }
    }

    //-----------------------------------------------------------------

    void ToggleVisible()
    {
        this.ToggleVisible(!IsActive);
    }

    //-----------------------------------------------------------------

    void HandleLicenceClick(PickLicenseModel model)
    {
        Select(model.license, false);
        ToggleVisible(false);
    }

}
