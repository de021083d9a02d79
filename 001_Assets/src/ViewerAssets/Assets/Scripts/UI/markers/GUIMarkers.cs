/*
 * Runs the markers side panel: a list of markers plus info, chat and filter panels, whose
 * visibility is animated by the sibling GUIMarkersAnimation component. Awake connects events from
 * Markers2, the project opener, revision control and the account controller to refresh calls on
 * the list and panels. It also passes list and selection changes on through its own events. The
 * list's selected marker is the shared state that every panel reads in RefreshPanel. Delete,
 * export and multi-select are list modes that are never on together: entering one leaves the
 * others, blocks the other panels, freezes the filter text field and disables the toolbar, and
 * leaving it undoes all of that.
 */
using amazon.lib;
using application.logic;
using aux;
using iGUI;
using services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ui.common;
using ui.gallery;
using ui.screens;
using ui.tasks;
using ui.viewpnt;
using UnityEngine;
using vib;
using vim;
using vim4;

/// <summary>
/// Both required components are added by Unity with this one, so the
/// GetComponent&lt;GUIMarkersAnimation&gt;() call in Awake always finds one.
/// </summary>
[RequireComponent(typeof(iGUI.iGUIElement))]
[RequireComponent(typeof(GUIMarkersAnimation))]
public class GUIMarkers : MonoBehaviour
{
	/// <summary>
	/// Both extensions are stored without the leading dot for use in dialog patterns and default
	/// formats. Import and export compare against ".bcfzip" with the dot, because Path.GetExtension
	/// returns it that way.
	/// </summary>
	private const string evvirelExt = "vimmrk";
	private const string bcfExt = "bcfzip";

	/// <summary>
	/// May be null; every use checks it first. It is attached and detached only through
	/// SetCurrentToolBar.
	/// </summary>
	private IssueTrackerToolbar currentToolbar;

	private GUIMarkersAnimation		animationController;

    [SerializeField] private iGUIElement							topBar2;
	[SerializeField] private ToggleButton2							filtersButton;
	[SerializeField] private ToggleButton2							chatButton;
	[SerializeField] private ToggleButton2							infoButton;
	[SerializeField] private ToggleButton							toggleAllButton;
	

	[SerializeField] public GUIMarkersList							markersList;
	[SerializeField] public iGUIMarkerInfo							markerInfo;
	[SerializeField] public GUIMarkerChat							markerChat;
	[SerializeField] public MarkerFilers							markerFilters;
	[SerializeField] private SimpleFilterViewImpl					filterInput;

	/// <summary>
	/// Starts with an empty handler, so the chat forwarder in Awake can invoke it with no null
	/// check. The other events are checked before they are raised.
	/// </summary>
	public event System.Action<Marker.Comment> OnCommentClicked = (Marker.Comment c) => { };
    public event Action<MarkerElement2> OnSelectedMarkerChanged;
    public event Action<MarkerComponent, Marker.Field> OnSelectedMarkerPropsChanged;
	public event Action<List<MarkerElement2>> OnMarkersListChanged;
	public event Action<int> OnOpenedPanelsCountChanged;
	public event Action<MarkerElement2> OnUserSelectedMarker;

	/// <summary>
	/// The count comes from the animation controller, so it is raised from animation-finished
	/// callbacks, after a show or hide has completed.
	/// </summary>
	private void FirePanelsChanged()
	{
		if (OnOpenedPanelsCountChanged != null)
		{
			OnOpenedPanelsCountChanged(this.animationController.VisiblePanelsCount());
		}
	}

	public int VisiblePanelsCount()
	{
		return this.animationController.VisiblePanelsCount();
	}

	/// <summary>
	/// Handlers are removed from the old toolbar before they are added to the new one. Passing the
	/// same toolbar again therefore leaves exactly one subscription per event. Passing null
	/// detaches and disables the old toolbar only.
	/// </summary>
	public void SetCurrentToolBar(IssueTrackerToolbar toolbar)
	{
		if (this.currentToolbar != null)
		{
			this.currentToolbar.ToggleOperationsEnabled(false);
			this.currentToolbar.OnDeleteClicked -= OnDeleteClicked;
			this.currentToolbar.OnMultiSelectClicked -= OnMultiSelectClicked;
			this.currentToolbar.OnExportClicked -= OnExportClicked;
			this.currentToolbar.OnImportClicked -= OnImportClicked;
			this.currentToolbar.OnMarkAllReadClicked -= MarkAllRead;
		}

		this.currentToolbar = toolbar;
		if (this.currentToolbar != null)
		{
			this.currentToolbar.ToggleOperationsEnabled(true);
			this.currentToolbar.OnDeleteClicked += OnDeleteClicked;
			this.currentToolbar.OnMultiSelectClicked += OnMultiSelectClicked;
			this.currentToolbar.OnExportClicked += OnExportClicked;
			this.currentToolbar.OnImportClicked += OnImportClicked;
			this.currentToolbar.OnMarkAllReadClicked += MarkAllRead;

			this.currentToolbar.RefreshReportingAccessibility();
		}
	}
	
