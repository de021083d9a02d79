/*
 * Builds filter categories from the loaded project's sheet groups. They are rebuilt whenever the
 * project's documents are added, removed or changed, and when the panel is shown; their rows are
 * laid out by hand in one scroll view. MatchFilter tests a node against every category with a
 * value on. OnFilterValueChanged tells listeners whenever the set of values in force may have
 * changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The documents gallery's filters panel: one category per sheet description key (with more than one value), one
/// toggle per value; a node passes when, in every category with values on, its description has one of them or has not
/// that key (as SheetFilters.MatchFilter passes over it). Its rows:
/// each category's, and under an expanded one its values', one under another in its scroll view.
/// </summary>
public class SheetFilters2 : MonoBehaviour, FilterRequest<DocumentNode>
{
	[SerializeField]
	private GameObject container;

	[SerializeField]
	private ScrollRect scrollView;

	[SerializeField]
	private SheetFilterCategoryView categoryPrefab;

	[SerializeField]
	private SheetFilterItemView itemPrefab;

	private const float rowHeight = 48f;

	private readonly List<SheetFilterCategoryModel> categories = new List<SheetFilterCategoryModel>();

	public event Action OnFilterValueChanged = () => { };

	public int OrderID { get; set; }

	public bool IsActive
	{
		get { return AnyFilterSelected(); }
	}

	public bool Visible
	{
		get { return container.activeSelf; }
		set
		{
			// Showing the panel rebuilds the categories, because rebuilds that happen while it is
			// hidden skip the layout.
			container.SetActive(value);
			if (value)
				BuildFilters();
		}
	}

	private void Awake()
	{
		var revisionControl = aux.Singleton<RevisionControl>.Instance;
		revisionControl.Prj4_AddedDocuments += docs => BuildFilters();
		revisionControl.Prj4_RemovedDocuments += docs => BuildFilters();
		revisionControl.Prj4_ChangedDocuments += changes => BuildFilters();
	}

	public bool AnyFilterSelected()
	{
		return categories.Exists(IsOn);
	}

	public void Reset()
	{
		bool wasOn = AnyFilterSelected();
		foreach (var category in categories)
		{
			category.Clear();
			category.ViewRefresh();
		}
		// Raised only when a value was on, so clearing an idle panel does not signal a change.
		if (wasOn)
			OnFilterValueChanged();
	}

	public bool MatchFilter(DocumentNode node)
	{
		foreach (var category in categories)
		{
			// Categories with nothing on are skipped, so with no value on every node passes.
			// Values combine with "or" inside a category, and categories combine with "and".
			if (IsOn(category) && !category.matchFilter(node))
				return false;
		}
		return true;
	}

	private static bool IsOn(SheetFilterCategoryModel category)
	{
		return category.items.Exists(i => i.state);
	}

	/// <summary>Brings the categories and their values up to the loaded project's sheets.</summary>
	private void BuildFilters()
	{
		var project = aux.Singleton<ProjectOpener>.Instance.LoadedProject;
		var groups = project == null ? null : project.Prj4_GetSheetGroups();
		// Without a project or groups, the categories are left as they are.
		if (groups == null)
			return;

		bool changed = false;
		// Walks backwards so RemoveAt skips no entry. A category is dropped when its key is gone
		// or no longer qualifies, and dropping one that had values on changes what passes.
		for (int i = categories.Count - 1; i >= 0; i--)
		{
			var category = categories[i];
			if (groups.ContainsKey(category.name) && IsCategory(category.name, groups[category.name]))
				continue;
			changed |= IsOn(category);
			category.ReleaseItems();
			category.Release();
			categories.RemoveAt(i);
		}

		foreach (var group in groups)
		{
			if (!IsCategory(group.Key, group.Value))
				continue;
			// An existing category is refreshed in place, and a new key gets a new one. Values are
			// sorted ordinally so their order does not depend on the group's, and each refresh's
			// result joins changed.
			var category = categories.Find(c => c.name == group.Key) ?? AddCategory(group.Key);
			var values = new List<string>(group.Value);
			values.Sort(string.CompareOrdinal);
			changed |= category.Refresh(values);
		}

		if (Visible)
			Repaint();
		// Only one event is raised after all updates, however many categories changed.
		if (changed)
			OnFilterValueChanged();
	}

	/// <summary>Lays out the categories' rows one under another, an expanded one's values under it.</summary>
	private void Repaint()
	{
		float y = 0;
		bool afterValues = false;
		foreach (var category in categories)
		{
			// A category that comes right after an expanded category's value rows draws a top
			// border.
			category.DrawTopBorder = afterValues;
			category.Repaint(categoryPrefab, scrollView.content, y);
			// Every row is rowHeight tall. For example, a first category expanded with 3 values,
			// followed by a second category, puts rows at 0, 48, 96 and 144, the second category
			// at 192, and gives a content height of 240.
			y += rowHeight;
			foreach (var item in category.items)
			{
				if (!category.Expanded)
				{
					// Value rows of collapsed categories are released, so none stay laid out.
					item.Release();
					continue;
				}
				item.Repaint(itemPrefab, scrollView.content, y);
				y += rowHeight;
			}
			afterValues = category.Expanded;
		}
		scrollView.content.sizeDelta = new Vector2(scrollView.content.sizeDelta.x, y);
	}

	private static bool IsCategory(string key, ICollection<string> values)
	{
		// The Name key is never a category, nor is a key with only one value across the sheets.
		return key != "Name" && values.Count > 1;
	}

	private SheetFilterCategoryModel AddCategory(string key)
	{
		var category = new SheetFilterCategoryModel(key);
		category.matchFilter = node =>
		{
			string value;
			var description = node.description;
			// A node with no description fails an active category, and a node without this key
			// passes. Values compare ignoring case, so a value "a" matches a toggle "A".
			return description != null && (!description.TryGetValue(key, out value)
				|| category.items.Exists(i => i.state && string.Equals(i.name, value, StringComparison.OrdinalIgnoreCase)));
		};
		category.OnChange += () => OnFilterValueChanged();
		category.OnClear += () =>
		{
			category.Clear();
			category.ViewRefresh();
		};
		category.OnExpandCollapse += () =>
		{
			// The new state is the opposite of the shown one, and Repaint follows because the rows
			// below shift.
			category.ExpandedByUser = !category.Expanded;
			category.ViewRefresh();
			Repaint();
		};
		categories.Add(category);
		// Re-sorted on each add, so the categories stay in ordinal name order however the groups
		// arrive.
		categories.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
		return category;
	}
}
