/*
 * Renders one team member row: the name, a tooltip, either a status label or a change-rights
 * button, and a remove button. Refresh sets the content from the user's access level and identity,
 * and Repaint positions the row vertically in the list.
 */
using UnityEngine;
using UnityEngine.UI;
using vim;
using Vector2 = UnityEngine.Vector2;
using vib;
using amazon.lib;
using System;
using ui5;
using vitro;
using aux;

public class ShareUserView : MonoBehaviour, IView5
{
    [SerializeField] private RectTransform rect;
    public ZText username;
    public Text status;
    public TextButton5 changeRightsBtn;
    public Button removeBtn;
    [SerializeField] StaticTooltip usernameTooltip;
    public Project.TeamUser user;

    void Awake()
    {

    }

    public void ResetEvents()
    {
        changeRightsBtn.onClick.RemoveAllListeners();
        removeBtn.onClick.RemoveAllListeners();
    }

    public void Repaint(float y)
    {
        // Rows stack downward, so y is negated.
        rect.anchoredPosition = new Vector2(0, -y);
    }

    private void ToggleStatus(bool enable)
    {
        status.gameObject.SetActive(enable);
        changeRightsBtn.gameObject.SetActive(!enable);
    }

    private void RefreshTooltip()
    {
        // When the name is shortened, the tooltip shows the full name and email; otherwise it
        // shows just the email.
        if (username.IsShorten)
        {
            string fullname = user.FullName;
            if (string.IsNullOrEmpty(fullname))
            {
                usernameTooltip.SetText(user.EMail);
            }
            else
            {
                usernameTooltip.SetText(fullname + " " + user.EMail);
            }
        }
        else
        {
            usernameTooltip.SetText(user.EMail);
        }
    }

    public void Refresh(Project.TeamUser pUser)
    {
        this.user = pUser;
        username.text = TypeHelper.FullNameOrEmail(user);
        // The tooltip reads user, so this must run after user is assigned.
        RefreshTooltip();
        var isOwner = user.AccessLevel == (int)ProjectAccess.OWNER;
        // Emails are compared ignoring case.
        var isCurrentUser = string.Equals(user.EMail, UserInfo.CurrentUserEMail, StringComparison.OrdinalIgnoreCase);
        // The remove button is hidden for the current user, the owner and INVITED members.
        removeBtn.gameObject.SetActive(!(isCurrentUser || isOwner || user.AccessLevel== (int)ProjectAccess.INVITED));
        // The owner and the current user see a fixed status label instead of the change-rights
        // button.
        ToggleStatus(isOwner || isCurrentUser);

        // WAITING_INVITE shows the same text as VIEWER. OWNER sets only the status label, because
        // its change-rights button is hidden.
        switch ((ProjectAccess)user.AccessLevel)
        {
            case ProjectAccess.INVITED:
                status.text = UserText.Invite;
                changeRightsBtn.text = UserText.Invite;
                break;
            case ProjectAccess.WAITING_INVITE:
            case ProjectAccess.VIEWER:
                status.text = UserText.CanView;
                changeRightsBtn.text = UserText.CanView;
                break;
            case ProjectAccess.COLLABORATOR:
                status.text = UserText.CanEdit;
                changeRightsBtn.text = UserText.CanEdit;
                break;
            case ProjectAccess.OWNER:
                status.text = UserText.Owner;
                break;

        }

    }
}
