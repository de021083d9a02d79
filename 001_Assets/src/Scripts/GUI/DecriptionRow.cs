/*
 * One key/value row of the description table that can be searched, highlighted, hidden with its
 * group, and expanded when its value text is clipped. Set stores lowercase copies of both texts
 * for Contains. The per-cell match flags that Contains sets then decide which cell SelectItem and
 * HighlightItem color. Awake records the collapsed height and Set computes the expanded one.
 * OnExpand switches between the two and then raises Expanded.
 */
using System;
using iGUI;
using ui.common;
using ui.text;
using UnityEngine;

public class DecriptionRow : MonoBehaviour, SearchableItem
{
    [SerializeField]
    private TextControl key;
    [SerializeField]
    private TextControl value;
    [SerializeField]
    private iGUIPanel valueBackground;
    public Color defaultColor;
    public Color highlightColor;
    public Color selectionColor;
    public System.Action Expanded = delegate {};
    public float height;
    public ToggleButton expandButton;

    private iGUIContainer holder;
    private string keyText;
    private string valueText;

    private bool keyContains;
    private bool valueContains;

    private float fullHeight;
    private float initialHeight;

    public DescriptionGroup descriptionGroupParent;

    public bool IsHided()
    {
        return !holder.enabled;
    }

    public DescriptionGroup GetGroupParent()
    {
        return descriptionGroupParent;
    }


    /// <summary>
    /// Matching is case-insensitive because keyText and valueText were lowercased in Set, which
    /// must have run first. An empty or null search clears both flags so no cell stays marked.
    /// </summary>
    public bool Contains(string searchString)
    {
        if (String.IsNullOrEmpty(searchString))
        {
            keyContains = false;
            valueContains = false;
            return false;
        }

        keyContains = keyText.Contains(searchString.ToLower());
        valueContains = valueText.Contains(searchString.ToLower());

        return keyContains || valueContains;
    }

    public void SelectItem()
    {
        key.backgroundColor = keyContains ? selectionColor : defaultColor;
        valueBackground.backgroundColor = valueContains ? selectionColor : defaultColor;
    }

    public void HighlightItem()
    {
        key.backgroundColor = keyContains ? highlightColor : defaultColor;
        valueBackground.backgroundColor = valueContains ? highlightColor : defaultColor;
    }

    public void RemoveHighlighting()
    {
        key.backgroundColor = defaultColor;
        valueBackground.backgroundColor = defaultColor;
    }

    public void RestoreVisibility()
    {
        holder.enabled = true;
    }

    public float GetYPosition()
    {
        return holder.getAbsoluteRect().y;
    }

    public float GetOrder()
    {
        return holder.order;
    }

    public void SetOrder(int order)
    {
        holder.order = order;
    }

    public void Hide(bool state)
    {
        holder.setEnabled(!state);
    }


    void Awake()
    {
        holder = GetComponent<iGUIContainer>();
        // The height at wake-up is taken as the collapsed height for every later Set and expand.
        height = initialHeight = holder.getAbsoluteRect().height;
        if (expandButton != null)
        {
            expandButton.clickCallback += OnExpand;
        }
    }

    void OnExpand()
    {
        expandButton.Toggle();
        // State 1 maps to the collapsed initialHeight and any other state to fullHeight. Expanded
        // then lets listeners resize the surrounding table.
        height = (expandButton.CurrentState == 1)
                    ? initialHeight
                    : fullHeight;
        holder.setHeight(height);
        Expanded();
        value.RefreshVisibleText();
    }

    public void Set(string keyStr, string valStr)
    {
        // Key or value texts longer than 5000 characters are shown and searched as empty.
        if (keyStr.Length > 5000)
        {
            keyStr = string.Empty;
        }
        if (valStr.Length > 5000)
        {
           valStr = string.Empty;
        }
        keyText = keyStr.ToLower();
        valueText = valStr.ToLower();
        key.Value = keyStr;

        value.Value = valStr;
       
        // A clipped value gets an enabled button in state 1 and an expanded height equal to the
        // text's required height plus 20. Otherwise the button is disabled and both heights are
        // equal, so expanding changes nothing.
        if (value.IsClipped)
        {
            if (expandButton != null)
            {
                expandButton.CurrentState = 1;
                expandButton.enabled = true;
            }
            fullHeight = value.RequiredHeight() + 20;
        }
        else
        {
            if (expandButton != null)
            {
                expandButton.CurrentState = 0;
                expandButton.enabled = false;
            }
            fullHeight = initialHeight;
        }
    }
}
