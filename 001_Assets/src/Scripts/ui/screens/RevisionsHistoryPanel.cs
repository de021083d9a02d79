/*
 * Drives the revisions history panel. It keeps every RevisionModel keyed by revision number and a
 * filtered subset keyed by display order, and tracks the current, latest and selected revisions by
 * toggling state flags on those models. Showing the panel or changing Context resets the marks and
 * asks the list builder to rebuild, and hiding the panel releases and drops everything. Rows are
 * virtualised: Refresh gives pooled RevisionView objects only to models whose rows lie near the
 * visible scroll window, and Update repeats Refresh when the scroll position moves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using iGUI;

namespace ui.screens
{
	using aux;
	using common;
	using ui.screens.revisions;
	using vib;
	using vim;
	using amazon.lib;
	using application.logic;
	using ProjectItem = amazon.lib.RevisionControl.ProjectItem;

	[RequireComponent(typeof(iGUIElement))]
	public sealed class RevisionsHistoryPanel : MonoBehaviour
	{
		/// <summary>
		/// Seconds between scroll-position checks in Update, so scrolling triggers Refresh at most
		/// this often.
		/// </summary>
		private const float checkScrollInterval = 0.1f;
		/// <summary>
		/// Margin in pixels above the scroll position within which rows stay painted.
		/// </summary>
		private const float gapY = 60f;

		[SerializeField]
		private ListBuilder builder = null;

		[SerializeField]
		private TransparencyAnimation progressIndicator = null;

		[SerializeField]
		private Element panelTitle = null;

		[SerializeField]
		private ToggleButton openRevisionElement = null;

		[SerializeField]
		private Element makeCurrentElement = null;

		[SerializeField]
		private RevisionView revisionViewPrefab = null;

		[SerializeField]
		private iGUIScrollViewExtented scrollView = null;

		private iGUIElement holder;

		/// <summary>
		/// long.MinValue means the value is not resolved yet. The LoadedProjectRevision getter
		/// fills it in, and it is set back to MinValue on project load and in Clear.
		/// </summary>
		private long _loadedProjectRevision = long.MinValue;
		private ProjectItem _context;
		private RevisionModel _currentRevision;
		private RevisionModel _latestRevision;
		private RevisionModel _selectedRevision;
		private float scrollCurrentTime;

		[SerializeField]
		private SimpleFilterViewImpl searchView = null;

		/// <summary>
		/// Keyed by revision number. CreateRevisionModel refuses numbers that are already present.
		/// </summary>
		private IDictionary<long, RevisionModel> revisions =
			new SortedList<long, RevisionModel>();
		/// <summary>
		/// Visible subset keyed by Order. ByOrderDownComparer makes enumeration run from the
		/// highest Order to the lowest, which is the top-to-bottom row order Refresh lays out.
		/// </summary>
		private IDictionary<int, RevisionModel> filteredElements =
			new SortedList<int, RevisionModel>(20, new ByOrderDownComparer());
		/// <summary>
		/// Sorts ascending by revision number, so the oldest revision gets Order 0. Because
		/// filteredElements enumerates in descending Order, the newest revision is drawn at the
		/// top.
		/// </summary>
		private IComparer<RevisionModel> currentComparer =
			new ByRevisionDownComparer();

		private float previousScrollPosition = -1f;

		private FilterImpl<RevisionModel> search = new FilterImpl<RevisionModel>();

		public bool IsVisible
		{
			get { return holder.enabled; }
		}

		#region Unity API
		private void Awake()
		{
			holder = GetComponent<iGUIElement>();
		}

		private void Start()
		{
			// Prewarms a pool of 20 row views, which RevisionModel draws on with Spawn and returns
			// with Recycle.
			revisionViewPrefab.CreatePool(20);

			RevisionModelSearchRequest request = new RevisionModelSearchRequest(searchView);
			search.ConnectRequest(request);
			search.OnFilterChanged += OnSearchChanged;

			// Each time the panel is shown, the three marks are cleared before the rebuild, so
			// their state flags do not carry over to the new models.
			holder.enableCallback += (iGUIElement element) => {
				SelectedRevision = null;
				CurrentRevision = null;
				LatestRevision = null;

				SetDefaultEmptyMessage();

				builder.Build();
			};

			// A newly loaded project invalidates the memoised loaded revision, so the next lookup
			// reads the project parameters again.
			Singleton<ProjectOpener>.Instance.LoadedProjectChanged += (Project project) => {
				LoadedProjectRevision = long.MinValue;
			};

			holder.disableCallback += (iGUIElement element) =>
			{
				Clear();
			};

			openRevisionElement.clickCallback += OpenRevision;
			makeCurrentElement.clickCallback += MakeCurrent;
		}

		private void SetLoadingEmptyMessage()
		{
			if (scrollView != null)
				scrollView.NoElementsMessage = UserText.LoadingViewPoints;
		}

		private void SetDefaultEmptyMessage()
		{
			// An empty search text means there are really no revisions. Otherwise the filter has
			// hidden every row.
			if (string.IsNullOrEmpty(searchView.TextField.Value))
			{
				Project project = Singleton<ProjectOpener>.Instance.LoadedProject;
				scrollView.NoElementsMessage = string.Format(UserText.YouDontHaveAnyRevisions, project != null ? project.Title : string.Empty);
			}
			else
				scrollView.NoElementsMessage = UserText.NoMatchesFound;
		}

		public void ActivateProgressIndicator()
		{
			SetLoadingEmptyMessage();
			progressIndicator.Transparent = false;
		}

		public void DeactivateProgressIndicator()
		{
			SetDefaultEmptyMessage();
			progressIndicator.Transparent = true;
		}
		#endregion

		#region Public API
		public ProjectItem Context
		{
			get { return _context; }
			set
			{
				// Assigning the same context is ignored, so no rebuild runs.
				if (_context == value)
					return;

				// Releases and drops the models of the previous context before the new build.
				if (_context != null)
					Clear();

				_context = value;

				string title = _context != null ? _context.Title : string.Empty;
				panelTitle.Title = string.Format(UserText.revisionsHistoryTitle, title);

				builder.Build();
			}
		}

		public void OpenRevision()
		{
			if (Context == null)
				return;

			// Reopen the current version
			if (SelectedRevision == LatestRevision || SelectedRevision == null)
			{
				// This branch passes -1 instead of a revision number, along with the selected
				// version if there is one. On success input is blocked unless a message box is
				// showing. On failure the state switches to the scene screen.
				if (Singleton<ProjectOpener>.Instance.Open(Context, -1, SelectedRevision != null ? SelectedRevision.Version : null))
				{
					if (Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX)
						UIHelper.IgnoreInput = true;
				}
				else
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
			}
			else
			{
				Statistics.AddStat(StatActionType.OPEN_OLDERVERSION_PROJECT);

				// The long revision number is cast to int for ProjectOpener.Open.
				if (Singleton<ProjectOpener>.Instance.Open(Context, (int)SelectedRevision.Revision, SelectedRevision.Version))
				{
					if (Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX)
						UIHelper.IgnoreInput = true;
				}
				else
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
			}
		}
		#endregion

		private void MakeCurrent()
		{
			if (Context == null)
				return;

			// Make-current requires a selection and a latest revision whose version string
			// compares at or above "v4.00". For example, "v3.50" sorts lower, so the method stops
			// here.
			if (SelectedRevision == null || LatestRevision == null || string.Compare(LatestRevision.Version, "v4.00") < 0)
				return;

			Statistics.AddStat(StatActionType.MAKE_CURRENT_VERSION);

			if (Singleton<ProjectOpener>.Instance.MakeCurrent(Context, (int)SelectedRevision.Revision, SelectedRevision.Version))
			{
				if (Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX)
					UIHelper.IgnoreInput = true;
			}
			else
				Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
		}

		/// <summary>
		/// Returns the revision of the loaded project,
		/// or the cached revision when there is none.
		/// </summary>
		private long LoadedProjectOrCacheRevision
		{
			get
			{
				long result = LoadedProjectRevision;

				// -1 means the loaded project is not from this context or has no parseable
				// revision. The cached revision is then used, and it is also -1 when unavailable.
				if (result == -1)
					result = CacheRevision;

				return result;
			}
		}

		/// <summary>
		/// Returns revision of the loaded project.
		/// </summary>
		private long LoadedProjectRevision
		{
			get
			{
				// Returns the memoised value. MinValue means it still has to be worked out.
				if (_loadedProjectRevision != long.MinValue)
					return _loadedProjectRevision;

				Project project = Singleton<ProjectOpener>.Instance.LoadedProject;
				if (project == null || Context == null)
					return -1;

				// Projects at "v4.00" or later store the bucket and revision in bucketName and
				// revision. Older projects use the BeforeDetaching fields below.
				if (string.Compare(project.Params.version, "v4.00") >= 0)
				{
					// Only a project loaded from this context's bucket counts.
					if (project.Params.bucketName != Context.Id)
						return -1;

					try
					{
						// TryParse writes directly into the memo field, so a successful parse is
						// reused until the field is reset.
						if (!long.TryParse(project.Params.revision, out _loadedProjectRevision))
							return -1;

						return _loadedProjectRevision;
					}
					catch (Exception ex)
					{
						Debug.LogException(ex);
						return -1;
					}
				}


				if (project.Params.bucketNameBeforeDetaching != Context.Id)
					return -1;

				try
				{
					if (!long.TryParse(project.Params.revisionBeforeDetaching, out _loadedProjectRevision))
						return -1;

					return _loadedProjectRevision;
				}
				catch (Exception ex)
				{
					Debug.LogException(ex);
					return -1;
				}
			}
			set
			{
				_loadedProjectRevision = value;
			}
		}

		/// <summary>
		/// Gets project revision from cache.
		/// </summary>
		private long CacheRevision
		{
			get
			{
				// Only a cloud context with a valid cache has a cached revision.
				if (Context == null || !Context.IsCloud || !Context.IsValidCache)
					return -1;

				try
				{
					long result = -1;

					if (!long.TryParse(Context.CacheRevizion, out result))
						return -1;
					
					return result;
				}
				catch (Exception ex)
				{
					Debug.LogException(ex);
					return -1;
				}
			}
		}

		#region Manage revisions
		public RevisionModel CurrentRevision
		{
			get { return _currentRevision; }
			set
			{
				if (_currentRevision == value)
					return;

				// XOR clears the Current flag here because the old model received that flag when
				// it became current. The flag is therefore on at most one model at a time. The
				// same holds for Latest and Selected below.
				if (_currentRevision != null)
					_currentRevision.State ^= RevisionModelStateEnum.Current;

				_currentRevision = value;

				if (_currentRevision != null)
					_currentRevision.State |= RevisionModelStateEnum.Current;

				Refresh();
			}
		}

		public RevisionModel LatestRevision
		{
			get { return _latestRevision; }
			set
			{
				if (_latestRevision == value)
					return;

				if (_latestRevision != null)
					_latestRevision.State ^= RevisionModelStateEnum.Latest;

				_latestRevision = value;

				if (_latestRevision != null)
					_latestRevision.State |= RevisionModelStateEnum.Latest;

				Refresh();
			}
		}

		public RevisionModel SelectedRevision
		{
			get { return _selectedRevision; }
			set
			{
				if (_selectedRevision == value)
					return;

				if (_selectedRevision != null)
					_selectedRevision.State ^= RevisionModelStateEnum.Selected;

				_selectedRevision = value;

				if (_selectedRevision != null)
					_selectedRevision.State |= RevisionModelStateEnum.Selected;

				// The open button shows state 1 only when an older revision than the latest is
				// selected. Selecting the latest, or nothing, gives state 0.
				openRevisionElement.CurrentState = (_selectedRevision != null && _selectedRevision != _latestRevision) ? 1 : 0;

				Refresh();
			}
		}

		private void Clear()
		{
			// Views go back to the pool before the models are dropped. The scroll area then
			// returns to the top with zero height.
			Release();
			revisions.Clear();
			filteredElements.Clear();

			scrollView.scrollPosition.y = 0;
			scrollView.areaHeight = 0;
			scrollView.refreshRect();

			LoadedProjectRevision = long.MinValue;
		}

		private void Release()
		{
			foreach (KeyValuePair<long, RevisionModel> kvp in revisions)
			{
				RevisionModel model = kvp.Value;
				model.Release();
			}
		}

		public RevisionModel CreateRevisionModel(RevisionModel.RawData data)
		{
			// Returns null for null data or an already known revision number, and Build skips such
			// results.
			if (data == null || revisions.ContainsKey(data.Revision))
				return null;

			// Order starts as the insertion index. ReorderElements renumbers it later.
			RevisionModel model = new RevisionModel(data, scrollView, revisionViewPrefab) {
				Order = revisions.Count,
			};

			model.OnWasSelected += SelectRevision;
			model.OnWasOpened += OpenRevision;
			revisions.Add(model.Revision, model);

			// The model whose number matches the loaded or cached revision becomes current. For
			// example, a loaded revision of 4 marks the model for raw revision 4, which is shown
			// as 5.
			if (data.Revision == LoadedProjectOrCacheRevision)
				CurrentRevision = model;

			return model;
		}

		public bool RemoveElement(RevisionModel model)
		{
			if (model == null)
				return false;

			HideElement(model);
			return revisions.Remove(model.Revision);
		}

		public void ReorderElements()
		{
			filteredElements.Clear();

			// Sorts all models with currentComparer and renumbers Order from 0. filteredElements
			// is rebuilt with only the models that pass the search.
			var orderedKeyCollection = revisions.Values.ToArray()
				.OrderBy(model => model, currentComparer);

			int order = 0;
			foreach (RevisionModel model in orderedKeyCollection)
			{
				model.Order = order++;

				if (search.PassFilter(model))
					ShowElement(model);
				else
					HideElement(model);
			}
		}

		private void SelectRevision(RevisionModel model)
		{
			SelectedRevision = model;
		}

		private void ShowElement(RevisionModel model)
		{
			// Order is the key, so a model that is already shown is not added twice.
			if (!filteredElements.ContainsKey(model.Order))
				filteredElements.Add(model.Order, model);
		}

		private void HideElement(RevisionModel model)
		{
			// A hidden model gives its view back to the pool immediately.
			model.Release();
			filteredElements.Remove(model.Order);
		}
		#endregion

		#region Scroll
		void Update()
		{
			if (!IsVisible)
				return;

			CheckScrollPosition();
		}

		private void CheckScrollPosition()
		{
			// Countdown timer: the scroll position is sampled every checkScrollInterval seconds,
			// and moves under 2 pixels are ignored.
			scrollCurrentTime -= Time.deltaTime;

			if (scrollCurrentTime <= 0)
			{
				scrollCurrentTime = checkScrollInterval;

				if (Math.Abs(previousScrollPosition - scrollView.scrollPosition.y) < 2f)
					return;

				previousScrollPosition = scrollView.scrollPosition.y;

				Refresh();
			}
		}

		public void CenterTheElement(RevisionModel model)
		{
			if (model == null)
				return;

			Rect visibleRect = scrollView.getAbsoluteRect();
			// Subtracts half the view height from (count - Order) * 30. For example, with 10
			// revisions, Order 3 and a view 200 high: (10-3)*30 - 100 = 110. Negative results are
			// clamped to 0.
			float y = (revisions.Count - model.Order) * 30f - visibleRect.height * 0.5f;
			y = Mathf.Max(y, 0f);
			scrollView.scrollToVertical(y, 0.4f);
		}
		#endregion

		#region Refreshing View
		public void Refresh(float scrollPosition)
		{
			if (!IsVisible)
				return;

			SetDefaultEmptyMessage();

			// Only filtered rows take up space in the scroll area.
			float areaHeight = RevisionView.Height * filteredElements.Count;
			float visibleRectTop = scrollPosition - gapY;
			// The painted window runs from gapY above the scroll position to six row heights below
			// the view's bottom edge.
			float visibleRectBottom = visibleRectTop + scrollView.rect.height + RevisionView.Height * 6;

			// If area bottom at the second half of the area the visible rect
			// starts moving up if possible
			float difference = visibleRectBottom - RevisionView.Height * 4 - areaHeight;
			// Example: 10 rows (300 px), scroll 250, view height 100. Top is 190, bottom is 470,
			// and difference = 470 - 120 - 300 = 50, so the window shifts to 140..420.
			if (difference > 0)
			{
				visibleRectTop -= difference;
				visibleRectBottom -= difference;
			}

			float current = 0f;
			float width = scrollView.rect.width;
			foreach (KeyValuePair<int, RevisionModel> kvp in filteredElements)
			{
				// Rows are stacked top-down in filteredElements order, and each row spans y to
				// current.
				float y = current;
				current += RevisionView.Height;

				RevisionModel model = kvp.Value;
				// A row wholly outside the window returns its view to the pool. Any other row gets
				// a view, spawned if needed, and is positioned.
				if (current < visibleRectTop || y > visibleRectBottom)
				{
					model.Release();
					continue;
				}

				model.Repaint(y, width);
			}

			// The summed height of the filtered rows sizes the scroll area.
			scrollView.areaHeight = current;
			scrollView.refreshRect();
		}

		public void Refresh()
		{
			Refresh(scrollView.scrollPosition.y);

			// Make-current is passive when the editor is unavailable, and blocked when nothing or
			// the latest revision is selected.
			makeCurrentElement.Passive = !RevisionControl.IsEditorAvalable();
			makeCurrentElement.Blocked = (SelectedRevision == null || SelectedRevision == LatestRevision);
		}
		#endregion

		private void OnSearchChanged()
		{
			// Unlike ReorderElements, this keeps every model's Order and only adds it to, or
			// removes it from, the filtered set.
			foreach (KeyValuePair<long, RevisionModel> kvp in revisions)
			{
				bool value = search.PassFilter(kvp.Value);
				if (!value)
				{
					HideElement(kvp.Value);
					continue;
				}

				ShowElement(kvp.Value);
			}

			Refresh();
		}

		#region Comparers
		/// <summary>
		/// Orders int keys from high to low.
		/// </summary>
		private class ByOrderDownComparer : IComparer<int>
		{
			#region IComparer<int> implementations
			public int Compare(int x, int y)
			{
				return y.CompareTo(x);
			}
			#endregion
		}

		private class ByRevisionDownComparer : IComparer<RevisionModel>
		{
			#region IComparer<RevisionModel> implementations

			public int Compare(RevisionModel x, RevisionModel y)
			{
				return x.Revision.CompareTo(y.Revision);
			}
			#endregion
		}
		#endregion

	}
}