	protected void Awake()
	{
		// The list is rebuilt on every project unload except one that is part of quitting.
		aux.Singleton<ProjectOpener>.Instance.BeforeUnload += delegate(Project p, bool onQuit)
		{
			if (!onQuit)
			{
				markersList.RebuildList();
			}
		};

		this.markersList.OnListChanged += delegate(List<MarkerElement2> markers)
		{
			if (OnMarkersListChanged != null)
			{
				OnMarkersListChanged(markers);
			}
		};

		// Info and chat are refreshed even while hidden, so they already show the selected marker
		// when they next open.
		Markers2.Instance.OnMarkersLoaded += delegate()
		{
			this.markersList.RebuildList();
			this.RefreshPanel(this.markerInfo, true);
			this.RefreshPanel(this.markerChat, true);
		};

		// A marker the user has just created opens the info panel. Scene and gallery clicks below
		// open the chat instead.
		Markers2.Instance.OnMarkerCreatedByUser += delegate(MarkerComponent m)
		{
			UnityEngine.Debug.LogWarning("handle markerCreatedByUser");
			this.OpenMarkersAndPanels(m, false, true);
		};

		Markers2.Instance.OnMarkerClickedInScene += delegate(MarkerComponent m)
		{
			this.OpenMarkersAndPanels(m, true, false);
		};

		Markers2.Instance.OnToMarkerFromGallery += delegate(MarkerComponent m)
		{
			this.OpenMarkersAndPanels(m, true, false);
		};

		Markers2.Instance.OnMarkerClickedInGUI += this.OnMarkerClickedInGUI;
		Markers2.Instance.OnMarkerDoubleClickedInGUI += this.HandleMarkerDoubleClickedInGUI;

		Markers2.Instance.OnMarkersDeleted += this.OnMarkersDeleted;
		Markers2.Instance.OnMarkersAdded += this.HandleMarkersAdded;

		Markers2.Instance.OnMarkerChanged += this.HandleMarkerChanged;

		AccountController.Instance.TeamChanged += this.HandleTeamChanged;

		Markers2.Instance.OnTagsChanged += this.HandleTagsChanged;

		Markers2.Instance.OnCommentsReaded += this.HandleCommentsReaded;
		Markers2.Instance.OnMarkerReaded += this.HandleMarkerReaded;

		Markers2.Instance.OnReturnerdFromOffline += this.HandleReturnerdFromOffline;

		Markers2.Instance.OnLoadedProjectChanged += this.HandleLoadedProjectChanged;

		// Any added, removed or changed document refreshes the sheet choices in the filters.
		RevisionControl.Instance.Prj4_AddedDocuments += delegate(List<vib.Project.IDocument> list)
		{
			this.markerFilters.HangeSheetsChanged();
		};

		RevisionControl.Instance.Prj4_RemovedDocuments += delegate(List<vib.Project.IDocument> list)
		{
			this.markerFilters.HangeSheetsChanged();
		};

		RevisionControl.Instance.Prj4_ChangedDocuments += delegate(List<Project.DocumentChange> list)
		{
			this.markerFilters.HangeSheetsChanged();
		};

		this.markerChat.OnCommentClicked += delegate(Marker.Comment c)
		{
			this.OnCommentClicked(c);
		};

		this.markersList.deleteDone += this.OnDeleteDone;

		this.markersList.exportDone += this.HandleExport;
		this.markersList.multiSelectStartEdit += this.HandleMultiSelectStartEdit;
		this.markersList.multiSelectCancel += this.HandleMultiSelectCancel;
		this.markersList.selectedMarkerChanged += this.HandleSelectedMarkerChanged;
		this.markersList.multiSelectedMarkersChanged += delegate()
		{
			this.RefreshPanel(this.markerInfo, false);
		};

		// The info panel's apply and cancel buttons serve multi-select editing only.
		this.markerInfo.applyButton.clickCallback += this.HandleMultiSelectApply;
		this.markerInfo.cancelButton.clickCallback += this.HandleMultiSelectCancelInfoEdit;

		// The two filters are registered once here. The panel filters get OrderID 0, and the
		// free-text filter request is created with 1.
		this.markerFilters.OrderID = 0;
		AddFilter(this.markerFilters);

		AddFilter(new MarkerFilterRequest(this.filterInput, 1));

		// Start, every panel toggle and VisiblePanelsCount depend on this reference.
		this.animationController = this.GetComponent<GUIMarkersAnimation>();

		this.filtersButton.clickCallback += this.OnFlitersClicked;
		this.chatButton.clickCallback += this.OnChatClicked;
		this.infoButton.clickCallback += this.OnInfoClicked;
		this.toggleAllButton.clickCallback += this.ToggleMarkersClicked;

		markerInfo.togglingSingleEditGUI += this.OnSingleInfoEditToggle;
	}

