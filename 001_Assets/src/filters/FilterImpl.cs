/*
 * Conditions are kept sorted by OrderID, and each condition's change event is relayed as
 * OnFilterChanged. That event also fires on every connect and disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A filter made of the conditions connected to it: an item passes when it meets every condition that is set,
/// asked in their order; a change of any condition is a change of the filter.
/// </summary>
public partial class FilterImpl<T> : Filter<T>
{
	public event Action OnFilterChanged;

	private readonly List<FilterRequest<T>> requests = new List<FilterRequest<T>>();

	public bool IsActive
	{
		get { return requests.Any(r => r.IsActive); }
	}

	public string NoMatchesFoundMessage
	{
		get { return aux.UserText.NoMatchesFound; }
	}

	/// <summary>
	/// Null and already connected conditions are ignored. List.Sort is not stable, so conditions
	/// with equal OrderID may be asked in either order.
	/// </summary>
	public void ConnectRequest(FilterRequest<T> request)
	{
		if (request == null || requests.Contains(request))
			return;
		requests.Add(request);
		requests.Sort((a, b) => a.OrderID.CompareTo(b.OrderID));
		request.OnFilterValueChanged += FireOnFilterChanged;
		FireOnFilterChanged();
	}

	public void DisconnectRequest(FilterRequest<T> request)
	{
		// Unsubscribes and fires only when the condition was connected.
		if (!requests.Remove(request))
			return;
		request.OnFilterValueChanged -= FireOnFilterChanged;
		FireOnFilterChanged();
	}

	/// <summary>
	/// Stops at the first set condition that rejects the item; with no conditions, or none set,
	/// every item passes.
	/// </summary>
	public bool PassFilter(T item)
	{
		foreach (var request in requests)
		{
			if (request.IsActive && !request.MatchFilter(item))
				return false;
		}
		return true;
	}

	/// <summary>The items that do not pass.</summary>
	public List<T> ExcludeFilter(IEnumerable<T> items)
	{
		return items.Where(item => !PassFilter(item)).ToList();
	}

	private void FireOnFilterChanged()
	{
		if (OnFilterChanged != null)
			OnFilterChanged();
	}
}
