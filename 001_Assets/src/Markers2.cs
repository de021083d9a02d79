/*
 * Keeps the loaded project's issue markers as a list of MarkerComponent pairs (a scene marker
 * object plus its vim.Marker data) and keeps that list in step with the marker API. Awake
 * subscribes to API callbacks, project open and close events, sheet document changes and
 * visibility triggers. OpenProject then rebuilds the list from locally loaded markers and starts a
 * server sync. After that, API callbacks add, recolour or remove components and raise this class's
 * events. User actions either create markers from a sheet, an external marker or the live camera,
 * or they change a marker's fields and push the change through vim.Marker.api.Change. A task
 * counter drives a progress indicator, and an unread counter drives notifications.
 */
using amazon.lib;
using aux;
using services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using UnityEngine;
using vib;

using vim;

using vim4;

using Color = UnityEngine.Color;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Plane = UnityEngine.Plane;
using SSheet = vim.SSheet;
using Vec3 = vim.Marker.Vector3;
using Marker = overrides.Marker;
using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;

public partial class Markers2 : MonoBehaviour
{
	/// <summary>
	/// Notify outer scripts if markers removed or added.
	/// </summary>
	public event Action<List<MarkerComponent>> refreshMarkersVisibility = x => { };

	/// <summary>
	/// Number of markers that counted as unread at the last RefreshNotifications call. OpenProject
	/// resets it to 0, and OnNotifiactionsChanged is raised only when a new count differs from it.
	/// </summary>
	public int lastNotificationsCount { get; private set; }
	/// <summary>
	/// Starts with a no-op handler, so RefreshNotifications can invoke it without a null check.
	/// </summary>
	public event Action<int> OnNotifiactionsChanged = x => { };

	/// <summary>
	/// This is our main data storage. It contains List of created marker components.
	/// </summary>
	public List<MarkerComponent> markers = new List<MarkerComponent>();

	/// <summary>
	/// Current project tags list
	/// </summary>
	private List<string> tags = new List<string>();

	/// <summary>
	/// Index that relates markers to sheets. It is cleared in OpenProject, fed and trimmed through
	/// this class's own OnMarkersAdded and OnMarkersDeleted events, and updated by the sheet
	/// document handlers below.
	/// </summary>
	private IssueSheetCache issueSheetCache = new IssueSheetCache();

	private AttachmentsStorage storage;
	/// <summary>
	/// Starts as a storage error, so IsMarkersEnabled stays false until OpenProject stores a real
	/// open result. ShowMarkersLockedMessage also picks its text from this value.
	/// </summary>
	private Result openMarkersResult = Result.MARKER_ERROR_OPEN_STORAGE;
	/// <summary>
	/// Count of outstanding sync operations. taskStarted fires on the step from 0 to 1, and
	/// taskFinished fires when the count falls to 0 or below.
	/// </summary>
	private int tasks;
	/// <summary>
	/// Last pause state handled by OnApplicationPause, kept so that repeated notifications with the
	/// same state are ignored.
	/// </summary>
	private bool paused;

	public event Action<Project> OnLoadedProjectChanged;

	// Firing when marker selected in the marker gallery.
	public event Action<MarkerComponent> OnToMarkerFromGallery;
	/// <summary>
	/// Raised only by UserFinishedMarkerCreation, after OnMarkersAdded has already been raised for
	/// the same component.
	/// </summary>
	public event Action<MarkerComponent> OnMarkerCreatedByUser;

	// Firing when user clicked on marker in 3D view.
	public event Action<MarkerComponent> OnMarkerClickedInScene;
	// Firing when user clicked on marker in the markers list.
	public event Action<MarkerComponent> OnMarkerClickedInGUI;
	// Firing when user double clicked on marker in the markers list.
	// Happens before OnMarkerClickedInGUI.
	public event Action<MarkerComponent> OnMarkerDoubleClickedInGUI;

	// Firing an event when user deleted one or more markers.
	public event Action<List<MarkerComponent>> OnMarkersDeleted;
	// Firing an event when new comments are added.
	public event Action<MarkerComponent, List<vim.Marker.Comment>> OnMarkerCommentsAdded;
	// Firing an event when new markers are added.
	public event Action<List<MarkerComponent>> OnMarkersAdded;
	// Firing an event when another user changed some marker properties.
	public event Action<MarkerComponent, vim.Marker.Field> OnMarkerChanged;

	// Firing an event when permissions in API has changed.
	public event Action OnPermissionsChanged;
	public event Action OnTagsChanged;

	// Firing when user checked comments.
	public event Action<MarkerComponent> OnCommentsReaded;
	/// <summary>
	/// Raised by ReadMarker only when the marker was unread before the call.
	/// </summary>
	public event Action<MarkerComponent> OnMarkerReaded;
	/// <summary>
	/// Raised at the end of API_OnMarkersChanged, after every marker has been recoloured and
	/// notifications have been recounted.
	/// </summary>
	public event Action OnReturnerdFromOffline;
	/// <summary>
	/// Raised at the end of OpenProject, once the list is rebuilt and the sync has been started;
	/// the sync itself may still be running.
	/// </summary>
	public event Action OnMarkersLoaded;

	/// <summary>
	/// Both events are driven only by IncreaseTasks and DecreaseTasks, so they mark the start of
	/// the first pending sync and the end of the last one.
	/// </summary>
	public event System.Action taskStarted;
	public event System.Action taskFinished;

	/// <summary>
	/// Captures the attachment storage and subscribes to every outside source of marker changes.
	/// The other methods use storage and these subscriptions, so they depend on Awake having run
	/// first.
	/// </summary>
	private void Awake()
	{
		storage = Singleton<AttachmentsStorage>.Instance;

		//listen API
		vim.Marker.api.OnMarkersAdded += API_HandleMarkersAdded;
		vim.Marker.api.OnMarkerChanged += API_HandleMarkerChanged;
		vim.Marker.api.OnMarkerDeleted += API_HandleMarkerDeleted;
		vim.Marker.api.OnMarkerAddedComments += API_HandleAddedComments;
		vim.Marker.api.OnTagsChanged += API_HandleTagsChanged;
		vim.Marker.api.OnMarkersChanged += API_OnMarkersChanged;
		vim.Marker.api.OnPermissionsChanged += FirePermissionsChanged;

		Singleton<ProjectOpener>.Instance.BeforeUnload += OnBeforeProjectClosed;

		Singleton<ProjectOpener>.Instance.LoadedProjectChanged += HandleLoadedProjectChanged;

		var revctrl = Singleton<RevisionControl>.Instance;
		revctrl.Prj4_AddedDocuments += HandleAddedSheets;
		revctrl.Prj4_RemovedDocuments += HandleRemovedSheets;
		revctrl.Prj4_ChangedDocuments += HandleChangedDocuments;

		Singleton<SettingsService>.Instance.CurrentSettings.OnShowIssueBubblesIn3DChanged += v => RefreshMarkersVisibility();

		Singleton<IssueTrackerScreen>.Instance.OnVisibilityChanged += (bool visible) =>
		{
			RefreshMarkersVisibility();
		};

		// Subscribing to this class's own events means every path that raises them (opening a
		// project excepted) also updates issueSheetCache. That covers user creation, API
		// additions, local deletes and remote deletes.
		OnMarkersAdded += OnMarkersAddedInternal;
		OnMarkersDeleted += OnMarkersDeletedInternal;
	}
	private void OnMarkersDeletedInternal(List<MarkerComponent> components)
	{
		issueSheetCache.RemoveMarkersFromSheetsCache(components);
	}
	private void OnMarkersAddedInternal(List<MarkerComponent> markerComps)
	{
		foreach (var comp in markerComps)
			issueSheetCache.IncludeNewMarkerIntoSheetsCache(comp);
	}
	private void HandleChangedDocuments(List<Project.DocumentChange> docChanges)
    {
		// Only changes whose flags include Body count here; document changes limited to other
		// fields leave the sheet cache untouched.
		var sheetChanges = docChanges.FindAll(c => c.fields.HasFlag(vib.Project.DocumentChange.Fields.Body));
		// The `as` cast turns documents that are not sheets into null, and FindAll removes them.
		// If nothing is left, the cache is not called.
		var sheets = sheetChanges.ConvertAll(c => c.doc as Project.Sheet).FindAll(d2 => d2 != null);

		if (sheets.Any())
		{
			Debug.LogWarning("sheets body changed " + sheets.Count);
			issueSheetCache.HandleDocumentsChanged(sheets);
		}
    }
    private void HandleAddedSheets(List<Project.IDocument> docs)
    {
		// Same filtering as for changed documents: only Project.Sheet instances reach the cache,
		// and an empty result is skipped.
		var sheets = docs.ConvertAll(d => d as Project.Sheet).FindAll(d2 => d2 != null);

		if (sheets.Any())
		{
			Debug.LogWarning("sheets added " + sheets.Count);
			issueSheetCache.AddDocuments(sheets);
		}
	}
	private void HandleRemovedSheets(List<Project.IDocument> docs)
	{
		// Removed non-sheet documents are filtered out the same way before the cache drops its
		// entries.
		var sheets = docs.ConvertAll(d => d as Project.Sheet).FindAll(d2 => d2 != null);

		if (sheets.Any())
		{
			Debug.LogWarning("sheets removed " + sheets.Count);
			issueSheetCache.RemoveDocuments(sheets);
		}
	}


