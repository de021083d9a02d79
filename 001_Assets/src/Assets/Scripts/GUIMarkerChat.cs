/*
 * Shows one marker's comments as a scrolling chat panel with a text input. Refresh groups the
 * marker's comments into MessagesUnion entries with GetMessages and keeps them in orderedComments.
 * GUI elements are built lazily, newest first, in batches inserted at the top as the user scrolls
 * up. HandleMarkerCommentsAdded sorts incoming comments into edits of known GUIDs and new ones,
 * stacking new ones into existing messages where date and reporter match. Two coroutines started
 * in Start poll to mark comments read at the bottom and to create older elements or scroll to a
 * requested attachment; Clear resets all of this shared state and stashes any unsent draft.
 */
using UnityEngine;
using vim;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using OP = vim.Marker.OP;
using System.Linq;
using System.Collections.Generic;
using iGUI;
using JsonFx.Json;
using aux;
using System;
using System.Collections;

public class GUIMarkerChat : MonoBehaviour, iMarkerPanel
{
    [SerializeField]
    iGUIElement container;
    [SerializeField]
    iGUIScrollView scrollView;
    [SerializeField]
    iGUIElement chatElemsContainer;
    [SerializeField]
    MarkerAttachmentsElement attachmentPrefab;
    [SerializeField]
    MarkerChatTextElement textPrefab;
    [SerializeField]
    MarkerChatMarkupElement markupPrefab;
    [SerializeField]
    MarkerDateElement datePrefab;
    [SerializeField]
    public ChatMessageController messageController;
    [SerializeField]
    ui.common.Element blockArea;
    [SerializeField]
    iGUIElement showMoreMessagesButtonContainer;

    /// <summary>
    /// Alternates with white to stripe consecutive chat elements.
    /// </summary>
    private Color grayBackground = ColorsDef.FromInt(240, 240, 240);

    /// <summary>
    /// Every grouped message of the current marker, including those that have no GUI elements yet;
    /// the last entry is shown at the bottom, and IsCreated marks which entries are built.
    /// </summary>
    private List<MessagesUnion> orderedComments = new List<MessagesUnion>();
    /// <summary>
    /// GUIDs of every comment already grouped for this marker; HandleMarkerCommentsAdded treats a
    /// known GUID as an edit rather than a new comment.
    /// </summary>
    private HashSet<string> messagesGUIDs = new HashSet<string>();

    /// <summary>
    /// Created elements in display order from the top; one MessagesUnion can contribute up to three
    /// (attachments, text, markup), so indices here differ from orderedComments.
    /// </summary>
    private List<iChatElement> visibleChatElements = new List<iChatElement>();

    /// <summary>
    /// Older batches keep being created until the first element's absolute top lies more than this
    /// many pixels above zero.
    /// </summary>
    private float topOffset = 1000f;

    public MarkerComponent markerComponent { get; private set; }

    public enum eChatElement
    {
        ATTACHES,
        TEXT,
        MARKUP
    }

    /// <summary>set to (not null) to scroll comments list to attach when it's added</summary>
    public static AttachmentComment attachToSelect = null;

    public event Action<Comment> OnCommentClicked;
    public event Action<MarkerComponent, MarkupsComment> OnMarkupsImageCommentClicked;

    void Awake()
    {
        if (messageController != null)
        {
            messageController.SetMaxHeightContainer(container);
            messageController.send += OnSendComments;
        }

        // Showing the panel marks the marker's unread comments as read.
        container.enableCallback += (iGUIElement x) => ReadComments();
        blockArea.clickCallback += () => { };

        // Permission or project changes can hide or show the input, so the same visibility check
        // reruns on each.
        aux.Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshMessagesControllerVisibility;
        aux.Singleton<Markers2>.Instance.OnLoadedProjectChanged += (vib.Project p) => RefreshMessagesControllerVisibility();
    }

    void Start()
    {
        RefreshMessagesControllerVisibility();
        // Both coroutines loop forever for the component's lifetime.
        StartCoroutine(CheckToReadMessages());
        StartCoroutine(CheckIfNeedToCreateVisibleMessages());
    }

    public void ToggleBlock(bool blocked)
    {
        blockArea.setEnabled(blocked);
        container.refreshRect();
    }

