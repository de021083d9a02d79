/*
 * Virtualized list for view models that own their views. Items are placed at a fixed height with
 * spacing between them. Only those within extraRowsCount rows of the visible window are repainted,
 * and the rest are released. Nothing happens until IsActive is set, and setting it to true marks
 * the list dirty. A dirty list is redrawn on the next frame, while scrolling is checked every 0.2
 * s and acted on only after moving at least one element height.
 */
using ui.screens;
using application.logic;
using gui;
using System.Collections.Generic;
using aux;
using DG.Tweening;
using iGUI;
using System.Diagnostics;
using UnityEngine;
using amazon.lib;
using services;
using ui;
using vib;
using System;
using network;
using ui.common;
using gui.helpers;
using Debug = UnityEngine.Debug;

public class ListViewBuilder2<M, V> : MonoBehaviour
    where M : IViewModel5<V>
    where V : Component, IView5 {
    private const float checkScrollInterval = 0.2f;

    [NonSerialized]
    private bool isEnabled;
    
    public bool IsActive {
        get {
            return isEnabled;
        }
        set {
            isEnabled = value;
            
            if(isEnabled) {
                SetDirty();
            }
        }
    }

    [SerializeField]
    private iGUIElement container;
    [SerializeField]
    private iGUIScrollView scrollView;
    [SerializeField]
    private Transform elementsContainerTransform;
    [SerializeField]
    protected V itemPrefab;
    [SerializeField]
    private bool listIsDirty;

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
    protected float updateInterval = 0.2f;
    [SerializeField] 
    protected float elemHeight = 48f;

    List<M> elements = new List<M>();

    float lastUpdatePosition = -1;
    /// <summary>
    /// Start replaces this with extraRowsCount * elemHeight, which with the defaults is 2 * 48 =
    /// 96.
    /// </summary>
    float renderDistance = 100;

    float scrollCurrentTime = 0;

    protected virtual void Start()
    {
        // The pool is created once, in Start, so it exists before any item can be repainted.
        ObjectPoolExtensions.CreatePool(itemPrefab.gameObject, startingPool);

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
        foreach (var elem in elements)
        {
            // Each model frees its own view through Release. The list itself is not emptied.
            elem.Release();
        }
    }

    void Update()
    {
        if (!isEnabled)
        {
            return;
        }

        if (!container.enabled)
        {
            return;
        }

        scrollCurrentTime -= Time.deltaTime;

        // A dirty list skips the timer. The timer still restarts, so the next scroll check comes
        // 0.2 s later.
        if (listIsDirty || scrollCurrentTime <= 0)
        {
            scrollCurrentTime = checkScrollInterval;

            if (!listIsDirty && Math.Abs(lastUpdatePosition - scrollView.scrollPosition.y) < elemHeight)
            {
                return;
            }

            lastUpdatePosition = scrollView.scrollPosition.y;

            RefreshElementsVisibility();
        }
    }

    private void RefreshElementsVisibility()
    {
        float scrollPosition = scrollView.scrollPosition.y;
        var pBegin = scrollPosition - renderDistance;
        var pEnd = scrollPosition + scrollView.rect.height + renderDistance;

        // Layout starts at offset bottom and puts spacing only between unfiltered items. The area
        // height adds top after the last item. Example: with bottom 8, spacing 4, height 48 and
        // top 8, items start at 8, 60 and 112, and three items give an area of 160 + 8 = 168.
        float pos = bottom;
        bool first = true;
        foreach (var elem in elements)
        {
            if (elem.isFiltered)
            {
                elem.Release();
                continue;
            }

            if (!first)
            {
                pos += spacing;
            }

            var pElemBegin = pos;
            var pElemEnd = pos + elemHeight;

            // An item is kept if any part of it lies in the window, widened by renderDistance on
            // both sides.
            if (pElemEnd < pBegin || pElemBegin > pEnd)
            {
                elem.Release();
            }
            else
            {
                // The model gets the prefab, the parent and the y position, and places its own
                // view.
                elem.Repaint(itemPrefab, elementsContainerTransform, pElemBegin);
            }

            pos = pElemEnd;
            first = false;
        }

        var end = pos + top;
        scrollView.areaHeight = end;
        scrollView.refreshRect();
        listIsDirty = false;
    }
}