	/// <summary>
	/// Every marker is marked read, and its comments are read only when it has unread ones. For
	/// example, a marker with UnreadComments 0 gets ReadMarker alone, while one with 3 also gets
	/// ReadComments.
	/// </summary>
	private void MarkAllRead()
	{
		foreach (MarkerComponent comp in Markers2.Instance.markers)
		{
			Markers2.Instance.ReadMarker(comp);
			if (comp.data.UnreadComments > 0)
				Markers2.Instance.ReadComments(comp);
		}
	}

	public void AddFilter(FilterRequest<MarkerElement2> filter)
	{
		this.markersList.AddFilter(filter);
	}

	public void RemoveFilter(FilterRequest<MarkerElement2> filter)
	{
		this.markersList.RemoveFilter(filter);
	}

	public MarkerElement2 selectedMarker
	{
		get { return this.markersList.selectedMarker; }
	}

	public Marker selectedVimMarker
	{
		// Null when nothing is selected; otherwise the data behind the list's selected element.
		get { return this.selectedMarker == null ? null : this.selectedMarker.markerComponent.data; }
	}

	/// <summary>
	/// The panels are refreshed before listeners are told, so a listener that reads the panels sees
	/// the new marker.
	/// </summary>
	void HandleSelectedMarkerChanged()
	{
		this.RefreshVisiblePanels();

		if (OnSelectedMarkerChanged != null)
			OnSelectedMarkerChanged(this.markersList.selectedMarker);
	}

	/// <summary>
	/// After reconnecting, comments are resynced only for the selected marker, and nothing happens
	/// when no marker is selected.
	/// </summary>
	void HandleReturnerdFromOffline()
	{
		if (this.markersList.selectedMarker != null)
		{
			Markers2.Instance.SyncComments(this.markersList.selectedMarker.markerComponent.data, null);
		}
	}

	private void OnDestroy()
	{
	}

	void Start()
	{
		// Only the list panel is shown at start, and the toggle buttons are then synced to that
		// state.
		this.animationController.SetVisibleAsDefault(GUIMarkersAnimation.ePanel.LIST);
		this.RefreshAllButtons();
	}
	
	/// <summary>
	/// Any text typed into the free-text field yields the "no matches" text in place of a summary
	/// of the filters. With the field empty, markerFilters builds the string.
	/// </summary>
	public string GetFiltersString()
	{
		if(!string.IsNullOrEmpty(filterInput.TextField.Value))
			return UserText.NoMatchesFound;

		return markerFilters.GetFiltersString();
	}

	/// <summary>
	/// Both panels are updated only if they are visible at the moment.
	/// </summary>
	private void RefreshVisiblePanels()
	{
		RefreshPanel(markerChat, false);
		RefreshPanel(markerInfo, false);
	}

	void OnMarkerClickedInGUI(MarkerComponent comp)
	{
		this.SelectMarkerStrong(comp);
	}

	/// <summary>
	/// A double-click selects the marker and opens the chat if it is hidden; it never closes the
	/// chat.
	/// </summary>
	private void HandleMarkerDoubleClickedInGUI(MarkerComponent comp)
	{
		this.OnMarkerClickedInGUI(comp);
		if (!this.markerChat.IsVisible)
		{
			this.ToggleChat();
		}
	}

	/// <summary>
	/// At most one panel is opened per call, and chat takes priority. With both flags true and the
	/// chat already visible, the else branch opens info instead. With both true and both hidden,
	/// only the chat opens.
	/// </summary>
	public void OpenMarkersAndPanels(MarkerComponent comp, bool openChat, bool openInfo)
	{
		this.SelectMarkerStrong(comp);
		if (openChat && openInfo)
		{
			Debug.LogError("animation wont work");
		}

		if (openChat && !this.markerChat.IsVisible)
		{
			this.ToggleChat();
		}
		else if (openInfo && !this.markerInfo.IsVisible)
		{
			this.ToggleInfo();
		}

	}

	public void ClearSelectedMarker()
	{
		markersList.ClearSelectedMarker();
	}


	public void SelectMarker(MarkerComponent comp)
	{
		this.SelectMarkerStrong(comp);
	}

	/// <summary>
	/// Every user-driven selection uses the STRONG highlight. The deletion path uses
	/// SelectNextMarkerWeakly instead.
	/// </summary>
	private void SelectMarkerStrong(MarkerComponent comp)
	{
		this.markersList.SelectMarker(comp, MarkerElement2.eHighlight.STRONG);
	}

