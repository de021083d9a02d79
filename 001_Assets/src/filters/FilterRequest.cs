/*
 * FilterImpl sorts its conditions by OrderID, asks MatchFilter only of set ones, and relays
 * OnFilterValueChanged as its own change event.
 */
using System;

/// <summary>
/// One condition of a filter (a search text, a set of toggles): whether it is set, and whether an item meets it.
/// </summary>
public interface FilterRequest<T>
{
	/// <summary>Fired when the condition changes.</summary>
	event Action OnFilterValueChanged;

	/// <summary>Whether the condition is set; one not set lets every item pass.</summary>
	bool IsActive { get; }

	/// <summary>The order in which a filter asks its conditions.</summary>
	int OrderID { get; set; }

	bool MatchFilter(T item);
}
