/*
 * Renders a tree of DocumentNode rows as a virtualised list spread across three scroll views that
 * share one content height and vertical position. Only rows inside the viewport plus a margin get
 * a position and views; every other row releases its views but still takes up height. While
 * IsActive is set, Update runs DirtyUpdate, which rebuilds when the list is flagged, when the
 * viewport height changes, or at a throttled rate when the scroll position moves. Update then runs
 * WidthRefreshUpdate, which widens every row to the widest rendered row once the list has stopped
 * changing. Clear, the tree walks and the width passes all use tree, so LinkList has to run before
 * activation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class DocumentsListBuilder : MonoBehaviour
{
	/// <summary>
	/// Starts false, so Update does nothing until IsActive is set.
	/// </summary>
	[NonSerialized] bool isEnabled;
	public bool IsActive
	{
		get { return isEnabled; }
		set
		{
			isEnabled = value;
			// Changes made while inactive were never drawn, so activation forces a full rebuild on
			// the next Update.
			if (isEnabled) SetDirty();
		}
	}

	public bool isFiltering { get; private set; }
	public bool isFoldersOnlyMode { get; private set; }

	/// <summary>
	/// sc1 is the reference view: positions, heights and widths are read from it. sc2 and
	/// scGradient are kept at the same height and vertical position.
	/// </summary>
	[SerializeField] private MyScroll sc1;
	[SerializeField] private MyScroll sc2;
	[SerializeField] private MyScroll scGradient;

	[SerializeField] private DocumentFileItemView itemFilePrefab;
	[SerializeField] private DocumentFileItemView2 itemFilePrefab2;
	[SerializeField] private DocumentFolderItemView itemFolderPrefab;
	[SerializeField] private DocumentFolderItemView2 itemFolderPrefab2;
	[SerializeField] private ui5.ColorToggle5 gradientPrefab;

	[SerializeField] private int startingPool = 10;
	/// <summary>
	/// Rows drawn beyond each edge of the viewport; Start turns this into renderDistance, e.g. 2 ×
	/// 48 = 96 px.
	/// </summary>
	[SerializeField] private int extraRowsCount = 2;
	[SerializeField] private float updateInterval = 0.2f;

	/// <summary>
	/// Inspector switch that Update consumes once to release all views and rebuild.
	/// </summary>
	[SerializeField] bool editorClear;

	[SerializeField] bool listIsDirty;
	[SerializeField] bool needRefreshWdth;
	DateTime lastDirtyRefresh;

	float elemHeight = 48;
	/// <summary>
	/// Indent added to the parent's offset: 24 for a folder, 42 for a file.
	/// </summary>
	int folderOffset = 24;
	int fileOffset = 42;

	float currentElemsWidth;

	/// <summary>
	/// main is the view the user last scrolled; Upd copies its position to follower.
	/// </summary>
	MyScroll main;
	MyScroll follower;
	/// <summary>
	/// Set to -1 so the first scroll poll never matches and always rebuilds.
	/// </summary>
	float lastUpdatePosition = -1;
	float renderDistance = 100;

	[SerializeField] Text noMatchesFoundLabel;

	/// <summary>
	/// A touch on sc1's scrollbar or an act event on either view makes that view the leader; upd
	/// from either view resyncs the others.
	/// </summary>
	private void Awake()
	{
		main = sc1;
		follower = sc2;
		((MyScrollbar)sc1.verticalScrollbar).touch += () => { main = sc1; follower = sc2; };
		sc1.act += () => { main = sc1; follower = sc2; };
		sc2.act += () => { main = sc2; follower = sc1; };
		sc1.upd += Upd;
		sc2.upd += Upd;
		sc1.content.anchoredPosition = Vector2.zero;
		sc2.content.anchoredPosition = Vector2.zero;
	}

	/// <summary>
	/// Writes to the other two views only when positions differ, so calls made without movement
	/// change nothing.
	/// </summary>
	void Upd()
	{
		if (!Mathf.Approximately(follower.verticalNormalizedPosition, main.verticalNormalizedPosition))
		{
			follower.verticalNormalizedPosition = main.verticalNormalizedPosition;
			scGradient.verticalNormalizedPosition = main.verticalNormalizedPosition;
		}
	}

	protected virtual void Start()
	{
		ObjectPoolExtensions.CreatePool(itemFilePrefab.gameObject, startingPool);
		ObjectPoolExtensions.CreatePool(itemFilePrefab2.gameObject, startingPool);
		ObjectPoolExtensions.CreatePool(itemFolderPrefab.gameObject, startingPool);
		ObjectPoolExtensions.CreatePool(itemFolderPrefab2.gameObject, startingPool);
		ObjectPoolExtensions.CreatePool(gradientPrefab.gameObject, startingPool);
		// Replaces the default of 100 with the margin set in the inspector.
		renderDistance = extraRowsCount * elemHeight;
	}

	/// <summary>
	/// Releases all views before the mode changes so rows laid out for the old mode leave no views
	/// behind; passing the current value does nothing.
	/// </summary>
	public void ToggleFilteredMode(bool filtersOn)
	{
		if (this.isFiltering != filtersOn)
		{
			Clear();
			isFiltering = filtersOn;
			SetDirty();
		}
	}

	public void ToggleFoldersMode(bool foldersOnly)
	{
		if (this.isFoldersOnlyMode != foldersOnly)
		{
			Clear();
			isFoldersOnlyMode = foldersOnly;
			SetDirty();
		}
	}

	DocumentNode tree;
	public void LinkList(DocumentNode tree)
	{
		this.tree = tree;
		SetDirty();
	}

	public void SetDirty()
	{
		listIsDirty = true;
	}

	public void Clear()
	{
		tree.RunAction((t) => { t.Release(); });
	}

	void Update()
	{
		if (!isEnabled) return;

		if (editorClear)
		{
			editorClear = false;
			Clear();
			SetDirty();
		}

		DirtyUpdate();
		WidthRefreshUpdate();
	}

	float scrollCurrentTime = 0;
	float lastViewportHeight;
	float lastViewportWidth;
	/// <summary>
	/// Runs in this order: detect a height change, keep the content filling the view horizontally,
	/// do the throttled rebuild, then pin short content to the top.
	/// </summary>
	void DirtyUpdate()
	{
		// если высота области вывода изменилась - обновляем список
		if (!listIsDirty)
		{
			// если высота области вывода изменилась - обновляем список
			listIsDirty = (lastViewportHeight != sc1.viewport.rect.height);
		}
		lastViewportHeight = sc1.viewport.rect.height;

		// если правая часть экрана не заполнена элементами по горизонтали - сдвигаем контент так, чтобы заполнить
		if (sc1.content.anchoredPosition.x < (sc1.viewport.rect.width - sc1.content.rect.width))
		{
			Vector2 pos = sc1.content.anchoredPosition;
			float x = sc1.viewport.rect.width - sc1.content.rect.width;
			if (x <= 0)
			{
				pos.x = x;
				sc1.content.anchoredPosition = pos;
			}
		}

		// A dirty list rebuilds at once; otherwise the scroll position is checked once every
		// updateInterval seconds.
		scrollCurrentTime -= Time.deltaTime;
		if (listIsDirty || scrollCurrentTime <= 0f)
		{
			scrollCurrentTime = updateInterval;
			float newPosition = sc1.verticalNormalizedPosition;
			if (!listIsDirty)
			{
				// проверяем положение скролла
				if (Math.Abs(lastUpdatePosition - newPosition) < 0.0001f)
				{
					return;
				}
			}

			// Overscroll outside 0..1 is clamped before it is stored and used.
			if (newPosition < 0 || newPosition > 1)
			{
				sc1.verticalNormalizedPosition = Mathf.Clamp01(newPosition);
			}

			lastUpdatePosition = sc1.verticalNormalizedPosition;

			RefreshElementsVisibility();
			// The width pass is deferred; WidthRefreshUpdate runs it 0.2 s after this rebuild.
			needRefreshWdth = true;
			lastDirtyRefresh = DateTime.Now;
		}

		// контент меньше размера вьюпорта - позиционирование вьюпорта некорректно сбрасывается, его нужно поправить
		if (sc1.viewport.rect.height > sc1.content.rect.height)
		{
			Vector2 pos = sc1.content.anchoredPosition;
			sc1.content.anchoredPosition = new Vector2(sc1.content.anchoredPosition.x, 0);
			sc2.content.anchoredPosition = new Vector2(sc2.content.anchoredPosition.x, 0);
			scGradient.content.anchoredPosition = new Vector2(scGradient.content.anchoredPosition.x, 0);
			if (pos != sc1.content.anchoredPosition)
			{
				Debug.LogWarning("new rebuild");
				SetDirty();
			}
		}
	}

	/// <summary>
	/// Band of content y values, measured down from the top, within which rows get views.
	/// </summary>
	float minY, maxY;
	private void RefreshElementsVisibility()
	{
		// E.g. top offset 480, viewport 400, margin 96 gives a band of 384..976. A row at y 960 is
		// drawn; a row at y 984 is released.
		float contentTop = UIHelper.TopOffset(sc1);
		this.minY = contentTop - renderDistance;
		this.maxY = contentTop + sc1.viewport.rect.height + renderDistance;

		// Normal mode starts the root at offset -12, so a root folder lands at -12 + 24 = 12.
		float cheight = isFiltering ?
			UpdateTreeFiltered(0, tree, null) :
			UpdateTree(0, tree, -12, null);

		// The label shows only when filtering leaves no row at all.
		if ((isFiltering) && cheight == 0)
			noMatchesFoundLabel.gameObject.SetActive(true);
		else
			noMatchesFoundLabel.gameObject.SetActive(false);

		sc1.content.sizeDelta = new Vector2(sc1.content.sizeDelta.x, cheight);
		sc2.content.sizeDelta = new Vector2(sc2.content.sizeDelta.x, cheight);
		scGradient.content.sizeDelta = new Vector2(scGradient.content.sizeDelta.x, cheight);
		// Cleared only after a full layout, so any SetDirty raised during the walk is lost.
		listIsDirty = false;
	}

	/// <summary>
	/// Same walk as the rebuild but in list mode: it gathers rows in display order without touching
	/// views or positions. Because every row is elemHeight tall, a row's index times 48 gives its
	/// y.
	/// </summary>
	public List<DocumentNode> GetFullVisibleList()
	{
		List<DocumentNode> list = new List<DocumentNode>();
		if (isFiltering)
			UpdateTreeFiltered(0, tree, list);
		else
			UpdateTree(0, tree, -12, list);
		return list;
	}

	void WidthRefreshUpdate()
	{
		// обновляем ширину только если данные не грузятся и контент не изменялся какое-то время
		if (!listIsDirty && needRefreshWdth)
		{
			if ((DateTime.Now - lastDirtyRefresh).TotalSeconds > 0.2f)
				RefreshElementsWidth();
		}
	}

	/// <summary>
	/// Applies the width to every node but leaves the content width and currentElemsWidth
	/// unchanged.
	/// </summary>
	public void ManualRefreshWidth(float w)
	{
		tree.RunAction((t) => { t.SetWidth(w); });
	}

	/// <summary>
	/// Row width is the larger of the viewport width and the widest preferred width; nothing is
	/// applied if sc1's content is already that width.
	/// </summary>
	void RefreshElementsWidth()
	{
		needRefreshWdth = false;

		float viewportW = sc1.viewport.rect.width;
		float maxW = GetMaxWidth(tree);
		currentElemsWidth = Mathf.Max(viewportW, maxW);

		Vector2 delta = sc1.content.sizeDelta;
		if (delta.x == currentElemsWidth)
		{
			return;
		}

		delta.x = currentElemsWidth;
		sc1.content.sizeDelta = delta;
		tree.RunAction((t) => { t.SetWidth(currentElemsWidth); });
	}

	/// <summary>
	/// Returns -1 when no node in the subtree has views, so only rows that are currently drawn
	/// count toward the width.
	/// </summary>
	float GetMaxWidth(DocumentNode doc)
	{
		float w = -1;

		if (doc.ViewsExists)
		{
			w = doc.GetPreferredWidth();
		}

		for (int i = 0; i < doc.children.Count; i++)
		{
			float cw = GetMaxWidth(doc.children[i]);
			if (cw > w) w = cw;
		}

		return w;
	}

	/// <summary>
	/// Walks depth first and returns the y just below the last row laid out. In list mode y never
	/// advances and no views change. Descendants of closed nodes release their views.
	/// </summary>
	float UpdateTree(float y, DocumentNode element, int parentXoffset, List<DocumentNode> fullVisibleList)
	{
		bool updateVisibility = (fullVisibleList == null);

		// In folders-only mode, files take no height.
		if (isFoldersOnlyMode && element.isFile)
		{
			if (updateVisibility) element.Release();
			return y;
		}

		element.isFilterMode = false;
		// E.g. a folder under a root folder gets 12 + 24 = 36, and a file inside it gets 36 + 42 =
		// 78.
		int xOffset = (parentXoffset) + (element.isFolder ? folderOffset : fileOffset);
		float minY = y;
		float maxY = y + elemHeight;
		if (updateVisibility)
		{
			// A row outside the band loses its views but still advances y, so the content height
			// covers every row.
			if (maxY < this.minY || minY > this.maxY)
			{
				element.Release();
			}
			else
			{
				element.offset = xOffset;
				PrepareElement(element);
				element.Repaint(minY, currentElemsWidth);
			}
			y = maxY;
		}
		else
		{
			fullVisibleList.Add(element);
		}

		if (element.isOpen)
		{
			for (int i = 0; i < element.children.Count; i++)
				y = UpdateTree(y, element.children[i], xOffset, fullVisibleList);
		}
		else if (updateVisibility)
		{
			for (int i = 0; i < element.children.Count; i++)
				element.children[i].RunAction((t) => { t.Release(); });
		}

		return y;
	}

	/// <summary>
	/// Prefabs and parent containers are assigned only once, when View1Prefab is null, so the kind
	/// of row is fixed at its first render.
	/// </summary>
	void PrepareElement(DocumentNode element)
	{
		if (element.View1Prefab == null)
		{
			if (element.isFile)
			{
				element.View1Prefab = itemFilePrefab;
				element.View2Prefab = itemFilePrefab2;
				element.grdientPrefab = gradientPrefab;
			}
			else
			{
				element.View1Prefab = itemFolderPrefab;
				element.View2Prefab = itemFolderPrefab2;
				element.grdientPrefab = gradientPrefab;
			}

			element.parent1 = sc1.content;
			element.parent2 = sc2.content;
			element.parent3 = scGradient.content;
		}
	}

	/// <summary>
	/// Produces a flat list: every node whose isFiltered is false gets a row at a fixed offset of
	/// 6. Children are always walked, whatever isOpen or the parent's own filter state, so matches
	/// inside closed folders still appear.
	/// </summary>
	float UpdateTreeFiltered(float y, DocumentNode element, List<DocumentNode> fullVisibleList)
	{
		element.isFilterMode = true;

		bool updateVisibility = (fullVisibleList == null);

		if (isFoldersOnlyMode && element.isFile)
		{
			if (updateVisibility) element.Release();
			return y;
		}

		if (!element.isFiltered)
		{
			if (updateVisibility)
			{
				float minY = y;
				float maxY = y + elemHeight;
				if (maxY < this.minY || minY > this.maxY)
				{
					element.Release();
				}
				else
				{
					element.offset = 6;
					PrepareElement(element);
					element.Repaint(minY, currentElemsWidth);
				}
				y = maxY;
			}
			else
			{
				fullVisibleList.Add(element);
			}
		}
		else if (updateVisibility)
		{
			element.Release();
		}

		for (int i = 0; i < element.children.Count; i++)
			y = UpdateTreeFiltered(y, element.children[i], fullVisibleList);
		return y;
	}

	/// <summary>
	/// Waits one frame, then scrolls by the least amount that brings the row fully into view, e.g.
	/// index 10 → 480..528 with top 0 and height 400 gives an offset of 128.
	/// </summary>
	public void ShowElement(int indx)
	{
		StartCoroutine(ShowElementCrt(indx));
	}

	IEnumerator ShowElementCrt(int indx)
	{
		yield return null;

		float min = UIHelper.TopOffset(sc1);
		float h = sc1.viewport.rect.height;
		float max = min + h;

		// 48 matches elemHeight.
		float elemMin = (indx) * 48;
		float elemMax = (indx + 1) * 48;
		if (elemMin < min)
		{
			SetTopOffsetNow(elemMin);
		}
		else if (elemMax > max)
		{
			SetTopOffsetNow(elemMax - h);
		}

		SetDirty();
	}

	/// <summary>
	/// Returns -1 when the node is not in the current list.
	/// </summary>
	public int GetElementIndexInHierarchy(DocumentNode element)
	{
		List<DocumentNode> list = GetFullVisibleList();
		return list.FindIndex((d) => { return d == element; });
	}

	private void SetTopOffsetNow(float offset)
	{
		UIHelper.SetTopOffset(sc1, sc1.transform as RectTransform, offset);
		UIHelper.SetTopOffset(sc2, sc2.transform as RectTransform, offset);
		UIHelper.SetTopOffset(scGradient, scGradient.transform as RectTransform, offset);
	}
}
