/*
 * Declares the calls a filters panel makes on a toggle set. The panel opens and hides the set's
 * container, can block its input, and can reset or clear it, while listening to three events for
 * the user's edits, completion and selection changes.
 */
using System;
using iGUI;

/// <summary>
/// A set of filter toggles that opens and folds in a filters panel (the issue and object filters):
/// it tells when the user edits it, is done, or changes what is selected.
/// </summary>
public interface IFilterSet
{
	iGUIElement container { get; }
	/// <summary>The set takes no input while blocked.</summary>
	bool Blocked { get; set; }

	event Action onEdit;
	event Action onDone;
	event Action onSelectedChanged;

	void Open(float height, int order, Action onFinish);
	void Hide();
	void Reset();
	void ClearSelected();
	/// <summary>Whether any toggle differs from its initial state.</summary>
	bool HasChanges();
	void ToggleTopBorder(bool enable);
	void SetTextAnchor(iGUIElement elem, bool centerOnElement);
}