	private void HandleMarkersAdded(List<MarkerComponent> comps)
	{
		this.markersList.AddNewMarkers(comps);
	}

	/// <summary>
	/// The info panel and the list update for any marker. The event fires only when the changed
	/// marker's GUID matches the selected one.
	/// </summary>
	void HandleMarkerChanged(MarkerComponent comp, Marker.Field field)
	{
		this.markerInfo.HandleFieldChanged(comp, field);
		this.markersList.HandleMarkerChanged(comp);

		if (this.selectedMarker != null && this.selectedMarker.markerComponent.data.GUID == comp.data.GUID && OnSelectedMarkerPropsChanged != null)
			OnSelectedMarkerPropsChanged(comp, field);
	}

	/// <summary>
	/// Comments arriving for a marker update the chat, the list row and the info panel. This method
	/// is public, so the caller supplies the comment list.
	/// </summary>
	public void HandleMarkerCommentsAdded(MarkerComponent marker, List<Marker.Comment> comments)
	{
		this.markerChat.HandleMarkerCommentsAdded(marker, comments);
		this.markersList.HandleMarkerChanged(marker);
		this.markerInfo.HandleMarkerCommentsAdded(marker);
	}

	/// <summary>
	/// When the selected marker is among the deleted ones, the selection moves to a next marker
	/// before the elements are removed, so the selection never points at a removed row. Both
	/// branches delete the same list.
	/// </summary>
	void OnMarkersDeleted(List<MarkerComponent> comps)
	{
		if (this.markersList.selectedMarker != null && comps.Exists((MarkerComponent m) => m.data.GUID == this.markersList.selectedMarker.markerComponent.data.GUID))
		{
			this.markersList.SelectNextMarkerWeakly(comps);
			this.markersList.DeleteMarkers(comps);
		}
		else
		{
			this.markersList.DeleteMarkers(comps);
		}
	}

	/// <summary>
	/// A team change can alter user choices in the filters and the info panel, and what the toolbar
	/// lets the user report.
	/// </summary>
	void HandleTeamChanged(List<Project.TeamUser> users)
	{
		this.markerFilters.HangeTeamChanged();
		this.markerInfo.HangleTeamChanged();

		if (this.currentToolbar != null)
		{
			this.currentToolbar.RefreshReportingAccessibility();
		}
	}

	/// <summary>
	/// Switching projects turns toolbar operations back on even if a mode had disabled them. It
	/// also refreshes the sheet filters for the new project.
	/// </summary>
	private void HandleLoadedProjectChanged(Project obj)
	{
		if (this.currentToolbar != null)
		{
			this.currentToolbar.ToggleOperationsEnabled(true);
			this.currentToolbar.RefreshReportingAccessibility();
		}
		
		this.markerFilters.HangeSheetsChanged();
	}

	void HandleTagsChanged()
	{
		this.markerFilters.HandleTagsChanged();
		this.markerInfo.HandleTagsChanged();
	}

	void HandleCommentsReaded(MarkerComponent comp)
	{
		this.markersList.HandleCommentsReaded(comp);
		this.markerInfo.HandleCommentsReaded(comp);
	}

    void HandleMarkerReaded(MarkerComponent comp)
    {
        this.markerInfo.HandleMarkerReaded(comp);
    }

	/// <summary>
	/// While a single marker is being edited in the info panel, the toolbar, top bar, list, filters
	/// and chat are all locked. Delete and export modes are left on entry. On exit the same calls
	/// run with the flag inverted.
	/// </summary>
	private void OnSingleInfoEditToggle(bool editEnabled)
	{
		if (this.currentToolbar != null)
		{
			this.currentToolbar.ToggleOperationsEnabled(!editEnabled);
		}

		if (editEnabled)
		{
			if (this.markersList.IsInDeleteMode())
			{
				this.markersList.HideDeleteView();
			}

			if (this.markersList.IsInExportMode())
			{
				this.markersList.HideExportView();
			}
		}
		this.topBar2.setEnabled(!editEnabled);

		this.markersList.ToggleBlock(editEnabled);
		this.markerFilters.ToggleBlock(editEnabled);
		this.markerChat.ToggleBlock(editEnabled);
	}