	/// <summary>
	/// Re-raises the project opener's event to this class's own subscribers, with a null check
	/// because the event starts with no handlers.
	/// </summary>
	private void HandleLoadedProjectChanged(Project obj)
	{
		if (OnLoadedProjectChanged != null)
			OnLoadedProjectChanged(obj);
	}

	// Bind pending actions list to project and run it.
	public void OpenProject(Project project)
	{
		// Whether change operations are disabled is read from the project opener and passed as the
		// last argument when the marker API opens the project.
		bool disableOperations = Singleton<ProjectOpener>.Instance.AllChangeOperationsDisabled();
		// The stored result controls IsMarkersEnabled and ShowMarkersLockedMessage for as long as
		// this project stays open.
		openMarkersResult = Singleton<RevisionControl>.Instance.MarkesrApi_OpenProject(project.GetProjectReference(), project, true, true, disableOperations);

		lastNotificationsCount = 0;

		// Only the list entries are dropped here; marker game objects are destroyed in
		// OnBeforeProjectClosed.
		if (markers.Any())
			markers.Clear();

		issueSheetCache.Clear();

		List<vim.Marker> allMarkers;
		// Every locally loaded marker becomes a component with a scene object, and its attachments
		// are refreshed in storage. OnMarkersAdded is not raised for these, so
		// IncludeNewMarkerIntoSheetsCache does not run for them; GetSheetMarkers hands the whole
		// list to the cache instead.
		vim.Marker.api.GetAllLoaded(out allMarkers);
		foreach (var data in allMarkers)
		{
			markers.Add(CreateMarkerByData(data));
			storage.RefreshAttaches(data);
		}

		RefreshTags();

		// Starts the asynchronous server sync as a counted task. Markers that arrive from it come
		// back through API_HandleMarkersAdded and the other API callbacks.
		SyncList();

		// Because lastNotificationsCount was reset to 0 above, any unread marker makes this raise
		// OnNotifiactionsChanged and may play the new-message sound.
		RefreshNotifications();

		if (OnMarkersLoaded != null)
			OnMarkersLoaded();
	}

	public List<SheetMarkers.MarkerCreateData> GetSheetMarkers(Project.Sheet sheetDoc)
	{
		// The full markers list is passed along, so the cache can resolve which components belong
		// to the given sheet.
		return issueSheetCache.GetSheetMarkers(sheetDoc, markers);
	}
	public List<IssueSheetCache.Sheet> GetMarkerSheets(vim.Marker marker)
	{
		return issueSheetCache.GetMarkerSheets(marker);
	}

	/// <summary>
	/// Get markers tags info.
	/// </summary>
	public List<string> GetTags()
	{
		return tags;
	}

	private void RefreshTags()
	{
		// The API fills the tags field by reference, and OnTagsChanged then tells listeners to
		// reread it through GetTags.
		vim.Marker.api.GetTags(ref tags);
		if (OnTagsChanged != null)
			OnTagsChanged();
	}
	private void API_HandleTagsChanged()
	{
		RefreshTags();
	}

	public void AddTag(string tag)
	{
		// The local list shadows the tags field. The single tag is wrapped because the API takes a
		// list, and RefreshTags then reloads the full project list.
		var tags = new List<string>();
		tags.Add(tag);
		vim.Marker.api.AddTags(tags);
		RefreshTags();
	}


	/// <summary>
	/// Get list of watchers for marker.
	/// </summary>
	public List<Project.TeamUser> GetWatchers(vim.Marker marker)
	{
		// A null watcher list gives an empty result. Emails with no matching team user are
		// skipped, so the result can be shorter than Watchers.
		List<string> watchers = marker.Watchers;
		if (watchers == null)
			return new List<Project.TeamUser>();

		var result = new List<Project.TeamUser>();
		foreach (var watcher in watchers)
		{
			Project.TeamUser user = Singleton<AccountController>.Instance.FindUser(watcher);
			if (user != null)
				result.Add(user);
		}
		return result;
	}

	/// <summary>
	/// User can delete marker in offline mode or if it was his marker.
	/// </summary>
	public bool CanDeleteMarker(vim.Marker marker)
	{
		return true;
	}

	public bool UserIsAssignee(vim.Marker marker)
	{
		// Plain string equality, so the match is case-sensitive and fails when either side differs
		// only in letter case.
		return marker.Assigned == Singleton<AccountController>.Instance.UserEmail;
	}
	public bool UserIsWatcher(vim.Marker marker)
	{
		List<string> watchers = marker.Watchers;
		if (watchers == null)
			return false;

		string userMail = Singleton<AccountController>.Instance.UserEmail;

		// A null watcher list counts as "not watching". The check is otherwise an exact,
		// case-sensitive string match against the current user's email.
		return watchers.Exists(w => w == userMail);
	}

	public string UserEmail
	{
		get { return Singleton<AccountController>.Instance.UserEmail; }
	}
	public Project.TeamUser FindUser(string email)
	{
		return Singleton<AccountController>.Instance.FindUser(email);
	}

	public string GetUserName(string email)
	{
		// The fallback order is: the team user's full name, then the raw email, then an empty
		// string when the email is null.
		Project.TeamUser user = FindUser(email);
		if (user != null)
			return user.FullName;
		if (email != null)
			return email;
		return string.Empty;
	}

	public void OpenIn3D(MarkerComponent marker)
	{
		// The scene is loaded on demand, and this callback runs afterwards. When the scene loaded,
		// it switches to 3D mode, opens the scene with the tracker and applies the marker's view.
		// When it did not load, the issue tracker opens on its selected issue instead.
		Action<bool> onFinish = (bool isLoaded) =>
		{
			if (isLoaded)
			{
				Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.Mode3D);
				Singleton<ui.screens.SceneScreen>.Instance.OpenWithIssueTracker();
				SetViewFromMarker(marker);
			}
			else
			{
				Singleton<IssueTrackerScreen>.Instance.OpenOnSelectedIssueOrEmptyView();
			}
		};

