/*
 * IViewLogic is the model side: SetView gives it a pooled view and ForgetView takes it back. IView
 * is the view side: its GameObject, its vertical position and a reset of its callbacks.
 */
using UnityEngine;

/// <summary>
/// A list item's model as ListViewBuilder shows it: the view it has now (views are pooled and handed from item to
/// item while the list scrolls) and whether the list's filter hides it.
/// </summary>
public interface IViewLogic<W>
{
	W view { get; }

	bool isFiltered { get; }

	void SetView(W view);

	void ForgetView();
}

/// <summary>
/// A list item's view as ListViewBuilder places it.
/// </summary>
public interface IView
{
	GameObject gObject { get; }

	/// <summary>Drops the callbacks the previous item set.</summary>
	void ResetEvents();

	void SetY(float y);
}