	/// <summary>
	/// Every chosen path is imported on its own. The extension test is exact and case-sensitive, so
	/// "a.BCFZIP" takes the native import. The statistic is recorded for each file even when its
	/// import fails, because ImportFile catches the exception.
	/// </summary>
	public void OnImportClicked()
	{
		Action<bool, string[]> callback = (chosen, paths) =>
		{
			if (chosen)
			{
				foreach (string s in paths)
				{
					bool isBCF = System.IO.Path.GetExtension(s) == ".bcfzip";
					if (isBCF)
					{
						// The foreach variable is a fresh copy on each pass, and ImportFile runs
						// the lambda at once, so each import gets its own path.
						ImportFile(s, () => Marker.api.ImportFromBCF(s, false));
					}
					else
					{
						ImportFile(s, () => Marker.api.Import(s));
					}

					Statistics.AddStat(StatActionType.Tool_MarkerImported, "type", isBCF ? "BCF" : "Vimmrk");
				}
			}
		};

		// Each key is the label the dialog shows and each value is its pattern. The first entry
		// joins both patterns with a semicolon.
		Dictionary<string, string> availableType = new Dictionary<string, string>()
		{
			{ $"All (*.{evvirelExt}, *.{bcfExt})" , $"*.{evvirelExt};*.{bcfExt}"},
			{ $"Evvirel (*.{evvirelExt})" , $"*.vimmrk"},
			{ $"BCF (*.{bcfExt})" , $"*.bcfzip"}
		};

		NativeDialogs.OpenSelectFileDialog(callback, availableType, true);
	}

	// A file of issues that cannot be read is told to the user (its name and the reason), as a failed sheet import is.
	private static void ImportFile(string path, Action import)
	{
		try
		{
			import();
		}
		catch (Exception e)
		{
			Trace.Error(string.Format("{0}: {1}", System.IO.Path.GetFileName(path), e.Message));
		}
	}

	/// <summary>
	/// A button's state is 1 when its panel is visible. The toggle-all button is 1 when more than
	/// one panel is visible.
	/// </summary>
	private void RefreshAllButtons()
	{
		filtersButton.CurrentState = this.animationController.IsVisible(GUIMarkersAnimation.ePanel.FILTERS) ? 1 : 0;
		chatButton.CurrentState = this.animationController.IsVisible(GUIMarkersAnimation.ePanel.CHAT) ? 1 : 0;
		infoButton.CurrentState = this.animationController.IsVisible(GUIMarkersAnimation.ePanel.INFO) ? 1 : 0;
		toggleAllButton.CurrentState = this.animationController.IsVisibleMoreThanOne() ? 1 : 0;
	}

	/// <summary>
	/// With more than one panel visible, everything hides; otherwise everything shows. Visibility
	/// is captured before showing, so only panels that were hidden get refreshed once the animation
	/// ends.
	/// </summary>
	private void ToggleMarkersClicked()
	{
		if (this.animationController.IsVisibleMoreThanOne())
		{
			this.animationController.HideAll(this.RefreshAllButtons);
		}
		else
		{
			bool chatVisible = this.markerChat.IsVisible;
			bool infoVisible = this.markerInfo.IsVisible;

			System.Action callback = delegate()
			{
				this.RefreshAllButtons();

				// if some panels became visible within callback
				if (!chatVisible && this.markerChat.IsVisible)
				{
					this.RefreshPanel(this.markerChat, false);
				}

				if (!infoVisible && this.markerInfo.IsVisible)
				{
					this.RefreshPanel(this.markerInfo, false);
				}
			};

			this.animationController.ShowAll(callback);
		}
			
		this.FirePanelsChanged();
	}

	/// <summary>
	/// Hooked to the filter field's ShouldChangeValue while a list mode is active, so every edit is
	/// rejected. Each Show adds it and the matching Hide removes it.
	/// </summary>
	bool ReturnFalse(string arg1, string arg2)
	{
		return false;
	}

	/// <summary>
	/// Open edit panels are closed and other list modes are left before multi-select starts, so
	/// only one mode is ever active.
	/// </summary>
	public void OnMultiSelectClicked()
	{
		this.markerInfo.ForceCloseAnyEditPanel();

		this.topBar2.setEnabled(false);
		if (this.markersList.IsInDeleteMode())
		{
			this.markersList.HideDeleteView();
		}
		if (this.markersList.IsInExportMode())
		{
			this.markersList.HideExportView();
		}

		ShowMultiSelectView();
	}

	/// <summary>
	/// The mode check keeps repeated clicks from blocking panels again or adding ReturnFalse twice.
	/// The info panel is opened, or refreshed into its multiple view, and then blocked until
	/// editing starts.
	/// </summary>
	private void ShowMultiSelectView()
	{
		if (!this.markersList.IsInMultiSelectMode())
		{
			if (this.currentToolbar != null)
			{
				this.currentToolbar.ToggleOperationsEnabled(false);
				this.currentToolbar.multiSelectButton.On();
			}

			this.markersList.ShowMultiSelectView();
			this.markerFilters.ToggleBlock(true);
			if (this.infoButton.IsOff)
			{
				this.ToggleInfo();
			}
			else
			{
				this.RefreshPanel(this.markerInfo, false);
			}

			this.markerInfo.ToggleBlock(true);
			this.markerChat.ToggleBlock(true);

			filterInput.TextField.ShouldChangeValue += ReturnFalse;
		}
	}