		ui.screens.SceneScreen.LoadTheSceneIfNotLoaded(onFinish);
	}
	public void OpenIssueMarkup(MarkerComponent marker)
	{
		// Tries 2D first. It falls back to 3D markup when the marker is null, is not a sheet
		// marker, or is linked to zero or to several sheets.
		if (!OpenMarkupIn2D(marker))
			OpenMarkupIn3D(marker);
	}

	private bool OpenMarkupIn2D(MarkerComponent marker)
	{
		if (marker == null)
			return false;

		if (IssueSheetCache.IsSheetMarker(marker.data))
		{
			var sheets = issueSheetCache.GetMarkerSheets(marker.data);
			// Only a single, unambiguous sheet is opened in 2D; with several sheets there is no
			// way to choose one here.
			if (sheets.Count == 1)
			{
				Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
				var sheet = sheets[0];

				var sheetFullView = Singleton<SheetFullViewScreen>.Instance;
				// Opens the full sheet view on that sheet's UUID at the position the cache stored
				// for the marker.
				sheetFullView.OpenFullViewAndSetSheet(sheet.UUID, marker.data, sheet.pos);
				return true;
			}
		}
		return false;
	}
	public void OpenMarkupIn3D(MarkerComponent marker)
	{
		Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
		Singleton<ui.screens.SceneScreen>.Instance.OpenWithIssueTracker();
	}


	public void OpenMarkerSheet(MarkerComponent markerc)
	{
		var sheetFullView = Singleton<SheetFullViewScreen>.Instance;
		var marker = markerc.data;

		// Zero sheets makes the method do nothing. One sheet opens directly in 2D, and several
		// open a picker panel.
		var sheets = issueSheetCache.GetMarkerSheets(marker);

		if (sheets.Count == 1)
		{
			var sheet = sheets[0];

			Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.Mode2D);

			sheetFullView.OpenFullViewAndSetSheet(sheet.UUID, marker, sheet.pos);
		}
		else if (sheets.Count > 1)
		{
			var issueTrackerScreen = Singleton<IssueTrackerScreen>.Instance;

			var docSheets = SheetsHelper.GetSheets();

			List<Project.Sheet> sheetDocs = new List<Project.Sheet>();

			// Maps the cache's sheet entries to project documents by UUID. Entries with no
			// matching document are skipped, so sheetDocs can be shorter than sheets.
			for (var i = 0; i < sheets.Count; i++)
			{
				var doc = docSheets.Find(sh => sh.UUID == sheets[i].UUID);
				if (doc != null)
					sheetDocs.Add(doc);
			}

			// Preselects the sheet already shown in the full view when it is one of the
			// candidates, otherwise the first one. For example, with three candidates and the full
			// view showing the second, selected becomes 1.
			int selected = 0;
			if (sheetFullView.Visible && sheetFullView.sheetDocument != null)
			{
				var found = sheetDocs.FindIndex(s => s.UUID == sheetFullView.sheetDocument.UUID);
				if (found >= 0)
					selected = found;
			}

			// The picker panel works on IGotName items, so each sheet document is wrapped.
			var obj = sheetDocs.ConvertAll<IGotName>(s => new SheetFilterWarapper(s));

			Action<IGotName> onSelect = (IGotName n) =>
			{
				SheetFilterWarapper selectedSheet = n as SheetFilterWarapper;
				if (selectedSheet != null)
				{
					// Looks the cache entry up again by UUID, because the stored marker position
					// lives on the cache entry, not on the document.
					var sheet = sheets.Find(sh => sh.UUID == selectedSheet.sheet.UUID);
					if (sheet != null)
					{
						Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.Mode2D);
						sheetFullView.OpenFullViewAndSetSheet(sheet.UUID, marker, sheet.pos);
					}
				}
			};

			// Fills the panel with the candidates and the preselected item; choosing one runs
			// onSelect, which opens that sheet in 2D.
			issueTrackerScreen.selectDocumentPanel.Refresh(obj, obj[selected], onSelect);
			issueTrackerScreen.selectDocumentPanel.Visible = true;
		}
	}

	/// <summary>
	/// Get date and time in "12:00PM" format.
	/// </summary>
	public string GetCommentDateString(DateTime date)
	{
		// Converts to local time first, then formats with the current thread culture's short time
		// pattern.
		return date.ToLocalTime().ToShortTimeString();
	}

	/// <summary>
	/// Get date in "June 7, 2018" / "Yesterday" / "Today" format.
	/// </summary>
	public string GetDateString(DateTime date)
	{
		var loc = Singleton<Daltalia.Localization.LocalizationImpl>.Instance;

		date = date.ToLocalTime();
		var dayDateTime = date.Date;
		var currentDateTime = DateTime.Now.Date;
		// Compares local calendar dates, not elapsed time. For example, 23:50 yesterday against
		// 00:10 now gives a diff of 1 and returns "Yesterday". Future dates give a negative diff
		// and fall through to the full date.
		int diff = (currentDateTime - dayDateTime).Days;
		if (diff == 0)
			return loc.Localize("Today");
		if (diff == 1)
			return loc.Localize("Yesterday");

		// The month name comes from the localization culture, but the "Month day, year" order is
		// fixed by the format string.
		System.Globalization.CultureInfo myCI = loc.currentCulture;
		string month = date.ToString("MMMM", myCI);
		return string.Format("{0} {1}, {2}", month, date.Day, date.Year);
	}



	private MarkerComponent CreateMarkerByData(vim.Marker markerData)
	{
		// Markers without a camera stay at the origin; their scene object is hidden anyway by the
		// test below.
		Vector3 position = Vector3.zero;
		if (markerData.Camera != null)
			position = aux.TypeHelper.ToV3(markerData.Camera.Position);

		// Sheet markers and markers without a camera get a hidden scene object, so only markers
		// with a 3D view show a bubble in the scene.
		bool isSheetMarker = IssueSheetCache.IsSheetMarker(markerData) || markerData.Camera == null;
		Marker markerObj = CreateMarkerInPosition(position, isSheetMarker);
		// The colour is looked up in the status table by the marker's Status, so every status
		// value needs an entry there.
		markerObj.SetColor(MarkerElement2.statuses[markerData.Status].color);
		MarkerComponent component = new MarkerComponent(markerObj, markerData);
		return component;
	}

	private static Marker CreateMarkerInPosition(Vector3 position, bool disableMarkerGO)
	{
		// Loads the prefab on every call, instantiates a copy and adds a fresh Marker component to
		// it.
		Object obj = Resources.Load<GameObject>("marker/MarkerInst");
		var markerObject = Object.Instantiate(obj) as GameObject;
		Marker markerScript = markerObject.AddComponent<Marker>();
		markerObject.transform.position = position;
		markerObject.layer = 10; // NGUI layer. It needs for proper marker rendering on top of 3D scene.
		markerScript.name = "Marker";

		// Hidden markers still get a scene object, so every component has one for lookups and for
		// destruction.
		if (disableMarkerGO)
			markerScript.DisableGameObject();
		return markerScript;
	}

	/// <summary>
	/// Generate new marker data and add marker to viewport.
	/// </summary>
	public MarkerComponent UserFinishedExternalMarkerCreation(string title, Texture2D issueScreenshot,
															  vim.SMarker smarker,
															  Texture2D textureBackground,
															  List<vim.Marker.Markup> markups = null)
	{
		return UserFinishedMarkerCreation(title, issueScreenshot, smarker, textureBackground, null, markups);
	}

	private bool logging
	{
		// Returns true, so DebugLog and the creation log below always write warnings.
		get
		{
			return true;
		}
	}

	/// <summary>
	/// The camera comes from the first available of: a sheet mapped to 3D, the external marker's
	/// camera, or the live scene camera. Sheet data comes from the first available of: the given
	/// sheet, the external marker's sheet, or the active 3D scene sheet. The marker is sent to the
	/// API, added locally and given focus, and then the events are raised.
	/// </summary>
	public MarkerComponent UserFinishedMarkerCreation(string title,
																Texture2D issueScreenshot,
																vim.SMarker smarker = null,
																Texture2D textureBackground = null,
																SheetMarkerData sheetData = null,
																List<vim.Marker.Markup> markups = null)
	{
		// Uses the 3D camera when present, otherwise the optimizer's camera. With neither, it
		// returns null before anything is created. The camera supplies the field of view and, for
		// live-scene markers, the view itself.
		var camera = UnityHelpers.Camera3d != null ? UnityHelpers.Camera3d : Singleton<CameraOptimizer>.Instance.GetCamera();
		if (camera == null)
			return null;


		if (logging)
			Debug.LogWarningFormat("external data: {0} sheetData: {1}  markups: {2} ", smarker != null, sheetData != null, markups != null && markups.Count > 0);


		Vector3 position;
		vim.Marker.CameraTransform cameraTransform = null;

		bool createdOnTheSheet = sheetData != null;

		if (createdOnTheSheet)
		{
			if (sheetData.mapsOn3D)
			{
				DebugLog("Issue createdOnTheSheet and mapsOn3D");

				Vector3 sheetFwd = Vector3.right;
				Vector3 sheetUp = Vector3.up;

				Vector3 forward = sheetData.forward3d.normalized;

				// Builds an upright camera frame only when the sheet's forward is more than about
				// 45.6 degrees from vertical (|dot| < 0.7). Closer to vertical, the cross product
				// with up gets too small, so the right/up defaults are kept. For example, forward
				// (0,0,1) gives side (-1,0,0) and up (0,1,0).
				if (Mathf.Abs(Vector3.Dot(forward, Vector3.up)) < 0.7f)
				{
					Vector3 horisonztalSide = Vector3.Cross(forward, Vector3.up);
					sheetUp = Vector3.Cross(horisonztalSide, forward);
					// Flips up so that it never points below the horizon.
					if (sheetUp.y < 0) sheetUp *= -1;
					sheetUp.Normalize();
					sheetFwd = forward;
				}

				position = sheetData.position3d;
				cameraTransform = new vim.Marker.CameraTransform(position.ToMrkrV3(), sheetFwd.ToMrkrV3(), sheetUp.ToMrkrV3(), camera.fieldOfView);
			}
			else
			{
				DebugLog("Issue doesn't have any 3d position");
				position = Vector3.zero;
			}
		}
		else if (smarker != null)
		{
			if (smarker.camera != null)
			{
				DebugLog("Issue has external CAD camera 3d position");
				// The external marker's version is passed along, so its camera data can be read in
				// that version's layout.
				cameraTransform = new vim.Marker.CameraTransform(smarker.version, smarker.camera);
				position = aux.TypeHelper.ToV3(smarker.camera.position);
			}
			else
			{
				DebugLog("Issue external marker doesn't have camera");
				position = Vector3.zero;
			}
		}
		else if (SceneBuilder2.Instance != null)
		{
			DebugLog("Issue camera 3d position from current viewer scene");
			var camTransf = camera.transform;
			position = camTransf.position;


			float distanceToObject = 0;
			// A hit distance is divided by 3, so a hit at 30 units stores 10. With no hit the
			// stored distance is 0.
			if (GetViewDistacne(out distanceToObject))
			{
				distanceToObject /= 3;
			}
			else
			{
				distanceToObject = 0;
			}

			//using orthogonal marker to provide correct camera restore
			var cameraType = vim.Marker.CameraTransform.CameraType.ORTHOGRAPHIC;

			cameraTransform = new vim.Marker.CameraTransform(cameraType,
														 position.ToMrkrV3(),
														 camTransf.forward.ToMrkrV3(),
														 camTransf.up.ToMrkrV3(),
														 camera.fieldOfView,
														 distanceToObject
														);

		}
		else
		{
			DebugLog("Issue doesn't have any 3d position");
			position = Vector3.zero;
		}

		// The same rule as CreateMarkerByData: markers made on a sheet or without a camera get a
		// hidden scene object.
		bool disableMarkerGO = createdOnTheSheet || cameraTransform == null;
		Marker markerObj = Markers2.CreateMarkerInPosition(position, disableMarkerGO);

		vim.Marker.Snapshot attach = null;
		if (textureBackground != null)
		{
			// Keeps the full image as PNG and adds a 231×174 JPG thumbnail. The small texture is
			// destroyed once its bytes are in the stream.
			byte[] bytes = textureBackground.EncodeToPNG();
			Debug.LogWarning("bytes screenshot: " + bytes.Length / 1024 + " KB");
			MemoryStream ms = new MemoryStream(bytes);
			Texture2D smallTexture = TextureHelper.CropAndResize(textureBackground, 231, 174);
			MemoryStream ms2 = new MemoryStream(smallTexture.EncodeToJPG());
			Object.Destroy(smallTexture);
			attach = new vim.Marker.Snapshot("snapshot.png", ms, ms2);
		}

		SceneSheet sscene = Singleton<SceneSheet>.Instance;
		vim.Marker.Sheet sheetPass = null;
		if (createdOnTheSheet)
		{
			DebugLog("sheetPass from viewer existing Sheet");
			Project.Sheet sheet = sheetData.sheetDoc;
			var ssheet = sheet.sheet;

			// A viewport id is only stored when the sheet maps to the 3D model.
			string port_id = sheetData.mapsOn3D ? sheetData.portId : string.Empty;
			bool isSnapshot = false;
			if (ssheet != null)
			{
				DebugLog("has SSheet");
                float sheetAspect = 0f;
                if (ssheet.outline != null)
                {
                    var sheetSize = SheetsHelper.GetSheetSize(ssheet);
                    // Aspect is width divided by height of the sheet outline, so a 841×594 outline
                    // gives about 1.416. It stays 0 when the sheet has no outline.
                    sheetAspect = sheetSize.x / sheetSize.y;
                }
                sheetPass = new vim.Marker.Sheet(ssheet.name,
													ssheet.number,
													ssheet.id,
													ssheet.guid,
													sheetData.viewCenter.ToMrkrV2(),
													sheetData.viewZoom,
													sheetData.markerPosSheet.ToMrkrV2(),
													port_id,
													sheetData.position3d.ToMrkrV3(),
													isSnapshot,
                                                    sheetAspect,
													sheet.UUID
												);

			}
			else
			{
				DebugLog("no SSheet");
				// Without SSheet data, the document name is used, the id is 0, the guid is null
				// and the aspect is 1, but the view centre, zoom and marker position still come
				// from the caller.
				sheetPass = new vim.Marker.Sheet(sheet.Name(),
													"TODO number",
													0,
													null,
													sheetData.viewCenter.ToMrkrV2(),
													sheetData.viewZoom,
													sheetData.markerPosSheet.ToMrkrV2(),
													port_id,
													sheetData.position3d.ToMrkrV3(),
													isSnapshot,
													1,
													sheet.UUID
												);
			}
		}
		else if (smarker != null && smarker.sheet != null)
		{
			DebugLog("sheetPass from external CAD sheet");
			sheetPass = new vim.Marker.Sheet(smarker.version, smarker.sheet);
		}
		else if (sscene.IsActive())
		{
			// A sheet placed in the 3D scene. It is stored as 3D with a zero view centre and zoom,
			// and its position comes from the scene container.
			DebugLog("sheetPass from sheet in scene");

			bool is_3d = true;
			SSheet ssheet = sscene.sheet;

			Vector2 sheetSize = SheetsHelper.GetSheetSize(ssheet);

			sheetPass = new vim.Marker.Sheet(ssheet.name,
												   ssheet.number,
												   ssheet.id,
												   ssheet.guid,
												   Vector2.zero.ToMrkrV2(),
												   0,
												   Vector2.zero.ToMrkrV2(),
												   sscene.sheetPort.Id,
												   sscene.GetSheetContainer().position.ToMrkrV3(),
												   is_3d,
												   sheetSize.x / sheetSize.y,
												   sscene.sheetTiles.UUID);
		}

		var userMail = Singleton<AccountController>.Instance.UserEmail;
		vim.Marker markerData;

		// Counted only for the creation statistic below.
		int highlightedCount;

		if (smarker != null)
		{
			DebugLog("markerData from external smarker");
			List<vim.Marker.Selection> selects = smarker.getSelections();
			highlightedCount = selects != null ? selects.Count : 0;
			// External markers keep their own GUID and reporter, and they bring their own
			// selections and section cuts.
			markerData = new vim.Marker(smarker.GUID, smarker.reporter,
													cameraTransform,
													attach,
													selects,
													smarker.getSectioncuts(smarker.version),
													sheetPass, null, markups)
			{
				Title = title
			};
		}
		else
		{
			DebugLog("markerData from local props");
			// Markers created on a sheet get no section planes; others record the current clipping
			// state.
			var sections = createdOnTheSheet ? new List<vim.Marker.Plane>() : GetCurrentCut();

			// Each highlighted scene object becomes a Selection keyed by its authoring tool id.
			// selects stays null when nothing is highlighted.
			var highlights = Singleton<ObjectHighlighter>.Instance.GetCurrentHightedObjects();
			List<vim.Marker.Selection> selects = null;
			if (highlights.Count > 0)
			{
				selects = new List<vim.Marker.Selection>();
				foreach (KeyValuePair<SceneBuilder2.ObjectColliderMem, Color> pair in highlights)
				{
					var mem = pair.Key;
					var markerSelect = new vim.Marker.Selection(mem.def.authoring_tool_id);
					selects.Add(markerSelect);
				}
			}

			highlightedCount = selects != null ? selects.Count : 0;
			markerData = new vim.Marker(userMail, cameraTransform, attach, selects, sections, sheetPass, null, markups)
			{
				Title = title
			};
		}

		{
			// The statistic values are strings: "true"/"false" flags plus the markup and highlight
			// counts.
			Dictionary<string, string> dict = new Dictionary<string, string>();
			dict["CreatedFromCAD"] = smarker != null ? "true" : "false";
			dict["CreatedOn2D"] = sheetPass != null && !sheetPass.Is3d ? "true" : "false";
			dict["Has3DCamera"] = cameraTransform != null ? "true" : "false";
			dict["HasTexture"] = attach != null ? "true" : "false";
			dict["Markups"] = markups != null ? markups.Count.ToString() : "0";
			dict["SheetIn3D"] = sheetPass != null && sheetPass.Is3d ? "true" : "false";
			dict["highlighted"] = highlightedCount.ToString();
			Statistics.AddStat(vim.StatActionType.CREATE_MARKER, dict);
		}

		// The creator becomes the only watcher, replacing whatever watcher list the constructor
		// set.
		markerData.Watchers = new List<string>() { userMail };
		MarkerComponent component = new MarkerComponent(markerObj, markerData);

		// The markup comment is built before the screenshot is destroyed, because it encodes that
		// texture. Callers must not use issueScreenshot after this method.
		vim.Marker.MarkupsComment markupsComment = CreateMarkupComment(issueScreenshot, markups);

		Object.Destroy(issueScreenshot);

		// The marker is handed to the API before it joins the local list and before any event is
		// raised.
		vim.Marker.api.Add(markerData, markupsComment);

		markers.Add(component);

		component.gameObj.SetColor(MarkerElement2.statuses[markerData.Status].color);

		RefreshRender();

		// Applies the new marker's cuts, highlights and camera, so the view matches what was just
		// saved.
		SetViewFromMarker(component);

		// Raising OnMarkersAdded also runs OnMarkersAddedInternal, which enters the marker into
		// the sheet cache before OnMarkerCreatedByUser fires.
		if (OnMarkersAdded != null)
			OnMarkersAdded(new List<MarkerComponent>() { component });

		if (OnMarkerCreatedByUser != null)
			OnMarkerCreatedByUser(component);

		return component;
	}

	/// <summary>
	/// Tries one ray straight ahead, then 8 rays tilted 20 degrees, then 16 rays tilted 45 degrees.
	/// The first hit wins. With no camera or no hit it returns false and leaves distance at 0.
	/// </summary>
	private bool GetViewDistacne(out float distance)
	{
		distance = 0;
		Camera camera = UnityHelpers.Camera3d;
		if (camera == null)
			return false;

		Ray ray = new Ray(camera.transform.position, camera.transform.forward);

		RaycastHit hit;
		if (UnityHelpers.Raycast(ray, out hit))
		{
			DebugLog("hit forward: " + hit.distance);
			distance = hit.distance;
			return true;
		}

		if (RaysInCone(8, 20, out distance))
			return true;

		if (RaysInCone(16, 45, out distance))
			return true;

		return false;
	}

	/// <summary>
	/// Tilts forward by angleDeg about the camera's right axis, then spins that direction around
	/// forward in equal steps. With 8 rays the spin angles are 0, 45, 90, … 315 degrees. It stops
	/// at the first hit.
	/// </summary>
	private bool RaysInCone(int raysCount, float angleDeg, out float distance)
	{
		distance = 0;
		Camera camera = UnityHelpers.Camera3d;
		if (camera == null)
			return false;

		Quaternion rotation45 = Quaternion.AngleAxis(-angleDeg, camera.transform.right);

		Transform t = camera.transform;
		var forward = t.forward;
		var pos = t.position;

		string debug = raysCount + " RaysInCone around " + forward;
		DebugLog(debug);

		for (int i = 0; i < raysCount; i++)
		{
			float angle = i * 360f / raysCount;

			Vector3 dir = rotation45 * forward;
			dir = Quaternion.AngleAxis(angle, forward) * dir;

			Ray ray = new Ray(pos, dir);

			RaycastHit hit;
			if (UnityHelpers.Raycast(ray, out hit))
			{
				DebugLog("hit: " + hit.distance);
				distance = hit.distance;
				return true;
			}
		}
		return false;
	}

	private void DebugLog(string str)
	{
		if (logging)
			Debug.LogWarning(str);
	}

	/// <summary>
	/// Returns an empty list unless clipping and section clipping are both on. A clipping cube
	/// gives all of its box planes; otherwise the single clipping plane is used. SetViewFromMarker
	/// converts them back with toMinusUnityPlane.
	/// </summary>
	private List<vim.Marker.Plane> GetCurrentCut()
	{
		var result = new List<vim.Marker.Plane>();

		// generate current cut info
		if (SceneBuilder2.Instance != null && SceneBuilder2.Instance.Clipping && SceneBuilder2.Instance.IsSectionClipping)
		{
			if (SceneBuilder2.Instance.IsClippingCube)
			{
				// add cut from box
				var cuttingPlanes = SceneBuilder2.Instance.clippingBoxPlanes.ConvertAll<vim.Marker.Plane>(p => p.toMinusMarkerPlane());
				result.AddRange(cuttingPlanes);
			}
			else
			{
				var marker3Plane = SceneBuilder2.Instance.ClippingPlane.toMinusMarkerPlane();
				result.Add(marker3Plane);
			}
		}
		return result;
	}

	public void MarkerArrowClickedInGUI(MarkerComponent component)
	{
		// Clicking the arrow behaves exactly like a double click.
		MarkerDoubleClickedInGUI(component);
	}

	public void MarkerClickedInGUI(MarkerComponent component)
	{
		// The view is applied before OnMarkerClickedInGUI, so subscribers see the restored scene.
		SetViewFromMarker(component);

		if (OnMarkerClickedInGUI != null)
			OnMarkerClickedInGUI(component);
	}

	public void SendMarkerSelectionOutside(vim.Marker marker, bool markerDoubleClick)
	{
		// A null marker sends nothing outside.
		if (marker == null)
			return;

		var clashFlags = Singleton<ClashToolbar>.Instance.GetFlags();
		// Sends the marker and the current clash flags to the viewer master; OnMarkerViewFinish
		// receives the result code.
		DorviLin.ViewerMaster.instance.OpMarkerView(marker, markerDoubleClick, clashFlags, OnMarkerViewFinish);
	}

	public void MarkerDoubleClickedInGUI(MarkerComponent component)
	{
		// The external request goes first, then the local view, then the event, which matches the
		// documented order before OnMarkerClickedInGUI.
		SendMarkerSelectionOutside(component.data, true);

		SetViewFromMarker(component);

		if (OnMarkerDoubleClickedInGUI != null)
			OnMarkerDoubleClickedInGUI(component);
	}

	private void OnMarkerViewFinish(int result)
	{
		// A result of -101 shows a warning about the perspective view, and 0 records a zoom
		// statistic; any other result is ignored.
		if (result == -101)
			aux.Trace.Warning("This operation is not allowed when Perspective View is shown in Revit." +
						  "You must close or minimize current view.");
		else if (result == 0)
			Statistics.AddStat(StatActionType.OP_MARKER_ZOOM_IN, null);
	}

	/// <summary>
	/// When user clicks on sphere marker in the '3D' tab.
	/// </summary>
	public void OnMarkerMouseDown(Marker gObj)
	{
		// Clicks are ignored while markers are disabled, that is when the project failed to open
		// or the user lacks the Issues capability.
		if (!IsMarkersEnabled())
			return;

		// Matches the clicked object by reference against each component's scene marker; a click
		// on an unknown object does nothing.
		MarkerComponent component = markers.Find(m => m.gameObj == gObj);
		if (component != null)
		{
			if (Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.MAP_SCREEN)
			{
				Statistics.AddStat(StatActionType.OP_MARKER_CLICK_IN_MAP, null);
			}

			// Order: switch to 3D mode, notify listeners, open the scene with the tracker, then
			// restore the marker's view.
			Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.Mode3D);

			if (OnMarkerClickedInScene != null)
				OnMarkerClickedInScene(component);

			Singleton<ui.screens.SceneScreen>.Instance.OpenWithIssueTracker();

			SetViewFromMarker(component);
		}
	}

	// User clicks on the marker in gallery.
	public void ToMarkerFromGallery(Guid mrkGuid)
	{
		// Looks the marker up by GUID; an unknown GUID does nothing.
		MarkerComponent component = markers.Find(m => m.data.GUID == mrkGuid);
		if (component != null)
		{
			SetViewFromMarker(component);

			if (OnToMarkerFromGallery != null)
				OnToMarkerFromGallery(component);
		}
	}
	public void ToMarkerFromGallery(vim.Marker mrk)
	{
		ToMarkerFromGallery(mrk.GUID);
	}

	/// <summary>
	/// Used when user clicked on marker in GUI (his screenshot in right bottom corner).
	/// </summary>
	public void SetViewFromMarker(MarkerComponent component)
	{
		// Cuts are restored by count. One plane sets a section plane. Six planes set a section
		// cube, or clash settings when the marker has a clash. Any other non-zero count leaves
		// clipping as it was, and no cuts disables clipping.
		if (SceneBuilder2.Instance == null)
			return;

		if (component == null)
			return;

		vim.Marker marker = component.data;

		List<vim.Marker.Plane> cuts = marker.Sectioncuts;

		// restore cut
		if (cuts != null && cuts.Count > 0)
		{
			if (cuts.Count == 1)
			{
				Singleton<SectionCut>.Instance.SetSectionPlane(cuts[0].toMinusUnityPlane(), Vector3.zero);
			}
			else if (cuts.Count == 6)
			{
				if (!marker.IsExistClash())
					Singleton<SectionCube>.Instance.SetSectionCube(marker);
				else
					Singleton<ClashToolbar>.Instance.ApplyCurrentSectionBoxSettings(marker);
			}
		}
		else
		{
			SceneBuilder2.Instance.DisableClipping();
		}

		// Clash markers use the clash toolbar's render setting; others just request a render.
		if (marker.IsExistClash())
			Singleton<ClashToolbar>.Instance.ApplyCurrentRenderSetting();
		else
			SceneBuilder2.doRender = true;



		// close sheet
		bool sheetSet = false;

		var sheetData = marker.sheet;
		// Only 3D sheets with a tile body and a matching viewport are placed back in the scene. In
		// every other case, SectionCut clears the sheet.
		if (sheetData != null && sheetData.Is3d)
		{
			Project.Sheet sheetDoc = SheetsHelper.GetSheetDoc(sheetData);
			if (sheetDoc != null)
			{
				if (sheetDoc.BodyType == Project.Sheet.BodyTypeEnum.Tiles)
				{
					var sheetTiles = new MySheetTiles(sheetDoc);

					var port = sheetTiles.sheet.viewPorts.Find(p => p.Id == sheetData.PortId);
					if (port != null)
					{
						sheetSet = true;
						Singleton<SceneSheet>.Instance.SetSheet(sheetTiles, port, sheetData.Position3d.ToV3(), false, true);
					}
				}
				else
				{
					Debug.LogWarning("TODO: handle other sheet types");
				}
			}
		}

		if (!sheetSet)
		{
			Singleton<SectionCut>.Instance.ClearSheet();
		}

		// Highlight selection

		bool hasClashData = marker.IsExistClash();
		// Clash markers apply the clash transparency. Markers with a highlight make all other
		// objects transparent. With neither, all highlighting and transparency is cleared and the
		// layers are made opaque.
		bool hasHighlight = TryHighlightSelections(marker);
		if (hasClashData)
		{
			Singleton<ClashToolbar>.Instance.ApplyCurrentTransparencySetting();
		}
		else if (hasHighlight)
		{
			LayerItemsTransparator.MakeAllObjectsTransparent();
		}
		else
		{
			// remove existing highlight
			Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();

			LayerItemsTransparator.ResetTransparency();

			Singleton<LayersTable>.Instance.SetOpaque(true, true);

		}

		// Restore camera position
		// if issue selected on 2d scene, than we have camera == null
		if (marker.Camera != null)
		{
			vim.Marker.CameraTransform camData = marker.Camera;

			// restore fov and Position
			Vector3 forward = camData.Forward.ToV3();
			// Up is rebuilt from forward alone and flipped to point upward, so any roll in the
			// saved view is dropped. A straight vertical forward makes the cross products zero.
			Vector3 horisonztalSide = Vector3.Cross(forward, Vector3.up);
			Vector3 up = Vector3.Cross(horisonztalSide, forward);
			if (up.y < 0) up *= -1;
			up.Normalize();

			// Flies the camera smoothly when the tracker is visible in 3D mode; otherwise the
			// camera jumps straight to the saved view.
			if (Singleton<IssueTrackerScreen>.Instance.Visible && Singleton<ToggleIssueModes>.Instance.current == ToggleIssueModes.Mode.Mode3D)
			{
				var rotation = Quaternion.LookRotation(camData.Forward.ToV3(), up);
				Singleton<AdvancedCamera>.Instance.FlyCamera(
					camData.Position.ToV3(),
					rotation);
			}
			else
			{
				UnityHelpers.SetCameraTransformation(camData.Position.ToV3(), camData.Forward.ToV3(), up);
			}
		}
	}

	/// <summary>
	/// The local `markers` is the selection list and shadows the field. Each selection matches an
	/// object by authoring tool id, or else expands to its hierarchy children matched by
	/// evvirel_id. Colours are padded after each selection so colours[i] stays paired with
	/// objList[i].
	/// </summary>
	public bool TryHighlightSelections(vim.Marker data)
	{
		var markers = data.Selections;


		if (SceneBuilder2.Instance == null)
			return false;

		if (markers != null && markers.Count > 0)
		{
			List<SceneBuilder2.ObjectColliderMem> meshes = SceneBuilder2.Instance.GetAllObjects();

			var objList = new List<SceneBuilder2.ObjectColliderMem>(markers.Count);
			var colors = new List<Color>(markers.Count);


			bool hasObjectHighlight = false;
			for (int i = 0; i < markers.Count; i++)
			{
				SceneBuilder2.ObjectColliderMem gObj = meshes.Find(obj => obj.def.authoring_tool_id == markers[i].AuthoringToolId);
				if (gObj != null)
				{
					objList.Add(gObj);
				}
				else
				{
					// if gObj == null this could be a sheet
					List<long> childs = SceneBuilder2.Instance.GetObjectColliderHierarchyChilds(markers[i].AuthoringToolId);
					if (childs != null)
					{
						foreach (var id in childs)
						{
							var childId = id;
							gObj = meshes.Find(obj => obj.def.evvirel_id == childId);

							if (gObj != null)
								objList.Add(gObj);
						}
					}
				}
				int cw = objList.Count;
				int ch = colors.Count;

				// When a selection added no objects, no colour is added and the flag stays as it
				// was.
				if (ch < cw)
				{
					hasObjectHighlight = true;

					Color color = Color.blue;
					// Clash markers alternate red and green per selection index. For example, two
					// selections that yield 1 and 3 objects give red, green, green, green.
					if (data.clash != null)
						color = (i % 2 == 0) ? Color.red : Color.green;

					for (; ch < cw; ch++)
						colors.Add(color);
				}
			}

			if (hasObjectHighlight)
			{
				// highlight not transparented
				Singleton<ObjectHighlighter>.Instance.HighLightObjects(objList, colors);

				return true;
			}
		}
		return false;
	}


	/// <summary>
	/// Screenshot and markups comment
	/// </summary>
	public static vim.Marker.MarkupsComment CreateMarkupComment(Texture2D screenShotTexture, List<vim.Marker.Markup> vimMarkups)
	{
		// Encodes the full screenshot as JPG and adds a 231×174 JPG thumbnail. The length of the
		// full stream is passed as the attachment size.
		byte[] screenShoot_JPG_bytes = screenShotTexture.EncodeToJPG();

		Texture2D smallTexture = TextureHelper.CropAndResize(screenShotTexture, 231, 174);
		MemoryStream ms = new MemoryStream(screenShoot_JPG_bytes);
		MemoryStream ms2 = new MemoryStream(smallTexture.EncodeToJPG());
		Object.Destroy(smallTexture);
		string mimeType = vim.Marker.BaseAttachmentComment.Mime[(int)vim.Marker.BaseAttachmentComment.MimeObj.JPG];

		// The current user becomes the comment's reporter. The caller keeps ownership of
		// screenShotTexture; only the thumbnail is destroyed here.
		string reporter = Singleton<AccountController>.Instance.UserEmail;
		var markupsComment = new vim.Marker.MarkupsComment(reporter, vimMarkups, mimeType, ms.Length, "snapshot", ms, ms2);

		return markupsComment;
	}

	/// <summary>
	/// Send comments, attaches and screenshot.
	/// </summary>
    public void Send(vim.Marker marker, List<vim.Marker.Comment> comments)
    {
		// Comment timestamps are updated before the comments are sent.
		vim.Marker.api.UpdateCreatedTime(comments);
		vim.Marker.api.AddComments(marker, comments);
    }

    public void DeleteMarkers(List<MarkerComponent> components)
    {
        // Each marker is deleted through the API first, then all of them are removed locally in
        // one pass.
        foreach (var component in components)
        {
            vim.Marker.api.Delete(component.data);
        }

        DeleteMarkersLocaly(components);
    }
    private void DeleteMarkersLocaly(List<MarkerComponent> components)
    {
        // Each component leaves the list, its scene object is destroyed and its attachments are
        // dropped from storage. Rendering and notifications are refreshed once after the loop.
        foreach (var component in components)
        {
            markers.Remove(component);
            Object.Destroy(component.gameObj.gameObject);
            storage.DeleteMarker(component.data);
        }

        RefreshRender();
        // OnMarkersDeleted also runs OnMarkersDeletedInternal, which removes these markers from
        // the sheet cache.
        if (OnMarkersDeleted != null)
            OnMarkersDeleted(components);

        RefreshNotifications();
    }


    public bool MarkerExists(MarkerComponent component)
    {
        if (component == null)
            return false;

        // A reference check against the current list, so a component kept after a reopen or a
        // delete reports false.
        return markers.Contains(component);
    }

    /// <summary>
    /// Check if we received an error on issues loading.
    /// </summary>
    public bool IsMarkersEnabled()
    {
        // A zero open result together with the Issues capability is required.
        return openMarkersResult == 0 && IsMarkersBought();
    }

    /// <summary>
    /// Issues could be enabled in VIEW app only for consolidated project.
    /// </summary>
    public bool IsMarkersEnabledForView()
    {
        // Also true when the startup settings mark the binary as consolidated, even if
        // IsMarkersEnabled is false.
        return IsMarkersEnabled() || config.StartupSettings.IsBinaryConsolidated;
    }

    public bool IsMarkersBought()
    {
        return vim.UserInfo.CurrentUser != null &&
            vim.UserInfo.CurrentUser.Caps.Issues;
    }

    public void ShowMarkersLockedMessage()
    {
        ShowMarkersLockedMessage(true);
    }

    public void ShowAttachmentsLockedMessage()
    {
        ShowMarkersLockedMessage(false);
    }

    private void ShowMarkersLockedMessage(bool markers)
    {
        // The `markers` parameter shadows the field and only picks the issue or attachment text.
        // With no known open error and the capability present, nothing is shown.
        if (openMarkersResult == Result.MARKER_INCORRECT_OPEN_PROJECT_CALL)
        {
            string message = markers ? aux.UserText.issueTrackerCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject :
                                       aux.UserText.attachmentsCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject;
            aux.Trace.Warning(message);
        }
        else if (openMarkersResult == Result.MARKER_ERROR_OPEN_STORAGE)
        {
            aux.Trace.Warning(aux.UserText.issuesAreLockedByAnotherProgram);
        }
        else if (vim.UserInfo.CurrentUser != null)//if we logged in view and this is cloud project we should check whether user is "issueable" or not
        {
            if (!vim.UserInfo.CurrentUser.Caps.Issues)
            {
                string warning = string.Format("Issue Tracker feature is not paid for account '{0}'. Please check Evvirel website for more information.", vim.UserInfo.CurrentUser.EMail);
                aux.Trace.Warning(warning);
            }
        }
    }

    /// <summary>
    /// Check if user can edit marker.
    /// </summary>
    public bool IsEnabled(vim.Marker.OP op, vim.Marker marker = null)
    {
        // Note that the argument order is swapped when passed to the API; a null marker is passed
        // through as given.
        return vim.Marker.api.IsEnable(marker, op);
    }

    private void FirePermissionsChanged()
    {
        if (OnPermissionsChanged != null)
            OnPermissionsChanged();
    }


    public void ChangeStatus(vim.Marker marker, vim.Marker.StatusEnum status, bool applyImmediately = true)
    {
        // Setting the same status is a no-op. With applyImmediately false, the change stays on the
        // local object only. The marker's scene colour is not updated here.
        vim.Marker.StatusEnum oldStatus = marker.Status;
        if (oldStatus == status)
            return;

        SendStatusStatistic(status);

        marker.Status = status;

        if (applyImmediately)
            vim.Marker.api.Change(marker, true);

        RefreshRender();
    }
    private void SendStatusStatistic(vim.Marker.StatusEnum eStatus)
    {
        Statistics.AddStat(StatActionType.OP_MARKER_ST, null);
    }

    public void ChangeTitle(vim.Marker marker, string title, bool applyImmediately = true)
    {
        // There is no equality check, so the title is always set and the statistic is always
        // recorded.
        marker.Title = title;

        if (applyImmediately)
            vim.Marker.api.Change(marker, true);

        Statistics.AddStat(StatActionType.OP_MARKER_TITLE, null);
    }
    public void ChangeAssignee(vim.Marker marker, string email, bool applyImmediately = true)
    {
        // Acts only when the email differs, so a repeated value sends nothing and records no
        // statistic.
        if (marker.Assigned != email)
        {
            marker.Assigned = email;

            if (applyImmediately)
                vim.Marker.api.Change(marker, true);

            Statistics.AddStat(StatActionType.OP_MARKER_OWNER, null);
        }
    }
    public void ChangeReporter(vim.Marker marker, string email, bool applyImmediately = true)
    {
        if (marker.Reporter != email)
        {
            marker.Reporter = email;

            if (applyImmediately)
                vim.Marker.api.Change(marker, true);

            Statistics.AddStat(StatActionType.OP_MARKER_AUTHOR, null);
        }
    }
    public void ChangeWatchers(vim.Marker marker, List<string> emails, bool applyImmediately = true)
    {
        // Compared as sets: same count and every old entry present in the new list. Old [a,b]
        // against new [b,a] returns early. Old [a,a] against new [a,b] also counts as unchanged.
        var oldWatchers = new List<string>(marker.notNullWatchers()); // clone
        var newWatchers = new List<string>(emails);
        if (oldWatchers.Count == newWatchers.Count &&
            oldWatchers.TrueForAll(w => newWatchers.Exists(w2 => w2 == w)))
                return;

        // The copied list is stored, so later edits to the caller's list don't reach the marker.
        marker.Watchers = newWatchers;

        Statistics.AddStat(StatActionType.OP_MARKER_WATCH, null);

        if (applyImmediately)
            vim.Marker.api.Change(marker, true);
    }

    public void AddWatchers(vim.Marker marker, List<string> emails, bool applyImmediately = true)
    {
        var oldWatchers = new List<string>(marker.notNullWatchers()); // clone
        var newWatchers = new List<string>(emails); // clone

        // Only emails not already watching are appended, after the existing ones. Old [a] with
        // emails [a,b] gives [a,b]. A duplicate inside emails is appended twice.
        var toAddWatchers = newWatchers.FindAll(w => !oldWatchers.Contains(w));
        if (!toAddWatchers.Any())
            return;

        oldWatchers.AddRange(toAddWatchers);

        marker.Watchers = oldWatchers;

        Statistics.AddStat(StatActionType.OP_MARKER_WATCH, null);

        if (applyImmediately)
            vim.Marker.api.Change(marker, true);
    }

    public void ChangeDeadline(vim.Marker marker, DateTime date, bool applyImmediately = true)
    {
        DateTime newDate = date;
        // Local times are converted to UTC; Utc and Unspecified values are used as given.
        if (date.Kind == DateTimeKind.Local)
            newDate = date.ToUniversalTime();

        // TotalHours is truncated to an int, so a difference under one hour gives 0 and is
        // ignored. For example, a 59-minute shift sends nothing.
        int diff = Mathf.Abs((int)(newDate - marker.Deadline).TotalHours);
        if (diff > 0)
        {
            marker.Deadline = newDate;

            if (applyImmediately)
                vim.Marker.api.Change(marker, true);

            Statistics.AddStat(StatActionType.OP_MARKER_DUE, null);
        }
    }

    public void ChangeTags(vim.Marker marker, List<string> list, bool applyImmediately = true)
    {
        // Uses the same set comparison as ChangeWatchers; note that the statistic is recorded
        // after the change is sent.
        var oldTags = new List<string>(marker.notNullTags());
        var newTags = new List<string>(list);
        if (oldTags.Count == newTags.Count &&
            oldTags.TrueForAll(w => newTags.Exists(w2 => w2 == w)))
            return;

        marker.Tags = new List<string>(list);

        if (applyImmediately)
            vim.Marker.api.Change(marker, true);

        Statistics.AddStat(StatActionType.OP_MARKER_TAG, null);
    }
    public void AddTags(vim.Marker marker, List<string> list, bool applyImmediately = true)
    {
        var oldTags = new List<string>(marker.notNullTags());
        var newTags = new List<string>(list);

        // Appends only tags the marker lacks, keeping the existing order; nothing is sent when
        // every tag is already present.
        var toAddTags = newTags.FindAll(w => !oldTags.Contains(w));
        if (!toAddTags.Any())
            return;

        oldTags.AddRange(toAddTags);

        marker.Tags = oldTags;

        Statistics.AddStat(StatActionType.OP_MARKER_TAG, null);

        if (applyImmediately)
            vim.Marker.api.Change(marker, true);
    }

    public void ReadComments(MarkerComponent markerComp)
    {
        // The unread state is read before the API call, so the event and recount happen only when
        // there were unread comments to clear.
        bool readComments = markerComp.data.UnreadComments > 0;

        vim.Marker.api.ReadedComments(markerComp.data);

        if (readComments)
        {
            if (OnCommentsReaded != null)
                OnCommentsReaded(markerComp);

            RefreshNotifications();
        }
    }

    public void ReadMarker(MarkerComponent markerComp)
    {
        // The unread flag is captured before Readed, so listeners are told only when the marker
        // really changed state.
        bool readMarker = markerComp.data.Unread;

        vim.Marker.api.Readed(markerComp.data);

        if (readMarker)
        {
            if (OnMarkerReaded != null)
                OnMarkerReaded(markerComp);
            RefreshNotifications();
        }
    }

    public void SetAccess(vim.Marker marker, bool isPublic, bool applyImmediately = true)
    {
        // There is no equality check: the visibility is set, sent and counted even if it is
        // unchanged.
        marker.Visibility = isPublic ? vim.Marker.VisibilityEnum.PUBLIC : vim.Marker.VisibilityEnum.PRIVATE;

        if (applyImmediately)
            vim.Marker.api.Change(marker, true);

        Statistics.AddStat(StatActionType.ACCESS_PUBIC, null);
    }

    public void RefreshMarkersVisibility()
    {
        // Passes the whole list to the public visibility event, which starts with a no-op handler.
        refreshMarkersVisibility(markers);
    }

    public void RefreshMarkersVisibility(List<MarkerComponent> pmarkers)
    {
        refreshMarkersVisibility(pmarkers);
    }

    public void ToggleMarkerVisible(Marker marker, bool visible)
    {
        // While VR is active, markers are always hidden, whatever the requested visibility.
        bool vrActive = VRManager.VRActive;

        if (marker != null)
        {
            marker.ToggleVisible(visible && !vrActive);
            RefreshRender();
        }
    }

    public void ToggleMarkersVisible(List<Marker> markersList, bool visible)
    {
        bool vrActive = VRManager.VRActive;

        foreach (Marker marker in markersList)
        {
            if (marker != null)
            {
                marker.ToggleVisible(visible && !vrActive);
            }
        }
        RefreshRender();
    }

    private void RefreshRender()
    {
        // Requests a render only when the scene builder exists and a scene is open.
        if (SceneBuilder2.Instance != null && SceneBuilder2.Instance.IsOpened)
            SceneBuilder2.Instance.renderDisableScreenshotRequest();
    }
    /// <summary>
    /// New markers was added, may be by another user on his side.
    /// </summary>
    /// <param name="datas"></param>
    private void API_HandleMarkersAdded(System.Collections.Generic.List<vim.Marker> datas)
    {
        // The local list shadows the field and collects only new markers. A GUID already known
        // raises OnMarkerChanged with Field.NONE instead. OnMarkersAdded is raised even when
        // nothing new arrived.
        var markers = new List<MarkerComponent>();
        foreach (var data in datas)
        {
            var component = this.markers.Find(m => m.data.GUID == data.GUID);
            if (component == null)
            {
                storage.RefreshAttaches(data);
                MarkerComponent markerComp = CreateMarkerByData(data);
                this.markers.Add(markerComp);

                markers.Add(markerComp);
            }
            else
            {
                if (OnMarkerChanged != null)
                    OnMarkerChanged(component, vim.Marker.Field.NONE);
            }
        }

        if (OnMarkersAdded != null)
            OnMarkersAdded(markers);

        RefreshNotifications();
    }

    private void API_OnMarkersChanged()
    {
        // Recolours every marker from its status and reports each one as changed with Field.NONE.
        foreach (var component in markers)
        {
            component.gameObj.SetColor(MarkerElement2.statuses[component.data.Status].color);
            if (OnMarkerChanged != null)
                OnMarkerChanged(component, vim.Marker.Field.NONE);
        }
        RefreshNotifications();
        RefreshRender();

        if (OnReturnerdFromOffline != null)
            OnReturnerdFromOffline();
    }

    /// <summary>
    /// Another user changed some properties of the marker.
    /// </summary>
    private void API_HandleMarkerChanged(vim.Marker data, vim.Marker.Field changed)
    {
        // Unknown GUIDs are ignored. Notifications are recounted only when OnMarkerChanged has
        // subscribers, although the recolour always happens.
        var component = markers.Find(m => m.data.GUID == data.GUID);
        if (component != null)
        {
            component.gameObj.SetColor(MarkerElement2.statuses[data.Status].color);
            if (OnMarkerChanged != null)
            {
                OnMarkerChanged(component, changed);
                RefreshNotifications();
            }
        }
    }

    private void API_HandleMarkerDeleted(vim.Marker data)
    {
        // Removes the marker only locally; API.Delete is not called back for a deletion that came
        // from the API.
        var component = markers.Find(m => m.data.GUID == data.GUID);
        if (component != null)
        {
            var list = new List<MarkerComponent>();
            list.Add(component);
            DeleteMarkersLocaly(list);
        }
    }

    private void API_HandleAddedComments(vim.Marker marker, System.Collections.Generic.List<vim.Marker.Comment> comments)
    {
        OnMarkerAddedComments(marker, comments);
    }

    private void OnMarkerAddedComments(vim.Marker marker, List<vim.Marker.Comment> comments)
    {
        // Attachments are refreshed even when the marker isn't in the local list. The recount only
        // runs when the comment event has subscribers.
        storage.RefreshAttaches(marker);
        MarkerComponent component = markers.Find(m => m.data.GUID == marker.GUID);
        if (component != null)
        {

            if (OnMarkerCommentsAdded != null)
            {
                OnMarkerCommentsAdded(component, comments);
                RefreshNotifications();
            }
        }
    }

    private void SyncList()
    {
        // Counted as a task, so the refresh indicator shows until SyncListFinished sees completion
        // or an error.
        IncreaseTasks();
        vim.Marker.api.SyncList(SyncListFinished, false);
    }

    private void SyncListFinished(Result result, int progress)
    {
        // Partial progress callbacks are ignored. Either 100% or a non-zero result ends the task.
        if (progress == 100 || result != 0)
        {
            { DecreaseTasks(); }
        }
    }

    /// <summary>
    /// Subscribe for new comments and parts of comments.
    /// </summary>
    public void SyncComments(vim.Marker marker, Action onFinish)
    {
        IncreaseTasks();
        // Same finishing rule as SyncListFinished. onFinish runs after the counter drops and may
        // be null.
        Action<Result, int, vim.Marker> onProgress = (Result result, int progress, vim.Marker mrk) =>
        {
            if (progress == 100 || result != Result.SUCCESS)
            {
                DecreaseTasks();
                if (onFinish != null)
                    onFinish();
            }
        };
        vim.Marker.api.SyncComments(marker, onProgress);
    }

    /// <summary>
    /// Show refresh indicator on start.
    /// </summary>
    public void IncreaseTasks()
    {
        // Only the step from 0 to 1 raises taskStarted. With two syncs, taskStarted fires once and
        // taskFinished fires after both have ended.
        tasks++;
        if (tasks == 1 && taskStarted != null)
            taskStarted();
    }

    /// <summary>
    /// Hide refresh indicator if all tasks is done.
    /// </summary>
    public void DecreaseTasks()
    {
        // The `<= 0` test still raises taskFinished if extra decrements push the count below zero.
        tasks--;
        if (tasks <= 0 && taskFinished != null)
            taskFinished();
    }

    private void RefreshNotifications()
    {
        // A marker counts when it is unread or has unread comments, and ShowNotification allows
        // it.
        var unreadMarkers = markers.Where(m => (m.data.Unread || m.data.UnreadComments > 0)
                                               && aux.TypeHelper.ShowNotification(m.data)).ToList();
        int count = unreadMarkers.Count;
        // The event fires only on a change, and only while the top toolbar singleton exists. The
        // sound plays only when the count grew: 2→3 does both, 3→2 only the event.
        if (lastNotificationsCount != count)
        {
            if (aux.Singleton<SuperTopToolbar>.Instance != null)
                OnNotifiactionsChanged(count);
        }
        if (aux.Singleton<AudioPlayer>.Instance != null && count > lastNotificationsCount)
        {
            aux.Singleton<AudioPlayer>.Instance.PlayNewMessage();
        }
        lastNotificationsCount = count;
    }

    /// <summary>
    /// Clear all data on app close.
    /// </summary>
    private void OnBeforeProjectClosed(Project project, bool onApplicatioQuit)
    {
        // The cache is flushed and the API project closed before the scene objects are destroyed
        // and the list is cleared.
        RevisionControl.MarkesrApi_FlushCache(project, true);
        vim.Marker.api.CloseProject();

        foreach (MarkerComponent comp in markers)
        {
            // Checks both the component reference and its game object, because either may already
            // be destroyed.
            if (comp.gameObj != null && comp.gameObj.gameObject != null)
                Object.Destroy(comp.gameObj.gameObject);
        }
        RefreshRender();

        markers.Clear();
        if (storage != null)
            storage.Clear();

        // Skipped on application quit; otherwise the emptied list drops the count to 0 and raises
        // the event.
        if (!onApplicatioQuit)
            RefreshNotifications();
    }

    private void OnApplicationPause(bool _paused)
    {
        // Unity pause callback. Repeated states are ignored, and only entering pause flushes the
        // loaded project's marker cache.
        if (paused == _paused)
            return;

        paused = _paused;

        if (paused)
        {
            Project project = Singleton<ProjectOpener>.Instance.LoadedProject;
            if (project != null)
            {
                RevisionControl.MarkesrApi_FlushCache(project, true);
            }
        }
    }

}
