/*
 * Hosts the issue tracker screen and sends its events to whichever ITHandler is linked. Open makes
 * the screen visible and links a handler. ActualClose unlinks it and hides the screen.
 * ChangeHandler keeps subscriptions balanced by unsubscribing the old handler before subscribing
 * the new one. The class also tracks which set of markups is shown for the selected marker: marker
 * selection, comment clicks and newly added comments all go through SelectMarkup, which decides
 * whether the handler is told. RefreshToolbarAndScreenshot recomputes the mode buttons and the
 * clash toolbar's visibility after most changes.
 */
using System;
using System.Collections.Generic;
using application.logic;
using aux;
using gui;
using iGUI;
using services;
using ui;
using ui.screens;
using UnityEngine;
using vib;
using vim;

public partial class IssueTrackerScreen : MonoBehaviour
{
	/// <summary>
	/// Each of these properties looks up its singleton on first use and caches it.
	/// </summary>
	private Markers2 _markers2;
	private Markers2 markers2 {
		get {
			if (_markers2 == null) {
				_markers2 = Singleton<Markers2>.Instance;
			}
			return _markers2;
		}
	}
	
	private ClashToolbar _clashToolbar;
	private ClashToolbar clashToolbar {
		get {
			if (_clashToolbar == null) {
				_clashToolbar = Singleton<ClashToolbar>.Instance;
			}
			return _clashToolbar;
		}
	}
	
	private GUIMarkers _guiMarkers;
	public GUIMarkers guiMarkers {
		get {
			if (_guiMarkers == null) {
				_guiMarkers = Singleton<GUIMarkers>.Instance;
			}
			return _guiMarkers;
		}
	}
	
	private ToggleIssueModes _issueModes;
	public ToggleIssueModes issueModes {
		get {
			if (_issueModes == null) {
				_issueModes = Singleton<ToggleIssueModes>.Instance;
			}
			return _issueModes;
		}
	}
	
	public ITHandler currentHandler {
		get;
		private set;
	}
	public bool Visible {
		get {
			return container.enabled;
		}
		// Showing or hiding the screen also turns the gesture blocker on or off, so the two always
		// match.
		private set {
			container.enabled = value;
			guiGestureBlocker.IsEnabled = value;
		}
	}
    
    public System.Action<bool> OnVisibilityChanged = (a) => { };

	public List<vim.Marker.Markup> selectedMarkups {
		get;
		private set;
	}
	/// <summary>
	/// While this is true, comments added to the selected marker replace the shown markup with the
	/// marker's current markups. A comment click sets it to false when later markup comments exist,
	/// which keeps the older markup on screen.
	/// </summary>
	private bool IsChangeMarkupOnNewCommnets = true; 
	/// <summary>
	/// GUID of the comment whose markup is shown, or Guid.Empty when none is. SelectMarkup compares
	/// against it to skip repeated notifications.
	/// </summary>
	private Guid markupCommentGuid = Guid.Empty;
    
    private void SelectMarkup(
		List<Marker.Markup> mrkp, 
		Guid commentGuid, 
		bool changeMarkupOnNewComments,
		bool silent = false,
		bool forceUpdate = false
	) {
		selectedMarkups = mrkp;
		IsChangeMarkupOnNewCommnets = changeMarkupOnNewComments;
		
		// The handler is notified when forced, or when the call is not silent and the comment GUID
		// differs. markupCommentGuid is updated in every case, so after a silent selection, a
		// non-silent call for the same comment stays quiet.
		if (currentHandler != null && (forceUpdate || (!silent && markupCommentGuid != commentGuid))) {
            currentHandler.HandleSelectedMarkupChanged();
        }
		markupCommentGuid = commentGuid;
	}
    
    public void SendNewMarkup(vim.Marker mrk, Marker.MarkupsComment markupComment) {
		// Turns following back on, so if the sent comment comes back through
		// HandleMarkerCommentsAdded, the shown markup follows it.
		IsChangeMarkupOnNewCommnets = true;
		Marker markerVim = mrk;
		List<Marker.Comment> comment = new List<vim.Marker.Comment>();
		comment.Add(markupComment);
		markers2.Send(markerVim, comment);
	}
	
