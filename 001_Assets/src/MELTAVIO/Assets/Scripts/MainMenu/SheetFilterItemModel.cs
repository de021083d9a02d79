/*
 * One toggle inside a filter category, holding a name and an on/off state. SetState redraws the
 * view and raises OnStateChanged only when the value actually changes. The view's click is bound
 * again on every redraw and passed on as OnClick, and the category decides the new state.
 */
using System;
using UnityEngine;

public class SheetFilterItemModel : ViewModelBase<SheetFilterItemView>, IGotName
{
	public string name;
	public string nameStr => name;

	public bool state { get; private set; }

	public SheetFilterItemModel(string name)
	{
		this.name = name;
	}

	public event Action OnClick = () => { };
	public event Action OnStateChanged = () => { };

	/// <summary>
	/// The view is redrawn even when the state is unchanged.
	/// </summary>
	public void SetState(bool state)
	{
		bool oldState = this.state;

		this.state = state;
		RefreshView();

		if (oldState != state)
			OnStateChanged();
	}

	protected override void RefreshView()
	{
		if (View != null)
		{
			View.ResetEvents();
			View.Refresh(this);
			View.onClick += () => OnClick();
		}
	}
}
