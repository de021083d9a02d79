/*
 * Virtualized list: lays out view-logic items at a fixed height inside a scroll view and gives
 * pooled views only to items near the visible window. LinkList sets the item list and creates the
 * pool. Update polls the scroll position every 0.2 s. RefreshElementsVisibility recycles the views
 * of filtered or far-off items and spawns views for the rest. Views always go back to the pool
 * through RemoveView, which also makes the item forget its view.
 */
using ui.screens;
using application.logic;
using gui;
using System.Collections.Generic;
using aux;
using DG.Tweening;
using iGUI;
using UnityEngine;
using amazon.lib;
using services;
using ui;
using vib;
using System;

public class ListViewBuilder<T,W> : MonoBehaviour where T : IViewLogic<W> where W : Component, IView {
	private const float checkScrollInterval = 0.2f;
	
	[SerializeField]
	private iGUIElement container;
	[SerializeField]
	private iGUIScrollView scrollView;
	[SerializeField]
	private iGUIElement elementsContainer;
	[SerializeField]
	private W itemPrefab;
    [SerializeField]
    int startingPool = 10;
	[SerializeField]
	private float elemHeight = 96;
	[SerializeField]
	private float renderDistance = 192;

	private Transform elementsContainerTransform;
	private List<T> elements = new List<T>();
	/// <summary>
	/// Starts at -1. At scroll 0 the gap is only 1, which is less than elemHeight, so the first
	/// refresh needs SetDirty or a scroll of at least one element.
	/// </summary>
	private float lastUpdatePosition = -1;

	private float scrollCurrentTime = 0;

	private bool listIsDirty;

	void Awake() {
		elementsContainerTransform = elementsContainer.transform;
	}

	public void LinkList(List<T> pElems) {
		elements = pElems;
        
        //It's assumed that if we are here, we already has switched the mode to Markers view, so Object pool is ready to use
        ObjectPoolExtensions.CreatePool(itemPrefab.gObject, startingPool);
	}

	public void SetDirty() {
		listIsDirty = true;
	}

	public void Clear() {
		foreach(var elem in elements) {
			RemoveView(elem);
		}
	}

	public void RemoveView(T elem) {
		if(elem.view != null) {
            W v = elem.view;
        	elem.ForgetView();
            ObjectPoolExtensions.Recycle(v.gObject);
		}
	}

	void CreateView(T marker) {
		if(marker.view == null) {
			var spawnedElem = ObjectPoolExtensions.Spawn(itemPrefab.gObject);
			spawnedElem.transform.parent = elementsContainerTransform;
			var listElem = spawnedElem.GetComponent<W>();
			// Events are cleared before the view is bound, because a pooled view may have served
			// another item before.
			listElem.ResetEvents();
			marker.SetView(listElem);
		}
	}

	void Update()
    {
		if (!container.enabled)
		{
            return;
		}
        
		scrollCurrentTime -= Time.deltaTime;

        // The dirty flag is checked only when the 0.2 s timer runs out, so SetDirty takes effect
        // at the next poll, not on the next frame. A scroll shorter than one element height since
        // the last refresh is ignored.
        if (scrollCurrentTime <= 0)
        {
            scrollCurrentTime = checkScrollInterval;

            if (!listIsDirty && System.Math.Abs(lastUpdatePosition - scrollView.scrollPosition.y) < elemHeight)
            {
                return;
            }

            lastUpdatePosition = scrollView.scrollPosition.y;

            RefreshElementsVisibility();

            listIsDirty = false;
        }
	}

	public void RefreshElementsVisibility()
	{
		float scrollPosition = scrollView.scrollPosition.y;
		// Example: with scroll y 500, view height 400 and renderDistance 192, the window is 308 to
		// 1092. The fourth unfiltered item spans 288 to 384 and keeps its view, because its end,
		// 384, is not below 308.
		var pBegin = scrollPosition - renderDistance;
		var pEnd = scrollPosition + scrollView.rect.height + renderDistance;

		float areaHeight = 0;
		float pos = 0;
		foreach (var elem in elements) {
			// Filtered items take no space. The items after them move up, and the scroll area
			// shrinks by one elemHeight for each filtered item.
			if(elem.isFiltered) {
				RemoveView(elem);
				continue;
			}
			areaHeight += elemHeight;
			var pElemBegin = pos;
			pos += elemHeight;
			var pElemEnd = pos;
			if(pElemEnd < pBegin || pElemBegin > pEnd) {
				RemoveView(elem);
				continue;
			}
			
			CreateView(elem);
			elem.view.SetY(pElemBegin);
		}

		scrollView.areaHeight = areaHeight;
		scrollView.refreshRect();
	}
}
