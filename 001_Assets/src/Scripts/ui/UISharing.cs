/*
 * Drives the sharing view of the loaded project. For a cloud project it lists the team and lets
 * the user invite e-mails, toggle a member between view and edit, remove members, or cancel
 * pending invites. For a local project it offers an upload to the cloud. ProjectOpener events keep
 * Project current. ViewWillAppear picks the panel, and ViewDidDisappear tears the view down. Each
 * server request sets IsRequestInProgress, which locks the team controls until the reply and the
 * team refresh that follows it. Any refresh requested while the view was open makes Close send
 * TeamAndPermissionUpdate.
 */
using amazon.lib;
using aux;
using iGUI;
using DorviLin;
using services;
using System;
using System.Collections.Generic;
using Daltalia.Localization;
using vib;
using vim;
using Color = UnityEngine.Color;
using application.logic;
using UnityEngine;
using UnityEngine.UI;
using LitJson;
using ui5;

public class UISharing : MonoBehaviour
{
    [SerializeField]
    private InputField inviteInput;
	[SerializeField]
	private Text canViewEditInfoElement;
	[SerializeField]
	private MyRadioGroup canViewEditGroup;
	[SerializeField]
    private Button inviteBtn;
    [SerializeField]
    private CanvasGroup teamBlocker;
    [SerializeField]
    private FilteredScrollSharing teamList;

    public event Action OnIsRequestInProgressWasChanged;


    /// <summary>
    /// Shared team source; its OnFullTeamChanged drives the list only while the cloud panel is
    /// shown.
    /// </summary>
    private FullTeamController teamController;
    /// <summary>
    /// Reference to the loaded project; replies are compared with it to ignore results that arrive
    /// after the project changed.
    /// </summary>
    private ProjectReference Project;

    /// <summary>
    /// Separators that SplitAndTrim uses between invited addresses.
    /// </summary>
    private char[] Delimiters = new char[] { ',', ';', ' ' };

    [SerializeField]
    private Text resultText;
    [SerializeField]
    private Button resultTextBtn;
    /// <summary>
    /// Clickable ranges in resultText, rebuilt by UpdateMessagePanel and emptied by
    /// ClearMessagePanel.
    /// </summary>
    private List<Hyperlink> links = new List<Hyperlink>();

    [SerializeField]
    private RectTransform cloudPanel;
    [SerializeField]
    private RectTransform localPanel;
    [SerializeField]
    private Button uploadOnTheCloud;


    public void ViewWillAppear()
    {
        Open();
    }

    public void ViewDidDisappear()
    {
        Close();
    }

    private bool IsLocalPanelActive
    {
        get
        {
            return !IsCloudPanelActive;
        }
        set
        {
            IsCloudPanelActive = !value;
        }
    }

    /// <summary>
    /// The two panels are always toggled together, so exactly one is active; IsLocalPanelActive is
    /// just the inverse of this value.
    /// </summary>
    private bool IsCloudPanelActive
    {
        get
        {
            return cloudPanel.gameObject.activeSelf;
        }
        set
        {
            cloudPanel.gameObject.SetActive(value);
            localPanel.gameObject.SetActive(!value);
        }
    }

    private void Awake()
    {
        inviteBtn.onClick.AddListener(OnInviteClick);
        canViewEditGroup.OnSelectedChanged += HandleOnSelectedChanged;
        teamList.Init();

		resultTextBtn.onClick.AddListener(ScanForLinkClick);
        uploadOnTheCloud.onClick.AddListener(HandleOnUploadToTheCloudClick);

        // Sets a static hook on RevisionControl so its texts are localized through
        // GetLocalizedText.
        RevisionControl.getLocalizedText = GetLocalizedText;

        Singleton<ProjectOpener>.Instance.LoadedProjectChanged += HandleLoadedProjectChanged;
		teamController = Singleton<FullTeamController>.Instance;
        Singleton<ProjectOpener>.Instance.OnProjectPropertiesWereChanged += ProjectPropertiesWereChangedHandler;
    }

    private void ProjectPropertiesWereChangedHandler(Project proj)
    {
        HandleLoadedProjectChanged(proj);
    }

