/*
 * Shows a chat entry announcing that a markup was created or changed. Refresh stores the comment,
 * writes a grey italic note whose wording depends on isFirst, and binds the markup image with its
 * click action. It then refreshes the author header and the delivery status. The height is the top
 * height plus a fixed block, the measured height of the note, the status line, the optional date
 * strip and padding. heightChanged is raised only on a non-silent change.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;
using vim;
using Color = UnityEngine.Color;
using static vim.Marker;
using ui.text;

public class MarkerChatMarkupElement : MonoBehaviour, IGotBackground, iChatElement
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
    private MarkerAttachImage image;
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

    public iGUIElement mContainer
    {
        get { return container; }
    }
    public GameObject gObject { get { return gameObject; } }

    private const float topHeight = 45f;
    private const float padding = 9f;

    private void Awake()
    {
        clickArea.clickCallback += () => OnClick();
        dateClickArea.clickCallback += () => OnClick();
    }

    public void Refresh(vim.Marker marker, MarkupsComment comment, bool isFirst, Action onMarkupImageClick)
    {
        this.comment = comment;

        // isFirst chooses between the "created" and "changed" wording.
        multilineText.Value = isFirst ? UserText.MarkupCreated : UserText.MarkupChanged;
        multilineText.Style.normal.textColor = ColorsDef.FromInt(145, 145, 145);
        multilineText.Style.fontStyle = FontStyle.Italic;
        multilineText.Style.fontSize = 12;
        // This left margin narrows the width used to measure the note in RefreshHeight.
        multilineText.margin.left = 51;

        image.Init(marker, comment, onMarkupImageClick);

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
        // The height is recomputed after the status text toggles, and again after the
        // delivered-status max height and the borders are refreshed.
        iGUIHelper.RefreshStatusText(statusText, !comment.isPosted);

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

        // A fixed 183 units is added whatever the content is.
        newHeight += 134 + 49;

        var content = new GUIContent(multilineText.Value);
        // The note is measured at 256 minus its margins. For example, a right margin of 0 gives
        // 256 − 51 = 205.
        var w = 256 - multilineText.margin.left - multilineText.margin.right;

        var multilineHeight = multilineText.Style.CalcHeight(content, w);
        // Resizes the text field to the measured height as well as adding that height to the
        // total.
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
            // Reserves the date strip's height as a bottom margin on the content.
            mainContent.margin = new RectOffset(0, 0, 0, (int)dateRectHeight);
        }
        else
        {
            mainContent.margin = new RectOffset();
        }

        // The padding is added last, below everything else.
        newHeight += padding;

        // Only a real change resizes the container. Only a non-silent call notifies listeners.
        if (oldHeight != newHeight)
        {
            container.setHeight(newHeight);
            if (silent == false && heightChanged != null)
                heightChanged();
        }
    }


    public void SetBackground(Color color)
    {
        // Colors the background element rather than the container. The image is left unchanged.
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
        get { return GUIMarkerChat.eChatElement.MARKUP; }
    }
}
