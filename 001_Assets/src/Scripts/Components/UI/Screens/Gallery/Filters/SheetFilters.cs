/*
 * Builds a panel of sheet filters from the loaded project's sheet groups and uses the chosen
 * values to decide which gallery sheets MatchFilter accepts. Each usable group becomes a category
 * row followed by its value rows, sorted by name. BuildFilters runs on every sheet update and
 * brings the categories, values and selected-values dictionaries up to date, giving each row a
 * running Order. filteredElements, keyed by Order, holds the rows currently listed, and the search
 * box and category clicks add rows to it or remove them. Refresh lays those rows out and paints
 * only the ones near the scroll window.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using UnityEngine;
using vib;

namespace ui.screens.gallery.mvc
{
	[RequireComponent (typeof (iGUIScrollViewExtented))]
	public sealed class SheetFilters : GalleryFilters
	{
		#region Constants

		/// <summary>
		/// Update compares the scroll offset at most once per this many seconds, so a fling doesn't
		/// trigger a Refresh every frame.
		/// </summary>
		private const float checkInterval = 0.1f;
		/// <summary>
		/// Margin above and below the visible window inside which rows are still painted, so rows
		/// just off screen are already drawn when scrolling starts.
		/// </summary>
		private const float gapY = 256f;

		#endregion

		#region Filter Element Comparer

		/// <summary>
		/// Sets the order of the categories SortedDictionary, so categories are enumerated
		/// alphabetically by string.CompareTo.
		/// </summary>
		private class FilterElementComparer : IComparer<string>
		{
			public int Compare(string x, string y)
			{
				return x.CompareTo(y);
			}
		}

		#endregion

		#region Public Properties

		public override bool AreFiltersPresent
		{
			get
			{
				return categories.Count > 0;
			}
		}

		/// <summary>
		/// False when nothing is selected or there are no categories; one selected value in any
		/// category makes it true.
		/// </summary>
		public override bool IsActive
		{
			get
			{
				bool state = false;
				foreach (var item in category2SelectedValues.Values)
				{
					state |= item.Count > 0;
				}

				return state;
			}
		}

		public override string NoMatchesFoundMessage { get { return UserText.NoMatchesFoundForSheets; }}

		#endregion

		#region Widgets

		[SerializeField]
		private ui.common.Area minimizeButton;
		[SerializeField]
		private ui.common.Animatable panel;
		[SerializeField]
		private CategoryOfFilterView categoryOfFilterViewPrefab;
		[SerializeField]
		private ValueOfFilterView valueOfFilterViewPrefab;
		[SerializeField]
		private SimpleFilterViewImpl searchView;

		#endregion

		#region Private Fields

		/// <summary>
		/// Row views are positioned inside this scroll view, and Refresh sets its areaHeight to the
		/// total height of the listed rows.
		/// </summary>
		private iGUIScrollViewExtented Holder;

		// The dictionary contains all categories name, count of the values(unique project names) in any category is more than a one.
		private IDictionary<string, CategoryOfFilterModel> categories = new SortedDictionary<string, CategoryOfFilterModel>(new FilterElementComparer());
		// all possible values of a category
		private IDictionary<string, List<ValueOfFilterModel>> category2Values = new Dictionary<string, List<ValueOfFilterModel>>();
		// selected values
		private IDictionary<string, List<ValueOfFilterModel>> category2SelectedValues = new Dictionary<string, List<ValueOfFilterModel>>();
		// all filter model elements
		private IDictionary<string, FilterElementModel> allElements = new SortedList<string, FilterElementModel>();
		// filtered elmeents
		private IDictionary<int, FilterElementModel> filteredElements = new SortedList<int, FilterElementModel>();

		#endregion

		#region Pirvate MonoBehaviour Implementation

		/// <summary>
		/// Both row prefabs get CreatePool(10) before any row model is built in Start or
		/// BuildFilters.
		/// </summary>
		protected override void Awake()
		{
			base.Awake();

			Holder = GetComponent<iGUIScrollViewExtented>();
			Holder.NoElementsMessage = UserText.NoMatchesFound;
				
			categoryOfFilterViewPrefab.CreatePool(10);
			valueOfFilterViewPrefab.CreatePool(10);
		}

		protected override void Start()
		{
			base.Start();

			// When the panel returns to its original state every row view is released; any other
			// state repaints the rows in filteredElements.
			panel.OriginalStateChanged += (state) =>
			{
				if (state)
					Release();
				else
					Refresh();
			};

			// Opening a different project drops all models, so categories and selections from the
			// previous project are not kept.
			ProjectOpener.Instance.LoadedProjectChanged += (project) => { Clear(); };
			RevisionControl.OnSheetsUpdated += BuildFilters;

			// The minimize button stays passive until at least one usable category exists.
			minimizeButton.Passive = !AreFiltersPresent;

			// Text in searchView drives the search filter, and each change re-evaluates every row
			// in OnSearchChanged.
			search.ConnectRequest(new GalleryFiltersSearchRequest(searchView, 0));
			search.OnFilterChanged += OnSearchChanged;
		}

		/// <summary>
		/// Scroll offset at the last refresh triggered by Update; a move of less than 2 units since
		/// then doesn't count.
		/// </summary>
		private float previousScrollPosition = -1;

		private FilterImpl<FilterElementModel> search = new FilterImpl<FilterElementModel>();

		/// <summary>
		/// Existing category and value models are reused when they are rebuilt, so selections and
		/// expand state survive a sheet update. Only groups that are gone from the project are
		/// dropped completely.
		/// </summary>
		private void BuildFilters()
		{
			vib.Project project = ProjectOpener.Instance.LoadedProject;
			if (project == null)
				return;

			// remove non-existing categories
			var propertiesLists = project.Prj4_GetSheetGroups();
			if (propertiesLists == null)
				return;

			// Names are collected first because categories can't be changed while it is being
			// enumerated.
			var toRemove = new HashSet<string>();
			foreach (var item in categories)
			{
				if (propertiesLists.ContainsKey(item.Key))
					continue;

				// found category that we don't have in project, remove it and its values
				toRemove.Add(item.Key);
			}
			foreach (var item in toRemove)
			{
				var category = categories [item];
				RemoveElement(category);
				var values = category2Values [item];
				foreach (var v in values)
					RemoveElement(v);

				categories.Remove(item);
				category2Values.Remove(item);
				category2SelectedValues.Remove(item);
			}

			// Both row sets are emptied so AddElement registers every row again under its new
			// Order; otherwise old Order keys would clash with the new ones.
			allElements.Clear();
			filteredElements.Clear();
			Holder.areaHeight = 0;

			// One counter runs across all categories: category A with values x and y takes 0, 1
			// and 2, and the next category starts at 3.
			var order = 0;
			foreach (var i in propertiesLists)
				UpdateCategory(i.Key, i.Value, ref order);
			
			minimizeButton.Passive = !AreFiltersPresent;
			// A hidden panel isn't laid out here; the next panel state change or Update does it.
			if (Holder.IsVisible())
				Refresh();
		}

		/// <summary>
		/// The row is taken out of filteredElements only when the slot at its Order still holds
		/// this model, so another row that has taken that Order stays listed.
		/// </summary>
		private void HideElement(FilterElementModel model)
		{
			model.Release();

			FilterElementModel existModel;
			if (filteredElements.TryGetValue(model.Order, out existModel) && existModel == model)
				filteredElements.Remove(model.Order);
		}

		private void RemoveElement(FilterElementModel model)
		{
			HideElement(model);
			allElements.Remove(ElementKey(model));
		}

		/// <summary>
		/// Value keys include the category, so "L1|Level" and "L1|Zone" stay separate entries;
		/// categories are keyed by their bare name.
		/// </summary>
		private static string ElementKey(FilterElementModel model)
		{
			var value = model as ValueOfFilterModel;
			return value != null ? value.Name + "|" + value.Category.Name : model.Name;
		}

		/// <summary>
		/// Rows that fail the current search text are not listed.
		/// </summary>
		private void ShowElement(FilterElementModel model)
		{
			var modelOK = search.PassFilter(model);
			if (!modelOK)
				return;
			
			QuickShowElement(model);
		}

		/// <summary>
		/// Skips the search test. If a different model already holds this Order, that model's view
		/// is released and it is replaced, and the clash is logged.
		/// </summary>
		private void QuickShowElement(FilterElementModel model)
		{
			FilterElementModel existModel;
			if (filteredElements.TryGetValue(model.Order, out existModel))
			{
				if (existModel != model)
				{
					Debug.LogError("show element: " + model.Order + " - " + model.Name + ", exist: " + existModel.Name);
					existModel.Release();
					filteredElements[model.Order] = model;
				}
			}
			else
				filteredElements.Add(model.Order, model);
		}

		/// <summary>
		/// allElements keeps the first model stored under a key, but the row is offered for display
		/// again on every call.
		/// </summary>
		private void AddElement(FilterElementModel model)
		{
			if (!allElements.ContainsKey(ElementKey(model)))
				allElements.Add(ElementKey(model), model);

			ShowElement(model);
		}

		private void UpdateCategory(string name, HashSet<string> items, ref int order)
		{
			CategoryOfFilterModel categoryModel;
			List<ValueOfFilterModel> values;
			// The "Name" group and groups with zero or one distinct value can't narrow the
			// gallery, so an existing category with that name is taken down. Its selected values
			// go through ProcessValueAction before its entries are removed.
			if (name == "Name" || items.Count <= 1)
			{
				// removed since this is not a category that we can use for filtering
				if (categories.TryGetValue(name, out categoryModel))
				{
					RemoveElement(categoryModel);
					if (category2Values.TryGetValue(name, out values))
					{
						foreach (var item in values)
						{
							RemoveElement(item);
							if (item.Selected)
								ProcessValueAction(name, item);
						}

						categories.Remove(name);
						category2Values.Remove(name);
						category2SelectedValues.Remove(name);
					}
				}
				return;
			}

			// A new category model gets callbacks for expand clicks and for clearing its
			// selections.
			if (!categories.TryGetValue(name, out categoryModel))
			{
				categoryModel = new CategoryOfFilterModel(name, Holder, categoryOfFilterViewPrefab);
				categoryModel.clickCallback += () => { ProcessCategoryAction(categoryModel); };
				categoryModel.clearCallback += () => { ClearFilters(categoryModel); };

				categories.Add(name, categoryModel);
			}
			// Order is reassigned on every build, including for models that already existed.
			categoryModel.Order = order++;
			AddElement(categoryModel);


			// Holds the names that already have models; only names outside this set get new models
			// below.
			var existItems = new HashSet<string>();
			if (category2Values.TryGetValue(name, out values))
			{
				var toRemove = new HashSet<ValueOfFilterModel>();
				foreach (var item in values)
					if (!items.Contains(item.Name))
						toRemove.Add(item);
					else
						existItems.Add(item.Name);

				foreach (var item in toRemove)
				{
					values.Remove(item);
					RemoveElement(item);
					if (item.Selected)
						ProcessValueAction(name, item, EventModifiers.Control);
				}
			}
			else
			{
				values = new List<ValueOfFilterModel>(items.Count);
				category2Values.Add(name, values);
			}

			foreach (var item in items)
			{
				if (existItems.Contains(item))
					continue;

				var value = new ValueOfFilterModel(item, categoryModel, Holder, valueOfFilterViewPrefab);
				// The click's key modifiers are passed on, so Shift or Control extends the
				// selection.
				value.clickCallback += (modifiers) => { ProcessValueAction(name, value, modifiers); };

				values.Add(value);
			}
			// Example: values "B" and "A" after category order 5 get Order 6 for "A" and 7 for
			// "B".
			values.Sort((x,y) => { return x.Name.CompareTo(y.Name); });
			foreach (var item in values)
			{
				item.Order = order++;
				AddElement(item);
			}
		}

		/// <summary>
		/// Only this category's selections are cleared. A warning is logged when the category has
		/// no selected-values entry, which is the case until one of its values is first clicked.
		/// </summary>
		private void ClearFilters(CategoryOfFilterModel categoryModel)
		{
			List<ValueOfFilterModel> values;
			if (category2SelectedValues.TryGetValue(categoryModel.Name, out values))
			{
				values.ForEach(v => { v.Selected = false; });
				values.Clear();
				categoryModel.NumberOfSelectedValues = 0;

				Refresh();
				FireOnFilterValueChanged();
			}
			else
				Debug.LogWarning("Can't get values for: " + categoryModel.Name);
		}

		/// <summary>
		/// Keys stay in place with empty lists. Counts are reset through each selected value's
		/// Category, so categories with empty lists are left as they are.
		/// </summary>
		public void ClearAllFilters()
		{
			foreach (var key in category2SelectedValues.Keys)
			{
				var values = category2SelectedValues [key];
				values.ForEach(v => { v.Selected = false; v.Category.NumberOfSelectedValues = 0; });
				values.Clear();
			}

			Refresh();
			FireOnFilterValueChanged();
		}

		/// <summary>
		/// Only the views are released; models and dictionaries stay, so a later Refresh can paint
		/// again.
		/// </summary>
		public void Release()
		{
			foreach (var item in categories)
				item.Value.Release();

			foreach (var ci in category2Values)
				foreach (var item in ci.Value)
					item.Release();
		}

		/// <summary>
		/// Unlike Release, this drops every model and resets the scroll position and content
		/// height.
		/// </summary>
		private void Clear()
		{
			Release();
				
			categories.Clear();
			category2Values.Clear();
			category2SelectedValues.Clear();
			allElements.Clear();
			filteredElements.Clear();

			minimizeButton.Passive = !AreFiltersPresent;
			Holder.scrollPosition.y = 0;
			Holder.areaHeight = 0;
			Holder.refreshRect();
		}

		private float currentTime;
		/// <summary>
		/// Runs only while the list is visible and not empty. Every checkInterval it repaints if
		/// the scroll position has moved.
		/// </summary>
		private void Update()
		{
			if (!Holder.IsVisible() || !AreFiltersPresent)
				return;

			currentTime -= Time.deltaTime;
			if (currentTime <= 0)
			{
				currentTime = checkInterval;

				if(Math.Abs(previousScrollPosition - Holder.scrollPosition.y) < 2)
					return;
	
				previousScrollPosition = Holder.scrollPosition.y;

				Refresh();
			}
		}

		/// <summary>
		/// Rows are walked in Order, 48 units each. Example: scroll 1000 and view height 500 give a
		/// window of 744 to 1756. Row 20 spans 960 to 1008 and is painted; row 5 ends at 288, below
		/// 744, so its view is released. A category draws a top line only when a value row came
		/// before it, and areaHeight ends as 48 times the number of listed rows.
		/// </summary>
		private void Refresh()
		{
			var topPosition = Holder.scrollPosition.y - gapY;
			var bottomPosition = Holder.scrollPosition.y + Holder.rect.height + gapY;

			float pos = 0;
			bool flag = false;
			foreach (var item in filteredElements)
			{
				float prevPos = pos;
				pos += 48f;

				var category = item.Value as CategoryOfFilterModel;
				if (pos < topPosition || prevPos > bottomPosition)
				{
					item.Value.Release();
					continue;
				}


				if (category != null)
				{
					category.DrawTopLine = flag;
					flag = false;
				}
				else
					flag = true;

				item.Value.Repaint(prevPos);
			}

			Holder.areaHeight = pos;
			Holder.refreshRect();
		}

		/// <summary>
		/// When search text is present, the text is cleared, every category is collapsed and all
		/// value rows are hidden, so only this category can open. Then this category's values are
		/// shown or hidden according to its Expanded state.
		/// </summary>
		private void ProcessCategoryAction(CategoryOfFilterModel category)
		{
			List<ValueOfFilterModel> values;
			if (!category2Values.TryGetValue(category.Name, out values))
			{
				Debug.LogWarning("Can't get values for: " + category.Name);
				Refresh();
				return;
			}

			if (!string.IsNullOrEmpty(searchView.TextField.Title))
			{
				searchView.TextField.Title = string.Empty;
				foreach (var item in categories)
				{
					item.Value.Expanded = false;
					foreach (var value in category2Values [item.Key])
						HideElement(value);
				}

				category.ExpandedByUser = true;
				if (category.Expanded)
					Holder.scrollToVertical(category.View.Y, 0.3f);
			}

			foreach (var item in values)
			{
				if (!category.Expanded)
					HideElement(item);
				else
					ShowElement(item);
			}

			Refresh();
		}

		/// <summary>
		/// Without Shift or Control the clicked value becomes the only selection. From [A, B],
		/// clicking A keeps A selected and leaves [A]; from [A], clicking A unselects it and leaves
		/// []. With either modifier the value is toggled alone. The category count is updated and
		/// listeners are notified.
		/// </summary>
		private void ProcessValueAction(
			string category, 
			ValueOfFilterModel value,
			EventModifiers modifiers = EventModifiers.None)
		{
			List<ValueOfFilterModel> values;
			if (!category2SelectedValues.TryGetValue(category, out values))
			{
				values = new List<ValueOfFilterModel>();
				category2SelectedValues.Add(category, values);
			}

			// shift or ctrl key
			var shiftPressed = modifiers.Has(EventModifiers.Shift) || modifiers.Has(EventModifiers.Control);
			value.Selected = (!shiftPressed && values.Count > 1) ? true : !value.Selected;

			if (!shiftPressed)
			{
				Action<ValueOfFilterModel> action = m => 
				{
					if (m != null && m != value)
						m.Selected = false; 
				};

				values.ForEach(action);

				values.Clear();
			}

			if (value.Selected)
				values.Add(value);
			else
				values.Remove(value);

			CategoryOfFilterModel categoryModel;
			if (!categories.TryGetValue(category, out categoryModel))
				Debug.LogWarning("Can't get category: " + category);
			else
				categoryModel.NumberOfSelectedValues = values.Count; 

			Refresh();
			FireOnFilterValueChanged();
		}
			
		#endregion

		/// <summary>
		/// Sheets without descriptions pass. Categories the sheet lacks, or with nothing selected,
		/// are skipped. Within a category any selected value matching case-insensitively is enough,
		/// and every category must match: with Level {L1, L2} selected, a sheet whose Level is "l2"
		/// passes.
		/// </summary>
		public override bool MatchFilter(GalleryElementModel element)
		{
			var sm = element as SheetModel;
			if (sm == null)
				return false;

			var sheet = sm.Document as vib.Project.Sheet;
			var descriptions = sheet.GetDescriptions();
			if (descriptions == null)
				return true;

			foreach (var item in category2SelectedValues)
			{
				string sheetProperty = string.Empty;
				if (!descriptions.TryGetValue(item.Key, out sheetProperty))
					continue;

				var selectedValues = item.Value;
				if (selectedValues.Count < 1)
					continue;

				if (!selectedValues.Exists(v => v.Name.Equals(sheetProperty, StringComparison.OrdinalIgnoreCase)))
					return false;
			}

			return true;
		}


		/// <summary>
		/// Each row is hidden when it fails the search, unless it is a category kept open by a
		/// matching value. With empty search text, value rows follow their category's
		/// ExpandedByUser flag. Otherwise a matching value opens its category and lists both rows.
		/// </summary>
		private void OnSearchChanged()
		{
			foreach (var item in allElements)
			{
				var filterElementModel = item.Value;
				var valueOfFilterModel = filterElementModel as ValueOfFilterModel;
				var categoryOfFilterModel = filterElementModel as CategoryOfFilterModel;

				var visible = search.PassFilter(filterElementModel);	
				visible |= categoryOfFilterModel != null && categoryOfFilterModel.ExpandedByValue;
				
				if (!visible)
				{
					HideElement(filterElementModel);
					continue;
				}

				if (categoryOfFilterModel != null)
				{
					if (!string.IsNullOrEmpty(searchView.TextField.Value))
						categoryOfFilterModel.ExpandedByValue = false;
				}
				else
					if (valueOfFilterModel != null)
				{
					// QuickShowElement is used because empty text needs no search test.
					if (string.IsNullOrEmpty(searchView.TextField.Value))
					{
						if (valueOfFilterModel.Category.ExpandedByUser)
							QuickShowElement(valueOfFilterModel);
						else
							HideElement(valueOfFilterModel);
						continue;
					}
						
					var categ = valueOfFilterModel.Category;
					categ.ExpandedByValue = true;
					QuickShowElement(categ);
				}

				QuickShowElement(filterElementModel);
			}

			Refresh();
		}
	}
}
