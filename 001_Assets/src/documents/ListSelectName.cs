/*
 * Rebuilds its toggle items from a list of names, applying the current filter to each, and keeps
 * at most one toggle on: the one clicked last.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A list of names to pick one from (the project's sheet names while an imported sheet is renamed): a click picks the
/// name (OnSelected) and marks it.
/// </summary>
public class ListSelectName : FilteredScroll<TogglesListBuilder5, ToggleModel5, ToogleIView5>
{
	public event Action<IGotName> OnSelected = n => { };

	public void Refresh(List<IGotName> names)
	{
		Clear();
		foreach (var name in names)
		{
			var item = new ToggleModel5(name);
			item.OnClick += () => Select(item);
			item.isFiltered = !filter.PassFilter(item);
			items.Add(item);
		}
		listBuilder.SetDirty();
	}

	public void Clear()
	{
		items.ForEach(it => it.Release());
		items.Clear();
		listBuilder.SetDirty();
	}

	private void Select(ToggleModel5 selected)
	{
		foreach (var item in items)
		{
			// Sets every item's state, not just the clicked one's, so the previous pick is
			// switched off before OnSelected reports the new name.
			item.state = item == selected;
			item.Refresh();
		}
		OnSelected(selected.data);
	}
}
