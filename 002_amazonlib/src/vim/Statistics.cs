/*
 * Gathers usage events in a static list shared by all threads, each access locked on that list.
 * AddStat appends events with their UTC time; SerializeStatistic renders them as JSON without
 * removing them, so the sender calls ClearStatistic afterwards. The Instance object sums objects
 * and bytes per operation and category between Start and SendAndReset, which turns the sums into
 * SyncStatistics events in the same list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LitJson;

namespace vim
{
	/// <summary>The user actions and states the usage statistics count.</summary>
	public enum StatActionType
	{
		ACCESS_PUBIC,
		ADD_WATERMARK_IN_PROJECT_EDIT,
		APP_READY,
		AngleFinished,
		Bulk_MarkersChanged,
		CLICKED_ON_VIEW_ROOMS,
		COMMUNICATION_COMMENT_CREATE,
		CREATE_MARKER,
		CREATE_PROJECT,
		CameraShareEnd,
		ClashCommand,
		ClickObject,
		ClickOpenInEvvirel,
		ContributorsClicked,
		CreateNewProject,
		ExportFailed,
		ExportOk,
		ExportToEvvirel,
		ExportToExe,
		FORCE_SYNC,
		FULLVIEW_ADDED_NEW_FOLDER_IN_GALLERY,
		FULLVIEW_MOVED_IN_GALLERY,
		FilterCategory,
		FilterObject,
		IMPORT_SHEETS,
		ImportNewSource,
		ImportTask,
		ImportTaskError,
		ImportTaskOk,
		InsertNewScene,
		KEY_SCHEDULER,
		LayersTransparencyChanged,
		LayersVisibilityChanged,
		MAKE_CURRENT_VERSION,
		MARKER_ATTACHMENT_DOCUMENT,
		MARKER_ATTACHMENT_IMAGE,
		MARKER_ATTACHMENT_PHOTO,
		MARKUP_ELLIPSE,
		MARKUP_RECT,
		MARKUP_TEXT,
		MOVIES_PLAY,
		MarkupDrawCallout,
		MarkupDrawPoly,
		OBJECT_2D_VIEW_OPEN_SCENE_BUTTON_CLICK_COUNT,
		OPEN_OLDERVERSION_PROJECT,
		OP_MARKER_AUTHOR,
		OP_MARKER_CLICK_IN_MAP,
		OP_MARKER_DUE,
		OP_MARKER_OWNER,
		OP_MARKER_ST,
		OP_MARKER_TAG,
		OP_MARKER_TITLE,
		OP_MARKER_WATCH,
		OP_MARKER_ZOOM_IN,
		OpenLastScene,
		RESTORED_HOME_VIEW_POINT,
		RoomInfoRecieved,
		SA_RULER_USAGE,
		SA_WALKING,
		SECTION_CUT,
		SET_THUMBNAIL,
		SHEET_REVISIONS_SET_CURRENT,
		SHEET_REVISIONS_VIEW,
		SWITCHED_BUBBLES_VISIBILITY,
		SaveAs,
		ScheduleEnable,
		SectionCube,
		TEAM_INVITAION,
		Tool_MarkerExported,
		Tool_MarkerImported,
		UPLOAD_PROJECT,
		USED_SKETCH_MODE,
		VR,
		ViewerLastLink,
		ViewerLink,
		ViewerNewLink,
		eADD_MARK_UP_ARROW,
		eATTACH_ADDED,
		eISSUE_EDITED,
		ePHOTO_TAKEN,
		eSYSTEM_START_APP,
		evvirel_state_viewpoint_made_home,
		evvirel_state_viewpoint_updated,
		janexport_exportFailed,
		janexport_exportSuccess,
		minimap_position_changed,
		opened_create_viewpoint,
		ui_edit_project_clear_cache,
		ui_edit_project_refresh,
		/// <summary>Counts of a storage operation (objects/bytes by category).</summary>
		SyncStatistics,
	}

	/// <summary>
	/// Usage statistics: events (an action, its time, its parameters) gathered until they are sent
	/// (SerializeStatistic, then ClearStatistic once the server took them), and per-operation counts (Instance).
	/// </summary>
	public class Statistics
	{
		public class Event
		{
			public StatActionType action;
			public DateTime time;
			public float duration;
			public Dictionary<string, string> parameters;
		}

		/// <summary>
		/// Shared by every thread; every read and write of it is done inside lock (events).
		/// </summary>
		static readonly List<Event> events = new List<Event>();

		public static void AddStat(StatActionType action)
		{
			AddStat(action, 0f, null);
		}

		public static void AddStat(StatActionType action, Dictionary<string, string> parameters)
		{
			AddStat(action, 0f, parameters);
		}

		public static void AddStat(StatActionType action, string key, string value)
		{
			// Wraps a single key/value pair as the event's parameters.
			AddStat(action, 0f, new Dictionary<string, string> { { key, value } });
		}

		public static void AddStat(StatActionType action, float duration, Dictionary<string, string> parameters)
		{
			lock (events)
				events.Add(new Event
				{
					action = action,
					time = DateTime.UtcNow,
					duration = duration,
					parameters = parameters != null ? new Dictionary<string, string>(parameters) : null,
				});
		}

		public static bool IsStatisticsEmpty
		{
			get { lock (events) return events.Count == 0; }
		}

		/// <summary>The gathered events as JSON: [ { "action", "time", "duration", "params" } ... ].</summary>
		public static string SerializeStatistic()
		{
			var list = new JsonData();
			list.SetJsonType(JsonType.Array);
			lock (events)
				foreach (var e in events)
				{
					var o = new JsonData();
					o["action"] = e.action.ToString();
					// UTC time to the second in invariant culture, for example 2-digit month and
					// 24-hour clock, whatever the machine's locale is.
					o["time"] = e.time.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
					o["duration"] = (double)e.duration;
					if (e.parameters != null)
					{
						var p = new JsonData();
						p.SetJsonType(JsonType.Object);
						// Parameters are written only when present, so events added without
						// parameters have no "params" member.
						foreach (var kv in e.parameters) p[kv.Key] = kv.Value;
						o["params"] = p;
					}
					list.Add(o);
				}
			// Returns null rather than "[]" when nothing was gathered.
			return list.Count == 0 ? null : list.ToJson();
		}

		public static void ClearStatistic()
		{
			lock (events)
				events.Clear();
		}

		//----- per-operation counts ---------------------------------------
		public static readonly Statistics Instance = new Statistics();

		/// <summary>
		/// Operation, then category, then a pair of sums: [0] object count and [1] byte count.
		/// </summary>
		readonly Dictionary<string, Dictionary<string, long[]>> counts = new Dictionary<string, Dictionary<string, long[]>>();
		DateTime started;

		/// <summary>Starts counting an operation (clears the counts).</summary>
		public void Start()
		{
			lock (counts)
			{
				counts.Clear();
				started = DateTime.UtcNow;
			}
		}

		/// <summary>Counts objects (and bytes) of a category in an operation.</summary>
		public void Add(string operation, string category, int nObjects, long size)
		{
			lock (counts)
			{
				Dictionary<string, long[]> byCategory;
				if (!counts.TryGetValue(operation, out byCategory))
					counts.Add(operation, byCategory = new Dictionary<string, long[]>());
				long[] c;
				if (!byCategory.TryGetValue(category, out c))
					byCategory.Add(category, c = new long[2]);
				// Calls add up: Add("upload","textures",3,1000) twice leaves 6 objects and 2000
				// bytes.
				c[0] += nObjects;
				c[1] += size;
			}
		}

		/// <summary>Puts the counts of the operation among the events to send, and starts again.</summary>
		public void SendAndReset()
		{
			lock (counts)
			{
				// Elapsed time since Start or the previous reset, given as the duration of every
				// event created in this call.
				float seconds = (float)(DateTime.UtcNow - started).TotalSeconds;
				foreach (var op in counts)
				{
					var p = new Dictionary<string, string> { { "operation", op.Key } };
					foreach (var c in op.Value)
						p[c.Key] = c.Value[0] + "/" + c.Value[1];
					// Takes the events lock while still holding the counts lock.
					AddStat(StatActionType.SyncStatistics, seconds, p);
				}
				// Counting starts again from zero, timed from now.
				counts.Clear();
				started = DateTime.UtcNow;
			}
		}
	}
}