    /// <summary>
    /// Every 0.7 s, comments are marked read if the view is scrolled to within 10 px of the bottom.
    /// </summary>
    IEnumerator CheckToReadMessages()
    {
        float checkTime = 0.7f;
        while (true)
        {
            if (IsAtTheBottomOfScroll())
            {
                ReadComments();
            }

            yield return new WaitForSeconds(checkTime);
        }
    }

    public void ToggleVisibility(bool visible)
    {
        container.setEnabled(visible);
    }

    public bool IsVisible
    {
        get { return container.enabled; }
    }

    /// <summary>
    /// Refresh container with new marker comments
    /// </summary>
    public void Refresh(MarkerComponent comp)
    {
        // Same marker again: nothing is rebuilt, only a pending attachment scroll is tried.
        if (markerComponent == comp)
        {
            ScrollToAttach();
            return;
        } 


        // Clear runs while the old markerComponent is still set, so its unsent draft is stashed
        // before switching.
        Clear();
        if (comp != null)
        {
            markerComponent = comp;

            if (messageController != null)
            {
                RefreshMessagesControllerVisibility();

                // Restores the draft stashed for this marker, if any.
                var stashedData = aux.Singleton<MarkersStash>.Instance.Load(markerComponent.data);
                if (stashedData != null)
                {
                    messageController.SetText(stashedData.text);
                }
            }

            var comments = TypeHelper.notNullComments(markerComponent.data);

            // Groups comments, records their GUIDs for edit detection, then builds only the first
            // batch of elements.
            List<MessagesUnion> newElements = GetMessages(comments);
            orderedComments.AddRange(newElements);
            newElements.ForEach(u => u.msgs.ForEach(m => messagesGUIDs.Add(m.GUID.ToString())));
            CreateMoreVisibleMessages();

            // ReadComments is passed as the callback for the sync.
            Singleton<Markers2>.Instance.SyncComments(markerComponent.data, ReadComments);
        }
    }

    private void RefreshMessagesControllerVisibility()
    {
        if(messageController != null)
        {
            var m2 = aux.Singleton<Markers2>.Instance;
            // The input is shown only for an existing marker where adding comments is enabled and
            // change operations are not globally disabled.
            bool needShow = markerComponent != null
                && m2.MarkerExists(markerComponent)
                && m2.IsEnabled(OP.COMMENT_ADD, markerComponent.data)
                && !Singleton<ProjectOpener>.Instance.AllChangeOperationsDisabled();

            messageController.container.setEnabled(needShow);
        }
    }

    void ReadComments()
    {
        // Skips the call when nothing is unread or the panel is hidden.
        if (markerComponent != null && markerComponent.data.UnreadComments > 0 && IsVisible)
        {
            aux.Singleton<Markers2>.Instance.ReadComments(markerComponent);
        }
    }

    public void Clear()
    {
        if (markerComponent != null && messageController != null)
        {
            var textMessage = messageController.GetText();
            // Only non-empty text is stashed, so an empty input never overwrites an earlier draft.
            if (!string.IsNullOrEmpty(textMessage))
            {
                aux.Singleton<MarkersStash>.Instance.Save(markerComponent.data, textMessage);
            }
        }
        // Object.Destroy only takes effect at the end of the frame, so each object is also
        // detached from its parent at once.
        visibleChatElements.ForEach(e =>
            {
                UnityEngine.Object.Destroy(e.gObject);
                e.gObject.transform.parent = null;
            });
        visibleChatElements.Clear();

        orderedComments.Clear();
        messagesGUIDs.Clear();

        // With orderedComments empty this hides the show-more button.
        RefreshMoreMessagesButton();

        scrollView.areaHeight = 0;
        scrollView.scrollPosition = Vector2.zero;
        scrollView.refreshRect();

        if (messageController != null)
        {
            messageController.Clear();
            messageController.container.setEnabled(false);
        }
        // Cleared last because the draft stash above needs the marker.
        markerComponent = null;
    }

