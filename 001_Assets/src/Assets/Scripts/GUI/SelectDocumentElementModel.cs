/*
 * View model for one row of a document selection list. It holds the named item and its highlight
 * state, pushes them to its bound view, and relays the view's click events through OnAreaClicked,
 * where true marks a double click.
 */
using System;
using UnityEngine;
using vim;

public class SelectDocumentElementModel : ViewModelBase<SelectDocumentElementView>
{
	public event Action<bool> OnAreaClicked = (a) => { }; //double
	public bool highlighted;
	public IGotName data;

	public SelectDocumentElementModel(IGotName data)
	{
		this.data = data;
		RefreshView();
	}

	public string name
	{
		get
		{
			return data != null ? data.nameStr : string.Empty;
		}
	}

	public void ToggleSelected(bool selected)
	{
		highlighted = selected;
		RefreshView();
	}

	protected override void RefreshView()
	{
		// Events are cleared before subscribing again, so repeated refreshes leave only one
		// handler; nothing happens until a view is bound.
		if (View != null)
		{
			View.ResetEvents();
			View.Refresh(this);
			View.OnAreaClicked += (db) => OnAreaClicked(db);
		}
	}
}
