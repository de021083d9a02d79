/*
 * Builds a column of radio buttons, one per filter entry, where one button is on and its entry's
 * func becomes currentSelector. Init must run once with a non-empty list and a valid index; it
 * creates the buttons and selects that index. Every change of selection raises
 * OnFilterValueChanged, including changes from Init, Reset and SelectFilter(int).
 * OnUserChangedFilter is raised only for a click that changes the selection. HasChanges compares
 * against the index passed to Init, and Reset returns to it.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using MarkerFilters = MarkerFilers;

public class RadioFiltersSet : MonoBehaviour
{
	[SerializeField]
	private MarkerRadioFilter radioFilterPrefab;
	[SerializeField]
	private iGUI.iGUIElement elementsContainer;
	
	[NonSerialized]
	private List<MarkerFilters.Name2Func> radioFiltersData = new List<MarkerFilters.Name2Func>();
	[NonSerialized]
	private List<MarkerRadioFilter> radioFilters = new List<MarkerRadioFilter>();
	[NonSerialized]
	private MarkerRadioFilter selectedRadioFilter;

	public Func<Marker, bool> currentSelector;

	public event Action OnFilterValueChanged;
	public event Action<MarkerFilters.PredefinedFilter> OnUserChangedFilter;

	private int initialIndex;

	public void Init(List<MarkerFilters.Name2Func> data, int selectIndx)
	{
		// A second Init is refused so that the buttons are not created twice.
		if (radioFiltersData.Any())
		{
			Debug.LogError("second init not supportted");
			return;
		}
		
		initialIndex = selectIndx;
		radioFiltersData = data;
		
		foreach (var filterData in radioFiltersData)
		{
			GameObject g = UnityEngine.Object.Instantiate(radioFilterPrefab.gameObject) as GameObject;
			g.transform.parent = elementsContainer.transform;
			iGUIHelper.NameByOrder(g, radioFilters.Count);
			MarkerRadioFilter filter = g.GetComponent<MarkerRadioFilter>();
			// Copied into a local so that each click handler reports its own entry's type.
			var filterType = filterData.filterType;
			filter.onClick += () => OnRadioFilterClick(filter, filterType);
			filter.SetCaptionKey(filterData.name);
			filter.container.setWidth(256f);
			radioFilters.Add(filter);
		}
		// 48 units per button, so 5 filters give 240.
		elementsContainer.setHeight(radioFilters.Count * 48);
		SelectFilter(radioFilters[initialIndex]);
	}

	public bool HasChanges()
	{
		return GetSelectedIndx() != initialIndex;
	}

	public void Reset()
	{
		SelectFilter(radioFilters[initialIndex]);
	}

	public int GetSelectedIndx()
	{
		// Returns -1 when no button is on.
		return radioFilters.FindIndex(f => f.IsOn());
	}
	
	public int Count()
	{
		return radioFilters.Count;
	}
	
	public void ToggleVisible(bool visible)
	{
		elementsContainer.setEnabled(visible);
	}

	public void SelectFilter(int indx)
	{
		// Out-of-range indexes are ignored.
		if (indx < 0 || indx > radioFilters.Count-1)
		{
			return;
		}
		SelectFilter(radioFilters[indx]);
	}

	private void OnRadioFilterClick(MarkerRadioFilter filter, MarkerFilters.PredefinedFilter ftype)
	{
		bool radioSelected = SelectFilter(filter);
		if (radioSelected && OnUserChangedFilter != null)
		{
			OnUserChangedFilter(ftype);
		}
	}

	private bool SelectFilter(MarkerRadioFilter filter)
	{
		int filterIndx = radioFilters.IndexOf(filter);
		// Clicking the button that is already on changes nothing and returns false, so no events
		// fire.
		if (selectedRadioFilter == radioFilters[filterIndx])
		{
			return false;
		}
		if (filterIndx >= 0)
		{
			if (selectedRadioFilter != null)
			{
				selectedRadioFilter.Toggle(false);
			}
			
			selectedRadioFilter = filter;
			selectedRadioFilter.Toggle(true);
			
			var name2Str = radioFiltersData[filterIndx];
			// A null entry leaves currentSelector null.
			currentSelector = name2Str != null ? name2Str.func : null;
			if (OnFilterValueChanged != null)
			{
				OnFilterValueChanged();
			}
			return true;
		}
		
		return false;
	}
}