    /// <summary>
    /// Set by every team refresh request and used by Close to decide whether to send
    /// TeamAndPermissionUpdate once.
    /// </summary>
    private bool doesSendRequestToUpdateTeamAndPermissions;
    private void Open()
    {
        // Without a loaded project, both panels keep whatever state they already had.
        if (Project == null)
        {
            return;
        }
        doesSendRequestToUpdateTeamAndPermissions = false;

        if (Project.IsCloudProject())
        {
            ShowCloudPanel();
        }
        else
        {
            ShowLocalPanel();
        }
    }

    private void ShowLocalPanel()
    {
        IsLocalPanelActive = true;

        Unsubscribe();
    }

    private void ShowCloudPanel()
    {
        IsCloudPanelActive = true;

        // Unsubscribing first keeps the handler from being added twice on repeated opens; removing
        // a handler that is not subscribed does nothing.
        Unsubscribe();
        Subscribe();

        // Sorting waits for the refresh callback so it runs on the updated team.
        UsersRequestUpdate(() =>
        {
            teamList.Sort();
        });

        teamList.IsActive = true;
    }

    private void Close()
    {
        Unsubscribe();

        // Clears a pending busy state so the team controls are usable the next time the view
        // opens.
        IsRequestInProgress = false;
        teamList.IsActive = false;

        if (doesSendRequestToUpdateTeamAndPermissions)
        {
            doesSendRequestToUpdateTeamAndPermissions = false;
            vim.Marker.api.TeamAndPermissionUpdate();
        }
    }

    private void Subscribe()
    {
        teamController.OnFullTeamChanged += HandleFullTeamChanged;
    }

    private void Unsubscribe()
    {
        teamController.OnFullTeamChanged -= HandleFullTeamChanged;
    }

    private void HandleFullTeamChanged(List<Project.TeamUser> list)
    {
        teamList.Refresh(list, HandleChangeRights, HandleRemoveFromTeam);
    }

    private void HandleLoadedProjectChanged(Project proj)
    {
        // A null project is ignored, so the previous reference stays in use.
        if (proj == null)
        {
            return;
        }
        ClearMessagePanel();
        Project = proj.GetProjectReference();
    }

    /// <summary>
    /// Stored only as the inverse of teamBlocker.interactable; the setter raises
    /// OnIsRequestInProgressWasChanged only when the value actually flips.
    /// </summary>
    public bool IsRequestInProgress
    {
        get
        {
            return !teamBlocker.interactable;
        }
        private set
        {
            if (teamBlocker.interactable == !value)
            {
                return;
            }
            teamBlocker.interactable = !value;

            if (OnIsRequestInProgressWasChanged != null)
            {
                OnIsRequestInProgressWasChanged.Invoke();
            }
        }
    }

    private void OnInviteClick()
    {
        InviteUsers(inviteInput.text);
    }

    private void InviteUsers(string text)
    {
        if (IsRequestInProgress)
        {
            return;
        }

        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var users = SplitAndTrim(text);

        string usersJson = JsonMapper.ToJson(users);
        // Radio index 1 means edit; any other selection invites with view access.
        var access = (canViewEditGroup.GetSelected() == 1) ? ProjectAccess.Edit : ProjectAccess.View;

        // Captured so a reply that arrives after the project changed skips the team refresh.
        var proj = Project;
        IsRequestInProgress = true;

        // On success for the same project, the team is refreshed before the callback, so the stat,
        // the unlock and the message follow the refresh. Otherwise they happen at once and the
        // message still shows.
        RevisionControl.Request_ProjectTeamInvite(Project, usersJson, access, (res, messages4) =>
        {
            Action callback = () =>
            {
                var d = new Dictionary<string, string>
                {
                    { "users_per_request", users.Length.ToString() },
                    { "initiator", "type_emails" }
                };
                Statistics.AddStat(StatActionType.TEAM_INVITAION, d);

                IsRequestInProgress = false;
                UpdateMessagePanel(res, messages4, users);
            };

            if (proj == Project && res.res == Result.OK)
            {
                UsersRequestUpdate(callback);
            }
            else
            {
                callback();
            }
        });
    }

    private void HandleChangeRights(ShareUserModel uiItem)
    {
        if (IsRequestInProgress)
        {
            return;
        }

        if (uiItem == null || uiItem.user == null)
        {
            return;
        }

        if (uiItem.user.AccessLevel == -1) //user have empty rights. He haven't invitation.
        {
            InviteUser(uiItem.user);
        }
        else
        {
            ChangeAccess(uiItem.user, false);
        }
    }