    /// <summary>
    /// Ignores calls for another marker or with no comments; otherwise splits the comments into
    /// edits and new ones and merges both into the view.
    /// </summary>
    public void HandleMarkerCommentsAdded(MarkerComponent marker, List<Comment> comments)
    {
        if (comments == null)
        {
            return;
        }

        if (markerComponent != marker)
        {
            return;
        }

        if (!comments.Any())
        {
            return;
        }

        int lastVisibleMessagesSize = visibleChatElements.Count;

        List<Comment> newComments = new List<Comment>();
        List<Comment> editedComments = new List<Comment>();
        foreach (var cmnt in comments)
        {
            if (messagesGUIDs.Contains(cmnt.GUID.ToString()))
            {
                editedComments.Add(cmnt);
            }
            else
            {
                newComments.Add(cmnt);
            }
        }

        foreach (var cmnt in editedComments)
        {
            // Only edited comments that already have a GUI element are refreshed in place.
            var elem = visibleChatElements.FindIndex(e => e.GetComments().Exists(c => c.GUID == cmnt.GUID));
            if (elem >= 0)
            {
                visibleChatElements[elem].RefreshCommonData(cmnt);
            }
        }

        List<MessagesUnion> toAdd = GetMessages(newComments);
        toAdd.ForEach(u => u.msgs.ForEach(m => messagesGUIDs.Add(m.GUID.ToString())));

        // Stacking case: when the last visible element holds attachments and the first new message
        // is a single attachment whose Created and Reporter equal the element's last comment, it
        // joins that element instead of getting a new one.
        if (visibleChatElements.Any() && toAdd.Any())
        {
            var l1 = visibleChatElements.Last();
            var f1 = toAdd[0];
            var a1 = f1.msgs[0] as AttachmentComment;
            if (l1.eType == eChatElement.ATTACHES && f1.msgs.Count == 1 && a1 != null)
            {
                var eq = new CommentsByDateAndReporter().Compare(l1.GetComments().Last(), a1);

                if (eq == 0)
                {
                    var attchElem = l1 as MarkerAttachmentsElement;

                    var lastHeight = attchElem.mContainer.rect.height;
                    if(TypeHelper.IsTypeOf(a1, BaseAttachmentComment.MimeEnum.PDF))
                    {
                        attchElem.AddPDFElement(a1);
                    }
                    else
                    {
                        attchElem.AddImageElement(markerComponent.data, a1);
                    }
                    
                    // The scroll area and position both grow by the element's height change, so
                    // content on screen keeps its place; e.g. growth of 120 px moves a scroll
                    // position of 300 to 420.
                    var heightChange = attchElem.mContainer.rect.height - lastHeight;

                    scrollView.areaHeight += heightChange;
                    scrollView.setVerticalScrollPosition(scrollView.scrollPosition.y + heightChange);
                    scrollView.refreshRect();

                    // Keeps orderedComments in step with the stacked element, and drops the
                    // message from the ones still to create.
                    orderedComments.Last().msgs.Add(a1);
                    toAdd.RemoveAt(0);
                }
            }

            // Remaining messages get elements appended below the existing ones.
            CreateMessagesAndAdd(toAdd);
        }
        else if (toAdd.Count == 1 && !visibleChatElements.Any() && orderedComments.Any())
        {
            var lastComments = orderedComments.Last();
            var attachComment = lastComments.msgs[0] as AttachmentComment;
            var comment = toAdd[0].msgs[0];

            var isStackable = attachComment != null && new CommentsByDateAndReporter().Compare(attachComment, comment) == 0;
            if(isStackable)
            {
                lastComments.msgs.Add(comment);
                toAdd.Clear();
            }
        }

        // In the first branch these already have elements; otherwise they stay unbuilt until the
        // creation coroutine reaches them.
        orderedComments.AddRange(toAdd);

        // Only new elements are renumbered and striped, based on the element just above them; e.g.
        // with 5 before, indices 5 onward are coloured relative to index 4.
        if (visibleChatElements.Count > lastVisibleMessagesSize)
        {
            RefreshElementsOrder(lastVisibleMessagesSize);
            int indxToUse = lastVisibleMessagesSize > 0 ? lastVisibleMessagesSize - 1 : 0;
            RefreshVisibleElementsBackground(lastVisibleMessagesSize, visibleChatElements.Count - 1, indxToUse);
            RefreshScrollAreaHeight();
        }
    }

    void CreateMessagesAndAdd(List<MessagesUnion> newComments)
    {
        CreateMessagesAndInsert(visibleChatElements.Count, newComments);
    }

