/*
 * Model for one team member row in the sharing list. It holds the user and the expired mark used
 * during a list refresh. Its events carry button clicks out of whichever view is bound to it.
 */
using amazon.lib;
using aux;
using System;
using UnityEngine;
using vib;

public class ShareUserModel : ViewModelBase<ShareUserView> {

    public bool expired = false;

    public Project.TeamUser user;

    public event Action HandleChangeRights = () => { };
    public event Action HandleRemoveFromTeam = () => { };

    public ShareUserModel(Project.TeamUser user) {
        Refresh(user);
    }

    public void Refresh(Project.TeamUser user) {
        this.user = user;
        RefreshView();
    }

    /// <summary>
    /// Listeners are reset before new ones are added, so a reused view does not keep its previous
    /// model's handlers.
    /// </summary>
    protected override void RefreshView() {
        if (View != null) {
            View.ResetEvents();
            View.Refresh(user);
            View.changeRightsBtn.onClick.AddListener(() => { HandleChangeRights(); });
            View.removeBtn.onClick.AddListener(() => { HandleRemoveFromTeam(); });
        }
    }
}