	/// <summary>
	/// Editing reverses the blocks: info becomes editable while the list and its multi-select bar
	/// are locked. Cancelling the edit restores the selection state.
	/// </summary>
	void HandleMultiSelectStartEdit()
	{
		this.markerInfo.ToggleBlock(false);
		this.markersList.ToggleBlock(true);
		this.markersList.ToggleMultiSelectBar(false);
	}

	void HandleMultiSelectCancelInfoEdit()
	{
		this.markerInfo.ToggleBlock(true);
		this.markersList.ToggleBlock(false);

		this.markersList.ToggleMultiSelectBar(true);
	}

	/// <summary>
	/// For example, 5 of 5 applied shows multiChangesApplied with 5, and 3 of 5 shows
	/// multiChangesAppliedPartially with 5 and 3. When none succeed, no message or statistic is
	/// produced.
	/// </summary>
	void HandleMultiSelectApply()
	{
		int successfull = 0;
		int all = 0;
		this.markerInfo.ApplyMultipleChanges(out successfull, out all);

		// The mode must end before the refresh, because RefreshPanel picks the single or multiple
		// info view from IsInMultiSelectMode.
		HideMultiSelectView();

		this.topBar2.setEnabled(true);

		this.RefreshPanel(this.markerInfo, false);

		if (successfull > 0)
		{
			Statistics.AddStat(StatActionType.Bulk_MarkersChanged, (IDictionary<string, string>)null);
			if (successfull == all)
			{
				Trace.Warning(string.Format(UserText.multiChangesApplied, successfull));
			}
			else
			{
				Trace.Warning(string.Format(UserText.multiChangesAppliedPartially, all, successfull));
			}
		}
	}

	void HandleMultiSelectCancel()
	{
		this.HideMultiSelectView();

		this.topBar2.setEnabled(true);

		this.RefreshPanel(this.markerInfo, false);
	}

	/// <summary>
	/// Guarded by the mode check, so it is a no-op outside multi-select. The refresh at the end
	/// switches info back to the single view of the selected marker.
	/// </summary>
	private void HideMultiSelectView()
	{
		if (this.markersList.IsInMultiSelectMode())
		{
			if (this.currentToolbar != null)
			{
				this.currentToolbar.ToggleOperationsEnabled(true);
				this.currentToolbar.multiSelectButton.Off();
			}

			this.markerFilters.ToggleBlock(false);
			this.markerInfo.ToggleBlock(false);
			this.markerChat.ToggleBlock(false);
			this.markersList.ToggleBlock(false);
			this.markersList.HideMultiSelectView();

			filterInput.TextField.ShouldChangeValue -= ReturnFalse;
			this.RefreshPanel(this.markerInfo, false);
		}
	}

	/// <summary>
	/// This mirrors OnMultiSelectClicked for export mode.
	/// </summary>
	public void OnExportClicked()
	{
		this.markerInfo.ForceCloseAnyEditPanel();

		this.topBar2.setEnabled(false);
		if (this.markersList.IsInDeleteMode())
		{
			this.markersList.HideDeleteView();
		}
		if (this.markersList.IsInMultiSelectMode())
		{
			this.markersList.HideMultiSelectView();
		}

		ShowExportView();
	}

	private void ShowExportView()
	{
		if (!this.markersList.IsInExportMode())
		{
			if (this.currentToolbar != null)
			{
				this.currentToolbar.ToggleOperationsEnabled(false);
				this.currentToolbar.exportButton.On();
			}

			this.markersList.ShowExportView();
			this.markerFilters.ToggleBlock(true);
			this.markerInfo.ToggleBlock(true);
			this.markerChat.ToggleBlock(true);

			filterInput.TextField.ShouldChangeValue += ReturnFalse;
		}
	}

	private void HideExportView()
	{
		if (this.markersList.IsInExportMode())
		{
			if (this.currentToolbar != null)
			{
				this.currentToolbar.ToggleOperationsEnabled(true);
				this.currentToolbar.exportButton.Off();
			}

			this.markerFilters.ToggleBlock(false);
			this.markerInfo.ToggleBlock(false);
			this.markerChat.ToggleBlock(false);
			this.markersList.HideExportView();
			filterInput.TextField.ShouldChangeValue -= ReturnFalse;
		}
	}