    /// <summary>
    /// Builds elements for each message and inserts them at indx, in message order and within a
    /// message as attachments, text, markup; an empty list does nothing.
    /// </summary>
    void CreateMessagesAndInsert(int indx, List<MessagesUnion> newComments)
    {
        if (!newComments.Any())
        {
            return;
        }

        newComments.ForEach(c => CreateGuiElements(c));

        List<iChatElement> allElements = new List<iChatElement>();
        foreach(var c in newComments)
        {
            if (c.attachesElement != null)
            {
                allElements.Add(c.attachesElement);
            }

            if (c.textElement != null)
            {
                allElements.Add(c.textElement);
            }

            if (c.markupElement != null)
            {
                allElements.Add(c.markupElement);
            }
        }

        InsertGameObjs(allElements, indx);
    }

    /// <summary>
    /// Any insert shifts indices of everything after it, so callers inserting at 0 renumber from 0.
    /// </summary>
    void RefreshElementsOrder(int fromIndx = 0)
    {
        for (int i = fromIndx; i < visibleChatElements.Count; i++)
        {
            iGUIHelper.RenameByOrder(visibleChatElements[i].gObject, i + 1);
        }
    }

    /// <summary>
    /// Invalid ranges are logged and ignored, so a bad call leaves colours unchanged.
    /// </summary>
    void RefreshVisibleElementsBackground(int fromIndx, int toIndx, int basedOn)
    {
        int count = visibleChatElements.Count;
        if(fromIndx > toIndx || fromIndx < 0 || toIndx < 0 || basedOn < 0 || 
            fromIndx >= count || toIndx >= count || basedOn >= count)
        {
            Debug.LogError("this shouldnt happen " + fromIndx + " " + toIndx + " " + basedOn + " " + visibleChatElements.Count);
            return;
        }

        // Elements whose index parity matches basedOn's get its current colour, others the
        // alternate; e.g. basedOn 4 white makes even indices white and odd ones gray.
        var colorEven = visibleChatElements[basedOn].GetBackground;
        var colorOdd = (colorEven == Color.white) ? grayBackground : Color.white;
        var basedOnIndx = basedOn % 2;

        for (int i = fromIndx; i <= toIndx; i++)
        {
            var elem = visibleChatElements[i];
            var thisColorIndx = i % 2;
            elem.SetBackground((thisColorIndx == basedOnIndx) ? colorEven : colorOdd);
        }
    }

    void OnSendComments(List<Comment> comments)
    {
        if (markerComponent == null)
        {
            return;
        }

        // Statistics count only non-empty sends; the draft stash is cleared before sending.
        if(comments.Count > 0)
        {
            Statistics.AddStat(StatActionType.COMMUNICATION_COMMENT_CREATE);
        }
        aux.Singleton<MarkersStash>.Instance.ClearSavedData(markerComponent.data);
        Singleton<Markers2>.Instance.Send(markerComponent.data, comments);
    }

    /// <summary>
    /// Every 0.5 s tries a pending attachment scroll and builds older elements; when the element
    /// count changed, the scroll position is pinned across two frame ends while layout settles.
    /// </summary>
    IEnumerator CheckIfNeedToCreateVisibleMessages()
    {
        while (true)
        {
            var lastVisibleMsgs = visibleChatElements.Count;
            ScrollToAttach();
            CreateMoreVisibleMessages();
            if(visibleChatElements.Count != lastVisibleMsgs)
            {
                scrollView.ignoreScrollBars = true;
            }

            if(scrollView.ignoreScrollBars)
            {
                // Captured after creation has already shifted the scroll, so the pin keeps the
                // adjusted position.
                lastScrollPos = scrollView.scrollPosition.y;
                yield return new WaitForEndOfFrame();
                scrollView.setVerticalScrollPosition(lastScrollPos);
                yield return new WaitForEndOfFrame();
                scrollView.setVerticalScrollPosition(lastScrollPos);
                scrollView.ignoreScrollBars = false;
            }
            else
            {
                yield return new WaitForSeconds(0.5f);
            }
        }
    }

    float lastScrollPos;

    /// <summary>
    /// Also reapplies the pinned position every frame while the flag is set.
    /// </summary>
    void Update()
    {
        if (scrollView.ignoreScrollBars)
        {
            scrollView.setVerticalScrollPosition(lastScrollPos);
        }
    }

