/*
 * Lists a project's team for sharing, with a text filter and a members counter. Refresh merges a
 * new user list into the existing models by email. Matching models are updated in place, and new
 * users get models wired to the change-rights and remove callbacks. Models no longer present are
 * released and removed. Items are ordered by access level and then by name, and the list builder
 * is marked dirty so it redraws.
 */
using amazon.lib;
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using vib;
using vim;
using vitro;

public class FilteredScrollSharing : FilteredScroll<ShareUserListBuilder, ShareUserModel, ShareUserView>
{

    [SerializeField] Text membersCount;
    /// <summary>
    /// Orders OWNER first, then COLLABORATOR, VIEWER and WAITING_INVITE. Example: comparing a
    /// VIEWER on the left with an OWNER on the right returns 1, so the owner sorts ahead.
    /// </summary>
    class UsersComparer : IComparer<ShareUserModel>
    {
        public int Compare(ShareUserModel left, ShareUserModel right)
        {
            return Compare(left.user, right.user);
        }

        public int Compare(Project.TeamUser left, Project.TeamUser right)
        {
            var lAccess = (ProjectAccess)left.AccessLevel;
            var rAccess = (ProjectAccess)right.AccessLevel;
            var sign = rAccess.CompareTo(lAccess);
            if (sign != 0)
            {
                if (lAccess == ProjectAccess.OWNER) { return -1; }
                if (rAccess == ProjectAccess.OWNER) { return 1; }
                if (lAccess == ProjectAccess.COLLABORATOR) { return -1; }
                if (rAccess == ProjectAccess.COLLABORATOR) { return 1; }
                if (lAccess == ProjectAccess.VIEWER) { return -1; }
                if (rAccess == ProjectAccess.VIEWER) { return 1; }
                if (lAccess == ProjectAccess.WAITING_INVITE) { return -1; }
                if (rAccess == ProjectAccess.WAITING_INVITE) { return 1; }
                return -1;
            }
            // With equal access levels, users that have a full name come before users without one.
            var lNameEmpty = TypeHelper.IsFullNameEmpty(left);
            var rNameEmpty = TypeHelper.IsFullNameEmpty(right);
            if (lNameEmpty == false && rNameEmpty == true) { return -1; }
            if (lNameEmpty == true && rNameEmpty == false) { return 1; }
            if (lNameEmpty == false && lNameEmpty == false) { return string.Compare(left.FullName, right.FullName);  }
            return string.Compare(left.EMail, right.EMail);
        }
    }

    public override void Init()
    {
        // The search request is bound to the filter input before base initialisation.
        var request = new TeamItemSearchRequest(filterInput);
        ConnectRequest(request);
        OnFilterMatchedItemsCountWasChanged += RefreshNumberOfMembers;
        base.Init();
    }

    public void Refresh(List<Project.TeamUser> userlist, Action<ShareUserModel> changeRights, Action<ShareUserModel> removeFromTeam)
    {
        int itemsBefore = items.Count;
        // Mark phase: every model starts as expired, and the mark is cleared when its email
        // appears in the new list.
        for (int itemindx = items.Count - 1; itemindx >= 0; itemindx--)
        {
            items[itemindx].expired = true;
        }

        for (int teamItemIndx = 0; teamItemIndx < userlist.Count; teamItemIndx++)
        {
            var user = userlist[teamItemIndx];
            var itemIndex = items.FindIndex(item => item.user.EMail == user.EMail);
            if (itemIndex >= 0)
            {
                var existingItem = items[itemIndex];
                existingItem.expired = false;
                existingItem.Refresh(user);
            }
            else
            {
                var newitem = new ShareUserModel(user);
                // The handlers capture the model, so the callbacks receive the row that was
                // clicked.
                newitem.HandleChangeRights += () => changeRights.Invoke(newitem);
                newitem.HandleRemoveFromTeam +=() => removeFromTeam.Invoke(newitem);    
                items.Add(newitem);
            }
        }

        // Sweep phase, run backwards so RemoveAt does not skip. Each dropped model is released
        // first.
        for (int itemindx = items.Count - 1; itemindx >= 0; itemindx--)
        {
            if (items[itemindx].expired)
            {
                items[itemindx].Release();
                items.RemoveAt(itemindx);
            }
        }

        // Sorts only when the count changed, so an update with the same number of users keeps the
        // current order.
        if (itemsBefore != items.Count) { Sort(); }
        RefreshNumberOfMembers();
        listBuilder.SetDirty();
    }

    private void RefreshNumberOfMembers()
    {
        // With a filter active, the counter shows the matched and total counts; otherwise it shows
        // only the total.
        var filter = filterInput.IsNullOrEmpty() == false;
        membersCount.text = filter == true ?
        string.Format(UserText.MembersOf, FilterMatchedItemsCount, items.Count) :
        string.Format(UserText.Members, items.Count);
    }

    public void Sort()
    {
        var comparer = new UsersComparer();
        items.Sort(comparer);
        listBuilder.SetDirty();
    }

    protected override void HandleOnFilterChanged() {
        // Clearing the filter restores the sorted order before the base class reapplies the
        // filter.
        if (filterInput.IsNullOrEmpty()) { Sort(); }
        base.HandleOnFilterChanged();
    }

    private class TeamItemSearchRequest : SearchRequest5<ShareUserModel>
    {
        public TeamItemSearchRequest (SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId) { }

        public override bool MatchFilter(ShareUserModel item)
        {
            // An empty query matches everything. Otherwise the full name or email must contain the
            // query, ignoring case.
            if (StringRequest == string.Empty) { return true; }
            if (item.user == null) { return false; }
            return
            (item.user.FullName != null && item.user.FullName.ToLower().Contains(StringRequest.ToLower())) ||
            item.user.EMail.ToLower().Contains(StringRequest.ToLower());
        }
    }
}