    private void HandleRemoveFromTeam(ShareUserModel uiItem)
    {
        if (IsRequestInProgress)
        {
            return;
        }

        if (uiItem == null || uiItem.user == null)
        {
            return;
        }
        ChangeAccess(uiItem.user, true);
    }

    /// <summary>
    /// Never touches the current user (matched by e-mail, ignoring case) or the owner. Removing a
    /// pending invite uses the pending-remove request. Removing a member sets NoAccessValue.
    /// Otherwise access toggles: View becomes Edit and any other level becomes View. Every path
    /// unlocks the controls after the refresh, or at once on failure or a project change.
    /// </summary>
    private void ChangeAccess(Project.TeamUser user, bool remove)
    {
        if (IsRequestInProgress)
        {
            return;
        }

        if (IsCurrentUser(user) || IsOwner(user))
        {
            return;
        }

        ProjectAccess access;
        if (remove)
        {
            if (user.Invited)
            {
                var proj = Project;
                IsRequestInProgress = true;
                ClearMessagePanel();

                RevisionControl.Request_ProjectTeamPendingRemove(Project, UserOrMemberId(user), (res) =>
                {
                    if (proj == Project && res == Result.OK)
                    {
                        UsersRequestUpdate(() =>
                        {
                            IsRequestInProgress = false;
                        });
                    }
                    else
                    {
                        IsRequestInProgress = false;
                    }
                });
                return;
            }
            else
            {
                access = UserHelper.NoAccessValue;
            }
        }
        else
        {
            access = (ProjectAccess)user.AccessLevel;
            switch (access)
            {
                case ProjectAccess.View:
                    access = ProjectAccess.Edit;
                    break;
                default:
                    access = ProjectAccess.View;
                    break;
            }
            // Sends nothing when the computed level equals the current one.
            if ((int)access == user.AccessLevel)
            {
                return;
            }
        }

        var prj = Project;
        IsRequestInProgress = true;
        ClearMessagePanel();

        RevisionControl.Request_ProjectTeamEditAccess(Project, UserOrMemberId(user), access, (res) =>
        {
            if (prj == Project && res == Result.OK)
            {
                UsersRequestUpdate(() =>
                {
                    IsRequestInProgress = false;
                });
            }
            else
            {
                IsRequestInProgress = false;
            }
        });
    }

    private void InviteUser(Project.TeamUser user)
    {
        if (IsRequestInProgress)
        {
            return;
        }
        IsRequestInProgress = true;
        var prj = Project;
        ClearMessagePanel();

        RevisionControl.Request_ProjectTeamShare(Project, UserOrMemberId(user), (res) =>
        {
            // Only a successful reply for the same project is counted as a single-user invite and
            // followed by a refresh.
            if (prj == Project && res.res == Result.OK)
            {
                var d = new Dictionary<string, string>
                {
                    { "users_per_request", 1.ToString() },
                    { "initiator", "change_user_rigths" }
                };
                Statistics.AddStat(StatActionType.TEAM_INVITAION, d);

                UsersRequestUpdate(() =>
                {
                    IsRequestInProgress = false;
                });
            }
            else
            {
                IsRequestInProgress = false;
            }
        });
    }

    private void UsersRequestUpdate(Action callback = null)
    {
        doesSendRequestToUpdateTeamAndPermissions = true;
        teamController.UpdateFullTeam(callback);
    }

    private string UserOrMemberId(Project.TeamUser user)
    {
        // Picks MemberId when UserHelper.useLic is set, otherwise UserId.
        return (UserHelper.useLic ? user.MemberId : user.UserId).ToString();
    }

    private bool IsCurrentUser(Project.TeamUser user)
    {
        return string.Equals(user.EMail, UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase);
    }

    private bool IsOwner(Project.TeamUser user)
    {
        // An access level of 4 is treated as the owner, whose rights cannot be changed here.
        return user.AccessLevel == 4;
    }

    private string[] SplitAndTrim(string input)
    {
        var inputSplit = input.Split(Delimiters, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < inputSplit.Length; ++i)
        {
            inputSplit[i] = inputSplit[i].Trim();
        }
        return inputSplit;
    }

    private void ClearMessagePanel()
    {
        resultText.text = String.Empty;
        // Clearing the links together with the text keeps old ranges from staying clickable.
        links.Clear();
    }

