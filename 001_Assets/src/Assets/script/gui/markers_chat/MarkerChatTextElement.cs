/*
 * Shows a chat entry for either a text comment or a marker-change comment. Refresh(TextComment)
 * shows the text in black regular 13-point type. Refresh(DiffComment) uses GetText to build a grey
 * italic summary, one line per changed field flag. Both overloads store the comment, then refresh
 * the author header, the status and the height. The height is the top height plus the measured
 * text height at a width of 256 minus the margins, plus the status line, the optional date strip
 * and padding. heightChanged fires only on a non-silent change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using services;
using UnityEngine;
using vim;
using Color = UnityEngine.Color;
using static vim.Marker;
using ui.text;

public class MarkerChatTextElement : MonoBehaviour, IGotBackground, iChatElement
{
    [SerializeField]
    private iGUIElement container;
    [SerializeField]
    private iGUIElement mainContent;

    [SerializeField]
    private iGUIElement background;
    [SerializeField]
    private MarkerChatTopField top;
    [SerializeField]
    private MultilineField multilineText;
    [SerializeField]
    private iGUILabel statusText;
    [SerializeField]
    private iGUIElement offlineBorder;
    [SerializeField]
    private StatusAnimator deliveredStatus;
    [SerializeField]
    private MarkerDateElement dateElement;
    [SerializeField]
    private ui.common.Area clickArea;
    [SerializeField]
    private ui.common.Area dateClickArea;

    /// <summary>
    /// The empty default handler lets the click areas invoke it without a null check.
    /// </summary>
    public event Action OnClick = () => { };

    public event Action heightChanged;

    public Comment comment { get; private set; }

    public iGUIElement mContainer{get { return container; }}

    private const float topHeight = 45f;
    private const float padding = 9f;

    private void Awake()
    {
        clickArea.clickCallback += () => OnClick();
        dateClickArea.clickCallback += () => OnClick();
    }

    public GameObject gObject { get { return gameObject; } }

    public void Refresh(TextComment comment)
    {
        this.comment = comment;

        multilineText.Value = comment.Text;
        multilineText.Style.normal.textColor = ColorsDef.FromInt(0, 0, 0);
        multilineText.Style.fontStyle = FontStyle.Normal;
        multilineText.Style.fontSize = 13;
        // The small margin leaves a 244-unit measuring width when the right margin is 0.
        multilineText.margin.left = 12;


        RefreshCommonData(comment);
    }

    public void Refresh(DiffComment comment)
    {
        this.comment = comment;

        multilineText.Value = GetText(comment);
        multilineText.Style.normal.textColor = ColorsDef.FromInt(145, 145, 145);
        multilineText.Style.fontStyle = FontStyle.Italic;
        multilineText.Style.fontSize = 12;
        // The wider indent matches the markup note style and leaves 205 units of width when the
        // right margin is 0.
        multilineText.margin.left = 51;


        RefreshCommonData(comment);
    }

    public void RefreshCommonData(Comment comment)
    {
        top.Refresh(comment);
        RefreshStatus();
    }

    public bool IsDateVisible()
    {
        return dateElement.container.enabled;
    }
    public void ShowDate(DateTime date)
    {
        dateElement.Init(date);
        if (IsDateVisible() == false)
        {
            // Only a visibility flip triggers a silent height recompute. The label text is updated
            // every time.
            dateElement.container.setEnabled(true);
            RefreshHeightSilent();
        }
    }

    public void HideDate()
    {
        if (IsDateVisible())
        {
            dateElement.container.setEnabled(false);
            RefreshHeightSilent();
        }
    }

    private void RefreshStatus()
    {
        // The status text is shown while the comment is not posted.
        iGUIHelper.RefreshStatusText(statusText, !comment.isPosted);

        // The height is recomputed before and after the delivered-status max height and the
        // borders are refreshed.
        RefreshHeight();

        deliveredStatus.RefershMaxHeight();
        iGUIHelper.RefreshDeliveredAndOfflineBorders(comment, offlineBorder, deliveredStatus);

        RefreshHeight();
    }

    public List<Comment> GetComments()
    {
        var list = new List<Comment>();
        list.Add(comment);
        return list;
    }

    public DateTime Date
    {
        get { return comment.Created; }
    }

    private void RefreshHeightSilent()
    {
        RefreshHeight(true);
    }

    private void RefreshHeight(bool silent = false)
    {
        float oldHeight = container.rect.height;
        float newHeight = topHeight;

        var content = new GUIContent(multilineText.Value);
        // The text is measured at the width left after both margins, and the field is resized to
        // that measured height.
        var w = 256 - multilineText.margin.left - multilineText.margin.right;

        var multilineHeight = multilineText.Style.CalcHeight(content, w);
        multilineText.setHeight(multilineHeight);
        newHeight += multilineHeight;

        if (statusText.enabled)
        {
            newHeight += 18 + statusText.rect.height;
        }

        if (IsDateVisible())
        {
            float dateRectHeight = dateElement.container.rect.height;
            newHeight += dateRectHeight;
            // A bottom margin equal to the date height keeps the content clear of the date strip.
            mainContent.margin = new RectOffset(0, 0, 0, (int)dateRectHeight);
        }
        else
        {
            mainContent.margin = new RectOffset();
        }

        newHeight += padding;

        // Listeners are notified only when the height really changed and the call was not silent.
        if (oldHeight != newHeight)
        {
            container.setHeight(newHeight);
            if(silent == false && heightChanged != null)
                heightChanged();
        }
    }


    public void SetBackground(Color color)
    {
        background.backgroundColor = color;
        top.SetBackground(color);
        dateElement.SetBackground(color);
    }

    public Color GetBackground
    {
        get { return background.backgroundColor; }
    }

    public GUIMarkerChat.eChatElement eType
    {
        get { return GUIMarkerChat.eChatElement.TEXT; }
    }

    /// <summary>
    /// Builds one line for each field flag set in diff.Fields, always in the order status, title,
    /// assignee, reporter, deadline, visibility, watchers, tags. Each line ends in a newline, and
    /// the last one is trimmed at the end.
    /// </summary>
    private string GetText(DiffComment diff)
    {
        string text = string.Empty;
        var markerNew = diff.New;
        var markerOld = diff.Prev;

        if ((diff.Fields & DiffFileds.Status) > 0)
        {
            // Both the old and the new status are shown, each localized through StatusToString.
            text += string.Format(UserText.ChangedStatusFromTo, StatusToString(markerOld.Status), StatusToString(markerNew.Status));
            text += '\n';
        }

        if ((diff.Fields & DiffFileds.Title) > 0)
        {
            text += UserText.ChangedTitle;
            text += '\n';
        }

        if ((diff.Fields & DiffFileds.Assigned) > 0)
        {
            // Shows the user's full name when the account lookup finds them, otherwise the raw
            // identifier.
            var teamUser = Singleton<AccountController>.Instance.FindUser(markerNew.Assigned);
            var to = teamUser != null ? teamUser.FullName : markerNew.Assigned;
            text += string.Format(UserText.ChangedAssigneeTo, to);
            text += '\n';
        }

        if ((diff.Fields & DiffFileds.Reporter) > 0)
        {
            var teamUser = Singleton<AccountController>.Instance.FindUser(markerNew.Reporter);
            var to = teamUser != null ? teamUser.FullName : markerNew.Reporter;
            text += string.Format(UserText.ChangedReporterTo, to);
            text += '\n';
        }

        if ((diff.Fields & DiffFileds.Deadline) > 0)
        {
            text += string.Format(UserText.ChangedDeadlineFromTo, MarkersHelper.GetDeadlineString(markerOld.Deadline), MarkersHelper.GetDeadlineString(markerNew.Deadline));
            text += '\n';
        }

        if ((diff.Fields & DiffFileds.Visibility) > 0)
        {
            // Any visibility other than Public is reported as Private.
            text += string.Format(UserText.ChangedVisibilityTo, markerNew.Visibility == VisibilityEnum.Public ? UserText.Public : UserText.Private);
            text += '\n';
        }

        if ((diff.Fields & DiffFileds.Watchers) > 0)
        {
            // The added watchers are those in the new list but not the old, and the removed
            // watchers are the reverse. For example, old [a,b] and new [b,c] give added [c] and
            // removed [a].
            var newWatchers = markerNew.notNullWatchers().FindAll(w => markerOld.notNullWatchers().Exists(w2 => w2 == w) == false);
            var removedWatchers = markerOld.notNullWatchers().FindAll(w => markerNew.notNullWatchers().Exists(w2 => w2 == w) == false);

            // A change where the only difference is the comment's reporter joining reads as
            // "started watching". For example, with old [a] and new [a,r] by reporter r, added is
            // [r] and removed is empty. The leaving case is the mirror.
            var myWatching = removedWatchers.Any() == false &&
                              newWatchers.Count == 1 &&
                              newWatchers.First() == comment.Reporter;
            var notWatching = newWatchers.Any() == false &&
                               removedWatchers.Count == 1 &&
                               removedWatchers.First() == comment.Reporter;

            if (myWatching)
            {
                text += UserText.StartWatchingThisIssue;
            }
            else if (notWatching)
            {
                text += UserText.QuitWatchingThisIssue;
            }
            else
            {
                var accControl = Singleton<AccountController>.Instance;

                // Otherwise both lists are mapped to full names, falling back to the raw
                // identifier.
                var newWatchersNames = newWatchers.ConvertAll(w =>
                {
                    var teamUser = accControl.FindUser(w);
                    return teamUser != null ? teamUser.FullName : w;
                });

                var removedWatchersNames = removedWatchers.ConvertAll(w =>
                {
                    var teamUser = accControl.FindUser(w);
                    return teamUser != null ? teamUser.FullName : w;
                });

                if (newWatchersNames.Any())
                {
                    text += newWatchersNames.Count == 1 ? UserText.AddedWatcher : UserText.AddedWatchers;
                    text += " ";
                    text += TypeHelper.FormString(newWatchersNames);
                }

                if (removedWatchersNames.Any())
                {
                    // A blank line separates the added group from the removed group.
                    if (newWatchersNames.Any())
                        text += "\n\n";

                    text += UserText.RemovedFromWatchers;
                    text += " ";

                    text += TypeHelper.FormString(removedWatchersNames);
                }
            }

            // The watcher block ends with one newline, like every other field.
            text += '\n';
        }

        if ((diff.Fields & DiffFileds.Tags) > 0)
        {
            // Tags use the same set difference as watchers, but the two groups are separated by a
            // single newline.
            var newTags = markerNew.notNullTags().FindAll(w => markerOld.notNullTags().Exists(w2 => w2 == w) == false);
            var removedTags = markerOld.notNullTags().FindAll(w => markerNew.notNullTags().Exists(w2 => w2 == w) == false);

            if (newTags.Any())
            {
                text += newTags.Count == 1 ? UserText.AddedTag : UserText.AddedTags;
                text += " ";
                text += TypeHelper.FormString(newTags);
            }

            if (removedTags.Any())
            {
                if (newTags.Any())
                    text += '\n';

                text += removedTags.Count == 1 ? UserText.RemovedTag : UserText.RemovedTags;
                text += " ";

                text += TypeHelper.FormString(removedTags);
            }

            text += '\n';
        }

        // Drops the final newline. For example, "X\n" becomes "X". An empty result stays empty, as
        // does a single character.
        if (text.Length > 1)
            text = text.Substring(0, text.Length - 1);

        return text;
    }

    private string StatusToString(StatusEnum status)
    {
        // The status is mapped through MarkerElement2.statuses to a text key, which is localized
        // in the current language.
        return Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Localize(MarkerElement2.statuses[status].text);
    }
}
