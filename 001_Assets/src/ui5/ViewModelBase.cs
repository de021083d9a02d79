/*
 * Binds a model to a view only while the row is visible. Repaint spawns a view and fills it once,
 * then only moves it on later calls. Release clears View before recycling, so the model never
 * keeps a view that another row may reuse.
 */
using UnityEngine;

/// <summary>
/// Base of a list row model: takes a pooled copy of the row prefab when the row comes in sight, fills it (RefreshView),
/// places it, and recycles it when the row leaves the sight.
/// </summary>
public abstract class ViewModelBase<V> : IViewModel5<V>
	where V : Component, IView5
{
	public bool isFiltered { get; set; }

	/// <summary>The row's view while it is in sight, else null.</summary>
	public V View { get; private set; }

	public void Release()
	{
		if (View == null)
			return;
		var view = View;
		View = null;
		view.Recycle();
	}

	public void Repaint(V prefab, Transform parent, float y)
	{
		if (View == null)
		{
			View = prefab.Spawn(parent);
			RefreshView();
		}
		View.Repaint(y);
	}

	/// <summary>Fills the view (when there is one) from the model and connects its events.</summary>
	protected abstract void RefreshView();
}
