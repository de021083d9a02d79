/*
 * Lays out a scrollable grid of gallery models inside an iGUIScrollViewExtented. Every registered
 * model lives in allElements, the ids that pass the current Filter in filteredElements, and the
 * sorted passing models in elementsToDraw. Adding, hiding, filtering or re-sorting edits these
 * collections and then requests a refresh; elementsToDraw is refilled lazily whenever it is empty.
 * While the view is visible, Update samples the scroll offset every 0.1 s, runs queued refreshes
 * after a 0.1 s delay and can rebuild on a timer. A refresh computes column gaps for the current
 * width, repaints models inside the viewport and releases the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using aux;
using iGUI;

namespace ui.screens.gallery.mvc
{

	/// <summary>
	/// RequireComponent guarantees the scroll view that Awake caches, so scrollView is set before
	/// Start or Update run.
	/// </summary>
	[RequireComponent(typeof(iGUIScrollViewExtented))]
	public class GalleryScrollView : MonoBehaviour
	{
		/// <summary>
		/// Period in seconds of the scroll-offset check; it is also the delay before a queued
		/// refresh runs.
		/// </summary>
		private const float checkScrollInterval = 0.1f;
		/// <summary>
		/// Grid geometry in pixels: each cell is 241 by 224, with at least 12 between columns and
		/// rows. CalculateSpaces, ArrangeElements, yOfRow and CenterTheElement all rely on these
		/// same values.
		/// </summary>
		private const int minHorizontalSpace = 12;
		private const int minVerticalSpace = 12;
		private const int itemWidth = 241;
		private const int itemHeight = 224;

		#region Events
		/// <summary>
		/// Handlers attach straight to filteredElements, so they fire whenever the number of
		/// passing ids changes, for example through ShowElement or HideElement.
		/// </summary>
		public event Action<int> OnNumberOfFilterPassedElementsChanged
		{
			add {
				filteredElements.OnCountWasChanged += value;
			}
			remove {
				filteredElements.OnCountWasChanged -= value;
			}
		}
		public event Action<GalleryElementModel> OnElementWasAdded;
		public event Action<GalleryElementModel> OnElementWasChanged;
		/// <summary>
		/// Raised before RemoveElement checks whether the id is registered.
		/// </summary>
		public event Action<GalleryElementModel> OnElementWillRemoved;

		public event Action<GalleryElementModel> OnFocusedItemWasChanged;
		public event Action<GalleryElementModel> OnFocusedItemWillShow;
		public event Action<GalleryElementModel> OnFocusedItemWillHide;
		public event Action<SortingTypeEnum> SortingTypeChanged;
		public event Action RebuildItems;
		public event Action CancelBuilding;
		#endregion

		#region string properties
		[NonSerialized]
		string _emptyGalleryMessage;
		public string EmptyGalleryMessage
		{
			get { return (_emptyGalleryMessage); }
			set
			{
				// Pushes the resolved text to the scroll view right away, so an active filter's
				// own message still wins.
				if (_emptyGalleryMessage == value) { return; }
				_emptyGalleryMessage = value;
				scrollView.NoElementsMessage = NoElementsMessage;
			}
		}
		/// <summary>
		/// An active Filter's no-match text takes priority over EmptyGalleryMessage.
		/// </summary>
		string NoElementsMessage
		{
			get
			{
				if ((Filter != null) && (Filter.IsActive))
				{
					return (Filter.NoMatchesFoundMessage);
				}
				return (EmptyGalleryMessage);
			}
		}
		#endregion

		#region Visibiliti
		public bool IsVisible
		{
			get { return (iGUIHelper.IsVisible(scrollView)); }
		}
		#endregion

		[NonSerialized]
		iGUIScrollViewExtented scrollView;
		void Awake()
		{
			scrollView = GetComponent<iGUIScrollViewExtented>();
		}
    
		void Start()
		{
			// Shows the initial empty message and arms the periodic rebuild countdown.
			scrollView.NoElementsMessage = NoElementsMessage;
			ResetRebuildTiming();
		}
    
		#region Frame update

	
		/// <summary>
		/// When enabled, Update counts down rebuildInterval * rebuildIntervalMultiplyer seconds,
		/// 240 with the defaults, and then calls Rebuild.
		/// </summary>
		[SerializeField]
		bool rebuildOverTime;
		float rebuildIntervalMultiplyer = 2.0f;
		[SerializeField]
		float rebuildInterval = 120;
	
		float rebuildCurrentTime;
		float scrollCurrentTime;
		float refreshRequestCurrentTime;
		/// <summary>
		/// Starts at -1, so at offset 0 the first check sees a difference of only 1 and does not
		/// redraw.
		/// </summary>
		float previousScrollPosition = -1.0f;
		float refreshRequestInterval = checkScrollInterval;
		/// <summary>
		/// Set by QueueRefreshRequest and cleared by every Refresh(float), so a direct refresh also
		/// cancels a pending queued one.
		/// </summary>
		bool doesRefreshRequestExist;

		void Update()
		{
			// A hidden gallery does no scroll checks, queued refreshes or timed rebuilds, and its
			// countdowns pause.
			if (! IsVisible)
			{
				return;
			}
		
			if (AreFilteredElementsPresent)
			{
				CheckScrollPosition ();
			}

			CheckRefreshRequest ();
			if (rebuildOverTime)
			{
				RebuildOverTime ();
			}
		}

		#endregion
    
    
		#region Managing elements
		/// <summary>
		/// Every registered model keyed by Id, including those the filter hides.
		/// </summary>
		readonly IDictionary<string, GalleryElementModel> allElements = new Dictionary<string, GalleryElementModel>();
		NotifyingHashSet<string> filteredElements = new NotifyingHashSet<string>();
		/// <summary>
		/// Passing models in sort order. It is emptied whenever membership or order changes, and
		/// OrderBy refills it on the next Refresh, Index, PreviuosId or NextId.
		/// </summary>
		readonly IList<GalleryElementModel> elementsToDraw = new List<GalleryElementModel>();

		#region Accessors
		Filter<GalleryElementModel> _filter;
		public Filter<GalleryElementModel> Filter
		{
			get { return (_filter); }
			set
			{
				// Moves the OnFilterChanged subscription from the old filter to the new one.
				// Existing models are not re-filtered until the new filter raises its event.
				if (_filter == value) { return; }
				if (_filter != null)
				{
					_filter.OnFilterChanged -= OnFilterChanged;
				}

				_filter = value;
				if (_filter != null)
				{
					_filter.OnFilterChanged += OnFilterChanged;
				}
			}
		}
		public int NumberOfFilterPassedElements
		{
			get { return ((filteredElements == null) ? 0 : filteredElements.Count); }
		}
		public bool HasBeenPassedFilter(GalleryElementModel item)
		{
			if (item == null) { return (false); }
			return (filteredElements.Contains(item.Id));
		}
		bool DoesPassFilter(GalleryElementModel model)
		{
			if (model == null) { return (false); }
			// With no Filter, every non-null model passes.
			bool doesPass = ((Filter == null) ? true : Filter.PassFilter(model));
			return (doesPass);
		}
		/// <summary>
		/// Sends the model to ShowElement or to an immediate HideElement, and returns whether it
		/// passed.
		/// </summary>
		bool ApplyFilter(GalleryElementModel model)
		{
			if (model == null) { return (false); }

			bool doesPass = DoesPassFilter(model);
			if (!doesPass)
			{
				HideElement(model);
			}
			else
			{
				ShowElement(model);
			}
			return (doesPass);
		}
        
		void OnFilterChanged()
		{
			// The message is updated first because activating a filter swaps it; then every
			// registered model is filtered again.
			scrollView.NoElementsMessage = NoElementsMessage;
			foreach (var pair in allElements)
			{
				ApplyFilter(pair.Value);
			}
		}

		public int FilteredElementsCount { get { return filteredElements.Count; } }
		public bool AreFilteredElementsPresent { get { return FilteredElementsCount > 0; } }
		/// <summary>
		/// True when at least one registered model is filtered out.
		/// </summary>
		public bool WasFilterApplied { get { return FilteredElementsCount != allElements.Count; } }
		#endregion

		public void ForEach(Action<GalleryElementModel> action)
		{
			if (action == null) { return; }
			foreach (var pair in allElements)
			{
				action(pair.Value);
			}
		}

		public GalleryElementModel Find(string id)
		{
			if ((allElements.Count <= 0) || string.IsNullOrEmpty(id)) { return (null); }
        
			GalleryElementModel model = null;
			allElements.TryGetValue(id, out model);

			return (model);
		}

		/// <summary>
		/// Returns null instead of an empty list when the gallery is empty or match is null.
		/// </summary>
		public List<GalleryElementModel> FindAll(Predicate<GalleryElementModel> match)
		{
			if ((allElements.Count <= 0) || (match == null))
			{
				return (null);
			}
        
			List<GalleryElementModel> list = new List<GalleryElementModel>();
			foreach (var pair in allElements)
			{
				if (match(pair.Value))
				{
					list.Add(pair.Value);
				}
			}

			return (list);
		}

		/// <summary>
		/// Registers each Id once and sets Order to the count before insertion, so the first model
		/// gets 0. It then filters the model and raises OnElementWasAdded. Returns whether the
		/// model passed, or false for null or a duplicate Id.
		/// </summary>
		public bool AddItem2Gallery(GalleryElementModel model)
		{
			if (model == null) { return (false); }
			if (allElements.ContainsKey(model.Id))
			{
				Debug.Log("Registered trying to add model twice, id: " + model.Id + ", title: " + model.Title);
				return (false);
			}

			model.Order = allElements.Count;

			// Every data change is re-published as OnElementWasChanged; only a change that
			// includes Kind re-runs the filter and re-sorts the grid.
			model.OnDataWasChanged += (changes) =>
			{
				if (OnElementWasChanged != null)
				{
					OnElementWasChanged(model);
				}

				if (changes.Has(GalleryElementModel.ChangesEnum.Kind))
				{
					ApplyFilter(model);
					ReorderElements();
				};
			};

			// The model must be in allElements before filtering, because OrderBy fills
			// elementsToDraw only from allElements.
			allElements.Add(model.Id, model);
			bool doesPass = ApplyFilter(model);

			if (OnElementWasAdded != null)
			{
				OnElementWasAdded(model);
			}

			return (doesPass);
		}

		protected void Release()
		{
			foreach (var pair in allElements)
			{
				pair.Value.Release();
			}
		}

		/// <summary>
		/// Releases views, then drops focus, models, filter results, the draw list and the
		/// selection, leaving an empty gallery.
		/// </summary>
		public void Clear()
		{
			Debug.Log("----------------------------------\n clear GalleryScrollView for: " + scrollView.FullName());

			ClearView();

			FocusedItem = null;

			allElements.Clear();
			filteredElements.Clear();
			elementsToDraw.Clear();
			selectedItems.Clear();
		}

		/// <summary>
		/// Stops builders, releases every view and resets the offset and content height to 0, but
		/// keeps all models so a later refresh can redraw them.
		/// </summary>
		public void ClearView()
		{
			if (CancelBuilding != null)
			{
				CancelBuilding();
			}

			Release();

			scrollView.scrollPosition.y = 0;
			scrollView.areaHeight = 0;
		}

		/// <summary>
		/// Marks the model as passing and queues a refresh. It empties elementsToDraw so the next
		/// refresh re-sorts with this model included, and announces a focused model that will show.
		/// </summary>
		public void ShowElement(GalleryElementModel model)
		{
			if (! filteredElements.Contains(model.Id))
			{
				filteredElements.Add(model.Id);
			}

			Refresh(true);

			elementsToDraw.Clear();

			if (FocusedItem == model)
			{
				if (OnFocusedItemWillShow != null)
				{
					OnFocusedItemWillShow(model);
				}
			}
		}

		public void HideElement(GalleryElementModel model)
		{
			HideElement(model, true, null);
		}

		/// <summary>
		/// Removes the model from the filter result, draw list and selection, then drops its view.
		/// An on-screen model is released at once, or when model.View.Delete calls back if
		/// deosHideImmediately is false. An off-screen model is always released at once.
		/// </summary>
		public void HideElement(GalleryElementModel model, bool deosHideImmediately, Action<bool> finishAction)
		{
			// Reports false to finishAction only when there is no model or no view; it goes to the
			// ActionDisposer that scopes the whole body.
			Action action = () =>
			{
				if ((model == null) || (model.View == null))
				{
					if (finishAction != null)
					{
						finishAction(false);
					}
				}
			};

			using (var actionDisposer = new ActionDisposer(action))
			{
				if (model == null) { return; }

				var id = model.Id;
				if (filteredElements.Contains(id))
				{
					filteredElements.Remove(id);
					elementsToDraw.Remove(model);
				}

				UnSelectItem(model);

				if (FocusedItem == model)
				{
					if (OnFocusedItemWillHide != null)
					{
						OnFocusedItemWillHide(model);
					}
				}

				var isPresent = DoesPresentOnScreen(model);
				if (isPresent)
				{
					if (deosHideImmediately)
					{
						model.Release();
						Refresh(true);
					}
					else
					{
						// The release and queued refresh are chained onto the caller's callback,
						// so they run when View.Delete invokes it.
						finishAction += (state) =>
						{
							model.Release();
							Refresh(true);
						};
						model.View.Delete(finishAction);
					}
				}
				else
				{
					model.Release();
				}
			}
		}

		public bool RemoveElement(string id)
		{
			var model = Find(id);
			// An unknown id yields a null model, which returns false.
			return (RemoveElement(model, false, null));
		}

		public bool RemoveElement(GalleryElementModel model)
		{
			return (RemoveElement(model, false, null));
		}

		/// <summary>
		/// Returns false for null, an empty Id or an unregistered model. Otherwise it unregisters
		/// and hides the model; the short overloads pass false, so on-screen views go through
		/// Delete.
		/// </summary>
		public bool RemoveElement(GalleryElementModel model, bool deosHideImmediately, Action<bool> finishAction)
		{
			if ((model == null) || string.IsNullOrEmpty(model.Id)) { return (false); }

			if (OnElementWillRemoved != null)
			{
				OnElementWillRemoved(model);
			}

			if (! allElements.Remove(model.Id))
			{
				return (false);
			}
		
			HideElement(model, deosHideImmediately, finishAction);

			return (true);
		}

		/// <summary>
		/// Gives the position in the current draw order, or -1 when the id is empty or filtered
		/// out.
		/// </summary>
		public int Index(string id)
		{
			if (string.IsNullOrEmpty(id) || ! filteredElements.Contains(id))
			{
				return (-1);
			}

			Predicate<GalleryElementModel> match = (model) => { return (model.Id == id); };
			var index = Index(match);
			return (index);
		}

		public int Index(Predicate<GalleryElementModel> match)
		{
			if ((match == null) || (filteredElements.Count == 0))
			{
				return (-1);
			}
		
			if (elementsToDraw.Count == 0)
			{
				OrderBy(GetComparison(SortingType));
			}
		
			for (int i = 0; i < elementsToDraw.Count; i++)
			{
				if (match(elementsToDraw[i]))
				{
					return (i);
				}
			}

			return (-1);
		}

		/// <summary>
		/// Does not refill an emptied draw list, so it returns an empty string until a refresh or
		/// Index has rebuilt it.
		/// </summary>
		public string Id(int index)
		{
			var count = elementsToDraw.Count;
			return ((index < 0) || (index >= count)) ? string.Empty : elementsToDraw[index].Id;
		}

		/// <summary>
		/// Walks the draw order backwards to id, then returns the first earlier model that
		/// satisfies match. With order A, B, C, D, PreviuosId(C) is B, or A if match rejects B;
		/// PreviuosId(A) is empty.
		/// </summary>
		public string PreviuosId(string id, Predicate<GalleryElementModel> match = null)
		{
			if (string.IsNullOrEmpty(id) || ! filteredElements.Contains(id))
			{
				return (string.Empty);
			}
		
			if (elementsToDraw.Count == 0)
			{
				OrderBy(GetComparison(SortingType));
			}
		
			var doWeReachTheStart = false;
			for (int i = elementsToDraw.Count - 1; i >= 0; i--)
			{
				var model = elementsToDraw[i];
				if ((model.Id != id) && ! doWeReachTheStart)
				{
					continue;
				}

				if (! doWeReachTheStart)
				{
					doWeReachTheStart = true;
					continue;
				}
			
				if ((match != null) && ! match(model))
				{
					continue;
				}

				return (model.Id);
			}
		
			return (string.Empty);
		}

		/// <summary>
		/// Mirror of PreviuosId walking forwards: with A, B, C, D, NextId(C) is D and NextId(D) is
		/// empty.
		/// </summary>
		public string NextId(string id, Predicate<GalleryElementModel> match = null)
		{
			if (string.IsNullOrEmpty(id) || ! filteredElements.Contains(id))
			{
				return (string.Empty);
			}
		
			if (elementsToDraw.Count == 0)
			{
				OrderBy(GetComparison(SortingType));
			}
		
			var doWeReachTheStart = false;
			for (int i = 0; i < elementsToDraw.Count; i++)
			{
				var model = elementsToDraw[i];
				if ((model.Id != id) && ! doWeReachTheStart) { continue; }
				if (! doWeReachTheStart)
				{
					doWeReachTheStart = true;
					continue;
				}
				if ((match != null) && ! match(model))
				{
					continue;
				}

				return (model.Id);
			}
		
			return (string.Empty);
		}

		#endregion


		#region Focused & Selection
		GalleryElementModel _focusedItem;
		public GalleryElementModel FocusedItem
		{
			get { return (_focusedItem); }
			// Moves the highlight from the old model to the new one and raises
			// OnFocusedItemWasChanged, even when focus becomes null. Setting the same model does
			// nothing.
			set
			{
				if (_focusedItem == value) { return; }

				if (_focusedItem != null)
				{
					_focusedItem.Unhighlight();
				}

				_focusedItem = value;

				if (_focusedItem != null)
				{
					_focusedItem.Highlight();
				}

				if (OnFocusedItemWasChanged != null)
				{
					OnFocusedItemWasChanged(_focusedItem);
				}
			}
		}

		/// <summary>
		/// A filtered-out model still takes focus but is not scrolled to.
		/// </summary>
		public bool FocusElement(GalleryElementModel model)
		{
			FocusedItem = model;
			CenterTheElement(model);
			return (FocusedItem != null);
		}

		public bool FocusElement(string id)
		{
			var model = Find(id);
			return (FocusElement(model));
		}
		/// <summary>
		/// Ids of selected models, kept in step with each model's own selected state by SelectItem
		/// and UnSelectItem.
		/// </summary>
		NotifyingHashSet<string> selectedItems = new NotifyingHashSet<string>();
		public NotifyingHashSet<string> SelectedItems { get { return (selectedItems); } }

		public void SelectItem(GalleryElementModel item)
		{
			if ((item == null) || ! item.IsSelectable) { return; }

			item.Select();
			selectedItems.Add(item.Id);
		}

		public void UnSelectItem(GalleryElementModel item)
		{
			if ((item == null) || ! item.IsSelectable) { return; }

			item.Unselect();
			selectedItems.Remove(item.Id);
		}
		#endregion


		#region Sorting
		/// <summary>
		/// None has no comparer of its own and sorts by name.
		/// </summary>
		public enum SortingTypeEnum
		{
			None = -1,
			ByName = 0,
			ByDate = 1,
		}

		SortingTypeEnum _sortingType = SortingTypeEnum.ByDate;
		public SortingTypeEnum SortingType
		{
			get { return (_sortingType); }
			// Re-sorts at the current offset, re-centres the focused model, then raises
			// SortingTypeChanged.
			set
			{
				if (_sortingType == value) { return; }
				_sortingType = value;

				ReorderElements();
				CenterTheFocusedItem();

				if (SortingTypeChanged != null)
				{
					SortingTypeChanged(_sortingType);
				}
			}
		}

		private IComparer<GalleryElementModel> GetComparison(SortingTypeEnum sortingType)
		{
			switch (sortingType)
			{
			case SortingTypeEnum.ByName: return (NameComparer.Instance);
			case SortingTypeEnum.ByDate: return (DateComparer.Instance);
			}
			return (NameComparer.Instance);
		}

		public void ReorderElements()
		{
			ReorderElements(scrollView.scrollPosition.y);
		}

		public void ReorderElements(float scroll)
		{
			Sort(SortingType);
			Refresh(scroll);
		}
	
		private void Sort(SortingTypeEnum sortingType)
		{
			IComparer<GalleryElementModel> comparison = GetComparison(sortingType);
			if (comparison == null)
			{
				return;
			}

			// Cleared first because OrderBy only appends.
			elementsToDraw.Clear();
			OrderBy(comparison);
		}

		/// <summary>
		/// Sorts every registered model, so Order is a position among all models, but appends only
		/// passing ones to elementsToDraw. Enumerable.OrderBy is stable, so ties keep dictionary
		/// enumeration order.
		/// </summary>
		private void OrderBy(IComparer<GalleryElementModel> comparer)
		{
			if (comparer == null)
			{
				return;
			}
			GalleryElementModel[] models = allElements.Values.ToArray();
			var orderedModels = models.OrderBy((model) => { return (model); }, comparer);

			int idx = 0;
			foreach (var item in orderedModels)
			{
				item.Order = idx++;

				if (HasBeenPassedFilter(item))
				{
					elementsToDraw.Add(item);
				}
			}
		}

		/// <summary>
		/// Restarts the timed countdown, lets RebuildItems subscribers rebuild, then queues a
		/// refresh if visible.
		/// </summary>
		public void Rebuild()
		{
			ResetRebuildTiming();

			if (RebuildItems != null)
			{
				RebuildItems();
			}
			if (IsVisible)
			{
				Refresh(true);
			}
		}

		void ResetRebuildTiming()
		{
			rebuildCurrentTime = rebuildInterval * rebuildIntervalMultiplyer;
		}

		/// <summary>
		/// Once below zero, it waits until the application is active and then rebuilds, which
		/// restarts the countdown.
		/// </summary>
		void RebuildOverTime()
		{
			if (rebuildCurrentTime < 0)
			{
				if (! InputHelper.IsApplicationActive) { return; }
				Debug.LogFormat("---------------------------------\nrebuild gallery {0}", scrollView.FullName());
				Rebuild();
			}
			else
			{
				rebuildCurrentTime -= Time.deltaTime;
			}
		}

		/// <summary>
		/// Redraws immediately only when the offset moved by 2 or more since the last redraw from
		/// here, so idle frames cost nothing.
		/// </summary>
		void CheckScrollPosition()
		{
			scrollCurrentTime -= Time.deltaTime;
			if (scrollCurrentTime <= 0)
			{
				scrollCurrentTime = checkScrollInterval;

				if (Math.Abs(previousScrollPosition - scrollView.scrollPosition.y) < 2)
				{
					return;
				}
				previousScrollPosition = scrollView.scrollPosition.y;
				Refresh(false);
			}
		}

		private class NameComparer : IComparer<GalleryElementModel>
		{
			public NameComparer()
			{
			}

			static NameComparer _instance;
			public static NameComparer Instance
			{
				get
				{
					if (_instance == null)
					{
						_instance = new NameComparer();
					}

					return (_instance);
				}
			}

			public override string ToString()
			{
				return ("NameComparer");
			}

			public int Compare(GalleryElementModel x, GalleryElementModel y)
			{
				return (x.Title.CompareTo(y.Title));
			}
		}

		private class DateComparer : IComparer<GalleryElementModel>
		{
			public DateComparer()
			{
			}

			static DateComparer _instance;
			public static DateComparer Instance
			{
				get
				{
					if (_instance == null)
					{
						_instance = new DateComparer();
					}

					return (_instance);
				}
			}

			public override string ToString()
			{
				return ("DateComparer");
			}

			public int Compare(GalleryElementModel x, GalleryElementModel y)
			{
				// Arguments are swapped, so the newer ModificationDate sorts first.
				return (y.ModificationDate.CompareTo(x.ModificationDate));
			}
		}

		#endregion

		#region Scrolling
		public void CenterTheFocusedItem () {
			CenterTheElement (FocusedItem);
		}
		/// <summary>
		/// Ignores null or filtered-out elements. The rows variable actually receives the column
		/// count from CalculateSpaces.
		/// </summary>
		public void CenterTheElement (GalleryElementModel element) {
			if ( HasBeenPassedFilter (element) == false)
				return;
			
			Debug.LogWarning ("center element: -------------------------------\n  " + element.Title);
			int width = (int)scrollView.rect.width;
			int rows = 0;
			int minRowSpan = minVerticalSpace;
			CalculateSpaces (width, out rows);

			int index = Index (element.Id);
			int row = index / rows;
			// Row centre is 224*(row+0.5) + 12*(row+1), matching yOfRow plus half a cell. Example:
			// row 2 with viewport height 600 gives 560 + 36 - 300 = 296.
			float scaleY = itemHeight * (row + 0.5f) + minRowSpan * (row+1) - scrollView.rect.height * 0.5f;
			scaleY = Mathf.Max (scaleY, 0.0f);
			scrollView.scrollToVertical (scaleY, 0.0f);
		}
		#endregion

		#region Refreshing
		/// <summary>
		/// Each request restarts the 0.1 s delay, so a burst of requests collapses into one refresh
		/// after the last one.
		/// </summary>
		private void QueueRefreshRequest()
		{
			if (! IsVisible) { return; }

			doesRefreshRequestExist = true;
			refreshRequestCurrentTime = refreshRequestInterval;
		}

		private void CheckRefreshRequest()
		{
			if (! doesRefreshRequestExist) { return; }

			refreshRequestCurrentTime -= Time.deltaTime;
			if (refreshRequestCurrentTime > 0)
			{
				return;
			}

			refreshRequestCurrentTime = refreshRequestInterval;
			Refresh(false);
		}

		/// <summary>
		/// Lays out the draw list for the given offset and writes the content height and offset
		/// back to the scroll view. Does nothing while hidden, but still drops any queued request.
		/// </summary>
		public void Refresh(float scrollPosition)
		{
			doesRefreshRequestExist = false;

			if (!IsVisible)
			{
				return;
			}

			if ((filteredElements.Count != 0) && (elementsToDraw.Count == 0))
			{
				// elements must be present but not prepeared
				OrderBy(GetComparison(SortingType));
			}

			var areaHeight = ArrangeElements(scrollPosition, scrollView.rect, elementsToDraw);
		

			scrollView.areaHeight = areaHeight;
			scrollView.scrollPosition.y = scrollPosition;
			scrollView.refreshRect();
		}

		/// <summary>
		/// False, the default, redraws now at the current offset; true only queues a delayed
		/// refresh.
		/// </summary>
		public void Refresh(bool queueReqest = false)
		{
			if (! queueReqest)
			{
				Refresh(scrollView.scrollPosition.y);
			}
			else
			{
				QueueRefreshRequest();
			}
		}

		/// <summary>
		/// True when the model's visible view overlaps the viewport vertically, edges included.
		/// </summary>
		public bool DoesPresentOnScreen(GalleryElementModel model)
		{
			if ((model == null) || (model.View == null) || ! model.View.IsVisible) { return (false); }
			var fromY = scrollView.scrollPosition.y;
			var toY = fromY + scrollView.rect.height;


			var modelFromY = model.View.Y;
			var modelToY = modelFromY + model.View.Height;

			return (! ((modelFromY > toY) || (modelToY < fromY)));
		}
		#endregion

		#region Static
		/// <summary>
		/// Fits as many 241-wide columns as possible, then spreads the leftover width over the n+1
		/// gaps so they fill the width exactly. Example: width 800 gives n = 3 and spacing 12 +
		/// 29/4 = 19, totalling 799. The last pixel goes to gap 1, giving 19, 20, 19, 19.
		/// </summary>
		static int[] CalculateSpaces(int width, out int n)
		{
			var spacing = minHorizontalSpace;
			var itemSpacing = itemWidth + spacing;

			// total number of items in a row
			n = Mathf.Max(1, (width - spacing) / itemSpacing);


			var spareWidth = (width - spacing) % itemSpacing;
			if (spareWidth > 0)
			{
				spacing += spareWidth / (n + 1);
			}

			var spaces = new int[n + 1];
			//fill with spacing
			for (int i = 0; i < n + 1; i++)
			{
				spaces[i] = spacing;
			}

			// how much we need additionally for filling up the view horizontaly
			var wholeItemWidth = itemWidth * n + spacing * (n + 1);
			var additionalWidth = width - wholeItemWidth;

			var center = spaces.Length / 2;
			var leftCenter = center + spaces.Length % 2;
			var isEven = spaces.Length % 2 == 0;
			var idx = 0;
			// Adds a pixel to mirrored gaps from the outside in; with an odd gap count, the middle
			// gap takes single pixels so the layout stays symmetric.
			while (additionalWidth >= 2)
			{
				if ((idx == leftCenter - 1) && ! isEven)
				{
					spaces[idx]++;
					additionalWidth -= 1;
				}
				else
				{
					spaces[idx]++;
					spaces[spaces.Length - idx - 1]++;
					additionalWidth -= 2;
				}
				idx++;
				if (idx > leftCenter - 1)
				{
					idx = 0;
				}
			}

			if (additionalWidth != 0)
			{
				spaces[leftCenter - 1]++;
			}
			return (spaces);
		}

		/// <summary>
		/// Walks models in draw order: cells touching the visible band are repainted at their grid
		/// position, the others release their views. Example: 7 models in 3 columns need 3 rows,
		/// giving a height of 224*3 + 12*4 = 720.
		/// </summary>
		static float ArrangeElements(float scrollPosition, Rect rect, ICollection<GalleryElementModel> elements)
		{
			if ((elements == null) || (elements.Count == 0)) { return (0); }

			var width = (int)rect.width;
			var minRowSpan = minVerticalSpace;
			int n;
			var spaces = CalculateSpaces(width,  out n);

			// total number of rows
			var rows = elements.Count / n;
			if (elements.Count % n > 0)
			{
				rows++;
			}

			var totalHeight = itemHeight * rows + minRowSpan * (rows + 1);

			float visibleFromY = scrollPosition;
			var visibleToY = scrollPosition + rect.height;

			// When the viewport reaches past the content bottom, the visible band is cut back to
			// the content height.
			var shift = visibleToY - totalHeight;
			if (shift > 1)
			{
				visibleToY -= shift;
			}

			int idx = 0;
			foreach (var item in elements)
			{
				var currentRow = idx / n;
				var currentColumn = idx % n;

				var x = xOfColumn(currentColumn, spaces);
				var y = yOfRow(currentRow);

				var itemY = y;
				var itemToY = itemY + itemHeight;
				var isIn = itemToY >= visibleFromY && itemY <= visibleToY;
				if (! isIn)
				{
					item.Release();
				}
				else
				{
					item.Repaint(x, y);
				}

				idx++;
			}

			return (totalHeight);
		}

		/// <summary>
		/// With gaps 19, 20, 19, 19, column 1 starts at 241 + 39 = 280.
		/// </summary>
		static float xOfColumn(int column, int[] spaces)
		{
			int x = column * itemWidth;
			for (int i = 0; i <= column; i++)
			{
				x += spaces[i];
			}
			return (x);
		}

		static float yOfRow(int row)
		{
			// Row r starts at 12 + r*236, so row 2 starts at 484.
			int y = row * (itemHeight + minVerticalSpace) + minVerticalSpace;
			return (y);
		}

		#endregion
	}
}
