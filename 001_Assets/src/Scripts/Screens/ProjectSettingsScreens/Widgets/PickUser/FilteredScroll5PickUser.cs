/*
 * Drop-down list for choosing a team user, built like the license picker but matching on email.
 * The toggle button shows or hides a scroll of PickUserModel rows filtered by name or email, and
 * clicking a row selects it and hides the list. Select returns whether the user was found, and a
 * null user clears the selection. OnSelectedChanged receives the new user, or null on clearing.
 * Clear empties both the rows and the selection.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

using vib;
using aux;

public class FilteredScrollPickUser : FilteredScroll<PickUserListBuilder, PickUserModel, PickUserView>
{

    [SerializeField]
    private ui5.TextButton5 toggleBtn;
    [SerializeField]
    private GameObject container;

    bool _forceDisabled = false;
    bool _noSelectionChoise = true;
    public PickUserModel selected {get; private set;}

    public Action<vib.Project.TeamUser> OnSelectedChanged;
    public Action<bool> OnVisiblityChanged;

//------------------------------------------------------------------------------

    private class TeamItemSearchRequest : SearchRequest5<PickUserModel>
    {
        public TeamItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId) {}

        public override bool MatchFilter(PickUserModel item)
        {
            if(StringRequest == string.Empty) return true;
            // Rows without a user never match a non-empty query.
            if(item.user == null) return false;

            // Case-insensitive substring test against full name or email; a hit on either keeps
            // the row.
            return item.user.FullName.ToLower().Contains(StringRequest.ToLower()) ||
              item.user.EMail.ToLower().Contains(StringRequest.ToLower());           
        }
    }
//-----------------------------------------------------------------

    public override void Init()
    {
        toggleBtn.onClick.AddListener(ToggleVisible);

        ConnectRequest(new TeamItemSearchRequest(filterInput, 0));
        base.Init();
        // Starts with no rows, so the toggle button stays disabled until Refresh brings users.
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
        // The button works only when neither the caller nor an empty list disables it.
        bool forceDisable = forceDisabled || noSelectionChoise;
        toggleBtn.button.interactable = !forceDisable;
    }
//-----------------------------------------------------------------

    public bool Interactable
    {
        set
        {
            // Only the forced part can be set here; an empty list still keeps the button disabled.
            forceDisabled = !value;
        }
    }

//-----------------------------------------------------------------

    public void Clear()
    {
        Refresh(new List<Project.TeamUser>());
        // Select leaves the old selection in place when its email has no row, so after emptying
        // the rows Clear resets the selection itself and notifies null.
        ClearSelected();
    }

    //-----------------------------------------------------------------

    public void Refresh(List<Project.TeamUser> userlist)
    {
        items.ForEach(it => {it.Release();});
        items.Clear();

        for (var a = 0; a < userlist.Count; a++)
        {
            var newitem = new PickUserModel(userlist[a]);

            newitem.Click += () =>
            {
                HandleOwnerClick(newitem);
            };

            newitem.isFiltered = !filter.PassFilter(newitem);
            items.Add(newitem);
        }


        // The old selection points at a released row, so it is matched again by email. When that
        // email is in the new list, the new row becomes selected without an event, since the email
        // is unchanged.
        if (selected != null)
        {
            this.Select(selected.user);
        }

        listBuilder.SetDirty();

        noSelectionChoise = items.Count == 0;
    }

    //-----------------------------------------------------------------
    public bool Select(vib.Project.TeamUser user)
    {
        // A null user clears the selection and always notifies null, even when nothing was
        // selected.
        if(user == null) 
        {
            ClearSelected();
            return false;
        }
        var oldEmail = string.Empty;
        if (selected != null)
        {
            oldEmail = selected.user.EMail;
            
        }
       
        // Users are matched by email, not by reference.
        var newitem = items.Find(m => m.user.EMail == user.EMail);

        // Selecting the row that is already selected changes nothing and still reports success.
        if(newitem != null && newitem == selected)
        {
            return true;
        }

        if(newitem != null)
        {
            if (selected != null)
            {
                selected.ToggleSelected(false);
            }

            selected = newitem;
            selected.ToggleSelected(true);
            toggleBtn.text = TypeHelper.FullNameOrEmail(selected.user);

            // The event fires only for a different email: switching from a@x to b@x notifies,
            // while re-picking a@x from a rebuilt list does not.
            if (oldEmail != selected.user.EMail && OnSelectedChanged != null)
            {
                OnSelectedChanged(selected.user);
            }        
            return true;  
        }

        // No row has that email, so the selection is left as it was.
        return false;
    }

    void ClearSelected()
    {
        if (selected != null)
        {
            selected.ToggleSelected(false);
        }

        selected = null;

        toggleBtn.text = string.Empty;

        if(OnSelectedChanged != null)    
        {
            OnSelectedChanged(null);
        }                
    }

    //-----------------------------------------------------------------    

    void ToggleVisible()
    {
        this.ToggleVisible(!IsActive);
    }

    //-----------------------------------------------------------------

    void HandleOwnerClick(PickUserModel userModel)
    {
        Select(userModel.user);
        ToggleVisible(false);
    }
        

}