    /// <summary>
    /// This will create some visible messages
    /// </summary>
    void CreateMoreVisibleMessages()
    {
        // Builds on first display, or when the mouse is not held and the show-more button's top is
        // no more than 20 px above the scroll view's top.
        bool isFirstCreationTime = !visibleChatElements.Any() && orderedComments.Any();

        bool isCreationNeededDueToScrolling = false;
        if (!isFirstCreationTime)
        {
            isCreationNeededDueToScrolling = !Input.GetMouseButton(0) &&
                showMoreMessagesButtonContainer.getAbsoluteRect().y + 20 >= scrollView.getAbsoluteRect().y;
        }

        if (isFirstCreationTime || isCreationNeededDueToScrolling)
        {
            int newMinIndx = -1;

            if (!orderedComments.Any())
            {
                return;
            }

            if (!visibleChatElements.Any())
            {
                // First creation starts from the newest message.
                newMinIndx = orderedComments.Count - 1;
            }
            else
            {
                var firstVisible = visibleChatElements.First();
                // Otherwise it continues from the message just above the earliest built one; if
                // none is built the index becomes -2 and nothing happens.
                if (firstVisible.mContainer.getAbsoluteRect().y >= -topOffset)
                {
                    newMinIndx = GetLeastVisibleIndex() - 1;
                }
            }

            if (newMinIndx < 0)
            {
                return;
            }

            int elemsInbatch = 9;
            int countBeforeNewElems = visibleChatElements.Count();
            float lastScrollAreaHeight = scrollView.areaHeight;
            // Batches of nine going backwards, each inserted at the top; e.g. from 20 it builds
            // 12..20, 3..11, then 0..2 with length 9 - 6 = 3.
            for (int i = newMinIndx; i >= 0; i -= elemsInbatch)
            {
                int bottomIndx = i - elemsInbatch + 1;
                int lenght = elemsInbatch;
                if (bottomIndx < 0)
                {
                    lenght += bottomIndx;
                    bottomIndx = 0;
                }

                CreateMessagesAndInsert(0, orderedComments.GetRange(bottomIndx, lenght));

                // Keeps the previously visible content at the same on-screen position after each
                // batch.
                RefreshDueToNewElements(ref lastScrollAreaHeight);

                var firstVisible = visibleChatElements.First();
                if (firstVisible.mContainer.getAbsoluteRect().y < -topOffset)
                {
                    break;
                }
            }

            // Stripes only the new top elements, based on the first old element, which now sits at
            // index count - countBeforeNewElems; on first creation it is based on index 0.
            if (visibleChatElements.Count() != countBeforeNewElems)
            {
                var indx = countBeforeNewElems > 0 ? visibleChatElements.Count() - countBeforeNewElems : 0;
                RefreshVisibleElementsBackground(0, visibleChatElements.Count() - countBeforeNewElems - 1, indx);
            }
        }
    }

    void RefreshMoreMessagesButton()
    {
        // The button shows while the oldest message still lacks GUI elements.
        bool shoudBeEnabled = orderedComments.Any() && !orderedComments.First().IsCreated;
        if (showMoreMessagesButtonContainer.enabled != shoudBeEnabled)
        {
            showMoreMessagesButtonContainer.setEnabled(shoudBeEnabled);
        }
    }

    /// <summary>
    /// Elements are only ever added as a contiguous run ending at the newest message, so the first
    /// built index marks where unbuilt messages end.
    /// </summary>
    int GetLeastVisibleIndex()
    {
        return orderedComments.FindIndex(c => c.IsCreated);
    }

    int GetMaxNotVisibleIndex()
    {
        return orderedComments.FindLastIndex(c => !c.IsCreated);
    }

    void RefreshDueToNewElements(ref float lastScrollAreaHeight)
    {
        RefreshMoreMessagesButton();
        RefreshElementsOrder();
        RefreshScrollAreaHeight();
        // Scroll moves down by the area's growth, clamped to the maximum; e.g. area 1000 to 1400
        // with position 200 gives 600 if the view allows it.
        var maxScroll = scrollView.areaHeight - scrollView.rect.height;

        var dif = (scrollView.areaHeight - lastScrollAreaHeight);
        scrollView.setVerticalScrollPosition(Mathf.Min(dif + scrollView.scrollPosition.y, maxScroll));
        scrollView.refreshRect();
        lastScrollAreaHeight = scrollView.areaHeight;
    }