	/// <summary>
	/// Names are suggested from the selection: several markers give the project title plus
	/// "_issues", and one marker with Id 42 gives "issue_42". The export view is hidden and the top
	/// bar re-enabled whether or not anything was selected. The file choice arrives later through
	/// the callback.
	/// </summary>
	void HandleExport()
	{
		List<Marker> selected = this.markersList.GetSelected().ConvertAll((MarkerElement2 m) => m.markerComponent.data);
		if(selected.Any())
		{
			Action<bool, string> callback = delegate(bool chosen, string path)
			{
				OnExportFileChosen(chosen, path, selected);
			};

			string suggestedName = String.Empty;
			if(selected.Count > 1)
			{
				suggestedName = $"{aux.Singleton<ProjectOpener>.Instance.LoadedProject.Title}_issues";
			}
			else
			{
				suggestedName = "issue_" + selected.First().Id;
			}

			string filters = String.Empty;
			// Label and pattern pairs are separated by "|" and the list ends with "||". The native
			// format is the default.
			filters =  $"Evvirel|*.{evvirelExt}|BCF|*.{bcfExt}||";
			string defaultFormat = evvirelExt;
			NativeDialogs.OpenSaveFileDialog(callback, suggestedName, filters, defaultFormat);
		}

		HideExportView();
		this.topBar2.setEnabled(true);
	}

	/// <summary>
	/// A cancelled dialog returns without exporting. Otherwise ProgressScreen drives the ExportImpl
	/// enumerator. Its cancel action reverts FeaturesController state, and its finish action forces
	/// progress to 1 and returns false.
	/// </summary>
	private void OnExportFileChosen(bool chosen, string path, List<Marker> selectedMarkers)
	{
		if (!chosen)
			return;

		IEnumerable<float> exporting = ExportImpl(selectedMarkers, path);
		Action onCancel = () => aux.Singleton<FeaturesController>.Instance.RevertState();
		Func<MessageBoxWindow.UserDecisionEnum, bool> onFinish = (result) =>
		{
			ExportingProgress = 1f;
			return false;
		};
		ProgressScreen.Run(exporting, onFinish, onCancel, true);
	}

	/// <summary>
	/// Shared by the export callbacks and the ExportImpl loop; reaching 1 ends the enumeration.
	/// </summary>
	private float ExportingProgress { get; set; }

	/// <summary>
	/// Stores the reported progress and always returns true.
	/// </summary>
	private bool UpdateProgress(float progress)
	{
		ExportingProgress = progress;
		return true;
	}

	/// <summary>
	/// Progress is set to 1 even on failure, so the ExportImpl loop stops. A non-Ok result is shown
	/// through Trace.Error.
	/// </summary>
	private void OnExportFinish(Result result)
	{
		ExportingProgress = 1f;
		if (result != Result.Ok)
		{
			Trace.Error(result.ToString());
			return;
		}
	}

	/// <summary>
	/// As an iterator, nothing here runs until ProgressScreen starts enumerating. It then resets
	/// progress, starts the export, and yields the current value until it reaches 1, followed by a
	/// final 1. If the export finishes inside the constructor, progress is already 1 and only that
	/// final 1 is yielded.
	/// </summary>
	private IEnumerable<float> ExportImpl(List<Marker> markers, string path)
	{
		ExportingProgress = 0f;

		// The chosen file's extension alone selects BCF or the native format, with a
		// case-sensitive comparison.
		bool doExportInBCF = System.IO.Path.GetExtension(path) == ".bcfzip";
		Statistics.AddStat(StatActionType.Tool_MarkerExported, "type", doExportInBCF ? "BCF" : "Vimmrk");
		new MarkerAPI.ExportFile(markers, doExportInBCF, path, UpdateProgress, OnExportFinish);

		ProgressScreen.OperationName = "Exporting";
		ProgressScreen.Information = string.Empty;
		while (ExportingProgress < 1f)
		{
			yield return ExportingProgress;
		}
		yield return 1f;
	}

	/// <summary>
	/// This mirrors OnMultiSelectClicked for delete mode.
	/// </summary>
	public void OnDeleteClicked()
	{
		this.markerInfo.ForceCloseAnyEditPanel();
		this.topBar2.setEnabled(false);

		if (this.markersList.IsInExportMode())
		{
			this.markersList.HideExportView();
		}
		if (this.markersList.IsInMultiSelectMode())
		{
			this.markersList.HideMultiSelectView();
		}

		this.ShowDeleteView();
	}

	/// <summary>
	/// The mode check keeps repeated entry from adding ReturnFalse twice or turning the toolbar
	/// button on again.
	/// </summary>
	private void ShowDeleteView()
	{
		if (!this.markersList.IsInDeleteMode())
		{
			if (this.currentToolbar != null)
			{
				this.currentToolbar.ToggleOperationsEnabled(false);
				this.currentToolbar.deleteButton.On();
			}

			this.markersList.ShowDeleteView();
			this.markerFilters.ToggleBlock(true);
			this.markerInfo.ToggleBlock(true);
			this.markerChat.ToggleBlock(true);

			filterInput.TextField.ShouldChangeValue += ReturnFalse;
		}
	}