	[SerializeField]
	private IssueTrackerToolbar toolbar;

	[SerializeField]
	private iGUI.iGUIElement container;
    
    [SerializeField]
	public GUIGesturesHandler guiGestureBlocker;
	
	void Awake() {
		Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
		
		guiMarkers.SetCurrentToolBar(toolbar);
		toolbar.addNewMarkerButton.onCreateMarker += HandleOnCreateMarker;
		
		guiMarkers.OnOpenedPanelsCountChanged += HandleOpenedPanelsCountChanged;
		guiMarkers.OnCommentClicked += guiMarkers_OnCommentClicked;

		Singleton<GUIMarkerChat>.Instance.OnMarkupsImageCommentClicked += Instance_OnMarkupsImageCommentClicked;

		// On project unload the modes reset to markup mode.
		Singleton<ProjectOpener>.Instance.ProjectUnloaded += () => {
			if (issueModes != null) {
				issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
			}	
		};
		 
		guiMarkers.OnSelectedMarkerChanged += guiMarkers_OnSelectedMarkerChanged;
		selectDocumentPanel.OnVisibilityChanged += (bool visible) => {
			issueModes.sheetsIndicatorArrow.setEnabled(visible);
			issueModes.sheetsIndicatorLines.setEnabled(!visible);
		};
			
		issueModes.OnModeClicked += (ToggleIssueModes.Mode m) => {
			if (currentHandler != null) {
				currentHandler.HandleIssueModeClicked(m);
				RefreshToolbarAndScreenshot();
			}
		};
		markers2.OnMarkerCommentsAdded += HandleMarkerCommentsAdded;
	}

	private void guiMarkers_OnSelectedMarkerChanged (MarkerElement2 m)
	{
        // The markup is stored without notifying the handler. The handler learns of the change
        // only through HandleSelectedMarkerChanged below.
        bool silent = true;
		if (m != null) {
			Marker mrk = m.markerComponent.data;

		    SelectMarkup(mrk.Markups, mrk.MarkupsCommentGUID, true, silent);
		} else {
            SelectMarkup(null, Guid.Empty, true, silent);
		}
		
		if (currentHandler != null) {
			currentHandler.HandleSelectedMarkerChanged(m);
			RefreshToolbarAndScreenshot();
		}
	}
	
    void Instance_OnMarkupsImageCommentClicked (MarkerComponent comp, Marker.MarkupsComment cmnt)
    {
		// Outside markup mode, the handler is switched to markup mode first so the clicked
		// comment's markup appears there. The toolbar is then refreshed because the mode changed.
		if (issueModes.current != ToggleIssueModes.Mode.ModeMarkup && currentHandler != null) {
			currentHandler.HandleIssueModeClicked(ToggleIssueModes.Mode.ModeMarkup);			
			guiMarkers_OnCommentClicked(cmnt);
			RefreshToolbarAndScreenshot();
		} else {
			guiMarkers_OnCommentClicked(cmnt);
		}
    }
	
	void guiMarkers_OnCommentClicked (vim.Marker.Comment cmnt)
	{
		var mrk = guiMarkers.selectedVimMarker;
		if (mrk != null)
		{
			var comments = mrk.Comments;
			// FindLastIndex picks the latest comment with that GUID. When the GUID isn't found the
			// result is -1, and nothing is selected.
			var indxSelectedComment = comments.FindLastIndex(c=>c.GUID == cmnt.GUID);
			
			if (indxSelectedComment >= 0)
			{
				
				// let's find previous comment with markups
				Marker.MarkupsComment prevCommentWithMarkups = null;
				// Walks back from the clicked comment, itself included, to the nearest markup
				// comment. Example: clicking index 5 when only index 2 holds markups selects the
				// markups of index 2.
				for(int i=indxSelectedComment;i>=0;i--)
				{
					prevCommentWithMarkups = comments[i] as Marker.MarkupsComment;
					if (prevCommentWithMarkups != null)
					{
						break;
					}
				}
				
	    		// Following new comments stays on only when no markup comment comes after the
	    		// clicked one. Clicking the newest markup keeps following; clicking an older one
	    		// freezes the view on it.
	    		var changeMarkupOnNewComments = !MarkupCommentExistsFromIndex(indxSelectedComment+1, comments);

				if (prevCommentWithMarkups != null)
				{
					// Forced, so the handler refreshes even when the same markup comment is
					// clicked again.
					SelectMarkup(prevCommentWithMarkups.Markups, prevCommentWithMarkups.GUID, changeMarkupOnNewComments, false, true);
				}
				else
				{
					SelectMarkup(null, Guid.Empty, changeMarkupOnNewComments, false, true);
				}
				
				
			}
		}
	}
	
