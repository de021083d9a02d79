/*
 * Model for one filter category: a named list of toggle items plus its expanded state and selected
 * count, drawn by a SheetFilterCategoryView. Refresh brings the items in line with a list of
 * names. An item click flips its state, recounts and redraws, and each state change bubbles up as
 * OnChange. Every redraw resets the view's events and binds them again, so only the current
 * handlers are attached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SheetFilterCategoryModel : ViewModelBase<SheetFilterCategoryView>, IGotName
{
	public string name;

	public List<SheetFilterItemModel> items = new List<SheetFilterItemModel>();

	private bool _DrawTopBorder;
	private bool _DrawBottomBorder;

	public event Action OnExpandCollapse = () => { };
	public event Action OnClear = () => { };
	public event Action OnChange = () => { };
	public string nameStr => name;

	public Func<DocumentNode, bool> matchFilter;
	public int selectedCount;

	/// <summary>
	/// Expanded is true if either flag is set; assigning it writes both flags.
	/// </summary>
	public bool ExpandedByUser { get; set; }
	public bool ExpandedByValue { get; set; }

	public bool Expanded
	{
		get
		{
			return ExpandedByUser || ExpandedByValue;
		}
		set { ExpandedByValue = ExpandedByUser = value; }
	}

	public bool DrawTopBorder
	{
		get { return _DrawTopBorder; }
		set
		{
			_DrawTopBorder = value;
			if (View != null)
				View.DrawTopBorder = value;
		}
	}

	public bool DrawBottomBorder
	{
		get { return _DrawBottomBorder; }
		set
		{
			_DrawBottomBorder = value;
			if (View != null)
				View.DrawBottomBorder = value;
		}
	}

	public SheetFilterCategoryModel(string name)
	{
		this.name = name;
	}

	/// <summary>
	/// Removes items whose names are missing from newList, walking backwards so RemoveAt skips
	/// nothing, then appends the new names. It returns true if a removed item was selected, e.g.
	/// items A(on), B with new list B, C → A is released, C is appended, and it returns true. The
	/// list is checked before any adds, so a name repeated in newList produces two items.
	/// </summary>
	public bool Refresh(List<string> newList)
	{
		bool oldStateWasActive = false;

		for (int i = items.Count - 1; i >= 0; i--)
		{
			SheetFilterItemModel item = items[i];
			if (!newList.Exists((s) => s == item.name))
			{
				if (item.state)
					oldStateWasActive = true;
				item.Release();
				items.RemoveAt(i);
			}
		}

		List<string> toAdd = new List<string>();
		for (int i = 0; i < newList.Count; i++)
		{
			string nName = newList[i];
			if (!items.Exists((s) => s.name == nName))
			{
				toAdd.Add(nName);
			}
		}

		foreach (string nName in toAdd)
		{
			SheetFilterItemModel newFilter = new SheetFilterItemModel(nName);
			newFilter.OnClick += () => HandleOnClick(newFilter);
			newFilter.OnStateChanged += () => OnStateChanged(newFilter);
			items.Add(newFilter);
		}

		RefreshSelectedCount();
		RefreshView();

		return oldStateWasActive;
	}

	private void OnStateChanged(SheetFilterItemModel filter)
	{
		OnChange();
	}

	/// <summary>
	/// SetState raises OnChange before selectedCount is recomputed, so OnChange listeners see the
	/// old count.
	/// </summary>
	void HandleOnClick(SheetFilterItemModel filter)
	{
		filter.SetState(!filter.state);
		RefreshSelectedCount();
		RefreshView();
	}

	private void RefreshSelectedCount()
	{
		selectedCount = items.FindAll((f) => f.state).Count;
	}

	public void ReleaseItems()
	{
		for (int i = 0; i < items.Count; i++)
		{
			items[i].Release();
		}
	}

	/// <summary>
	/// Each item that was on raises OnChange; the category view itself is not redrawn.
	/// </summary>
	public void Clear()
	{
		for (int i = 0; i < items.Count; i++)
		{
			items[i].SetState(false);
		}
		RefreshSelectedCount();
	}

	public void ViewRefresh()
	{
		RefreshView();
	}

	protected override void RefreshView()
	{
		if (View != null)
		{
			View.ResetEvents();
			View.Refresh(this);
			View.OnExpandCollapse += () => OnExpandCollapse();
			View.OnClear += () => OnClear();
			View.DrawTopBorder = this.DrawTopBorder;
		}
	}
}