    private static string GetLocalizedText(amazon.lib.RevisionControl.LocalizedId id)
    {
        var ds =Singleton<LocalizationImpl>.Instance;
        // The enum member's name is used as the localization key.
        return ds.Localize(id.ToString());
    }

    /// <summary>
    /// Character range in resultText.text, color tags included, that opens url when clicked; both
    /// ends count as inside.
    /// </summary>
    private class Hyperlink
    {
        public int fromIndex;
        public int toIndex;
        public string url;
    }

    /// <summary>
    /// The reply is read as groups of four strings: leading text, link url, link text, trailing
    /// text. ["Invited ", url, "a@x", "."] gives the link a fromIndex of 8 and a toIndex of 36,
    /// because the colored text is 17 + 3 + 8 = 28 characters. With fewer than four strings, fixed
    /// texts are used, and the input is cleared only when an OK result has no details.
    /// </summary>
    private void UpdateMessagePanel(ResultInfo resInfo, List<string> messages4, string[] users)
    {
        var textToView = String.Empty;
        links.Clear();
        Color colorForText;
        // The text color is chosen from the result alone: one color for OK and another for any
        // other result.
        if (resInfo.res == Result.OK)
        {
            colorForText = ColorsDef.FromInt(80, 179, 45);
        }
        else
        {
            colorForText = ColorsDef.FromInt(250, 210, 58);
        }

        resultText.color = colorForText;

        if (messages4 != null && messages4.Count >= 4)
        {
            for (int i = 0; i < messages4.Count; i = i + 4)
            {
                // Because i steps by 4, this adds a newline before every group after the first.
                if (i > 1)
                {
                    textToView += "\n";
                }

                string s3 = messages4[i];
                if (!string.IsNullOrEmpty(s3))
                {
                    textToView += s3;
                }

                string url = messages4[i + 1];
                string s2 = messages4[i + 2];
                if (!string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(s2))
                {
                    var s2Proper = String.Format("<color=#346AECFF>{0}</color>", s2);
                    var link = new Hyperlink
                    {
                        fromIndex = textToView.Length,
                        toIndex = textToView.Length + s2Proper.Length,
                        url = url,
                    };
                    links.Add(link);

                    textToView += s2Proper;
                }

                s3 = messages4[i + 3];
                if (!string.IsNullOrEmpty(s3))
                {
                    textToView += s3;
                }
            }
            inviteInput.text = string.Empty;
        }
        else
        {
            if (resInfo.res == Result.ERR_INVALID_SHARE_EMAIL)
            {
                textToView = UserText.InvalidShareEmails;
            }
            else if (resInfo.res == Result.OK)
            {
                if (users.Length > 1)
                {
                    textToView = string.Format(UserText.AlreadyInvitedMany, string.Join(", ", users));
                }
                else if (users.Length == 1)
                {
                    textToView = string.Format(UserText.AlreadyInvitedOne, users[0]);
                }
                inviteInput.text = string.Empty;
            }
        }

        resultText.text = textToView;
    }

    private void ScanForLinkClick()
    {
        // Maps the mouse position to a character index and opens the first link whose range holds
        // it.
        var strIndex = UIHelper.GetCharacterIndexFromPosition(resultText, Input.mousePosition);

        for (int i = 0; i < links.Count; ++i)
        {
            Hyperlink link = links[i];
            if (strIndex >= link.fromIndex && strIndex <= link.toIndex)
            {
                UnityHelpers.OpenURL(link.url);
                break;
            }
        }
    }

    private void HandleOnSelectedChanged(int toggle)
    {
        // Only updates the explanation; the access level is read from the group when the invite is
        // sent.
        bool toEdit = toggle == 1; // Edit

        UnityEngine.Debug.Log("canEdit: " + toEdit);

        this.canViewEditInfoElement.text = toEdit
            ? UserText.ThePersonCanEditProjectAndPlaceMarkers
            : UserText.ThePersonCanViewProjectAndPlaceMarkers;
    }

    private void HandleOnUploadToTheCloudClick()
    {
        // The loaded project is handed to the new-project screen before the state switches to it.
        Singleton<NewProjectScreen>.Instance.ProjectToUpload = Singleton<ProjectOpener>.Instance.LoadedProject;
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
    }
}
