/*
 * Slides a row of up to four panels in and out of a shared iGUI container, keeping each visible
 * panel in its own 256-wide column. The spaces list is the column layout. Slots fill from the
 * right end, and empty slots stay at the front. Visible panels run from the highest order value on
 * the left to the lowest on the right. Show and Hide update spaces and set draw order through
 * iGUIHelper. They then start a coroutine that repositions panels and resizes the container before
 * running the caller's callback. Inspector fields polled in Update let the same calls be triggered
 * from the editor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GUIMarkersAnimation : MonoBehaviour
{
    private const float animationTime = 1f;
    private const float deltaAnimationTimeAll = 0.5f;

    [SerializeField]
    private iGUI.iGUIElement container;

    [NonSerialized]
    private List<AnimPanel> spaces;

    /// <summary>
    /// True while a layout coroutine runs; Show and Hide called meanwhile return without calling
    /// their onFinish.
    /// </summary>
    private bool animationRunning = false;

    [SerializeField]
    private ePanel panelToShow;

    [SerializeField]
    private ePanel panelToHide;

    [SerializeField]
    private bool showAll;

    [SerializeField]
    private bool hideAll;

    public enum ePanel
    {
        NONE,
        LIST,
        CHAT,
        ATTACHMENTS,
        INFO,
        FILTERS
    }

    [Serializable]
    public class AnimPanel
    {
        public ePanel type;
        public iGUI.iGUIElement container;
        public int order;
    }
    [SerializeField]
    private List<AnimPanel> panels = new List<AnimPanel>();

    #region public_methods

    private void Awake()
    {

        // Four columns; IsMaximumPanelsVisible and IsVisibleMoreThanOne index slots 0 and 2
        // directly, so they assume this size.
        int n = 4;
        spaces = new List<AnimPanel>(n);
        for (int i = 0; i < n; i++)
        {
            spaces.Add(null);
        }
    }
    private void Update()
    {
        // The inspector fields act as one-shot triggers, each reset after its call so it fires
        // once.
        if (panelToShow != ePanel.NONE)
        {
            Show(panelToShow);
            panelToShow = ePanel.NONE;
        }

        if (panelToHide != ePanel.NONE)
        {
            Hide(panelToHide);
            panelToHide = ePanel.NONE;
        }

        if (showAll)
        {
            showAll = false;
            ShowAll();
        }

        if (hideAll)
        {
            hideAll = false;
            HideAll();
        }
    }

    public void SetVisibleAsDefault(ePanel type)
    {
        // Puts the panel in the rightmost column at x 0 with no animation and without enabling it,
        // overwriting whatever that slot held.
        int lastIndx = spaces.Count - 1;
        spaces[lastIndx] = GetPanel(type);
        spaces[lastIndx].container.setX(0);
    }
    public bool IsVisible(ePanel type)
    {
        return GetPanelIndx(type) != -1;
    }
    public int VisiblePanelsCount()
    {
        // Counts filled slots from the right up to the first null. Example: [null, null, A, B]
        // stops at i = 1 and returns 4 - 1 - 1 = 2.
        for (int i = spaces.Count - 1; i >= 0; i--)
        {
            if (spaces[i] == null)
                return spaces.Count - 1 - i;

        }
        return spaces.Count;

    }
    public bool IsMaximumPanelsVisible()
    {
        // Slots fill from the right, so slot 0 is taken only when all four columns are.
        return spaces[0] != null;

    }
    public bool IsVisibleMoreThanOne()
    {
        return spaces[2] != null;
    }
    public void Show(ePanel type, Action onFinish = null)
    {
        Show(type, animationTime, onFinish);
    }
    public void Hide(ePanel type, Action onFinish = null)
    {
        Hide(type, animationTime, onFinish);
    }
    public void ShowAll(Action onFinish = null)
    {
        // Each step starts from the previous one's callback; CHAT is skipped when ATTACHMENTS is
        // already open, and onFinish still runs in that case.
        Show(ePanel.INFO, deltaAnimationTimeAll, () =>
                 {
                     Show(ePanel.FILTERS, deltaAnimationTimeAll, () =>
                     {
                         if (!IsVisible(ePanel.ATTACHMENTS))
                         {
                             Show(ePanel.CHAT, deltaAnimationTimeAll, onFinish);
                         }
                         else if (onFinish != null)
                         {
                             onFinish();
                         }
                     });
                 });
    }
    public void HideAll(Action onFinish = null)
    {
        // Hides INFO, then FILTERS, then whichever of CHAT or ATTACHMENTS is open, checking CHAT
        // first.
        Hide(ePanel.INFO, deltaAnimationTimeAll, () =>
           {
               Hide(ePanel.FILTERS, deltaAnimationTimeAll, () =>
               {
                   if (IsVisible(ePanel.CHAT))
                   {
                       Hide(ePanel.CHAT, deltaAnimationTimeAll, onFinish);
                   }
                   else if (IsVisible(ePanel.ATTACHMENTS))
                   {
                       Hide(ePanel.ATTACHMENTS, deltaAnimationTimeAll, onFinish);
                   }
                   else if (onFinish != null)
                   {
                       onFinish();
                   }
               });
           });
    }

    #endregion public_methods

    #region private_methods

    private void Show(ePanel type, float time, Action onFinish = null)
    {
        // A rejected call never invokes onFinish, which also stops any later ShowAll or HideAll
        // steps chained on it.
        if (animationRunning) return;

        if (GetPanelIndx(type) != -1)
        {
            if (onFinish != null) onFinish();
            return;
        }

        AnimPanel animatedPanel = GetPanel(type);
        //find a panel with same render order

        bool added = false;
        // Walks the visible columns from the right; every panel passed over has a lower order than
        // the new one.
        for (int i = spaces.Count - 1; i >= 0; i--)
        {
            if (spaces[i] == null)
                break;

            // A panel with equal order gives up its column. The outgoing panel gets draw order 0,
            // the incoming one 1 and its right neighbour 2. The incoming panel starts 256 to the
            // right of the outgoing one until MovePanel sets its final x.
            if (spaces[i].order == animatedPanel.order)//need to disappear
            {
                var exchangeContainer = spaces[i].container;
                //change drawOrder for hide animation
                iGUIHelper.RenameByOrder(exchangeContainer.gameObject, 0);
                iGUIHelper.RenameByOrder(animatedPanel.container.gameObject, 1);
                if (i + 1 < spaces.Count)
                    iGUIHelper.RenameByOrder(spaces[i + 1].container.gameObject, 2);
                animatedPanel.container.setX(exchangeContainer.rect.x + 256f);
                animatedPanel.container.setEnabled(true);

                spaces[i] = animatedPanel;

                Action a = () =>
                {
                    // The replaced panel is disabled only after the move.
                    exchangeContainer.setEnabled(false);

                    if (onFinish != null) onFinish();
                };

                StartCoroutine(MovePanel(animatedPanel, i, time, a));
                added = true;
                break;
            }
            else if (spaces[i].order > animatedPanel.order)
            {
                //change drawOrders
                RenameAllPanelsForDrawOrder(2);
                iGUIHelper.RenameByOrder(animatedPanel.container.gameObject, 1);
                animatedPanel.container.setX(spaces[i].container.rect.x);
                animatedPanel.container.setEnabled(true);

                // Shifts slots 1..i one step left so the new panel sits at i, right of the
                // higher-order panel. Example: [null, null, A, B] where B's order is higher, with
                // i = 3, becomes [null, A, B, new].
                for (int j = 1; j <= i; j++)
                {
                    spaces[j - 1] = spaces[j];
                }
                spaces[i] = animatedPanel;

                Action a = () =>
                {
                    if (onFinish != null) onFinish();
                };

                StartCoroutine(ChangeWidthWhileRightPanelsFixed(256f, i, time, a));
                added = true;
                break;
            }
        }

        // No visible panel has an order equal to or above the new one, so the new panel opens a
        // column on the left at x 0.
        if (!added)
        {
            RenameAllPanelsForDrawOrder(2);
            iGUIHelper.RenameByOrder(animatedPanel.container.gameObject, 1);

            animatedPanel.container.setX(0);
            animatedPanel.container.setEnabled(true);

            // The last null slot is the one just left of the visible columns; columns from ind + 1
            // onward are moved right.
            int ind = spaces.FindLastIndex(p => p == null);
            spaces[ind] = animatedPanel;

            Action a = () =>
            {
                if (onFinish != null) onFinish();
            };

            StartCoroutine(ChangeWidthWhileRightPanelsFixed(256f, ind + 1, time, a));
        }

    }

    private void Hide(ePanel type, float time, Action onFinish = null)
    {
        if (animationRunning) return;


        int indx = GetPanelIndx(type);
        if (indx == -1)
        {
            if (onFinish != null) onFinish();
            return;
        }

        AnimPanel toHide = spaces[indx];

        // All visible panels get draw order 2 and the leaving one 1.
        RenameAllPanelsForDrawOrder(2);

        iGUIHelper.RenameByOrder(toHide.container.gameObject, 1);

        Action a = () =>
        {

            // This shift waits until the reposition, because SetXWhileRightPanelsFixed computes
            // positions from the layout that still includes the hidden panel. Slots left of indx
            // move one step right and slot 0 is cleared.
            for (int i = indx; i >= 1; i--)
            {
                spaces[i] = spaces[i - 1];
            }
            spaces[0] = null;
            toHide.container.setEnabled(false);

            if (onFinish != null) onFinish();
        };

        // Only columns right of the hidden one are repositioned; the container shrinks by 256.
        StartCoroutine(ChangeWidthWhileRightPanelsFixed(-256f, indx + 1, time, a));
    }
    private IEnumerator MovePanel(AnimPanel panel, int toIndx, float time, Action onFinish = null)
    {

        animationRunning = true;

        // emptyPlaces is the number of leading empty slots, so the first visible column sits at x
        // 0. Example: [null, A, N, C] with toIndx 2 gives (2 - 1) * 256 = 256.
        int emptyPlaces = spaces.FindLastIndex(p => p == null) + 1;
        float to = (toIndx - emptyPlaces) * 256;

        panel.container.setPositionSilent(new Vector2(to, panel.container.positionAndSize.y));

        container.refreshRect();
        // Cleared before onFinish so a Show or Hide chained from the callback is not rejected.
        // With no yield before its end, the coroutine completes inside StartCoroutine.
        animationRunning = false;

        if (onFinish != null) onFinish();
        yield break;
    }
    private IEnumerator ChangeWidthWhileRightPanelsFixed(float deltaTo, int indx, float time, Action onFinish = null)
    {

        animationRunning = true;
        bool hide = deltaTo < 0;
        float startWidth = container.rect.width;

        SetXWhileRightPanelsFixed(startWidth, hide, deltaTo, indx);

        animationRunning = false;
        if (onFinish != null) onFinish();
        yield break;
    }
    private void SetXWhileRightPanelsFixed(float startWidth, bool hide, float delta, int indx)
    {
        float fixedDelta = delta;
        if (hide)
        {
            // fixedDelta is 0 on hide and 256 on show, shifting columns for the panel that leaves
            // or arrives.
            fixedDelta = 256f + delta;
        }

        // Count minus the first filled index, which is the number of visible columns when the
        // filled slots are contiguous up to the right end.
        int emptyColumnsWidth = spaces.Count - spaces.FindIndex(p => p != null);

        for (int i = indx; i < spaces.Count; i++)
        {
            // Show example: [null, N, A, B] with indx 2 and 3 visible places A at 256 + (2 + 3 -
            // 5) * 256 = 256 and B at 512. Hiding A from that layout, with indx 3, places B at 0 +
            // (3 + 3 - 5) * 256 = 256.
            float x = fixedDelta + (i + emptyColumnsWidth - spaces.Count - 1) * 256;
            // Any computed x below 2 other than exactly 0 is raised to 2.
            if (x < 2f && x != 0) x = 2f;
            spaces[i].container.setPositionSilent(new Vector2(x, spaces[i].container.positionAndSize.y));
        }

        container.setWidth(startWidth + delta);
    }

    private void RenameAllPanelsForDrawOrder(int n)
    {
        for (int i = 0; i < spaces.Count; i++)
        {
            if (spaces[i] == null) continue;
            iGUIHelper.RenameByOrder(spaces[i].container.gameObject, n);
        }
    }

    private AnimPanel GetPanel(ePanel type)
    {
        return panels.Where(p => p.type.Equals(type)).FirstOrDefault();
    }

    private int GetPanelIndx(ePanel type)
    {
        // Slot index of the visible panel of this type, or -1 when it is not shown; IsVisible,
        // Show and Hide all test for -1.
        return spaces.FindIndex(p => p != null && p.type == type);
    }

    #endregion private_methods

}
