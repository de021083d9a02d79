/*
 * Keeps a list of models shared with a list builder. A FilterImpl marks each model as filtered or
 * not, and the builder is asked to redraw whenever the filter changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A scrolled list of models with a search field: the items that do not pass the filter are hidden, the list builder
/// shows the rest; a subclass connects its search conditions, then calls Init.
/// </summary>
public class FilteredScroll<B, M, V> : MonoBehaviour
	where B : Component, IReusableItemController<M>
	where M : IViewModel5<V>
	where V : Component, IView5
{
	/// <summary>Fired when the number of items that pass the filter changes.</summary>
	public event Action OnFilterMatchedItemsCountWasChanged;

	[SerializeField]
	protected B listBuilder;
	[SerializeField]
	protected SimpleFilterViewImpl5 filterInput;

	protected List<M> items = new List<M>();
	protected FilterImpl<M> filter = new FilterImpl<M>();

	/// <summary>How many items the filter lets through.</summary>
	public int FilterMatchedItemsCount
	{
		// Counted anew on each read by scanning all items.
		get { return items.FindAll(item => !item.isFiltered).Count; }
	}

	/// <summary>Whether the list places its rows.</summary>
	public bool IsActive
	{
		get { return listBuilder.IsActive; }
		set { listBuilder.IsActive = value; }
	}

	/// <summary>Connects the items to the list builder and the filter to the items.</summary>
	public virtual void Init()
	{
		listBuilder.LinkList(items);
		// Removing the handler before adding it keeps a repeated Init from subscribing twice. The
		// handler then runs once so the marks match the current filter.
		filter.OnFilterChanged -= HandleOnFilterChanged;
		filter.OnFilterChanged += HandleOnFilterChanged;
		HandleOnFilterChanged();
	}

	public void ConnectRequest(FilterRequest<M> request)
	{
		filter.ConnectRequest(request);
	}

	/// <summary>Marks the items the filter hides and shows the list again.</summary>
	protected virtual void HandleOnFilterChanged()
	{
		int before = FilterMatchedItemsCount;
		foreach (var item in items)
			item.isFiltered = !filter.PassFilter(item);
		listBuilder.SetDirty();
		// Fires only when the count changes: 4 of 10 passing becoming 6 fires it, while a
		// different set of 4 does not.
		if (FilterMatchedItemsCount != before && OnFilterMatchedItemsCountWasChanged != null)
			OnFilterMatchedItemsCountWasChanged();
	}
}