    /// <summary>this will create and refresh the gui elements for the given message</summary>
    void CreateGuiElements(MessagesUnion oneMessageComments)
    {
        // A lone markup comment gets its own markup element and nothing else; isLast compares it
        // with the marker data's Comments[0].
        if (oneMessageComments.msgs.Count == 1 && oneMessageComments.msgs[0] is MarkupsComment)
        {
            MarkupsComment markupCmnt = oneMessageComments.msgs[0] as MarkupsComment;
            bool isLast = markerComponent.data.Comments[0].GUID == markupCmnt.GUID;

            var newEleme = GameObject.Instantiate(markupPrefab.gameObject);
            oneMessageComments.markupElement = newEleme.GetComponent<MarkerChatMarkupElement>();

            Action onClick = () =>
            {
                if (OnMarkupsImageCommentClicked != null)
                {
                    OnMarkupsImageCommentClicked(markerComponent, markupCmnt);
                }
            };
            

            oneMessageComments.markupElement.Refresh(markerComponent.data, markupCmnt, isLast, onClick);
            return;
        }

        // All attachments in a message share one attachments element, created on the first one
        // found; the loop leaves the index of the last non-attachment seen.
        int firstNonAttachmentIndx = -1;
        for (int i = 0; i < oneMessageComments.msgs.Count; i++)
        {
            AttachmentComment attachment = oneMessageComments.msgs[i] as AttachmentComment;
            if (attachment != null)
            {
                if (oneMessageComments.attachesElement == null)
                {
                    var newEleme = GameObject.Instantiate(attachmentPrefab.gameObject);
                    oneMessageComments.attachesElement = newEleme.GetComponent<MarkerAttachmentsElement>();
                    oneMessageComments.attachesElement.RefreshCommonData(attachment);
                }

                if (TypeHelper.IsTypeOf(attachment, BaseAttachmentComment.MimeEnum.PDF))
                {
                    oneMessageComments.attachesElement.AddPDFElement(attachment);
                }
                else
                {
                    oneMessageComments.attachesElement.AddImageElement(markerComponent.data, attachment);
                }
            }
            else
            {
                firstNonAttachmentIndx = i;
            }
        }

        // Only one text element is made per message; message types other than TextComment and
        // DiffComment get the element without a Refresh call.
        if (firstNonAttachmentIndx >= 0)
        {
            var newEleme = GameObject.Instantiate(textPrefab.gameObject);
            oneMessageComments.textElement = newEleme.GetComponent<MarkerChatTextElement>();
            var msg = oneMessageComments.msgs[firstNonAttachmentIndx];
            if (msg is TextComment)
            {
                oneMessageComments.textElement.Refresh(msg as TextComment);
            }
            else if (msg is DiffComment)
            {
                oneMessageComments.textElement.Refresh(msg as DiffComment);
            }
        }
    }

    bool IsAtTheBottomOfScroll()
    {
        // True when the visible bottom is less than 10 px from the end of the scroll area.
        return scrollView.areaHeight - scrollView.scrollPosition.y - scrollView.getAbsoluteRect().height < 10f;
    }

    /// <summary>
    /// One displayed message: a group of comments plus the elements built for it; each setter
    /// recomputes IsCreated as true once any element is set.
    /// </summary>
    class MessagesUnion
    {
        /// <summary>
        /// A collection of report messages (comments)
        /// </summary>
        public List<Comment> msgs;

        public MessagesUnion() : this(new List<Comment>())
        {

        }

        public MessagesUnion(List<Comment> msgs)
        {
            this.msgs = msgs;
            IsCreated = false;
        }

        public bool IsCreated { get; private set; }

        MarkerChatTextElement _textElement;
        public MarkerChatTextElement textElement {
            get
            {
                return _textElement;
            }
            set
            {
                _textElement = value;
                IsCreated = _textElement != null || _attachesElement != null || _markupElement != null;
            }
        }

        MarkerChatMarkupElement _markupElement;
        public MarkerChatMarkupElement markupElement
        {
            get
            {
                return _markupElement;
            }
            set
            {
                _markupElement = value;
                IsCreated = _textElement != null || _attachesElement != null || _markupElement != null;
            }
        }