	private void HideDeleteView()
	{
		if (this.markersList.IsInDeleteMode())
		{
			if (this.currentToolbar != null)
			{
				this.currentToolbar.ToggleOperationsEnabled(true);
				this.currentToolbar.deleteButton.Off();
			}

			this.markerFilters.ToggleBlock(false);
			this.markerInfo.ToggleBlock(false);
			this.markerChat.ToggleBlock(false);
			this.markersList.HideDeleteView();

			filterInput.TextField.ShouldChangeValue -= ReturnFalse;
		}
	}

	/// <summary>
	/// Runs when the list reports that a deletion has finished, ending delete mode and unlocking
	/// the top bar.
	/// </summary>
	void OnDeleteDone()
	{
		this.HideDeleteView();
		this.topBar2.setEnabled(true);
	}
	// handlers

	private void OnFlitersClicked()
	{
		this.OnViewButtonClicked(this.filtersButton, GUIMarkersAnimation.ePanel.FILTERS, null);
	}

	private void OnChatClicked()
	{
		this.ToggleChat();
	}

	/// <summary>
	/// The chat is filled before the animation starts, even while hidden, so it has content as it
	/// slides in. It is refreshed again after the animation in case it is now visible.
	/// </summary>
	private void ToggleChat()
	{
		this.RefreshPanel(this.markerChat, true);
		this.OnViewButtonClicked(this.chatButton, GUIMarkersAnimation.ePanel.CHAT, delegate()
		{
			this.RefreshPanel(this.markerChat, false);
		});
	}

	private void OnInfoClicked()
	{
		this.ToggleInfo();
	}

	/// <summary>
	/// Info is filled before it is toggled. Unlike chat, it gets no refresh after the animation.
	/// </summary>
	private void ToggleInfo()
	{
		this.RefreshPanel(this.markerInfo, true);
		this.OnViewButtonClicked(this.infoButton, GUIMarkersAnimation.ePanel.INFO, null);
	}

	/// <summary>
	/// Hidden panels are skipped unless evenIfHidden is set. Info shows the multiple view in
	/// multi-select mode, or else a single view of the selected marker or of null. Other panels get
	/// Refresh with the selected marker, or Clear when there is none.
	/// </summary>
	private void RefreshPanel(iMarkerPanel panel, bool evenIfHidden = false)
	{
		if (panel.IsVisible || evenIfHidden)
		{
			if (panel == this.markerInfo)
			{
				if (this.markersList.IsInMultiSelectMode())
				{
					this.markerInfo.SetMultipleView(this.markersList.GetSelected().ConvertAll((MarkerElement2 m) => m.markerComponent));
				}
				else if (this.markersList.selectedMarker != null)
				{
					this.markerInfo.SetSingleView(this.markersList.selectedMarker.markerComponent);
				}
				else
				{
					this.markerInfo.SetSingleView(null);
				}
			}
			else
			{
				if (this.markersList.selectedMarker != null)
				{
					panel.Refresh(this.markersList.selectedMarker.markerComponent);
				}
				else
				{
					panel.Clear();
				}
			}
		}
	}

	/// <summary>
	/// State 1 means the panel is shown, so a click hides it; otherwise it is shown. After the
	/// animation the callback resyncs the buttons, runs the caller's action and reports the new
	/// panel count.
	/// </summary>
	private void OnViewButtonClicked(ToggleButton2 button, GUIMarkersAnimation.ePanel view, System.Action onAnimationFinish = null)
	{
		System.Action callback = delegate()
		{
			this.RefreshAllButtons();
			if (onAnimationFinish != null)
			{
				onAnimationFinish();
			}
			FirePanelsChanged();
		};

		if (button.CurrentState == 1)
		{
			this.animationController.Hide(view, callback);
		}
		else
		{
			this.animationController.Show(view, callback);
		}
	}

	/// <summary>
	/// Each Hide call checks its own mode, so with no mode active this only re-enables the top bar.
	/// It then resets scene rendering, highlighting, transparency and layer opacity.
	/// </summary>
	public void Clean()
	{
		this.markerInfo.ForceCloseAnyEditPanel();
		this.HideDeleteView();
		this.HideExportView();
		this.HideMultiSelectView();
		this.topBar2.setEnabled(true);
        aux.Singleton<ClashToolbar>.Instance.ResumeRendering();
		aux.Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();
        LayerItemsTransparator.ResetTransparency();
        aux.Singleton<LayersTable>.Instance.SetOpaque(true, true);
	}
}
