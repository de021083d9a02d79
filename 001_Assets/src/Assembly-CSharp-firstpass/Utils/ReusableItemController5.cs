/*
 * Keeps a long vertical list of view models cheap by painting only the rows near the viewport.
 * Update runs only while IsActive is on. It reacts either when SetDirty was called or when
 * updateInterval has passed and the scroll position moved. RefreshElementsVisibility then lays out
 * every unfiltered model at a fixed row height. Rows inside the view window are repainted from
 * itemPrefab's pool, the rest are released, and the content height is resized to fit.
 * FocusOnElement and ShowElement scroll a given row into view and mark the list dirty so the next
 * Update repaints it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using ui;

using UnityEngine;
 using UnityEngine.EventSystems;
using UnityEngine.UI;
using aux;

public class ReusableItemController5<M, V> : MonoBehaviour, IReusableItemController<M>
    where M : IViewModel5<V>
    where V : Component, IView5
{
    /// <summary>
    /// Update returns at once while this is false; it is set only through IsActive.
    /// </summary>
    [NonSerialized]
    private bool isEnabled;
    
    public bool IsActive
    {
        get
        {
            return isEnabled;
        }
        set
        {
            isEnabled = value;
            // Turning the list on forces a full refresh on the next Update, whatever the timer or
            // scroll position says.
            if(isEnabled)
                SetDirty();
        }
    }

    [SerializeField]
    protected ScrollRect scrollView;

    /// <summary>
    /// LinkList stores the caller's list itself, so later changes to it appear after SetDirty.
    /// </summary>
    List<M> elements = new List<M>();
    RectTransform content;
    RectTransform scrollViewTransform;
    [SerializeField]
    protected V itemPrefab;
    [SerializeField]
    bool listIsDirty;
    /// <summary>
    /// -1 never equals a normalized position, so the first timed check after Start always
    /// refreshes.
    /// </summary>
    float lastUpdatePosition = -1;
    [SerializeField]
    protected int top;
	[SerializeField]
	protected int bottom;
    [SerializeField]
    protected int spacing;

    [SerializeField]
    protected int startingPool = 10;
    [SerializeField]
    protected int extraRowsCount = 2;
    [SerializeField]
    protected float updateInterval = .2f;
    [SerializeField]
    protected float elemHeight = 48;
    float scrollCurrentTime;
    /// <summary>
    /// Extra margin, in content units, above and below the viewport in which rows are still
    /// painted.
    /// </summary>
    float renderDistance = 100;

    protected virtual void Start()
    {
        scrollViewTransform = scrollView.transform as RectTransform;
        content = scrollView.content;

        itemPrefab.gameObject.CreatePool(startingPool);

        // For example, 2 extra rows of height 48 give a 96-unit margin on each side.
        renderDistance = extraRowsCount * elemHeight;
    }

    public void LinkList(List<M> pElems)
    {
        elements = pElems;
        SetDirty();
    }

    public void SetDirty()
    {
        listIsDirty = true;
    }

    public void Clear()
    {
        // Only the views are released; the models stay in the list and get repainted on the next
        // refresh if still in range.
        foreach(var elem in elements)
            elem.Release();
    }
    void Update()
    {
        if (isEnabled == false)
            return;

        // Counts down to the next timed check; a dirty flag skips the wait.
        scrollCurrentTime -= Time.deltaTime;

        if(listIsDirty || scrollCurrentTime <= 0)
        {
            scrollCurrentTime = updateInterval;

            float pscrollVerticalNormalizedPosition = scrollView.verticalNormalizedPosition;

            // The timer has already been reset, so a list that has not moved by more than 0.0001
            // waits a full interval before it is checked again.
            if (listIsDirty == false && Math.Abs(lastUpdatePosition - pscrollVerticalNormalizedPosition) < 0.0001f)
                return;

            // Writes back overscroll beyond 0 or 1 clamped, so the layout below never sees an
            // out-of-range position.
            if (pscrollVerticalNormalizedPosition < 0 || pscrollVerticalNormalizedPosition > 1)
                scrollView.verticalNormalizedPosition = Mathf.Clamp01(pscrollVerticalNormalizedPosition);

            lastUpdatePosition = scrollView.verticalNormalizedPosition;

            RefreshElementsVisibility();
        }
    }

    public void FocusOnElement(M elem)
    {
        int indx = 0;

        bool found = false;

        // The index counts only unfiltered models before the match, because filtered rows take no
        // space in the layout. With models A (filtered), B, C, focusing C gives index 1.
        for (int i = 0; i < elements.Count; i++)
        {
            if (ReferenceEquals(elements[i], elem))
            {
                found = true;
                break;
            }

            if (!elements[i].isFiltered)
                indx++;
        }

        // A model that is not in the list, compared by reference, leaves the scroll position
        // unchanged.
        if(found)
            ShowElement(indx);
    }

	public void ShowElement(int indx)
	{
		StartCoroutine(ShowElementCrt(indx));
	}

	IEnumerator ShowElementCrt(int indx)
	{
		/// Hack to fix size delta value
        yield return null;

        #region caculate position of element
        // The visible band runs from the current top offset to that offset plus the viewport
        // height, in the same units as row offsets.
        float minShowOffset = UIHelper.TopOffset(scrollView);
        float height = scrollView.viewport.rect.height;

        float maxShowOffset = minShowOffset + height;

        // Same formula as the layout. With bottom 0, elemHeight 48, spacing 4 and index 3, the row
        // spans 156 to 204.
        float minElemOffset = bottom + indx * (elemHeight + spacing);
		float maxElemOffset = minElemOffset + elemHeight;
        #endregion caculate position of element


        // A row above the band is scrolled so it starts the band; a row below it is scrolled so
        // its end meets the band's end; a row already inside causes no scroll.
        if (minElemOffset < minShowOffset)
            SetTopOffsetNow(minElemOffset);
        else if(maxElemOffset > maxShowOffset)
            SetTopOffsetNow(maxElemOffset - height);

        SetDirty();
	}
	
	private void SetTopOffsetNow( float offset)
	{
	    UIHelper.SetTopOffset(scrollView, scrollViewTransform, offset);
    }

    public float GetBottomOffset()
    {
        return UIHelper.BottomOffset(scrollView, scrollViewTransform);
    }

    public void SetBottomOffset(float offset)
    {
        UIHelper.SetBottomOffset(scrollView, scrollViewTransform, offset);
	}

    public float GetContentHeight()
    {
        return content.sizeDelta.y;
    }

    void RefreshElementsVisibility()
    {
        // The paint window is the viewport band widened by renderDistance on both sides.
        float globalTopHOffset = UIHelper.TopOffset(scrollView);
        float minPosition = globalTopHOffset - renderDistance;
        float maxPosition = globalTopHOffset + scrollViewTransform.rect.height + renderDistance;

        // Layout starts at the bottom margin, and spacing goes only between two unfiltered rows,
        // never before the first.
        float offset = bottom;
        var first = true;
        #region Sorting 
        foreach(var elem in elements)
        {
            // Filtered models release their view and do not advance the offset.
            if (elem.isFiltered)
            {
                elem.Release();
                continue;
            }

            if(!first)
                offset += spacing;

            var elementMinPosition = offset;
            var elementMaxPosition = offset + elemHeight;

            // A row is painted if any part of it overlaps the window; rows fully outside give
            // their view back to the pool.
            if(elementMaxPosition < minPosition ||
               elementMinPosition > maxPosition)
            {
                elem.Release();
            }
            else
            {
                elem.Repaint(itemPrefab, content, elementMinPosition);
            }
            offset = elementMaxPosition;
          
            first = false;
        }

        // Three rows of 48 with spacing 4 end at 152, so the content height is 152 plus top.
        float cheight = offset;
        cheight += top;
        #endregion


        #region Content
        bool useOneMoreFrame = false;
        content.sizeDelta = new Vector2(content.sizeDelta.x, cheight);

        // When all content fits inside the viewport it is pinned to position 0. If that moved it,
        // the list stays dirty so the next Update lays it out again.
        if (scrollViewTransform.rect.height > content.sizeDelta.y)
        {
            Vector2 tmp = content.anchoredPosition;
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0);
            if( tmp != content.anchoredPosition )
            {
                Debug.LogError("new rebuild");
                useOneMoreFrame = true;
            }
	    }
        #endregion

        listIsDirty = useOneMoreFrame;
    }
}