        public MarkerAttachmentsElement _attachesElement;
        public MarkerAttachmentsElement attachesElement {
            get
            {
                return _attachesElement;
            }
            set
            {
                _attachesElement = value;
                IsCreated = _textElement != null || _attachesElement != null || _markupElement != null;
            }
        }
    }

    public class CommentsByDateAndReporter : IComparer<Comment>
    {
        /// <summary>
        /// Returns 0 only when Created and Reporter both match, which is the key for stacking
        /// comments into one message.
        /// </summary>
        public int Compare(Comment a, Comment b)
        {
            if (a.Created.CompareTo(b.Created) == 0)
            {
                return a.Reporter.CompareTo(b.Reporter);
            }
            else
            {
                return a.Created.CompareTo(b.Created);
            }
        }
    }

    void InsertGameObjs(List<iChatElement> chatElems, int indxAt)
    {
        // Bottom state is read before inserting, since the inserted heights would change it.
        bool isAtBottom = IsAtTheBottomOfScroll();

        visibleChatElements.InsertRange(indxAt, chatElems);
        // Dates are rechecked from the element above the block to the one after it, because each
        // element's date depends on its predecessor.
        RefreshDates(indxAt - 1, indxAt + chatElems.Count);

        foreach (var e in chatElems)
        {
            e.gObject.transform.parent = chatElemsContainer.transform;
            e.heightChanged += RefreshScrollAreaHeight;
            // A local copy gives each click handler its own element.
            iChatElement local = e;
            e.OnClick += () => OnItemClick(local);
        }

        // If the user was at the bottom and no attachment scroll is pending, the view is snapped
        // back to the bottom.
        if (isAtBottom && attachToSelect == null)
        {
            StopCoroutine("RepositionScrollOnBottom");
            StartCoroutine(RepositionScrollOnBottom());
        }
    }

    /// <summary>
    /// Raises OnCommentClicked with the element's last comment; elements without comments raise
    /// nothing.
    /// </summary>
    void OnItemClick(iChatElement elem)
    {
        var comments = elem.GetComments();
        Comment comment = null;
        if (comments.Count > 0)
        {
            comment = comments.Last();
        }

        if(OnCommentClicked != null && comment != null)
        {
            OnCommentClicked(comment);
        }
    }

    void RefreshDates(int fromIndx, int toIndx)
    {
        // A date shows on the first element and wherever the local calendar day differs from the
        // previous one; e.g. 23:50 then 00:10 the next day shows it on the second.
        for (int i = fromIndx; i <= toIndx; i++)
        {
            if (i >= 0 && i < visibleChatElements.Count)
            {
                var      indx = i;
                var     elem = visibleChatElements[indx];
                if      (indx == 0)
                {
                    elem.ShowDate(elem.Date);
                }
                else
                {
                    var prevTime = visibleChatElements[indx - 1].Date.ToLocalTime();
                    var currTime = elem.Date.ToLocalTime();
                    if (prevTime.DayOfYear != currTime.DayOfYear || prevTime.Year != currTime.Year)
                    {
                        elem.ShowDate(elem.Date);
                    }
                    else
                    {
                        elem.HideDate();
                    }
                }
            }
        }
    }

    void RefreshScrollAreaHeight()
    {
        float scrollHeight = 0;
        foreach (var e in visibleChatElements)
        {
            scrollHeight += e.mContainer.rect.height;
        }

        if (showMoreMessagesButtonContainer.enabled)
        {
            // Reserves 48 px for the show-more button while it is shown.
            scrollHeight += 48;
        }

        scrollView.areaHeight = scrollHeight;
        scrollView.refreshRect();
    }

    IEnumerator RepositionScrollOnBottom()
    {
        // Waits a frame so new element heights are in place, then scrolls to the end and marks
        // comments read.
        yield return new WaitForSeconds(0.0f);
        scrollView.scrollPosition = new Vector2(0, scrollView.areaHeight - scrollView.getAbsoluteRect().height);
        ReadComments();
    }