	bool MarkupCommentExistsFromIndex(int indx, List<Marker.Comment> cmnts)
	{
		for(int i=indx;i<cmnts.Count; i++)
		{
			if (cmnts[i] as Marker.MarkupsComment != null) {
				return true;
			}
		}
		return false;
	}
	
	void HandleMarkerCommentsAdded (MarkerComponent marker, List<Marker.Comment> newComments)
	{
		// The marker GUI is updated first. The markup switch happens only for the currently
		// selected marker, and only when that marker has markups.
		guiMarkers.HandleMarkerCommentsAdded(marker, newComments);
		
		if (IsChangeMarkupOnNewCommnets) {
			Marker selectedVimMarker = guiMarkers.selectedVimMarker;
			if (selectedVimMarker != null && marker.data.GUID == selectedVimMarker.GUID) {
				var mrkps = marker.data.Markups;
				if (mrkps != null)
				{
	             	// Neither silent nor forced, so the handler hears of it only if
	             	// MarkupsCommentGUID changed.
	             	SelectMarkup(mrkps, marker.data.MarkupsCommentGUID, IsChangeMarkupOnNewCommnets);
				}
			}
		}
	}

	private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)  
	{
		// Message and modal box states are ignored and leave the tracker as it is. Any screen
		// other than the scene or the sheet full view returns the handler to normal view and asks
		// it to close.
		if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) {
			return;
		}
		
		if (to != ScreensEnum.SCENE_SCREEN && to != ScreensEnum.SHEET_FULLVIEW_SCREEN) {
			if(currentHandler != null)
				currentHandler.ShowNormalView(enableLoading: true);
			// This only asks the handler to close. Hiding happens in ActualClose, which accepts
			// only the handler that is linked.
			CallCloseOnHandler();
		}
	}

	[SerializeField]
	private iGUI.iGUIElement mainContainer;
	private bool lastFullScreenMode;
	public void ToggleFullScreen(bool fullscreen)
	{
		// Remembered so that Open shows the next handler in the same view mode.
		lastFullScreenMode = fullscreen;
		mainContainer.setEnabled(!fullscreen);

		RefreshToolbarAndScreenshot();
	}
	
	public void Open(ITHandler handler) {
		var oldVisibility = Visible;
		Visible = true;
		LinkHandler(handler);

		if (currentHandler != null)
		{
			if (lastFullScreenMode)
			{
				currentHandler.ShowFullScreenView(enableLoading: true);
			}
			else
			{
				currentHandler.ShowNormalView(enableLoading: true);
			}
		}
		
		RefreshToolbarAndScreenshot();
		Singleton<RightPanel>.Instance.Child = null;
        
        // OnVisibilityChanged fires only on a real change, so opening again while visible with
        // another handler raises nothing.
        if (oldVisibility != Visible)
        {
            OnVisibilityChanged(Visible);
        }
	}
    
	void HandleOpenedPanelsCountChanged (int count)
	{
		RefreshToolbarAndScreenshot();
	}
	
    void HandleOnCreateMarker() {
        // A marker prepared from CAD comes first. The handler's create-issue path runs only when
        // none is returned.
        vim.SMarker smarker = DorviLin.ViewerMaster.instance.RequestSMarkerFromCad();

        if(smarker != null) {
            DorviLin.ViewerMaster.CreateNewMarker(smarker);
			return;
        }

		if (currentHandler != null)
		{
			currentHandler.HandleOnCreateNewIssue();
		}
    }
	
	public void FireSelectedIssueChanged()
	{
		if (currentHandler != null) {
			currentHandler.HandleSelectedMarkerChanged(guiMarkers.selectedMarker);
		}		
	}
	
	public void CallCloseOnHandler()
	{
		if(currentHandler != null) {
			currentHandler.CloseIssueTracker();
		}
	}

	public void ActualClose(ITHandler handler)
	{
        // Close requests from a handler that is no longer linked are ignored, so it can't hide a
        // screen that another handler now owns.
        if (currentHandler != handler)
        {
            return;
        }

		UnlinkHandler();
		RefreshToolbarAndScreenshot();
        
        var oldVisibility = Visible;
		Visible = false;
        
        if (oldVisibility != Visible)
        {
            // The marker GUI is cleaned only when the screen was actually visible before.
            guiMarkers.Clean();
            OnVisibilityChanged(Visible);
        }
	}

	public void RefreshToolbarAndScreenshot() {
        if(currentHandler == null)
			return;
		
		MarkerComponent selectedImComp = null;
		
		if (guiMarkers.selectedMarker != null)
		{
			selectedImComp = guiMarkers.selectedMarker.markerComponent;
		}
		
		if (selectedImComp == null)
		{
			clashToolbar.Visible = false;
			issueModes.Visible = false;
			return;
		}
		
		// Each visible panel takes 256 units of width, and the mode buttons show in fullscreen or
		// when more than 60 units remain. Example: at width 1280, four panels leave 256, so the
		// buttons show; five leave 0, so they hide unless fullscreen.
		float panelsWidth = Screen.width - guiMarkers.VisiblePanelsCount() * 256;
		bool resizeToMarkUpMode = currentHandler.IsFullscreen || panelsWidth > 60;
		
		issueModes.Visible = Visible && resizeToMarkUpMode;
		
		var markerImSheetsCount = markers2.GetMarkerSheets(selectedImComp.data).Count;		
		// 2D mode needs at least one sheet for the marker. The sheets indicator appears only when
		// there are two or more.
		bool markupAvailable = markerImSheetsCount > 0;
		issueModes.ToggleActive(ToggleIssueModes.Mode.Mode2D, markupAvailable);
        issueModes.sheetsIndicator.setEnabled(markerImSheetsCount > 1);
		
		var currentProject = ProjectOpener.LoadedProjectS;
		// 3D mode needs a loaded project with a viewer scene and a camera stored on the marker.
		bool modeModel3DAvailable = currentProject != null && currentProject.Prj4_IsExistViewerScene() && selectedImComp.data.Camera != null;
		issueModes.ToggleActive(ToggleIssueModes.Mode.Mode3D, modeModel3DAvailable);

		clashToolbar.Visible =
			resizeToMarkUpMode 
			&& Visible
			&& selectedImComp != null
			&& selectedImComp.data.clash != null;

		if (!clashToolbar.Visible)
		{
			Singleton<ClashToolbar>.Instance.ResumeRendering();
		}
	}
	
	public SelectDocumentPanel selectDocumentPanel;

	public void LinkHandler(ITHandler handler) {
		ChangeHandler(handler);
	}

	private void UnlinkHandler() {
		ChangeHandler(null);
	}

	public void OpenOnSelectedIssueOrEmptyView() {
        var marker = Singleton<GUIMarkers>.Instance.selectedMarker;
        if (marker != null) {
            Singleton<Markers2>.Instance.OpenIssueMarkup(marker.markerComponent);
        } else {
            Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            Singleton<SceneScreen>.Instance.OpenWithIssueTracker();
        }
    }

	/// <summary>
	/// Order matters here: the old handler unsubscribes while it is still current, and the new one
	/// subscribes only after it has become current.
	/// </summary>
	private void ChangeHandler(ITHandler handler) {
		if(currentHandler != null) {
			currentHandler.UnsubscribeFromIssueTracker();
		}

		currentHandler = handler;

		if(currentHandler != null) {
			currentHandler.SubscribeForIssueTracker();
		}
	}
}
