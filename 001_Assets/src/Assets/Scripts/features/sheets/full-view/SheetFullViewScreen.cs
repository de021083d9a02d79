/*
 * Shows one project sheet at full size and keeps it in step with the issue tracker, sheet markers,
 * markups and marker snapshot previews. OpenFullViewAndSetSheet is the single entry point: when
 * the sheet changes it clears the old state, requests raster content asynchronously, picks the
 * legacy or PDVF view by body type, then runs a shared completion step that restores tracker mode,
 * shields and markups. ProcessStateChanging tears everything down when another screen takes over
 * and reopens lastSheetUUID on return. Gesture input follows a set of four conditions in
 * gestureEnableFlags, and issue creation or markup editing hands control to GUICreateIssueMarkup
 * and restores the screen in callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using aux;
using ui.common;
using vib;
using vib.db;
using amazon.lib;
using iGUI;
using UnityEngine;
using application.logic;
using Vector2 = UnityEngine.Vector2;

public partial class SheetFullViewScreen : ui.common.Screen, ITHandler, ISheetControl
{
	[SerializeField] private GestureSystem gestureSystem;
	[SerializeField] private Area backToGallery;
	[SerializeField] private Element zoomIn;
	[SerializeField] private Element fitToScreen;
	[SerializeField] private Element zoomOut;
	[SerializeField] private Element title;
	[SerializeField] private Element next;
	[SerializeField] private Element prev;
	[SerializeField] private ToggleButton toggleIssues;
	[SerializeField] private Element exportSheet;
	[SerializeField] private Element progressFullView;

	[SerializeField] private AddMarkerButton addMarker;
	[SerializeField] private List<iGUIElement> toggleOnScreenShot;
	[SerializeField] private LegacySheetView legacyView;
	[SerializeField] private PDVFSheetView pdvfView;
	/// <summary>
	/// Passed to gestureSystem with every sheet view and to markerLargePreview as a blocker; the
	/// top toolbar container is added to it at Awake.
	/// </summary>
	[SerializeField] private GUIGesturesHandler guiBlockers;
	/// <summary>
	/// Hidden while the issue tracker is open, in fullscreen and while an issue is being created;
	/// its enabled state is counted in topBorder.
	/// </summary>
	[SerializeField] private iGUIElement standartTopBars;
	/// <summary>
	/// Its right margin follows the width of the open tracker panels in RefreshLayout, and its
	/// enabled state is counted in topBorder.
	/// </summary>
	[SerializeField] private iGUIElement toolbar2;
	[SerializeField] private MarkerFullscreenToolbar fullscreenToolbar;

	/// <summary>
	/// Visible only while a selected marker with a snapshot is shown in markup mode; zoom, fit and
	/// HasTexture act on it instead of the sheet while it is visible.
	/// </summary>
	[SerializeField] private MarkerSnapshotPreview	markerLargePreview;

	[SerializeField] private MarkupManager markups;

	/// <summary>
	/// Shown only in Mode2D with the tracker open; its image rect is kept equal to the sheet view's
	/// document rect.
	/// </summary>
	[SerializeField] private SheetMarkers issuesSheilds;

	/* Issue tracker backed up section */
	[SerializeField] private Element editMarkup;
	[SerializeField] private MyLayoutElement editMarkupLayoutElement;

	/// <summary>
	/// Enabled when a load starts and disabled by the completion step or on load failure.
	/// </summary>
	[SerializeField] private Element progressContainer;
	/* end */

	public Project.Sheet sheetDocument { get; private set; }
	/// <summary>
	/// Either legacyView, pdvfView or null; null means no sheet is shown and most handlers return
	/// early. Assigned only through SetView.
	/// </summary>
	private ISheetView currentSheetView;
	/// <summary>
	/// Each eGestureEnableFlags entry is one condition; the combined state reported by
	/// OnStateChanged switches gestureSystem on and off.
	/// </summary>
	private FlagsAllTrue gestureEnableFlags;

	/// <summary>
	/// Reset to true every frame in Update; a click on a sheet shield sets it false so the
	/// selection it causes does not pan the already open sheet in that frame.
	/// </summary>
	private bool moveSheetOnMarkerSelect = true;

	/// <summary>
	/// COUNT is not a condition; it sizes the flag set.
	/// </summary>
	private enum eGestureEnableFlags
	{
		SelfVisible,
		SheetLoaded,
		NotNewIssue,
		NotSnapshotView,
		COUNT
	}

	/// <summary>
	/// Fullscreen toolbar buttons share the handlers of the normal toolbar, so zoom and fit behave
	/// the same in both layouts.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		backToGallery.clickCallback += BackToGallery;
		zoomIn.clickCallback += OnZoomIn;
		fitToScreen.clickCallback += FitToScreenHandler;
		zoomOut.clickCallback += OnZoomOut;

		fullscreenToolbar.zoomIn.clickCallback += OnZoomIn;
		fullscreenToolbar.fitToScreen.clickCallback += FitToScreenHandler;
		fullscreenToolbar.zoomOut.clickCallback += OnZoomOut;
		toggleIssues.clickCallback += HandleXIssuesToggleCallback;
		addMarker.onCreateMarker += StartMarkerCreation;

		MarkerFilers.Instance.OnSelectedSheetsChanged += HandleOnSelectedSheetsChanged;

		// A different project makes the remembered sheet meaningless, so it is forgotten and
		// returning to this screen opens nothing.
		ProjectOpener.Instance.LoadedProjectChanged += proj => {
			SheetFullViewScreen.lastSheetUUID = string.Empty;
		};

		issuesSheilds.OnMarkerClicked += issuesSheilds_OnMarkerClicked;

		editMarkup.clickCallback += HandleOnEditMarkup;
		fullscreenToolbar.close.clickCallback += () => ShowNormalView(true);

		guiBlockers.runtimeblockContainers.Add(SuperTopToolbar.Instance.container);

		// Gestures start off: the screen is not visible yet and no sheet is loaded, while the
		// other two conditions start satisfied.
		gestureEnableFlags = new FlagsAllTrue((int)eGestureEnableFlags.COUNT);
		gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, false);
		gestureEnableFlags.Set((int)eGestureEnableFlags.SheetLoaded, false);
		gestureEnableFlags.Set((int)eGestureEnableFlags.NotNewIssue, true);
		gestureEnableFlags.Set((int)eGestureEnableFlags.NotSnapshotView, true);

		gestureEnableFlags.OnStateChanged += state => gestureSystem.SetActive(state);

		markerLargePreview.doubleClick += HandleMarkerPreviewDoubleClick;
		// The preview must ignore input over both the tracker panels and this screen's own blocked
		// areas.
		markerLargePreview.SetGuiBliockers(new List<GUIGesturesHandler>() { issueTracker.guiGestureBlocker, guiBlockers });

		pdvfView.SetMarkupContainer(this);
		legacyView.SetMarkupContainer(this);
		RevisionControl.Instance.Prj4_RemovedDocuments += HandleRemovedSheets;
		RevisionControl.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;

		guiMarkers.OnSelectedMarkerPropsChanged += OnSelectedMarkerPropsChanged;

		prev.clickCallback += OpenPrevSheet;
		next.clickCallback += OpenNextSheet;

		markers2.OnMarkerChanged += markers2_OnMarkerChanged;
	}

	/// <summary>
	/// Any marker change can alter how many unvalidated issues the sheet has, so the toggle
	/// button's count is recomputed.
	/// </summary>
	void markers2_OnMarkerChanged(MarkerComponent arg1, vim.Marker.Field arg2)
	{
		RefreshToggleIssuesButton(this.sheetDocument);
	}

	/// <summary>
	/// Neighbouring sheets come from the gallery order; the sheet filter is forced so tracker
	/// contents follow the new sheet, and the tracker stays as open as it was.
	/// </summary>
	private void OpenPrevSheet()
	{
		if(sheetDocument == null) return;

		var file = DocumentsGallery.Instance.FindPreviousFile( sheetDocument );
		if(file == null) return;

		OpenFullViewAndSetSheet( file.document.UUID, true, issueTracker.Visible );
	}

	private void OpenNextSheet()
	{
		if(sheetDocument == null) return;

		var file = DocumentsGallery.Instance.FindNextFile( sheetDocument );
		if(file == null) return;

		OpenFullViewAndSetSheet( file.document.UUID, true, issueTracker.Visible );
	}

	/// <summary>
	/// A button is passive when there is no neighbour in that direction; both are passive without a
	/// sheet.
	/// </summary>
	public void RefreshNextPrevState()
	{
		if( sheetDocument == null)
		{
			prev.Passive = true;
			next.Passive = true;
		} else {
			prev.Passive = (DocumentsGallery.Instance.FindPreviousFile( sheetDocument ) == null);
			next.Passive = (DocumentsGallery.Instance.FindNextFile( sheetDocument ) == null);
		}
	}

	/// <summary>
	/// Only a change to the sheet on screen matters, and none while minimized. A content change
	/// reloads the sheet completely; a name-only change just refreshes the title.
	/// </summary>
	void HandleChangedDocuments (List<Project.DocumentChange> docChanges)
	{
		if ( Minimized || docChanges == null || sheetDocument == null )
		{
			return;
		}

		int at = docChanges.FindIndex( d => d.doc.UUID == sheetDocument.UUID );
		if( at < 0 ) return;

		var change = docChanges[at];

		if( (change.fields & Project.DocumentChange.Fields.CONTENT) != 0 )
		{
			// Read before sheetDocument is nulled, because SelectedOnlyThisSheetFilter returns
			// false for null. Nulling it then makes OpenFullViewAndSetSheet see a changed sheet
			// and reload.
			var isFilteredByNewDoc = issueTracker.Visible && SelectedOnlyThisSheetFilter(sheetDocument);

			// force reload sheet while content changed no easy way!
			sheetDocument = null;
			OpenFullViewAndSetSheet( change.doc.UUID, isFilteredByNewDoc, issueTracker.Visible );
		}
		else if( (change.fields & Project.DocumentChange.Fields.NAME) != 0 )
		{
			title.Title = DocumentHelper.GetFullName( sheetDocument );
		}
	}

	/// <summary>
	/// Reports whether the snapshot preview, rather than the sheet, is on screen.
	/// </summary>
	public bool HasTexture()
	{
		return markerLargePreview.Visible;
	}

	/// <summary>
	/// If the shown sheet was removed, an open creation panel is force-closed first and the screen
	/// returns to the gallery.
	/// </summary>
	void HandleRemovedSheets(List<Project.IDocument> docChanges)
	{
		if ( Minimized || docChanges == null || sheetDocument == null)
		{
			return;
		}

		if( docChanges.Exists(d=> d.UUID == sheetDocument.UUID) )
		{
			if(GUICreateIssueMarkup.Instance.Visible)
				GUICreateIssueMarkup.Instance.ForceClose();

			BackToGallery();
		}
	}

	void issuesSheilds_OnMarkerClicked(MarkerComponent comp, Vector2 pos)
	{
		moveSheetOnMarkerSelect = false;
		guiMarkers.SelectMarker(comp);
	}

	/// <summary>
	/// Keeps overlays aligned after the view pans or zooms; markups only while visible, shields
	/// always so their rect is current when they are shown.
	/// </summary>
	public void OnSheetPositionUpdated()
	{
		if (!Minimized && currentSheetView != null )
		{
			var docRect = currentSheetView.GetDocumentRect();
			if (markups.Visible)
			{
				markups.SetImageRect(docRect);
			}
			issuesSheilds.SetImageRect(docRect);
		}
	}

	private void Update()
	{
		moveSheetOnMarkerSelect = true;
	}

	public bool IsFullscreen { get { return fullscreenToolbar.Visible; }}

	/// <summary>
	/// Double-clicking the snapshot preview toggles between fullscreen and normal layout; it does
	/// nothing when the preview is hidden.
	/// </summary>
	private void HandleMarkerPreviewDoubleClick(Vector2 mousePos)
	{
		if(markerLargePreview.Visible) {
			if(fullscreenToolbar.Visible)
			{
                Debug.LogError("doubleckick");
				ShowNormalView(true);
			} else {
				// ignore the click if it was on guitracker panels
				var roomY = guiMarkers.VisiblePanelsCount() * 256f;
				// Each open tracker panel takes 256 px on the right; with two panels on a 1920 px
				// screen, clicks with x above 1408 are ignored.
				if (mousePos.x > UnityEngine.Screen.width - roomY )
				{
					return;
				}
				ShowFullScreenView(true);
			}
		}
	}

	/// <summary>
	/// Overlay screens do not count as leaving, so this screen stays up underneath them. Any other
	/// target screen minimizes it.
	/// </summary>
	protected override void ProcessStateChanging (ScreensEnum from, ScreensEnum to)
	{
		if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX || to == ScreensEnum.PROGRESS_SCREEN)
			return;
		bool showPrev = Minimized;
		Minimized = !(to == ScreensEnum.SHEET_FULLVIEW_SCREEN);
		if (showPrev != Minimized)
		{
			if( Minimized )
			{
				// Leaving drops the sheet view, tracker and snapshot preview and resets the
				// cursor, so returning always needs a reload.
				Clear();
				CloseIssueTracker();
				CloseSnapshotMarkups();
                CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
			}
			else 
			{
				// Reopens the remembered sheet only if nothing is loading and no view exists.
				// Coming from the attachments gallery reopens it with the issue tracker shown; the
				// sheet filter is not forced.
				if (!isLoadingSheet && currentSheetView == null  && !string.IsNullOrEmpty(lastSheetUUID) )
				{
					Debug.LogWarning("open last sheet: " + lastSheetUUID);
					var forceFilter = from == ScreensEnum.ATTACHMENTS_GALLERY_SCREEN;
					OpenFullViewAndSetSheet( lastSheetUUID, false, forceFilter );
				}
			}
		}
		gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, !Minimized);
	}

	/// <summary>
	/// Set at the start of every OpenFullViewAndSetSheet call, even when that sheet is not found;
	/// cleared when the loaded project changes.
	/// </summary>
	public static string lastSheetUUID = string.Empty;

	/// <summary>
	/// SetView(null) goes first so the old view loses its double-click handler and gestureSystem
	/// gets an empty handler list.
	/// </summary>
	private void Clear()
	{
		SetView(null);
		gestureEnableFlags.Set((int)eGestureEnableFlags.SheetLoaded, false);
		issuesSheilds.Clear();
		sheetDocument = null;
		ClearMarkups();
	}

	/// <summary>
	/// Opens the sheet without filter or tracker, then starts issue creation with the external
	/// marker from the completion step; if the sheet is missing or fails to load, creation never
	/// starts.
	/// </summary>
	public void CreateIssueFromExternalMarker(string sheetUUID, SMarker smarker)
	{
		Action createFromExtenal = delegate
		{
			CreateNewIssue(smarker);
		};

		OpenFullViewAndSetSheet(sheetUUID, null, Vector2.zero, false, false, createFromExtenal);
	}

	public void OpenFullViewAndSetSheet(string sheetUUID, bool forceFilter)
	{
		OpenFullViewAndSetSheet(sheetUUID, forceFilter, false);
	}

	public void OpenFullViewAndSetSheet(string sheetUUID, bool forceFilter, bool showIssueTracker)
	{
		OpenFullViewAndSetSheet(sheetUUID, null, Vector2.zero, forceFilter, showIssueTracker, null);
	}

	/// <summary>
	/// Set when a new sheet's content is requested and cleared by the completion step; while set,
	/// issue creation, markup editing and reopening on return are refused.
	/// </summary>
	private bool _isLoadingSheet;
	private bool isLoadingSheet
	{
		set { _isLoadingSheet = value; }
		get { return _isLoadingSheet; }
	}

	/// <summary>
	/// A sheet counts as changed when it differs from the shown one or no view exists. A changed
	/// sheet is cleared and loaded asynchronously; an unchanged one is only panned to pos and the
	/// completion step runs at once. The trailing refreshes run on every path, before any async
	/// load ends.
	/// </summary>
	public void OpenFullViewAndSetSheet(string sheetUUID, Marker marker, Vector2 pos, bool forceFilter, bool showIssueTracker, Action whenSheetLoadedArg = null)
	{
		lastSheetUUID = sheetUUID;

		issueTracker.LinkHandler(this);
		Project prj = ProjectOpener.LoadedProjectS;
		if (prj == null) return;

		var sheet = prj.Prj4_GetSheet(sheetUUID);
		bool sheetChanged = sheet != sheetDocument || currentSheetView == null;

		if (sheetChanged)
		{
			Clear();
		}

		sheetDocument = sheet;

		if (sheetDocument != null)
		{
			this.title.Title = DocumentHelper.GetFullName(sheetDocument);
			// A selected marker that has no place on this sheet would be meaningless here, so it
			// is dropped first.
			ClearSelectedMarkerIfItsNotOnTheSheet(sheetDocument);
			if( forceFilter )
			{
				MarkerFilers.Instance.SetSheetFilter(sheetDocument);
			}

			RefreshNextPrevState();

			isLoadingSheet = true;
			FeaturesController.Instance.CurrentState = ScreensEnum.SHEET_FULLVIEW_SCREEN;
			progressContainer.setEnabled(true);
			// Shared by the legacy, PDVF and same-sheet paths. The caller's callback runs last so
			// it sees the tracker mode, shields and markups already restored.
			Action whenSheetIsFullyLoaded = delegate() 
			{
				isLoadingSheet = false;
				isInNewIssueState = false;
				progressContainer.setEnabled(false);
				ToggleMarkersMode(showIssueTracker);
				issuesSheilds.Init(sheetDocument, null);
				fullscreenToolbar.RefreshIssueTitle( guiMarkers.selectedVimMarker );
				RefreshMarkups();

				if( whenSheetLoadedArg != null )
				{
					whenSheetLoadedArg();
				}
			};

			if( sheetChanged )
			{
				// A pos of exactly Vector2.zero means no target position, both here and in the
				// same-sheet branch.
				var useView = pos != Vector2.zero;
				float scale = 1f;
				if (useView && marker != null)
				{
					// The marker's stored sheet scale is used only with a position and a marker,
					// and only the legacy view receives it.
					scale = (marker.sheet != null) ? marker.sheet.ViewScale : 1f;
				}

				Action<string> setSheet = null;
				// BULL_SHEET bodies use the tiled legacy view with position and scale applied in
				// Refresh; every other body type uses pdvfView.
				if(sheetDocument.BodyType == Project.Sheet.BodyTypeEnum.BULL_SHEET )
				{
					setSheet = delegate(string sheetName) 
					{
						SetView (legacyView);
						legacyView.Refresh (sheetName, new MySheetTiles(sheetDocument), pos, scale);
						whenSheetIsFullyLoaded();
					};
				} else {
					setSheet = delegate(string sheetName) 
					{
						// Captured so a PDVF result that arrives after another sheet has been
						// opened is dropped instead of replacing the newer sheet.
						string loadingSheetUUID2 = sheetUUID;
						Action whenSheetNameApplied = delegate 
						{
							if(sheetDocument == null || loadingSheetUUID2 != sheetDocument.UUID )
							{
								Debug.LogWarning("sheet loaded too late 2");
							} else {
								SetView (pdvfView);
								whenSheetIsFullyLoaded();
								// Fit first, then move, so the jump to pos starts from the fitted
								// zoom.
								pdvfView.FitToScreen (GetFitRect ());
								if (useView)
								{
									pdvfView.MoveToPositionNow(pos);
								}
							}
						};
						// Page number and rotation come from the document; scale 1 and no offset,
						// since positioning happens after loading.
						pdvfView.Refresh (sheetName, sheetDocument.PageNumber, 1f, Vector2.zero, sheetDocument.Rotation, whenSheetNameApplied);
					};
				}

				string loadingSheetUUID = sheetUUID;
				// Runs when the raster request returns. The UUID check drops results for a sheet
				// that is no longer current. On success SheetLoaded is set right after setSheet,
				// which for PDVF is before its own refresh has finished.
				Action<ResultInfo, string> setTileMap = delegate(ResultInfo res, string name) 
				{
					if(sheetDocument == null || loadingSheetUUID != sheetDocument.UUID )
					{
						Debug.LogWarning("sheet loaded too late");
						return;
					}

					if (res.res == Result.SUCCESS && !string.IsNullOrEmpty(name))
					{
						setSheet(name);
						gestureEnableFlags.Set((int)eGestureEnableFlags.SheetLoaded, true);
					}
					else {
						progressContainer.setEnabled(false);

						// back from creation to view
						if (showIssueTracker && guiMarkers.selectedVimMarker != null)
						{
							// With the tracker requested and a marker selected, the failure falls
							// back to showing that marker's markup in 3D instead of the gallery.
							Markers2.Instance.OpenMarkupIn3D(guiMarkers.selectedMarker.markerComponent);
						}
						else 
						{
							gestureEnableFlags.Set((int)eGestureEnableFlags.SheetLoaded, false);
							BackToGallery();
						}
						Trace.Error("sheet load failed");
					}
				};

				// setTileMap receives the result and a sheet name; an empty name is treated as a
				// failure.
				RevisionControl.Prj4_RequestContent(sheetDocument.Body, Project.ContentSubtype.RASTER, setTileMap);
			}
			else {
				if( moveSheetOnMarkerSelect && pos != Vector2.zero)
				{
					currentSheetView.MoveToPosition(pos);
				}
				whenSheetIsFullyLoaded();
			}
		}
		else {
			// Also covers a UUID from another project or a removed sheet.
			Debug.LogWarning("Can't find sheet with guid: " + sheetUUID);
			Clear();
			BackToGallery();
		}
		RefreshNextPrevState();
		fullscreenToolbar.RefreshIssueTitle( guiMarkers.selectedVimMarker );
		RefreshEditMarkupVisibility();
		RefreshLayout();
	}


	/// <summary>
	/// In fullscreen only the fullscreen toolbar takes 48 px; otherwise 33 px plus 48 px per
	/// enabled bar, e.g. both bars enabled gives 129 and only toolbar2 gives 81.
	/// </summary>
	private float topBorder {
		get { 
			if( IsFullscreen )
				return 48f;
			else
				return 33f + (this.standartTopBars.enabled ? 48f : 0f) + (this.toolbar2.enabled ? 48f : 0f); 
		}
	}
	/// <summary>
	/// With a 1080 px screen and a 129 px border this returns y 129 and height 951 across the full
	/// width.
	/// </summary>
	public Rect GetFitRect()
	{
		return new Rect (0f, topBorder, UnityEngine.Screen.width, UnityEngine.Screen.height - topBorder);
	}

	/// <summary>
	/// Switching views clears and hides the old one and removes its double-click handler, so only
	/// one view is ever visible and subscribed.
	/// </summary>
	private void SetView(ISheetView view)
	{
		if (currentSheetView != null && currentSheetView != view)
		{
			currentSheetView.OnDoubleClick -= HandleDoubleClick;
			currentSheetView.Clear ();
			currentSheetView.Visible = false;
			currentSheetView = null;
		}
		currentSheetView = view;
		if (currentSheetView != null)
		{
			// Removing before adding keeps a single subscription when the same view is set twice.
			currentSheetView.OnDoubleClick -= HandleDoubleClick;
			currentSheetView.OnDoubleClick += HandleDoubleClick;
			currentSheetView.Visible = true;
			// Gestures go to the sheet view, the shields, the tracker's blocker and this screen's
			// blockers; with no view the list is emptied.
			gestureSystem.Refresh(new List<IGestureHandler>()
			{ 
				currentSheetView,
				this.issuesSheilds,
				this.issueTracker.guiGestureBlocker,
				this.guiBlockers
			});
		}
		else {
			gestureSystem.Refresh(new List<IGestureHandler>());
		}
	}

	/// <summary>
	/// Only with the tracker in markup mode and a marker selected: markers without a snapshot draw
	/// markups over the sheet, markers with one use the snapshot preview. Anything else clears
	/// both. Cut shields and issue shields are then set from the same mode.
	/// </summary>
	void RefreshMarkups()
	{
		if( currentSheetView == null )
		{
			ClearMarkups();
			return;
		}

		var m = guiMarkers.selectedVimMarker;
		List<Marker.Markup> markups = issueTracker.selectedMarkups;

		if( issueTracker.Visible && issueModes.current == ToggleIssueModes.Mode.ModeMarkup && m != null)
		{
			if( m.snapshot == null ) // displaying sheetMapPxs is posible only with tilemap sheets
			{
				// Only non-PDVF views use sheetMapPxs coordinates.
				var usesheetMapPxs = !currentSheetView.IsPDVF(); 
				this.markups.ShowMarkups( markups, usesheetMapPxs, currentSheetView.GetDocumentRect(), currentSheetView.GetPointsWidth(), false, false );
				this.markups.Visible = true;
				CloseSnapshotMarkups();
			} else {
				ShowMarkupOnSnapshot(m, markups);
				this.markups.Clear();
				this.markups.Visible = false;
			}
		} else {
			ClearMarkups();
		}

		// Cut shields are hidden while markups are drawn in markup mode.
		bool enableCutShields = issueTracker.Visible && issueModes.current == ToggleIssueModes.Mode.ModeMarkup;
		ToggleCutShields(!enableCutShields);
		ToggleIssuesSheilds(issueTracker.Visible && issueModes.current == ToggleIssueModes.Mode.Mode2D);
		RefreshEditMarkupVisibility();
	}

	void ClearMarkups()
	{
		this.markups.Visible = false;
		this.markups.Clear();

		CloseSnapshotMarkups();
	}

	/// <summary>
	/// Shields appear only when the project has a viewer scene.
	/// </summary>
	void ToggleCutShields(bool enabled)
	{
		if (currentSheetView == null)
			return;
		var prj = ProjectOpener.LoadedProjectS;
		currentSheetView.ToggleSectionCutShields( (enabled && prj != null && prj.Prj4_IsExistViewerScene()) );
	}

	/// <summary>
	/// Zoom is refused without a sheet view even when the snapshot preview is showing; the preview
	/// takes the zoom when visible.
	/// </summary>
	void OnZoomIn()
	{
		if ( currentSheetView == null )
			return;
		if (markerLargePreview.Visible)
		{
			markerLargePreview.ZoomIn();
		}
		else
		{
			currentSheetView.ZoomIn();
		}
	}

	void OnZoomOut()
	{
		if ( currentSheetView == null )
			return;
		if (markerLargePreview.Visible)
		{
			markerLargePreview.ZoomOut();
		}
		else
		{
			currentSheetView.ZoomOut();
		}
	}

	void FitToScreenHandler ()
	{
		if ( currentSheetView == null )
			return;

		if(markerLargePreview.Visible)
		{
			this.markerLargePreview.FitToScreen(GetFitRect());
		}
		else
		{
			this.currentSheetView.FitToScreen(GetFitRect());
		}
	}

	/// <summary>
	/// Resolved lazily on first use; Awake already calls it, so the tracker instance must exist by
	/// then.
	/// </summary>
	private IssueTrackerScreen _issueTracker;
	private IssueTrackerScreen issueTracker { get {
		if ( _issueTracker == null )
			_issueTracker = IssueTrackerScreen.Instance;
		return  _issueTracker; } }

	private Markers2 _markers2;
	private Markers2 markers2 { get {
			if ( _markers2 == null )
				_markers2 = Markers2.Instance;
			return  _markers2; } }

	public ToggleIssueModes issueModes { get { return issueTracker.issueModes; } }


	public GUIMarkers guiMarkers { get { return issueTracker.guiMarkers; } }

	/// <summary>
	/// Opens the tracker in markup mode and replays the current selection so markups or the
	/// snapshot show at once.
	/// </summary>
	public void HandleIssueTrackerBtn()
	{
		ToggleIssueModes.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);

		ToggleMarkersMode(true);

		HandleSelectedMarkerChanged( guiMarkers.selectedMarker );
	}

	/// <summary>
	/// Passing false leaves the tracker's own fullscreen state alone while the local layout returns
	/// to normal.
	/// </summary>
	public void CloseIssueTracker()
	{
		ShowNormalView(false);
		ToggleMarkersMode(false);
	}

	/// <summary>
	/// The standard top bars are hidden while the tracker is open. Turning the mode off also
	/// removes markups and the snapshot preview.
	/// </summary>
	private void ToggleMarkersMode(bool enable)
	{
		standartTopBars.setEnabled(!enable);
		ToggleIssueTracker( enable );
		RefreshLayout();

		RefreshToggleIssuesButton(sheetDocument);
		if( !enable )
		{
			markups.Clear();
			markups.Visible = false;
			CloseSnapshotMarkups();
		}

		ToggleIssuesSheilds( enable && issueModes.current == ToggleIssueModes.Mode.Mode2D );
		RefreshEditMarkupVisibility();
	}

	public void ToggleIssuesSheilds(bool visible)
	{
		issuesSheilds.Visible = visible;
		if (visible && currentSheetView != null)
		{
			Rect docRect = currentSheetView.GetDocumentRect();
			issuesSheilds.SetImageRect(docRect);
		}
	}

	private void ToggleIssueTracker(bool enable)
	{
		if (enable)
		{
			issueTracker.Open(this);
		}
		else {			
			issueTracker.ActualClose(this);
		}
	}

	/// <summary>
	/// Hides both top bars, so topBorder and GetFitRect drop to the 48 px fullscreen toolbar.
	/// </summary>
	public void ShowFullScreenView(bool withIssueTracker)
	{
		fullscreenToolbar.Visible = true;
		if (withIssueTracker)
		{
			issueTracker.ToggleFullScreen(true);
		}
		standartTopBars.setEnabled(false);
		toolbar2.setEnabled(false);
	}

	/// <summary>
	/// toolbar2 always returns; the standard bars return only if the tracker is closed.
	/// </summary>
	public void ShowNormalView(bool withIssueTracker)
	{
		fullscreenToolbar.Visible = false;
		if (withIssueTracker)
		{
			issueTracker.ToggleFullScreen(false);
		}
		standartTopBars.setEnabled(!issueTracker.Visible);
		toolbar2.setEnabled(true);
	}

	/// <summary>
	/// Must be paired with UnsubscribeFromIssueTracker, or RefreshLayout keeps firing after the
	/// tracker lets go of this screen.
	/// </summary>
	public void SubscribeForIssueTracker()
	{
		guiMarkers.OnOpenedPanelsCountChanged += RefreshLayout;
	}

	public void UnsubscribeFromIssueTracker()
	{
		guiMarkers.OnOpenedPanelsCountChanged -= RefreshLayout;

	}

	/// <summary>
	/// Uses the marker's sheet list from Markers2; if this sheet is not in it the tracker drops to
	/// Mode2D and the selection is cleared.
	/// </summary>
	private void ClearSelectedMarkerIfItsNotOnTheSheet(Project.Sheet sheetDoc)
	{
		var m = guiMarkers.selectedVimMarker;
		if (m == null)
			return;
		var sheets = markers2.GetMarkerSheets(m);
		bool markerPresent = sheets.Exists(s => s.UUID == sheetDoc.UUID);
		if (markerPresent == false)
		{
			issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);
			guiMarkers.ClearSelectedMarker();
		}
	}

	/// <summary>
	/// ENABLE means the button offers to show issues: it opens the tracker in Mode2D if needed and
	/// filters on this sheet. Otherwise the filter is removed only if it was exactly this sheet,
	/// and the tracker is closed.
	/// </summary>
	void HandleXIssuesToggleCallback()
	{
		if (sheetDocument == null)
			return;
		if (toggleIssues.CurrentState == ToggleButton.STATE.ENABLE)
		{
			if (!issueTracker.Visible)
			{
				ToggleIssueModes.Instance.ToggleOn(ToggleIssueModes.Mode.Mode2D);
				ToggleMarkersMode(true);
			}


			// turn on filter on currentSheet
			//it is save to reissue the filter, because if it has been set already nothing will happen
			if (!SelectedOnlyThisSheetFilter(sheetDocument))
			{
				MarkerFilers.Instance.SetSheetFilter(sheetDocument);
			}


			ClearSelectedMarkerIfItsNotOnTheSheet(sheetDocument);
		}
		else
		{
			// remove sheet filter
			if (SelectedOnlyThisSheetFilter(sheetDocument))
			{
				MarkerFilers.Instance.ResetSheetFilter();
			}
			ToggleMarkersMode(false);
		}
		RefreshToggleIssuesButton(sheetDocument);
	}

	/// <summary>
	/// The edit button takes layout space only with a selected marker, the tracker open in markup
	/// mode and markers enabled. This method only ever disables the element; it never enables it.
	/// </summary>
	void RefreshEditMarkupVisibility()
	{
		editMarkupLayoutElement.IgnoreLayout = !(
			guiMarkers.selectedMarker != null &&
			issueTracker.Visible &&
			issueModes.current == ToggleIssueModes.Mode.ModeMarkup &&
			markers2.IsMarkersEnabled() );

		if (editMarkupLayoutElement.IgnoreLayout)
		{
			editMarkupLayoutElement.element.setEnabled(false);
		}
	}

	void StartMarkerCreation()
	{
		CreateNewIssue();
	}

	public void HandleOnCreateNewIssue()
	{
		CreateNewIssue();
	}

	/// <summary>
	/// Equal values return early, so repeated sets do not re-toggle the tracker. Entering hides cut
	/// shields, tracker and both toolbars and blocks gestures; leaving reopens the tracker and
	/// restores them.
	/// </summary>
	private bool _isInNewIssueState;
	private bool isInNewIssueState
	{
		get { return _isInNewIssueState; }
		set
		{
			if( _isInNewIssueState == value ) return;

			this._isInNewIssueState = value;
			ToggleCutShields(!_isInNewIssueState);
			ToggleMarkersMode(!_isInNewIssueState);
			standartTopBars.setEnabled(!_isInNewIssueState);
			toolbar2.setEnabled(!_isInNewIssueState);
			gestureEnableFlags.Set((int)eGestureEnableFlags.NotNewIssue, !this._isInNewIssueState);
		}
	}

	/// <summary>
	/// Ignored while a sheet is loading. The panel returns the markup position, which becomes both
	/// the view centre and the marker position on the sheet at zoom 1.
	/// </summary>
	void CreateNewIssue(SMarker externalSMarker = null)
	{
		if(isLoadingSheet)
		{
			return;
		}

		Action restore = () => {
			isInNewIssueState = false;
		};

		isInNewIssueState = true;
		Action<GUICreateIssueMarkup.ReturnData> returnFromPanel = delegate(GUICreateIssueMarkup.ReturnData returnData) 
		{
			Vector2 viewCenter = returnData.markupsPos;

			SheetMarkerData sdata = new SheetMarkerData () { 
				sheetDoc = sheetDocument,
				viewCenter = viewCenter,
				viewZoom = 1f,

				markerPosSheet = viewCenter,

				mapsOn3D = false
			};

			if(sheetDocument.sheet != null) // <- assume all new sheets has camReference section!
			{
				SheetsHelper.Transfrom2SceneData r;
				// 3D data is filled only when the sheet position maps into the scene; otherwise
				// the marker stays sheet-only with mapsOn3D false.
				if (SheetsHelper.TransformSheetPosition2Scene (sheetDocument, viewCenter, out r) ) 
				{
					Debug.LogWarning("mapsOn3D");
					sdata.mapsOn3D = true;
					sdata.portId = r.portId;
					sdata.markerPosPort = r.portUV;
					sdata.position3d = r.scenePos;
					sdata.forward3d = r.viewDir;
				}
			}
			// The screen state is restored and markup mode selected before Markers2 receives the
			// new marker.
			restore ();

			ToggleIssueModes.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);

			Markers2.Instance.UserFinishedMarkerCreation(
				returnData.title,
				returnData.screenShotTexture,
				externalSMarker,
				returnData.texture,
				sdata,
				returnData.vimMarkups );
		};

		// Cancelling restores the screen and redraws the markups that entering creation mode
		// removed.
		Action onCancel = () => { restore(); RefreshMarkups(); };
		var openData = new GUICreateIssueMarkup.OpenData(
			GUICreateIssueMarkup.OpenData.Mode.eCREATION, 
			returnFromPanel, 
			onCancel,
			true
		);
		openData.sheetVIew = currentSheetView;
		openData.backgroundHandlers = new List<IGestureHandler> (){currentSheetView};
		GUICreateIssueMarkup.Instance.Open( openData );
	}



	/// <summary>
	/// Edits markups of the selected marker in markup mode only. The preview's props are read
	/// before isInNewIssueState is set, because entering that state closes the tracker and hides
	/// the snapshot preview.
	/// </summary>
	public void HandleOnEditMarkup()
	{
		if(isLoadingSheet)
		{
			return;
		}

		if( !issueTracker.Visible || issueModes.current != ToggleIssueModes.Mode.ModeMarkup || guiMarkers.selectedMarker == null )
			return;

		var marker = guiMarkers.selectedMarker.markerComponent.data;
		ImageGestureHandler.ImgProps screenshotProps = null;
		if(this.markerLargePreview.Visible)
			screenshotProps = markerLargePreview.GetProps();

		this.isInNewIssueState = true;
		// With a null texture the panel edits over the sheet; with a snapshot texture an
		// EmptyGestureHandler takes background gestures so the sheet does not move behind it.
		Action<Texture2D> OpenEditGui = delegate(Texture2D tex) 
		{
			Action restore = () => {
				isInNewIssueState = false;
				// The snapshot texture is handed back through UnUse on both accept and cancel.
				if(tex != null)
					tex.UnUse();
			};

			Action<GUICreateIssueMarkup.ReturnData> returnFromPanel = delegate(GUICreateIssueMarkup.ReturnData returnData) 
			{
				restore ();
				var cacheMarkups = Markers2.CreateMarkupComment( returnData.screenShotTexture, returnData.vimMarkups );
				issueTracker.SendNewMarkup(marker, cacheMarkups);
			};

			Action onCancel = () => { restore(); RefreshMarkups(); };
			var openData = new GUICreateIssueMarkup.OpenData(
				GUICreateIssueMarkup.OpenData.Mode.eEDIT, 
				returnFromPanel, 
				onCancel,
				false
			);
			// A new list, so the panel changing it does not change issueTracker.selectedMarkups;
			// the markup objects themselves are shared.
			var markups2edit = new List<vim.Marker.Markup>();
			if( issueTracker.selectedMarkups != null )
			{
				markups2edit.AddRange(issueTracker.selectedMarkups);
			}
			openData.markups2edt = markups2edit;
			openData.texture = tex;
			openData.sheetVIew = currentSheetView;
			IGestureHandler cameraController;
			if (openData.texture == null)
			{
				cameraController = currentSheetView; 
			} 
			else
			{
				cameraController = new EmptyGestureHandler();
			}
			openData.backgroundHandlers = new List<IGestureHandler>() { cameraController };

			if (openData.texture != null && screenshotProps != null)
			{
				openData.screenshotProps = screenshotProps;
			}

			GUICreateIssueMarkup.Instance.Open( openData );
			};

		// A snapshot is fetched and then downloaded before editing; an empty path, a failed
		// download or a texture that is not a Texture2D ends the new-issue state.
		if (marker.snapshot != null)
		{
			Action<Result, string> onSnapshotLoaded = delegate(Result result, string path) 
			{
				if(!string.IsNullOrEmpty(path))
				{
					Action<Texture> setTexture = delegate(Texture texture) 
					{
						if(texture != null)
							OpenEditGui(texture as Texture2D);
						else
							isInNewIssueState = false;
					};
					
					ProjectHelper.RequestToDownloadImage(path, false, FilterMode.Point, setTexture);
				}
				else
				{
					isInNewIssueState = false;
				}
			};
			Marker.api.RequestSnapshot(marker, false, onSnapshotLoaded);
		}
		else
		{
			OpenEditGui(null);
		}
	}

	void OnSelectedMarkerPropsChanged(MarkerComponent arg1, vim.Marker.Field arg2)
	{
		if ((arg2 & vim.Marker.Field.NAME) != 0)
		{
			fullscreenToolbar.RefreshIssueTitle( guiMarkers.selectedVimMarker );
		}
	}

	/// <summary>
	/// In Mode2D the marker opens on this sheet if it is there, else on its single other sheet;
	/// with several other sheets, e.g. A and B while C is shown, it opens in markup view instead.
	/// </summary>
	public void HandleSelectedMarkerChanged(MarkerElement2 mrk2)
	{
		

		fullscreenToolbar.RefreshIssueTitle( guiMarkers.selectedVimMarker );

		if( mrk2 != null && sheetDocument != null )
		{
			var markerComponent = mrk2.markerComponent;
			var sheets = Markers2.Instance.GetMarkerSheets(markerComponent.data);
			if (issueModes.current == ToggleIssueModes.Mode.Mode2D)
			{
				int at = sheets.FindIndex(s => s.UUID == sheetDocument.UUID);
				bool isPresentOnCurrent = at >= 0;
				bool isPresentOnOneOtherSheet = sheets.Count == 1 && sheets[0].UUID != sheetDocument.UUID;

				if (isPresentOnCurrent)
				{
					var sh = sheets[at];
					OpenFullViewAndSetSheet(this.sheetDocument.UUID, markerComponent.data, sh.pos, false, true);
				}
				else if (isPresentOnOneOtherSheet)
				{
					var sh = sheets[0];
					OpenFullViewAndSetSheet(sh.UUID, markerComponent.data, sh.pos, false, true);
				}
				else {
					this.markers2.OpenIssueMarkup(markerComponent);
				}
			}
			else if (issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
			{
				this.markers2.OpenIssueMarkup(markerComponent);
			}
		}
		else {
			// With no marker or no sheet the selection was cleared, so only the markups are
			// redrawn.
			RefreshMarkups();
		}

	}

	public void HandleSelectedMarkupChanged()
	{
		RefreshMarkups();
	}

	/// <summary>
	/// Switching to 3D closes the tracker before the marker opens in 3D. Clicking the already
	/// active Mode2D reopens the marker's sheet.
	/// </summary>
	public void HandleIssueModeClicked(ToggleIssueModes.Mode mode)
	{
		if (guiMarkers.selectedMarker != null)
		{
			var markerComponent = guiMarkers.selectedMarker.markerComponent;
			if (mode != issueModes.current)
			{
				if (mode == ToggleIssueModes.Mode.Mode3D)
				{
					issueTracker.CallCloseOnHandler();
					this.markers2.OpenIn3D(markerComponent);
				}
				else if (mode == ToggleIssueModes.Mode.Mode2D)
				{
					issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);
					RefreshMarkups();
				}
				else if (mode == ToggleIssueModes.Mode.ModeMarkup)
				{
					issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
					this.markers2.OpenIssueMarkup(markerComponent);
				}
			} 
			else {// when user clicked on issue button of already turned on mode
                if( mode == ToggleIssueModes.Mode.Mode2D )
				{
					markers2.OpenMarkerSheet(markerComponent);
				}
			}
		}
		RefreshEditMarkupVisibility();
	}

	/// <summary>
	/// Gestures stay off while the preview is up so the hidden sheet does not react.
	/// </summary>
	public void ShowMarkupOnSnapshot(vim.Marker marker, List<vim.Marker.Markup> vimMarkups)
	{
		gestureEnableFlags.Set((int)eGestureEnableFlags.NotSnapshotView, false);
		markerLargePreview.Visible = true;
		markerLargePreview.Refresh(marker, vimMarkups);

	}

	public void CloseSnapshotMarkups()
	{
		gestureEnableFlags.Set((int)eGestureEnableFlags.NotSnapshotView, true);
		markerLargePreview.Visible = false;
		markerLargePreview.Clear();
	}

	/// <summary>
	/// Double-clicks toggle fullscreen only with the tracker open and no snapshot preview shown.
	/// </summary>
	private void HandleDoubleClick()
	{
		if(issueTracker.Visible && markerLargePreview.Visible)
		{
			return;
		}

		if (issueTracker.Visible)
		{
			if (IsFullscreen)
			{
				ShowNormalView(true);
			}
			else {
				ShowFullScreenView(true);
			}
		}
		else {
			// do not reaact on double clicks outside of markerissue screen
		}
	}

	void HandleOnSelectedSheetsChanged(List<Project.Sheet> sheetsFilter)
	{
		RefreshToggleIssuesButton(sheetDocument);
	}

	/// <summary>
	/// Counts only markers whose status is not VALIDATED, e.g. five markers with two validated show
	/// 3. The button state becomes DISABLE when the tracker is open and filtered to exactly this
	/// sheet; without a sheet only the title changes.
	/// </summary>
	void RefreshToggleIssuesButton(Project.Sheet sheet)
	{
		if (sheet != null)
		{
			var cachedMarkers = Markers2.Instance.GetSheetMarkers(sheet);
			var markers = cachedMarkers.FindAll( m=> m.marker.data.Status != Marker.StatusEnum.VALIDATED);
			var markerCount = markers.Count;
			toggleIssues.Title = string.Format(UserText.Issues, markerCount.ToString());
			toggleIssues.CurrentState = issueTracker.Visible && SelectedOnlyThisSheetFilter(sheet) ? 
				ToggleButton.STATE.DISABLE :
					ToggleButton.STATE.ENABLE;
		}
		else
		{
			toggleIssues.Title = string.Format(UserText.Issues, 0);
		}
	}

	/// <summary>
	/// True only when the filter holds exactly one sheet and it is this one; an empty or
	/// multi-sheet filter gives false.
	/// </summary>
	private bool SelectedOnlyThisSheetFilter(Project.Sheet sh)
	{
		if (sh == null) return false;
		var filter = MarkerFilers.Instance.SelectedSheets;
		return filter.Count == 1 && filter[0].UUID == sh.UUID;
	}


	/// <summary>
	/// Matches the panel-count event signature; the count argument is ignored and recomputed.
	/// </summary>
	public void RefreshLayout(int i)
	{
		RefreshLayout();
	}

	/// <summary>
	/// Reserves 256 px per open tracker panel on the right, e.g. three panels give 768 px; zero
	/// when the tracker is closed.
	/// </summary>
	void RefreshLayout()
	{
		int r = 0;
		if (issueTracker.Visible)
		{
			r = guiMarkers.VisiblePanelsCount() * 256;
		}
		RectOffset toolbarMargins = new RectOffset(0, r, 0, 0);
		toolbar2.setMargin(toolbarMargins);

		if (currentSheetView != null)
		{
			currentSheetView.HandleIssuesAreaChanged(r);
		}
		markerLargePreview.SetCaptionMarginFromRight(r);
	}

	public void Quit()
	{
		BackToGallery();
	}

	/// <summary>
	/// Selects and scrolls to the current sheet in the gallery before switching screens, so the
	/// user lands on the sheet they left.
	/// </summary>
	void BackToGallery()
	{
		if (sheetDocument != null)
		{
			DocumentsGallery.Instance.SelectElementAndScrollTo(sheetDocument);
		}
		FeaturesController.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
	}
}
