/*
 * Holds the issue list's filter state (one predefined test, a set of sheets and a set of tags) and
 * answers MatchFilter for each list item. Every change to that state raises OnFilterValueChanged
 * so the list filters again. The panel's radio list and tag toggles feed SelectPredefined and
 * ToggleTag. Other code sets the sheets and calls the Hange and Handle methods when the project's
 * sheets, team or tags change. While the panel is blocked, changes to the predefined filter and to
 * the tags are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using vib;

/// <summary>
/// The issue tracker's filter panel as one condition of the issue list's filter: a predefined filter (radio: all,
/// assigned to me, reported by me, watched by me, overdue), the sheets the issues were made on and the tags they
/// carry. Blocked (not to be changed) while the list picks issues for export or deletion. Its panel's rows: the
/// predefined filters (a radio list) and the project's tags (toggles).
/// </summary>
[RequireComponent(typeof(iGUI.iGUIElement))]
public class MarkerFilers : MonoBehaviour, FilterRequest<MarkerElement2>
{
	public enum PredefinedFilter
	{
		All,
		AssignedToMe,
		ReportedByMe,
		WatchedByMe,
		Overdue,
	}

	/// <summary>A predefined filter as the radio list shows it: its caption (a localization key) and its test.</summary>
	public class Name2Func
	{
		public string name;
		public PredefinedFilter filterType;
		public Func<vim.Marker, bool> func;

		public Name2Func(string name, PredefinedFilter filterType, Func<vim.Marker, bool> func)
		{
			this.name = name;
			this.filterType = filterType;
			this.func = func;
		}
	}

	public static MarkerFilers Instance
	{
		get { return Singleton<MarkerFilers>.Instance; }
	}

	/// <summary>
	/// Both events start with an empty handler, so they can be raised without a null check.
	/// </summary>
	public event Action OnFilterValueChanged = () => { };
	public event Action<List<Project.Sheet>> OnSelectedSheetsChanged = x => { };

	public int OrderID { get; set; }

	/// <summary>The predefined filters, the first (all issues) selected at the start.</summary>
	public readonly List<Name2Func> predefined = new List<Name2Func>
	{
		new Name2Func("AllIssues", PredefinedFilter.All, m => true),
		new Name2Func("AssignedToMe", PredefinedFilter.AssignedToMe, m => m.Assigned == vim.UserInfo.CurrentUserEMail),
		new Name2Func("ReportedByMe", PredefinedFilter.ReportedByMe, m => m.Reporter == vim.UserInfo.CurrentUserEMail),
		new Name2Func("WatchedByMe", PredefinedFilter.WatchedByMe, m => m.notNullWatchers().Contains(vim.UserInfo.CurrentUserEMail)),
		new Name2Func("Overdue", PredefinedFilter.Overdue, MarkerElementView.IsDeadline),
	};

	[SerializeField]
	private ComplexToggleFilters filters;
	[SerializeField]
	private ToggleFiltersController tagsFilter;

	/// <summary>
	/// Null means there is no predefined test, which matches the same issues as all issues;
	/// ResetAll leaves it null.
	/// </summary>
	private Name2Func selected;
	private readonly List<Project.Sheet> selectedSheets = new List<Project.Sheet>();
	private readonly List<string> selectedTags = new List<string>();
	private bool blocked;

	void Start()
	{
		filters.InitRadioFilters(predefined, 0);
		filters.radioFilters.OnUserChangedFilter += SelectPredefined;
		filters.onDone += () => GetComponentInParent<GUIMarkers>().SendMessage("OnFlitersClicked");	// the panel's done closes it, as the tracker's filters button does
		filters.AddFilter(tagsFilter);
		tagsFilter.SetCaptionKey("Tags");
		tagsFilter.onSelectedChanged += () =>
		{
			// The panel reports its whole selection each time. ToggleTag returns early for tags
			// already in the wanted state, so only the tags that changed raise the change event,
			// once each.
			var on = tagsFilter.SelectedItems().ConvertAll(t => t.nameStr);
			foreach (var t in tagsFilter.GetItems())
				ToggleTag(t.nameStr, on.Contains(t.nameStr));
		};
		// Loads the project's tags into the panel at start, and drops selected tags that no longer
		// exist.
		HandleTagsChanged();
	}

	public List<Project.Sheet> SelectedSheets
	{
		// Returns a copy, so callers cannot change the filter's own list.
		get { return new List<Project.Sheet>(selectedSheets); }
	}

	public bool IsActive
	{
		get { return HasChanges(); }
	}

	/// <summary>Whether any condition is set (other than all issues, any sheet, any tag).</summary>
	public bool HasChanges()
	{
		return (selected != null && selected.filterType != PredefinedFilter.All) || selectedSheets.Count > 0 || selectedTags.Count > 0;
	}

	public bool MatchFilter(MarkerElement2 item)
	{
		var marker = item.markerComponent.data;
		// The conditions combine with AND: first the predefined test, then the sheet, then every
		// selected tag. Example: with tags a and b selected, an issue tagged only a fails.
		if (selected != null && !selected.func(marker))
			return false;
		// Once sheets are chosen, an issue with no sheet never passes; sheets are matched by UUID.
		if (selectedSheets.Count > 0 && (marker.sheet == null || !selectedSheets.Exists(s => s.UUID == marker.sheet.UUID)))
			return false;
		return selectedTags.Count == 0 || selectedTags.All(t => marker.notNullTags().Contains(t));
	}

	public void SelectPredefined(PredefinedFilter filter)
	{
		if (blocked) return;
		selected = predefined.Find(f => f.filterType == filter);
		OnFilterValueChanged();
	}

	public void ToggleTag(string tag, bool on)
	{
		// Nothing changes, and no event fires, when the panel is blocked or when the tag is
		// already on or off as asked.
		if (blocked || selectedTags.Contains(tag) == on) return;
		if (on) selectedTags.Add(tag);
		else selectedTags.Remove(tag);
		OnFilterValueChanged();
	}

	/// <summary>Shows only the issues made on this sheet.</summary>
	public void SetSheetFilter(Project.Sheet sheet)
	{
		// Replaces any earlier sheets with this one and always raises both events, even if this
		// sheet was already the only one.
		selectedSheets.Clear();
		selectedSheets.Add(sheet);
		sheetsChanged();
	}

	public void ResetSheetFilter()
	{
		if (selectedSheets.Count == 0) return;
		selectedSheets.Clear();
		sheetsChanged();
	}

	void sheetsChanged()
	{
		// The sheet listeners get their copy first; then the list filters again.
		OnSelectedSheetsChanged(SelectedSheets);
		OnFilterValueChanged();
	}

	public void ResetAll()
	{
		// Clears all three conditions and raises both events once through sheetsChanged, even when
		// nothing was set.
		selected = null;
		selectedTags.Clear();
		selectedSheets.Clear();
		sheetsChanged();
	}

	/// <summary>The project's sheets changed: the sheet filter is applied again (and its panel told).</summary>
	public void HangeSheetsChanged()
	{
		if (selectedSheets.Count > 0)
			sheetsChanged();
	}

	/// <summary>The team changed: the people filters (assigned, reported, watched) may now match other issues.</summary>
	public void HangeTeamChanged()
	{
		// All and Overdue do not depend on who the user is, so only the people filters make the
		// list filter again.
		if (selected != null && selected.filterType != PredefinedFilter.All && selected.filterType != PredefinedFilter.Overdue)
			OnFilterValueChanged();
	}

	/// <summary>The project's tags changed: tags that are gone leave the filter, the panel lists those there are.</summary>
	public void HandleTagsChanged()
	{
		List<string> tags = null;
		vim.Marker.api.GetTags(ref tags);
		// RemoveAll returns how many tags it dropped; the list filters again only when a selected
		// tag is gone.
		if (selectedTags.RemoveAll(t => !tags.Contains(t)) > 0)
			OnFilterValueChanged();
		tagsFilter.Refresh(tags.ConvertAll<IGotName>(t => new StringWrapper(t)));
	}

	/// <summary>The filter's conditions in words (for reports).</summary>
	public string GetFiltersString()
	{
		// The result is empty when no condition is set. Example: with Overdue, sheets A and B, and
		// tag x, it reads as the localized Overdue caption; Sheets: A, B; Tags: x.
		var parts = new List<string>();
		if (selected != null && selected.filterType != PredefinedFilter.All)
			parts.Add(Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Localize(selected.name));
		if (selectedSheets.Count > 0)
			parts.Add("Sheets: " + string.Join(", ", selectedSheets.ConvertAll(s => s.Name).ToArray()));
		if (selectedTags.Count > 0)
			parts.Add("Tags: " + string.Join(", ", selectedTags.ToArray()));
		return string.Join("; ", parts.ToArray());
	}

	/// <summary>Blocks the panel (the list picks issues for export or deletion) or frees it.</summary>
	public void ToggleBlock(bool block)
	{
		blocked = block;
		GetComponent<iGUI.iGUIElement>().setEnabled(!block);
	}
}
