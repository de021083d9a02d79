/*
 * Contract for a filter text input that reports its edits and can be emptied.
 */
using System;

/// <summary>A search field of a filtered list: tells when its text changes.</summary>
public interface FilterView
{
	/// <summary>Fired when the input value changed.</summary>
	event Action OnFilterValueChanged;

	/// <summary>Empties the field.</summary>
	void Clear();

	bool IsNullOrEmpty();
}
