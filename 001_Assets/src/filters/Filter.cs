/*
 * IsActive tells whether filtering narrows anything; in FilterImpl it is true when any connected
 * condition is set.
 */
using System;

/// <summary>
/// What a list (a gallery, a panel) asks of its filter: whether an item passes, and when to ask again.
/// </summary>
public interface Filter<T>
{
	event Action OnFilterChanged;

	bool IsActive { get; }

	string NoMatchesFoundMessage { get; }

	bool PassFilter(T item);
}
