/*
 * Screen for a project's email reporting: it switches the project's sendReports flag, lists report
 * members with their period and active flag, adds, edits and removes them, and asks the server to
 * mail a report or an issue history for a date range. Every server call goes through
 * RevisionControl with a callback; most capture the project at request time and drop the reply if
 * a different project is loaded by then. Each successful member change reloads the whole list via
 * updateMembers, and Refresh reconciles the rows with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using application.logic;
using ui.common;
using ui.text;
using UnityEngine;
using vib;
using Screen = ui.common.Screen;


public class GUIReporting : Screen
{
    /// <summary>
    /// Format for the member count label, e.g. 3 gives "3 Members".
    /// </summary>
    private const string xMembers = "{0} Members";

    [SerializeField]
    Element close;
    [SerializeField]
    ToggleButton sendEmailReportsToggle;

    [SerializeField]
    TextControl newUserEmail;

    [SerializeField]
    Element addEmail;
    [SerializeField]
    Element pickPeriod;

    [SerializeField]
    iGUI.iGUIScrollView scrollView;

    [SerializeField]
    ReportingUserElement userPrefab;

    [SerializeField]
    Element sendMeReportsNow;

    [SerializeField]
    Element xMembersLabel;

    /// <summary>
    /// Elements shown only while sendReports is on; see ToggleRequestsPage.
    /// </summary>
    [SerializeField]
    List<iGUI.iGUIElement> sendReportsToggleElements;

    [SerializeField]
    Element pickSorting;

    [SerializeField]
    EditDateGUI historyFrom;

    [SerializeField]
    EditDateGUI historyTo;

	[SerializeField]
	Element sendMeHistoryNow;

    [SerializeField]
    Element errorMsg;

    [SerializeField]
    ReportingMessageBox msgPickPeriod;

    /// <summary>
    /// Starts with the first period and sorting and a history range from 30 days ago to now.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        close.clickCallback += Close;
        addEmail.clickCallback += AddEmailHandler;
        // The toggle's state is only written in SendReports' success callback, so it tracks what
        // the server accepted.
        sendEmailReportsToggle.clickCallback += () => 
        {
            SendReports(sendEmailReportsToggle.IsOff); 
        };

        SetPeriod(0);
        SetSorting(0);
        UpdateMembersCountLabel();

        pickSorting.clickCallback += HandlePickSorting;
        pickPeriod.clickCallback += HandlePickPeriod;
        sendMeReportsNow.clickCallback += SendReportToUserEmail;
		sendMeHistoryNow.clickCallback += SendHistoryToUserEmail;

        historyTo.Refresh(DateTime.Now);
        historyFrom.Refresh(DateTime.Now - new TimeSpan(30, 0, 0, 0));
    }

    /// <summary>
    /// Index order matters: the index is the period number sent to the server and must match
    /// Period2Text.
    /// </summary>
    private List<string> periods = new List<string>
            {
                "Monthly",
                "Weekly",
                "Daily",
            };

    private void HandlePickSorting()
    {
        Action<int> onPeriod = (i) =>
            {
                msgPickPeriod.Close();
                SetSorting(i);
            };

        // The period message box is reused to pick the sorting.
        msgPickPeriod.Show(sortings, currentSorting, onPeriod);
    }

    private void HandlePickPeriod()
    {
        Action<int> onPeriod = (i) =>
            {
                msgPickPeriod.Close();
                SetPeriod(i);
            };

        msgPickPeriod.Show(periods, currentPeriod, onPeriod);
    }

    /// <summary>
    /// Period index given to members added through AddEmailHandler.
    /// </summary>
    private int currentPeriod;
    
    [SerializeField]
    ui.common.StyleController periodStyle;

    public void SetPeriod(int iperiod)
    {
        periodStyle.SetText(Period2Text(iperiod));
        currentPeriod = iperiod;
        periodStyle.RefreshStyle();
    }

    private int currentSorting;

    List<string> sortings = new List<string>
            {
                "Sort by date",
                "Sort by issue",
                "Sort by user",
            };

    [SerializeField]
    ui.common.StyleController sortingStyle;

    public void SetSorting(int isorting)
    {
        sortingStyle.SetText(Sorting2Text(isorting));
        currentSorting = isorting;
        sortingStyle.RefreshStyle();
    }

    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        // Overlays shown over this screen leave its minimized state alone.
        if (to == ScreensEnum.MEASSAGE_BOX || 
            to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MODAL_SCREEN)
        {
            return;
        }

        bool lastMinimizedState = Minimized;
        Minimized = to != ScreensEnum.REPORTING_SCREEN;

        // Only on the switch from minimized to shown: reload the flag and members from the server,
        // re-enable both send buttons and clear the error.
        if (lastMinimizedState != Minimized)
        {
            if (!Minimized)
            {
                RetrieveSendReportsToggle();
                updateMembers();
                sendMeReportsNow.Passive = false;
                sendMeHistoryNow.Passive = false;
                ClearError();
            }
        }
    }

    private void ClearError()
    {
        errorMsg.label.text = string.Empty;
    }

    void Close()
    {
        ClearError();
        aux.Singleton<FeaturesController>.Instance.RevertState();
    }

    void RetrieveSendReportsToggle()
    {
        // Project captured so a late reply for a previously loaded project is ignored.
        vib.ProjectReference proj = project;

        amazon.lib.RevisionControl.Request_ProjectGet(proj, (amazon.lib.Result res, LitJson.JsonData data) =>
        {
            if (res != amazon.lib.Result.OK || proj != project)
            {
                return;
            }
            LitJson.JsonData json = data;
            bool value;
            // If the project data has no sendReports value, toggle and page stay as they were.
            if (json.TryGetValue("sendReports", out value))
            {
                sendEmailReportsToggle.CurrentState = value ? 1 : 0;
                ToggleRequestsPage(sendEmailReportsToggle.IsOn);
            }
        }
        );
    }

    void SendReports(bool check)
    {
        ClearError();
        vib.ProjectReference proj = project;
        RevisionControl.Request_ProjectEditField(proj, "sendReports", check ? "true" : "false", (amazon.lib.Result res) =>
        {
            if (proj == project && res == Result.OK)
            {
                sendEmailReportsToggle.CurrentState = check ? 1 : 0;
                ToggleRequestsPage(sendEmailReportsToggle.IsOn);
            }
        }
        );
    }

    /// <summary>
    /// Also clears the error text, and refreshes each element's parent container layout after
    /// enabling or disabling it.
    /// </summary>
    void ToggleRequestsPage(bool visible)
    {
        ClearError();
        sendReportsToggleElements.ForEach(e => 
        {
            e.enabled = visible;
            e.container.refreshRect();
        });
    }

    /// <summary>
    /// Whitespace-only input is ignored. The member is added as active with the screen's current
    /// period, and the input is cleared right after sending, not on reply.
    /// </summary>
    void AddEmailHandler()
    {
        if (iGUIHelper.IsNullOrWhiteSpace(newUserEmail.Value))
        {
            return;
        }
        vib.ProjectReference proj = project;
        amazon.lib.RevisionControl.Request_ProjectReportMembersEdit(proj, newUserEmail.Value, currentPeriod, true, (amazon.lib.Result res) =>
        {
            if (proj == project && res == Result.OK)
            {
                updateMembers();
            }
        }
        );

        newUserEmail.Value = string.Empty;
    }

    /// <summary>
    /// Sends the row's current email, period and active flag; an OK reply reloads the list, which
    /// replaces local state with the server's data.
    /// </summary>
    void SendMemberChanges(ReportingUserElement um)
    {
        ClearError();
        amazon.lib.RevisionControl.Request_ProjectReportMembersEdit(project, um.email, um.period, um.IsUserActive, (amazon.lib.Result res) =>
        {
            if (res == Result.OK)
            {
                updateMembers();
            }
        });
    }

    void RemoveMember(ReportingUserElement userElem)
    {
        vib.ProjectReference proj = project;
        amazon.lib.RevisionControl.Request_ProjectReportMembersDelete(proj, userElem.email, (amazon.lib.Result res) =>
        {
            if (proj == project && res == Result.OK)
            {
                updateMembers();
            }
        }
        );
    }
    
    /// <summary>
    /// Looked up afresh on each access, so comparing it with a captured reference shows whether the
    /// loaded project changed.
    /// </summary>
    vib.ProjectReference project { get { return aux.Singleton<ProjectOpener>.Instance.LoadedProject.GetProjectReference(); } }

    void UserActiveButtonClicked(ReportingUserElement userElem)
    {
        // The row flips locally before the request, so the UI changes at once; a failed request
        // leaves it flipped until the next reload.
        userElem.ToggleActive(!userElem.IsUserActive);
        SendMemberChanges(userElem);
    }

    void UserPeriodButtonClicked(ReportingUserElement userElem)
    {
        Action<int> onPeriodClick = (i) =>
        {
            msgPickPeriod.Close();
            userElem.SetPeriod(i);
            SendMemberChanges(userElem);
        };

        // Opens the picker with the member's current period preselected.
        msgPickPeriod.Show(periods, userElem.period, onPeriodClick);
    }

    void UserRemoveButtonClicked(ReportingUserElement userElem)
    {
        RemoveMember(userElem);
    }

    void updateMembers()
    {
        ClearError();
        vib.ProjectReference proj = project;

        // On failure Refresh gets an empty list, which removes every row.
        amazon.lib.RevisionControl.Request_ProjectReportMembersGet(proj, (amazon.lib.Result res, List<amazon.lib.RevisionControl.ProjectReportMember> list) =>
        {
            if (res == Result.OK)
            {
                Refresh(list);
            }
            else
            {
                Refresh(new List<amazon.lib.RevisionControl.ProjectReportMember>());
            }
        });
    }

    void SendReportToUserEmail()
    {
        ClearError();
        // The reply is ignored; the button is made passive straight away and only becomes active
        // again when the screen is shown anew.
        amazon.lib.RevisionControl.Request_ProjectReportSend(project, (Result res) =>
        {
        });

        sendMeReportsNow.Passive = true;
    }

    void SendHistoryToUserEmail()
    {
        ClearError();

        DateTime from;
        if (!historyFrom.CurrentEnteredDate(out from))
        {
            errorMsg.label.text = "Invalid starting date";
            return;
        }

        DateTime to;
        if (!historyTo.CurrentEnteredDate(out to))
        {
            errorMsg.label.text = "Invalid finishing date";
            return;
        }

        if (from > to)
        {
            errorMsg.label.text = "starting date is later than finishing";
            return;
        }

        // Only the calendar day is kept, marked as UTC, then written as a four-digit year,
        // two-digit month and two-digit day joined by hyphens.
        from = DateTime.SpecifyKind(from.Date, DateTimeKind.Utc);
        to = DateTime.SpecifyKind(to.Date, DateTimeKind.Utc);

        string strFrom = string.Format("{0:0000}-{1:00}-{2:00}", from.Year, from.Month, from.Day);
        string strTo = string.Format("{0:0000}-{1:00}-{2:00}", to.Year, to.Month, to.Day);

        string srorting;
        // Sorting index to the server's keyword; any unexpected index falls back to date.
        switch (currentSorting)
        {
            case 0:
                srorting = "date";
                break;
            case 1:
                srorting = "issue";
                break;
            case 2:
                srorting = "user";
                break;
            default:
                srorting = "date";
                break;
        }

        amazon.lib.RevisionControl.Request_ProjectReportHistorySend(project, strFrom, strTo, srorting, (Result res) =>
        {
        });

        sendMeHistoryNow.Passive = true;
    }

    List<ReportingUserElement> members = new List<ReportingUserElement>();

    /// <summary>
    /// Row height used to size the scroll area, e.g. three visible rows give 144.
    /// </summary>
    float userHeight = 48;

    /// <summary>
    /// Reconciles rows with the server list in mark-and-sweep form: all rows are marked missing,
    /// each entry is matched to a row by email ignoring case and updated, or a new row is created
    /// and wired, and rows left unmarked are destroyed. Rows are then renamed in order, the scroll
    /// area resized and the count label updated.
    /// </summary>
    public void Refresh(List<amazon.lib.RevisionControl.ProjectReportMember> list)
    {
        foreach (ReportingUserElement um in members)
        {
            um.exist = false;
        }

        foreach (amazon.lib.RevisionControl.ProjectReportMember newUm in list)
        {
            int j = -1;
            for (int i = 0; i < members.Count; ++i)
            {
                if (string.Equals(newUm.email, members[i].email, StringComparison.OrdinalIgnoreCase))
                {
                    j = i;
                    break;
                }
            }

            if (j >= 0)
            {
                ReportingUserElement userElem = members[j];
                userElem.Refresh(newUm);
                userElem.exist = true;
            }
            else
            {
                GameObject newElem = Instantiate(userPrefab.gameObject) as GameObject;
                newElem.transform.parent = scrollView.transform;
                iGUIHelper.NameByOrder(newElem, members.Count);
                ReportingUserElement userElem = newElem.GetComponent<ReportingUserElement>();
                userElem.Refresh(newUm);

                userElem.periodButtonClicked += () => { UserPeriodButtonClicked(userElem); };
                userElem.removeButtonClicked += () => { UserRemoveButtonClicked(userElem); };
                userElem.activeButtonClicked += () => { UserActiveButtonClicked(userElem); };
                members.Add(userElem);
            }
        }

        // Removed rows are collected first because RemoveElem edits members, which would break the
        // foreach over it.
        List<ReportingUserElement> removedUsers = new List<ReportingUserElement>();
        foreach (ReportingUserElement um in members)
        {
            if (!um.exist)
            {
                removedUsers.Add(um);
            }

        }

        foreach (ReportingUserElement um in removedUsers)
        {
            RemoveElem(um);
        }

        RenameItemsByOrder();
        RefreshScroll();
        UpdateMembersCountLabel();
    }

    private void UpdateMembersCountLabel()
    {
        xMembersLabel.label.text = string.Format(xMembers, members.Count);
    }

    private void RemoveElem(ReportingUserElement userElem)
    {
        // Detached before Destroy because Unity destroys at the end of the frame; without it the
        // row would still be a child of the scroll view when the layout is refreshed.
        userElem.transform.parent = null;
        Destroy(userElem.gameObject);
        members.Remove(userElem);
    }

    void RenameItemsByOrder()
    {
        for (int i = 0; i < members.Count; ++i)
        {
            iGUIHelper.RenameByOrder(members[i].gameObject, i);
        }
    }

    void RefreshScroll()
    {
        // Only rows whose container is enabled count toward the height.
        int visibleCount = members.Where(f => f.container.enabled).ToList().Count;
        scrollView.areaHeight = visibleCount * userHeight;
        scrollView.refreshRect();
    }

    /// <summary>
    /// Unknown values log an error and show Monthly.
    /// </summary>
    public static string Period2Text(int period)
    {
        switch (period)
        {
            case 0:
                return "Monthly";
            case 1:
                return "Weekly";
            case 2:
                return "Daily";
            default:
                Debug.LogError("unknown period " + period);
                return "Monthly";
        }
    }

    /// <summary>
    /// isorting must be 0 to 2; other values throw from the list indexer.
    /// </summary>
    public string Sorting2Text(int sorting)
    {
        return sortings[sorting];
    }
}
