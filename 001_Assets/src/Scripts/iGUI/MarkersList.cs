/*
 * Keeps a sorted list of issue-marker entries built from the MarkerComponents held by the Markers2
 * singleton, and shows them through a linked view builder. Entries are made by CreateMarker, which
 * drops duplicate GUIDs, wires the entry's click callbacks and applies the filter. Each change to
 * the list or its visibility ends with RefreshNoElementsLabel and FireListChanged, which mark the
 * view dirty and notify listeners. One entry at a time is the selected marker, with a weak or
 * strong highlight, and every change to it goes through the private SelectMarker. A mode field
 * switches between normal, delete, export and multi-select, each with its own bar and per-entry
 * state, while a coroutine keeps matching the highlight strength to the camera pose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using ui.common;
using UnityEngine;
using UnityEngine.UI;
using vim;
using vim.Items;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// Awake subscribes to every button element and to the hotkey helper without null checks, so all
/// serialized references must be assigned in the inspector.
/// </summary>
public class GUIMarkersList : MonoBehaviour {
	[SerializeField]
	private iGUIElement container = null;
	[SerializeField]
	private iGUIElement barDeleteMarkers = null;
	[SerializeField]
	private iGUIElement barExportSelectMarkers = null;
	[SerializeField]
	private iGUIElement barMultiSelectMarkers = null;
	[SerializeField]
	private iGUIElement searchBar = null;
	[SerializeField]
	private iGUIElement selectedCountLabel = null;

	[SerializeField]
	private MarkerListViewBuilder viewBuilder = null;
	[SerializeField]
	private iGUIScrollView scrollView = null;
	[SerializeField]
	private iGUILabel noElementsLabel = null;
	[SerializeField]
	private Element exportDoneButton = null;
	[SerializeField]
	private Element exportUnselectButton = null;
	[SerializeField]
	private Element exportCancelButton = null;
	[SerializeField]
    private Element multiSelectStartEditButton = null;
    [SerializeField]
    private Element multiSelectPickAllButton = null;
    [SerializeField]
    private Element multiSelectCancelButton = null;
    [SerializeField]
    private Element blockArea = null;
    [SerializeField]
    private Element deleteSelectedButton = null;
    [SerializeField]
    private Element deleteCancelButton = null;
    [SerializeField]
    private Element deleteSelectAllButton = null;
    [SerializeField]
    private ArrowsHotkey arrowsHotkeys = null;

    /// <summary>
    /// These events are raised only after a null check; deleteDone fires on cancel, on an empty
    /// delete and after the confirmation dialog, whether or not the user confirmed.
    /// </summary>
    public event System.Action deleteDone;
    public event System.Action exportDone;
    public event System.Action multiSelectStartEdit;
    public event System.Action multiSelectCancel;
    public event System.Action multiSelectedMarkersChanged;
    public event System.Action highlightChanged;
    public event System.Action selectedMarkerChanged;
    /// <summary>
    /// Receives the live markers list rather than a copy, so handlers see later insertions and
    /// removals.
    /// </summary>
    public event System.Action< List<MarkerElement2> > OnListChanged;

    /// <summary>
    /// Null when nothing is selected; it is written only by the private SelectMarker, which keeps
    /// highlight, comment sync and scrolling consistent.
    /// </summary>
    public MarkerElement2 selectedMarker { get; private set; }

	/// <summary>
	/// Fixed row height that ScrollTo uses to turn a row position into a scroll offset.
	/// </summary>
	private const float itemHeight = 96f;
	private const float elemHeight = 96f;

    /// <summary>
    /// Only one mode is active at a time; each Show*View sets its mode, and each Hide*View reverts
    /// to NORMAL only if its own mode is current.
    /// </summary>
    private enum eModes
    {
        NORMAL,
        DELETE,
        EXPORT,
        MULTI_EDIT,
    }

    private eModes currentMode = eModes.NORMAL;

    /// <summary>
    /// Kept sorted by the MarkersHelper ordering, and linked by reference to the view builder, so
    /// it is cleared in place and never replaced.
    /// </summary>
    private List<MarkerElement2> markers = new List<MarkerElement2>();
    private FilterImpl<MarkerElement2> filter = new FilterImpl<MarkerElement2>();

    /// <summary>
    /// Returns the live list; a caller that changes it bypasses sorting, filtering and change
    /// notifications.
    /// </summary>
    public List<MarkerElement2> GetList()
    {
        return markers;
    }

    public void ToggleVisibility(bool visible) 
    {
        container.setEnabled(visible);
    }

	void Awake ()
	{
		// Linked before any entry exists, so the builder shares the same list instance for the
		// component's lifetime.
		viewBuilder.LinkList (markers);

		// Resets the scroll position when a scene closes, so a new scene's list starts at the top.
		aux.Singleton<SceneLoader>.Instance.SceneClosed += OnBeforeSceneUnload;
		exportDoneButton.clickCallback += OnExportDoneClicked;
		exportUnselectButton.clickCallback += OnExportUnselectClicked;
		exportCancelButton.clickCallback += OnExportCancelClicked;
		deleteCancelButton.clickCallback += OnDeleteCancel;
		deleteSelectedButton.clickCallback += DeleteSelected;
        deleteSelectAllButton.clickCallback += HandleDeleteSelectAll;
        multiSelectPickAllButton.clickCallback += OnMultiSelectPickAllClicked;
        multiSelectStartEditButton.clickCallback += OnMultiSelectStartEdit;
        multiSelectCancelButton.clickCallback += OnMultiSelectCancelClicked;
		filter.OnFilterChanged += OnFilterChanged;

        aux.Singleton<Markers2>.Instance.refreshMarkersVisibility += RefreshMarkersVisibility;

        blockArea.clickCallback += delegate
        {
        };

		// Runs for as long as this component lives, polling the camera against the selected
		// marker.
		StartCoroutine(CheckThatUserStillInMarkerPosition());
        // Arrow keys move the selection only while CanUseHotkeys returns true.
        arrowsHotkeys.Init(HandleArrow, CanUseHotkeys);
    }

    /// <summary>
    /// Hotkeys work only while the issue tracker screen is visible, this list is enabled and the
    /// blocking overlay is off.
    /// </summary>
    private bool CanUseHotkeys()
    {
        return aux.Singleton<IssueTrackerScreen>.Instance.Visible
            && container.enabled
            && !blockArea.enabled;
    }

    /// <summary>
    /// Moves the selection one unfiltered entry down or up and highlights it strongly. For example,
    /// with [A, B filtered, C] and A selected, pressing down searches from index 1 and lands on C.
    /// Without a selection, down picks the first unfiltered entry and up picks the last. At either
    /// end of the list nothing changes.
    /// </summary>
    private void HandleArrow(bool down)
    {
        System.Predicate<MarkerElement2> pFilter = m => !m.isFiltered;

        MarkerElement2 newMarker = null;
        if (selectedMarker == null)
        {
            if (down)
            {
                newMarker = markers.Find(pFilter);
            }
            else
            {
                newMarker = markers.FindLast(pFilter);
            }
        }
        else
        {
            // The selected entry may already have been removed, which gives -1 and falls back to
            // the first or last unfiltered entry.
            int index = markers.FindIndex(m => m == selectedMarker);
            if (index >= 0)
            {
                int newIndex = -1;
                if (down)
                {
                    newIndex = markers.FindIndex(index + 1, pFilter);
                }
                else if (index > 0)
                {
                    newIndex = markers.FindLastIndex(index - 1, pFilter);
                }
                if (newIndex >= 0)
                {
                    newMarker = markers[newIndex];
                }
            }
            else
            {
                if (down)
                {
                    newMarker = markers.Find(pFilter);
                }
                else
                {
                    newMarker = markers.FindLast(pFilter);
                }
            }
        }
        if (newMarker != null)
        {
            SelectMarker(newMarker, MarkerElement2.eHighlight.STRONG);
        }
    }

    /// <summary>
    /// Refreshes the container rect because toggling the overlay changes the layout.
    /// </summary>
    public void ToggleBlock(bool blocked)
	{
		blockArea.setEnabled (blocked);
		container.refreshRect ();
	}

	public void AddFilter(FilterRequest<MarkerElement2> request)
	{
		filter.ConnectRequest(request);
	}

	public void RemoveFilter(FilterRequest<MarkerElement2> request)
	{
		filter.DisconnectRequest(request);
	}

	/// <summary>
	/// Clear also drops the selection, so unless a listener reselects, the first unfiltered entry
	/// ends up weakly selected.
	/// </summary>
	public void RebuildList()
	{
		Clear();
		List<MarkerComponent> markerComps = aux.Singleton<Markers2>.Instance.markers;
		for (int i = 0; i < markerComps.Count; i++)
		{
			// Components whose GUID is already listed return null and are skipped, so duplicates
			// in Markers2 give a single entry.
			MarkerElement2 marker = CreateMarker(markerComps[i]);
			if (marker != null)
				markers.Add(marker);
		}

		SortMarkers();
		RefreshNoElementsLabel();
		FireListChanged();

		if (selectedMarker == null)
			SelectFirstMarker();
	}

    /// <summary>
    /// Marks the view builder dirty before notifying listeners, so the view is already flagged when
    /// handlers run.
    /// </summary>
    private void FireListChanged()
    {
        viewBuilder.SetDirty();
        if (OnListChanged != null)
        {
            OnListChanged(markers);
        }
    }

	/// <summary>
	/// Updates only entries whose GUID matches one of the given components; entries that match
	/// nothing keep their current visibility.
	/// </summary>
	private void RefreshMarkersVisibility(List<MarkerComponent> pmarkers)
	{
		List<MarkerElement2> updatedMarkers = markers.FindAll(m =>
                pmarkers.Exists(m2 => m2.data.GUID == m.markerComponent.data.GUID));

		RefreshVisibility(updatedMarkers);
		RefreshNoElementsLabel();
        FireListChanged();
    }

    /// <summary>
    /// A filter change can hide or reveal any entry, so the whole list is re-evaluated.
    /// </summary>
    private void OnFilterChanged()
	{
		RefreshVisibility (markers);
		RefreshNoElementsLabel();
        FireListChanged();
    }

	/// <summary>
	/// The label shows when the list is empty or every entry is filtered out: the filter
	/// description in the second case, the "no issues" text in the first. The container rect is
	/// refreshed only when the label's visibility actually flips.
	/// </summary>
	private void RefreshNoElementsLabel()
	{
		bool wasVisible = noElementsLabel.enabled;
		if (!markers.Any () || markers.TrueForAll (m => m.isFiltered))
		{
			noElementsLabel.enabled = true;
			if (markers.Any ())
				noElementsLabel.label.text = aux.Singleton<GUIMarkers>.Instance.GetFiltersString ();
			else
				noElementsLabel.label.text = aux.UserText.ThereAreNoIssues;
		}
		else
		{
			noElementsLabel.enabled = false;
		}

		if (wasVisible != noElementsLabel.enabled)
		{
			container.refreshRect ();
		}
	}

	/// <summary>
	/// When neither the issue tracker screen nor the 3D bubbles are shown, all the given marker
	/// objects are hidden and their isFiltered flags stay as they were. Otherwise each entry's 3D
	/// object and isFiltered flag follow the filter result.
	/// </summary>
	private void RefreshVisibility(List<MarkerElement2> pmarkers)
	{
        if (aux.Singleton<Markers2>.Instance == null)
        {
            //if we are in DestroyScene method - stop it
            return;
        }

		bool globalVisible = aux.Singleton<IssueTrackerScreen>.Instance.Visible;
		bool iconsVisible = aux.Singleton<SettingsService>.Instance.CurrentSettings.ShowIssueBubblesIn3D;

		if (globalVisible || iconsVisible)
		{
			foreach (MarkerElement2 m in pmarkers)
			{
				bool visible = filter.PassFilter(m);
                aux.Singleton<Markers2>.Instance.ToggleMarkerVisible(m.markerComponent.gameObj, visible);
				m.isFiltered = !visible;
			}
		}
		else
		{
			aux.Singleton<Markers2>.Instance.ToggleMarkersVisible(pmarkers.ConvertAll(m => m.markerComponent.gameObj), false);
		}

		RefreshSelectedLabelText();
	}

	void OnBeforeSceneUnload(string name)
	{
		scrollView.scrollPosition = Vector2.zero;
	}

	/// <summary>
	/// Every 0.4 s, compares the 3D camera with the camera saved in the selected marker. Position
	/// and forward must each be within 0.0001 per axis to count as the same.
	/// </summary>
	IEnumerator CheckThatUserStillInMarkerPosition()
	{
		var checkTime = 0.4f;

		while (true)
		{
			if (SceneBuilder2.Instance != null && selectedMarker != null && selectedMarker.markerComponent != null && aux.UnityHelpers.Camera3d != null)
			{
				var ctransform = aux.UnityHelpers.Camera3d.transform;

                var camTransfm = selectedMarker.markerComponent.data.Camera;
				float delta = 0.0001f; 

                if (camTransfm != null)
				{
					var dPos = ctransform.position - aux.TypeHelper.ToV3(camTransfm.Position);
					var dFrw = ctransform.forward - aux.TypeHelper.ToV3(camTransfm.Forward);

					bool samePosition = Mathf.Abs(dPos.x) < delta && Mathf.Abs(dPos.y) < delta && Mathf.Abs(dPos.z) < delta;
					//if angle between direction and global up is very small direction rotation jitter
					//so we will not check forward difference with small angle
					bool dontCheckRotation = Mathf.Abs(Vector3.Dot(aux.TypeHelper.ToV3(camTransfm.Forward), Vector3.up)) > 0.864f;
					bool sameRotation = dontCheckRotation || 
						(Mathf.Abs(dFrw.x) < delta && Mathf.Abs(dFrw.y) < delta && Mathf.Abs(dFrw.z) < delta);

                    // Only swaps between WEAK and STRONG: standing at the marker's viewpoint makes
                    // it strong and moving away weakens it, while an entry with no highlight is
                    // left untouched.
                    if (samePosition && sameRotation)
                    {
                        if (selectedMarker.highlight == MarkerElement2.eHighlight.WEAK)
                        {
                            selectedMarker.SetHighlight(MarkerElement2.eHighlight.STRONG);
                            if (highlightChanged != null)
                                highlightChanged();
                        }
                    }
                    else
                    {
                        if (selectedMarker.highlight == MarkerElement2.eHighlight.STRONG)
                        {
                            selectedMarker.SetHighlight(MarkerElement2.eHighlight.WEAK);
                            if (highlightChanged != null)
                                highlightChanged();
                        }
                    }
                }
            }

			yield return new WaitForSeconds(checkTime);
		}
	}

	void OnMarkerAreaClicked(MarkerElement2 marker)
	{
		aux.Singleton<Markers2>.Instance.MarkerClickedInGUI(marker.markerComponent);
	}

	/// <summary>
	/// Counts only unfiltered entries, so with 5 visible entries of which 2 are picked, the label
	/// gets (2, 5). In normal mode the label text is left as it is.
	/// </summary>
	void RefreshSelectedLabelText()
	{
		int selected = 0;
		int total = 0;
        if (IsInExportMode() || IsInDeleteMode() || IsInMultiSelectMode())
		{
			for (int i = 0; i < markers.Count; i++)
			{
				if (!markers[i].isFiltered)
				{
					++total;
					if (markers[i].IsSelected())
						++selected;
				}
			}
            
            selectedCountLabel.label.text = string.Format(aux.UserText.SelectedOf, selected, total);
		}
	}

    void HandleonAreaDoubleClicked(MarkerElement2 marker)
    {
        aux.Singleton<Markers2>.Instance.MarkerDoubleClickedInGUI(marker.markerComponent);
    }

    void OnMarkerArrowClick(MarkerElement2 marker)
	{
		aux.Singleton<Markers2>.Instance.MarkerArrowClickedInGUI(marker.markerComponent);

	}

	/// <summary>
	/// Matches by component reference, not by GUID.
	/// </summary>
	public bool Contains(MarkerComponent comp)
	{
		var index = markers.FindIndex(m => m.markerComponent == comp);
		return index >= 0;
	}


	public void HandleCommentsReaded(MarkerComponent comp)
	{
		MarkerElement2 m = FindBy(comp);
		if (m != null)
		{
			m.Refresh(comp);
		}
	}

	/// <summary>
	/// Components that are not listed are ignored. The selection is cleared once, after the loop,
	/// so selection events fire only once per call. multiSelectedMarkersChanged fires only if a
	/// removed entry was picked in multi-select mode.
	/// </summary>
	public void DeleteMarkers(List<MarkerComponent> comps)
	{
        bool cleanSelectedMarker = false;
        bool onShiftSelectedEventNeeded = false;
        foreach (var comp in comps)
        {
			var index = markers.FindIndex(m => m.markerComponent == comp);
			if (index >= 0)
			{
				var marker = markers[index];
				viewBuilder.RemoveView(marker);

                if (selectedMarker == marker)
                {
                    cleanSelectedMarker = true;
                }
                if (IsInMultiSelectMode() && marker.IsSelected())
                {
                    onShiftSelectedEventNeeded = true;
                }
                markers.RemoveAt(index);
            }
        }

        if (cleanSelectedMarker)
        {
            ClearSelectedMarker();
        }

		RefreshNoElementsLabel ();
		FireListChanged();

        if (onShiftSelectedEventNeeded && multiSelectedMarkersChanged != null)
        {
            multiSelectedMarkersChanged();
        }

        RefreshSelectedLabelText();
    }

    /// <summary>
    /// Weakly selects the next unfiltered entry after the current one that is not in
    /// excludeMarkers, falling back to the nearest one before it. For example, with [A, B, C], C
    /// selected and C excluded, the search from index 3 finds nothing, and the backward search from
    /// index 1 finds B. Without a valid selection, the first eligible entry is chosen.
    /// </summary>
    public void SelectNextMarkerWeakly(List<MarkerComponent> excludeMarkers)
	{
		System.Predicate<MarkerElement2> pFilter = m => !m.isFiltered && !excludeMarkers.Contains(m.markerComponent);

		MarkerElement2 newMarker = null;
		if (selectedMarker == null)
		{
			newMarker = markers.Find(pFilter);
        }
		else
		{
			int index = markers.FindIndex(m => m == selectedMarker);
			if (index >= 0)
			{
				int newIndex = markers.FindIndex(index + 1, pFilter);
				if (newIndex >= 0)
				{
					newMarker = markers[newIndex];
				}
				else if (index > 0)
				{
					newIndex = markers.FindLastIndex(index - 1, pFilter);
					if (newIndex >= 0)
					{
						newMarker = markers[newIndex];
					}
				}
			}
			else
			{
				newMarker = markers.Find(pFilter);
			}
		}
		if (newMarker != null)
		{
			SelectMarker(newMarker, MarkerElement2.eHighlight.WEAK);
		}
	}

	/// <summary>
	/// Re-applies the filter to this one entry, but raises list changed only when its filtered
	/// state flipped.
	/// </summary>
	public void HandleMarkerChanged(MarkerComponent comp)
	{
		MarkerElement2 m = FindBy(comp);
		if (m != null)
		{
			m.Refresh(comp);

			bool filtered = m.isFiltered;
			var toUpdate = new System.Collections.Generic.List< MarkerElement2 >();
			toUpdate.Add(m);
			RefreshVisibility(toUpdate);
			RefreshNoElementsLabel();

			if (filtered != m.isFiltered)
				FireListChanged();
		}
	}

	/// <summary>
	/// In multi-select mode every pick toggle also notifies listeners; in delete and export modes
	/// only the count label is updated.
	/// </summary>
	void OnMarkerSelectClick(MarkerElement2 marker, bool isSelected)
	{
		RefreshSelectedLabelText();

        if (IsInMultiSelectMode() && multiSelectedMarkersChanged != null)
        {
            multiSelectedMarkersChanged();
        }
    }

	/// <summary>
	/// An entry that is picked but currently filtered out is not returned.
	/// </summary>
	public List<MarkerElement2> GetSelected()
	{
		return markers.FindAll(m => !m.isFiltered && m.IsSelected());
	}

    public bool IsInDeleteMode()
    {
        return currentMode == eModes.DELETE;
    }

	/// <summary>
	/// Switches every entry to the delete state and hides the search bar; the count label starts
	/// counting picks.
	/// </summary>
	public void ShowDeleteView()
    {
        currentMode = eModes.DELETE;
		barDeleteMarkers.setEnabled(true);
        barDeleteMarkers.container.refreshRect();
		selectedCountLabel.setEnabled(true);
		searchBar.setEnabled(false);

		markers.ForEach(m => { m.RefreshState(MarkerElement2.State.DELETE); });
		RefreshSelectedLabelText();
	}

    public void HideDeleteView()
    {
        if (IsInDeleteMode())
        {
            currentMode = eModes.NORMAL;
            markers.ForEach(m => { m.RefreshState(MarkerElement2.State.NORMAL); });
            
			selectedCountLabel.setEnabled(false);
			searchBar.setEnabled(true);
			barDeleteMarkers.setEnabled(false);
		}
	}

    /// <summary>
    /// Picks every entry, including filtered ones; GetSelected later leaves the filtered ones out
    /// of the deletion.
    /// </summary>
    private void HandleDeleteSelectAll()
    {
        markers.ForEach(m => { m.ToggleSelectForDelete(true); });
        RefreshSelectedLabelText();
	}

	void OnDeleteCancel()
	{
        if (deleteDone != null)
		{
            deleteDone();
		}
	}

	/// <summary>
	/// The picked entries are captured when the button is clicked, and the confirmation callback
	/// deletes exactly that set through Markers2. With nothing picked, no dialog is shown and
	/// deleteDone fires straight away.
	/// </summary>
	void DeleteSelected()
	{
		var dmarkers = GetSelected();

        Action<bool> callback = delegate (bool ok)
        {
            if (ok)
            {
                List<MarkerComponent> toDestroy = dmarkers.ConvertAll(m => m.markerComponent);
                aux.Singleton<Markers2>.Instance.DeleteMarkers(toDestroy);
            }
            if (deleteDone != null)
            {
                deleteDone();
            }
        };

        if (dmarkers.Count > 0)
        {
            string confirmMess = string.Format(aux.UserText.DeleteIssues, dmarkers.Count);
            aux.Singleton<MessageBoxWindow>.Instance.ShowConfirmation(confirmMess, callback);
        }
        else if (deleteDone != null)
        {
            deleteDone();
        }
	}

    public bool IsInMultiSelectMode()
    {
        return currentMode == eModes.MULTI_EDIT;
    }

    /// <summary>
    /// Entering this mode clears every entry's multi-select pick, so each session starts empty.
    /// </summary>
    public void ShowMultiSelectView()
    {
        currentMode = eModes.MULTI_EDIT;

        selectedCountLabel.setEnabled(true);
        barMultiSelectMarkers.setEnabled(true);
        searchBar.setEnabled(false);
        barMultiSelectMarkers.container.refreshRect();

        markers.ForEach(m => { m.ToggleMultiSelect(false); });
        RefreshSelectedLabelText();
    }

    public void HideMultiSelectView()
    {
        if (IsInMultiSelectMode()) {
            currentMode = eModes.NORMAL;
            markers.ForEach(m => { m.RefreshState(MarkerElement2.State.NORMAL); });
            barMultiSelectMarkers.setEnabled(false);
            selectedCountLabel.setEnabled(false);
            searchBar.setEnabled(true);
        }
    }

    public void ToggleMultiSelectBar(bool visible)
    {
        barMultiSelectMarkers.setEnabled(visible);
        barMultiSelectMarkers.container.refreshRect();
    }

    /// <summary>
    /// Picks every entry, including filtered ones, then notifies listeners.
    /// </summary>
    void OnMultiSelectPickAllClicked()
    {
        markers.ForEach(m => { m.ToggleMultiSelect(true); });
        if (multiSelectedMarkersChanged != null)
        {
            multiSelectedMarkersChanged();
        }
        RefreshSelectedLabelText();
    }

    void OnMultiSelectStartEdit()
    {
        if (multiSelectStartEdit != null)
        {
            multiSelectStartEdit();
        }
    }
    
    void OnMultiSelectCancelClicked()
    {
        if (multiSelectCancel != null)
        {
            multiSelectCancel();
        }
    }

    public bool IsInExportMode()
    {
        return currentMode == eModes.EXPORT;
    }

    /// <summary>
    /// Entering export mode pre-picks every entry.
    /// </summary>
    public void ShowExportView()
    {
        currentMode = eModes.EXPORT;
        selectedCountLabel.setEnabled(true);
        barExportSelectMarkers.setEnabled(true);
        searchBar.setEnabled(false);
        barExportSelectMarkers.container.refreshRect();

        markers.ForEach(m => { m.ToggleSelectForExport(true); });
        RefreshSelectedLabelText();
    }

    public void HideExportView()
    {
        if (IsInExportMode())
        {
            currentMode = eModes.NORMAL;
            markers.ForEach(m => { m.RefreshState(MarkerElement2.State.NORMAL); });
            
            barExportSelectMarkers.setEnabled(false);
            selectedCountLabel.setEnabled(false);
            searchBar.setEnabled(true);
        }
    }

    void OnExportDoneClicked()
    {
        if (exportDone != null)
        {
            exportDone();
        }
        RefreshSelectedLabelText();
    }

    void OnExportUnselectClicked()
    {
        markers.ForEach(m => { m.ToggleSelectForExport(false); });
        RefreshSelectedLabelText();
	}

    /// <summary>
    /// Cancel unpicks everything first, so exportDone handlers see an empty selection.
    /// </summary>
    void OnExportCancelClicked()
    {
        OnExportUnselectClicked();
        OnExportDoneClicked();
	}

	/// <summary>
	/// Clears the view builder and the list in place, which keeps the linked instance valid.
	/// </summary>
	void Clear()
	{
		viewBuilder.Clear();
		markers.Clear();
		ClearSelectedMarker();
	}
	
	/// <summary>
	/// Inserts each new entry at its sorted place by binary search, which relies on the list
	/// already being sorted with the same ordering. A negative result is the complement of the
	/// insertion point, so ~idx gives the slot; an equal match inserts before the found entry. New
	/// entries take the current mode's state, so they are pickable like the rest.
	/// </summary>
	public void AddNewMarkers(List<MarkerComponent> markerComps)
	{
		var comparer = new MarkersHelper.MarkerComparer ();
		foreach (var comp in markerComps)
		{
			var el = CreateMarker(comp);

			if (el == null)
				continue;

			int idx = markers.BinarySearch(el, comparer);
			if (idx < 0)
			{
				idx = ~idx;
				markers.Insert (idx, el);
			}
			else
			{
				markers.Insert (idx, el);
			}

            if (IsInExportMode())
            {
                el.RefreshState(MarkerElement2.State.SELECT);
            }
            
            if (IsInDeleteMode())
            {
                el.RefreshState(MarkerElement2.State.DELETE);
            }
            
            if (IsInMultiSelectMode())
            {
                el.RefreshState(MarkerElement2.State.MULTI_SELECT);
            }
        }

        RefreshNoElementsLabel ();
		FireListChanged();

		if (selectedMarker == null)
			SelectFirstMarker();
	}

	//returns null if contains same issue GUID
	MarkerElement2 CreateMarker(MarkerComponent markerComp)
	{
		//check if markers contains issue with such guid
		if (markers.Exists (m => m.markerComponent.data.GUID == markerComp.data.GUID))
			return null;

        // Wires every entry callback to this list, so clicks inside an entry are routed through
        // the mode logic here.
        MarkerElement2 marker = new MarkerElement2(markerComp);
		marker.onArrow += OnMarkerArrowClick;
		marker.onSelect += OnMarkerSelectClick;
		marker.onAreaClicked += OnMarkerAreaClicked;
        marker.onAreaSelectShiftClicked += HandleAreaSelectShiftClicked;
        marker.onAreaDoubleClicked += HandleonAreaDoubleClicked;

		// Visibility is applied before the entry is added, so isFiltered is already correct when
		// the no-elements label and the scroll offsets are computed.
		var toUpdate = new System.Collections.Generic.List< MarkerElement2 >();
		toUpdate.Add(marker);
		RefreshVisibility(toUpdate);
		return marker;
	}

	/// <summary>
	/// Picks every unfiltered entry from the selected one to the clicked one, both included and in
	/// either direction; without a selection, or with a filtered one, the range starts at index 0.
	/// For example, selected at 2 and clicked at 5 picks 2 to 5. It only adds picks and never
	/// removes them.
	/// </summary>
	void HandleAreaSelectShiftClicked(MarkerElement2 clickedMarker)
    {
        if (IsInDeleteMode() || IsInExportMode() || IsInMultiSelectMode())
        {            
			Action<MarkerElement2> pickMethod = m => { };

            if (IsInDeleteMode())
            {
	            pickMethod = m => { m.ToggleSelectForDelete(true); };
            }
            else if (IsInExportMode())
            {
	            pickMethod = m => { m.ToggleSelectForExport(true); };
            }
            else if (IsInMultiSelectMode())
            {
	            pickMethod = m => { m.ToggleMultiSelect(true); };
            }

            int fromIndex = ((selectedMarker != null) && (!selectedMarker.isFiltered))
                ? markers.FindIndex(m => m == selectedMarker) 
                : 0;
            int toIndex = markers.FindIndex(m => m == clickedMarker);

            if (fromIndex >= 0 && toIndex >= 0)
            {
                int minIndex = Math.Min(fromIndex, toIndex);
                int maxIndex = Math.Max(fromIndex, toIndex);
                for (int i = minIndex; i <= maxIndex; ++i)
                {
					if (markers[i].isFiltered)
						continue;
                    pickMethod(markers[i]);
                }
                RefreshSelectedLabelText();
            }
        }

        // In multi-select mode listeners are notified even when no range was found.
        if (IsInMultiSelectMode() && multiSelectedMarkersChanged != null)
        {
            multiSelectedMarkersChanged();
        }
    }

	/// <summary>
	/// Re-sorts with the shared comparison and notifies listeners, because row order changes.
	/// </summary>
	public void SortMarkers()
	{
		markers.Sort(MarkersHelper.MarkerCompare);
		FireListChanged();
	}

    /// <summary>
    /// Selects the first unfiltered entry weakly; if everything is filtered, the selection stays as
    /// it is.
    /// </summary>
    public void SelectFirstMarker()
	{
		if (!markers.Any ())
			return;

		var first = markers.Find (m => !m.isFiltered);
		if (first != null)
			SelectMarker (first, MarkerElement2.eHighlight.WEAK);
	}

	/// <summary>
	/// A strongly highlighted entry is never downgraded to weak here.
	/// </summary>
	public void SelectMarkerWeakIfNotStrong(MarkerComponent comp)
	{
        MarkerElement2 marker = FindBy(comp);
        if (marker != null) 
        {
            if (marker.highlight == MarkerElement2.eHighlight.STRONG) { return; }
            SelectMarker(marker, MarkerElement2.eHighlight.WEAK);
		}
	}

    /// <summary>
    /// If the component is not listed, FindBy returns null and the current selection is cleared.
    /// </summary>
    public void SelectMarker(MarkerComponent comp, MarkerElement2.eHighlight highlight)
	{
        MarkerElement2 marker = FindBy(comp);
        SelectMarker(marker, highlight);
    }

	public void ClearSelectedMarker()
	{
		MarkerElement2 marker = null;
		SelectMarker(marker, MarkerElement2.eHighlight.NONE);
	}

	/// <summary>
	/// The old entry is unhighlighted before the field is replaced, so at most one entry carries a
	/// highlight. A strong highlight also turns on fly mode. Both change events fire on every call,
	/// even when the same entry or null is selected again.
	/// </summary>
	void SelectMarker(MarkerElement2 marker, MarkerElement2.eHighlight highlight)
	{
		if (selectedMarker != null)
		{
			selectedMarker.SetHighlight(MarkerElement2.eHighlight.NONE);
		}
		selectedMarker = marker;

		if (selectedMarker != null)
		{
			selectedMarker.SetHighlight(highlight);
			aux.Singleton<Markers2>.Instance.SyncComments(selectedMarker.markerComponent.data);

			if (highlight == MarkerElement2.eHighlight.STRONG)
			{
				aux.Singleton<FeaturesHlp>.Instance.FlyMode = true;
			}

			ScrollTo(selectedMarker);
		}

        if (selectedMarkerChanged != null)
            selectedMarkerChanged();

        if (highlightChanged != null)
            highlightChanged();

    }

	/// <summary>
	/// The row's top offset is the number of unfiltered entries before it times itemHeight. For
	/// example, 4 visible rows before it give 384; in a 300-high view scrolled to 0, 384 &gt; 0 +
	/// 300 - 96, so it scrolls to 384 - 300 + 96 = 180, putting the row at the bottom. A row above
	/// the viewport is scrolled to the top instead.
	/// </summary>
	void ScrollTo(MarkerElement2 marker)
	{
		if (marker.isFiltered)
			return;

		float scrollY = 0;
		bool markerFound = false;
		for (int i = 0; i < markers.Count; i++)
		{
			if (markers[i] == marker)
			{
				markerFound = true;
				break;
			}

			if (!markers[i].isFiltered)
				scrollY += itemHeight;
		}

		if (!markerFound)
			return;

		var viewRect = scrollView.getAbsoluteRect ();

		float mtop = scrollY;
		float scrolltop = scrollView.scrollPosition.y;
		if (mtop < scrolltop)
		{
			scrollView.scrollTo (new Vector2 (0, mtop), 0.1f);
		}
		else if (mtop > scrolltop + viewRect.height - itemHeight)
		{
			scrollView.scrollTo (new Vector2 (0, mtop - viewRect.height + itemHeight), 0.1f);
		}
	}

	/// <summary>
	/// A null component returns null at once instead of matching an entry whose component is null.
	/// </summary>
	MarkerElement2 FindBy(MarkerComponent comp)
	{
		if (comp == null)
			return null;

		return markers.Where (m => m.markerComponent == comp).FirstOrDefault ();
	}

}
