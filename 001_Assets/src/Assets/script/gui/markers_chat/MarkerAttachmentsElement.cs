/*
 * Builds one chat entry that groups several image or PDF attachments. AddImageElement and
 * AddPDFElement instantiate a prefab, initialize it, and parent it under attachContainer.
 * AddElement then appends it to guiAttaches and silently resizes the entry. RefreshCommonData
 * updates the header, every child's delivery state and the "not posted" status text, then
 * recomputes the height and raises heightChanged when it changed. The entry height is always
 * derived from the fixed top height, each child's height plus a gap, the status text and the
 * optional date strip. ClearAll destroys the children and resets the height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using UnityEngine;
using static vim.Marker;

public class MarkerAttachmentsElement : MonoBehaviour, IGotBackground, iChatElement
{
    [SerializeField]
    private iGUIElement container;

    [SerializeField]
    private iGUIElement mainContent;

    [SerializeField]
    private MarkerChatTopField top;

    [SerializeField]
    private iGUIElement attachContainer;

    [SerializeField]
    private MarkerAttachImage imagePrefab;

    [SerializeField]
    private MarkerAttachPDF pdfPrefab;

    [SerializeField]
    private iGUILabel statusText;

    [SerializeField]
    private MarkerDateElement dateElement;

    [SerializeField]
    private ui.common.Area clickArea;

    [SerializeField]
    private ui.common.Area dateClickArea;

    [SerializeField]
    private List<iMarkerAttachmentElement> guiAttaches = new List<iMarkerAttachmentElement>();

    /// <summary>
    /// Starts with an empty handler, so the click areas can invoke it without a null check.
    /// </summary>
    public event Action OnClick = () => { };

    /// <summary>
    /// Raised only by a non-silent height refresh that actually changes the height. Adding children
    /// or toggling the date never raises it.
    /// </summary>
    public event Action heightChanged;

    public iGUIElement mContainer
    {
        get { return container; }
    }

    private const float topheight = 46f;
    private const float borders = 9f;

    private void Awake()
    {
        clickArea.clickCallback += () => OnClick();
        dateClickArea.clickCallback += () => OnClick();
    }

    public iMarkerAttachmentElement GetElem(AttachmentComment attach)
    {
        // Returns the child whose comment compares equal with ==, or null when there is none.
        return guiAttaches.Find(e => e.commentData == attach);
    }

    public void RefreshCommonData(Comment comment)
    {
        top.Refresh(comment);
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        guiAttaches.ForEach(g => g.RefreshStatus());
        RefreshStatusText();
        RefreshHeight();
    }

    private void RefreshStatusText()
    {
        // The status text is shown while at least one attachment is not yet posted.
        iGUIHelper.RefreshStatusText(statusText, guiAttaches.Exists(m => !m.commentData.isPosted));
    }

    public GameObject gObject { get { return gameObject; } }

    public DateTime Date
    {
        // The entry's date is the creation time of the first attachment. With no children the list
        // index throws.
        get { return guiAttaches[0].commentData.Created; }
    }

    public bool IsDateVisible()
    {
        return dateElement.container.enabled;
    }

    public void ShowDate(DateTime date)
    {
        dateElement.Init(date);
        // The label text is always updated, but the height is recomputed only when visibility
        // actually flips.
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

    public GUIMarkerChat.eChatElement eType
    {
        get { return GUIMarkerChat.eChatElement.ATTACHES; }
    }

    public List<Comment> GetComments()
    {
        return guiAttaches.ConvertAll(a => a.commentData);
    }

    public void AddPDFElement(AttachmentComment attach)
    {
        var newElementGo = (GameObject)Instantiate(pdfPrefab.gameObject);

        var screen = newElementGo.GetComponent<MarkerAttachPDF>();
        screen.Init(attach);

        AddElement(screen);
    }

    public void AddImageElement(vim.Marker marker, AttachmentComment attach)
    {
        var newElementGo = (GameObject)Instantiate(imagePrefab.gameObject);

        var screen = newElementGo.GetComponent<MarkerAttachImage>();
        // Clicking the image hands the attachment GUID, as a string, to the full-view screen.
        Action onclick = () => Singleton<ui.screens.gallery.mvc.AttachmentFullViewScreen>.Instance.VisualizedModelId = attach.GUID.ToString();
        screen.Init(marker, attach, onclick);

        AddElement(screen);
    }

    private void AddElement(iMarkerAttachmentElement attach)
    {
        var attachGo = attach.gObject;
        // Prefixes the object name with the child's zero-padded index. For example, the third
        // child becomes "002.<name>".
        attachGo.name = string.Format("{0:000}.{1}", guiAttaches.Count, attachGo.name);
        attachGo.transform.parent = attachContainer.transform;

        guiAttaches.Add(attach);

        // The child's delivery state and the status text are refreshed before the height, so the
        // new child is counted in the sum.
        attach.RefreshStatus();

        RefreshStatusText();
        RefreshHeightSilent();
    }

    public void SetBackground(Color color)
    {
        container.backgroundColor = color;
        top.SetBackground(color);

        foreach (var guiAttach in guiAttaches)
        {
            guiAttach.SetBackground(color);
        }
        dateElement.SetBackground(color);
    }

    public Color GetBackground
    {
        get { return container.backgroundColor; }
    }

    public void ClearAll()
    {
        foreach (var guiAttach in guiAttaches)
        {
            Destroy(guiAttach.gObject);
        }
        guiAttaches.Clear();

        // Resets directly to the top height without raising heightChanged. The status text and the
        // date strip are not reconsidered.
        container.setHeight(topheight);
    }

    private void RefreshHeightSilent()
    {
        RefreshHeight(true);
    }

    private void RefreshHeight(bool silent = false)
    {
        float oldHeight = container.rect.height;
        float newHeight = topheight;

        foreach (var g in guiAttaches)
        {
            // Each child adds its own height plus an 8-unit gap. For example, two 60-high children
            // give 46 + 68 + 68 = 182.
            newHeight += g.mContainer.rect.height + 8;
        }

        if (statusText.enabled)
        {
            // A visible status line adds its height plus 18.
            newHeight += 18 + statusText.rect.height;
        }

        if (IsDateVisible())
        {
            var dateRectHeight = dateElement.container.rect.height;
            newHeight += dateRectHeight;
            // A bottom margin on the content equal to the date height keeps the content clear of
            // the date strip.
            mainContent.margin = new RectOffset(0, 0, 0, (int)dateRectHeight);
        }
        else
        {
            mainContent.margin = new RectOffset();
        }

        // The height is set only when it differs from the current one, and heightChanged fires
        // only on a non-silent refresh.
        if (oldHeight != newHeight)
        {
            container.setHeight(newHeight);
            if (silent == false && heightChanged != null)
                heightChanged();
        }
    }
}