    /// <summary>
    /// Does nothing unless an attachment is pending, the panel is visible and a marker is loaded; a
    /// request for another marker stays pending.
    /// </summary>
    void ScrollToAttach()
    {
        if (attachToSelect == null)
        {
            return;
        }

        if (IsVisible == false)
        {
            return;
        }

        if(markerComponent == null)
        {
            return;
        }

        scrollView.refreshRect();

        var marker = aux.Singleton<AttachmentsStorage>.Instance.GetMarker(attachToSelect);

        if(marker == null)
        {
            // Requests whose marker or message cannot be found are dropped.
            attachToSelect = null;
            return;
        }

        if (marker == markerComponent.data)
        {
            int indexOfMessage = orderedComments.FindIndex(u => u.msgs.Exists(m => m.GUID == attachToSelect.GUID));
            if(indexOfMessage < 0)
            {
                attachToSelect = null;
                return;
            }

            var thisComment = orderedComments[indexOfMessage];
            // Builds every unbuilt message from ten before the target through the newest unbuilt
            // one; e.g. target 5 with unbuilt 0..20 builds 0..20, leaving a 0 floor.
            int basedOnIndx = Mathf.Max(0, indexOfMessage - 10);

            int maxNoVisibleOne = GetMaxNotVisibleIndex();
            if(maxNoVisibleOne != -1 && basedOnIndx <= maxNoVisibleOne)
            {
                float lastScrollAreaHeight = scrollView.areaHeight;
                CreateMessagesAndInsert(0, orderedComments.GetRange(basedOnIndx, maxNoVisibleOne - basedOnIndx + 1));
                RefreshDueToNewElements(ref lastScrollAreaHeight);
                // All elements are restriped based on the bottom one, since the insert shifted
                // every index.
                RefreshVisibleElementsBackground(0, visibleChatElements.Count - 1, visibleChatElements.Count - 1);
            }

            var attachmentElm = thisComment.attachesElement.GetElem(attachToSelect);

            // Scrolls so the attachment sits 87 px above the middle of the scroll container.
            float halfParent = scrollView.container.rect.height / 2f - 87f;
            float scrollAreaNeeded = attachmentElm.mContainer.getAbsoluteRect().y - halfParent;
            Rect scrollRect = scrollView.getAbsoluteRect();
            float amountToScroll = scrollAreaNeeded - scrollRect.y;
            Vector2 newScrollPos = scrollView.scrollPosition + new Vector2(0, amountToScroll);
            scrollView.scrollTo(newScrollPos);
            attachToSelect = null;
        }
    }

    /// <summary>
    /// Consecutive comments with the same date and reporter as their group's first stack into one
    /// message, except that markups never stack and a second text or diff comment starts a new
    /// group; e.g. attachment A, text X, text Y, attachment B, all equal, give [A, X] and [Y, B].
    /// </summary>
    static List<MessagesUnion> GetMessages(List<Comment> list)
    {
        if (list == null) list = new List<Comment>();

        List<MessagesUnion> splitList = new List<MessagesUnion>();

        if (!list.Any())
        {
            return splitList;
        }

        IComparer<Comment> comparer = new CommentsByDateAndReporter();

        for (int i = 0; i < list.Count; i++)
        {
            Comment curr = list[i];
            if (!(curr is MarkupsComment) && //we never want marker events to be stacked
                splitList.Any() &&
                !(splitList.Last().msgs.First() is MarkupsComment) &&
                comparer.Compare(splitList.Last().msgs.First(), curr) == 0)
            {
                var lastMsgs = splitList.Last().msgs;
                var isTextComment = curr is TextComment || curr is DiffComment; //we dont want to stack text comments in the same messages.
                if (isTextComment)
                {
                    if (lastMsgs.Exists(m => m is TextComment || m is DiffComment))
                    {
                        var cmnts = new List<Comment>();
                        cmnts.Add(curr);
                        MessagesUnion messageUnion = new MessagesUnion(cmnts);
                        splitList.Add(messageUnion);
                    }
                    else
                    {
                        lastMsgs.Add(curr);
                    }
                }
                else
                {
                    lastMsgs.Add(curr);
                }
            }
            else
            {
                var cmnts = new List<Comment>();
                cmnts.Add(curr);
                MessagesUnion messageUnion = new MessagesUnion(cmnts);
                splitList.Add(messageUnion);
            }
        }
        return splitList;
    }
}
