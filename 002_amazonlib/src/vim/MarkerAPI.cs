/*
 * Keeps the issues (markers) of one open project in a per-project JSON cache. Each issue operation
 * goes either to the web API or, when that path is shut, into the cache's log of local changes.
 * OpenProject builds a fresh Cache that reads markers.json. CloseProject raises
 * OnProjectBeforeClose before the cache writes itself and is dropped, so handlers still see the
 * open project. Exec and SyncList send through Web.MarkerOperationExec and apply the answer to the
 * cache in its callback, while RemoteMarkerOperation applies other members' changes without
 * logging them. SetWebAPI must come before any server call; with no Web, SyncList fails and Exec
 * keeps changes locally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LitJson;

namespace vim
{
	/// <summary>The issue tracker ("markers") of the open project: its local cache, and its link to the web API and the notifier.</summary>
	public partial class MarkerAPI
	{
		/// <summary>An issue operation's outcome: the library's Result (the same values, under the names the issue code uses).</summary>
		public struct Result : IEquatable<Result>
		{
			/// <summary>
			/// The only state. Equality, hashing and text all defer to this wrapped library value,
			/// so a Result and the library value it was made from compare alike once converted.
			/// </summary>
			readonly amazon.lib.Result value;

			Result(amazon.lib.Result value)
			{
				this.value = value;
			}

			/// <summary>
			/// These are built through the implicit conversion below, so Ok, Failed and Invalid
			/// hold exactly the library's OK, Failed and InvalidArgument.
			/// </summary>
			public static readonly Result Ok = amazon.lib.Result.OK;
			public static readonly Result Failed = amazon.lib.Result.Failed;
			public static readonly Result Invalid = amazon.lib.Result.InvalidArgument;

			/// <summary>
			/// The two conversions let either Result type be passed where the other is expected.
			/// For example, SyncList hands its Result straight to an answer that takes the library
			/// type.
			/// </summary>
			public static implicit operator Result(amazon.lib.Result value) { return new Result(value); }
			public static implicit operator amazon.lib.Result(Result r) { return r.value; }
			public static bool operator ==(Result a, Result b) { return a.value == b.value; }
			public static bool operator !=(Result a, Result b) { return a.value != b.value; }
			public bool Equals(Result other) { return value == other.value; }
			/// <summary>
			/// Only a boxed Result matches here: a boxed library value gives false even when ==
			/// would hold after conversion.
			/// </summary>
			public override bool Equals(object obj) { return obj is Result && Equals((Result)obj); }
			public override int GetHashCode() { return value.GetHashCode(); }
			public override string ToString() { return value.ToString(); }
		}

		/// <summary>What the issue tracker asks of the server (the library gives it: amazon.lib.MarkerWebAPI).</summary>
		public abstract class Web
		{
			/// <summary>
			/// MarkerOperationEnable sets the gate that MarkerOperationEnabled reports. Exec checks
			/// it for every change, and OnConnectionEstablished opens it again.
			/// </summary>
			public abstract void MarkerOperationEnable(bool enable);
			public abstract bool MarkerOperationEnabled();
			public abstract bool MarkerWebOperationEnabled();
			/// <summary>
			/// Answers asynchronously with the result and the operation as completed. SyncList
			/// reads out_markers and synchronized from it, and Exec applies it to the cache.
			/// </summary>
			public abstract void MarkerOperationExec(SMarkerOperation op, Action<Result, SMarkerOperation> answer);
			public abstract void Request_ProjectTeam(vib.ProjectReference projectReference, Action<Result, vib.ProjectReference, List<vib.Project.TeamUser>> answer);
			public abstract void Request_ProjectPermissions(vib.ProjectReference projectReference, Action<Result, vib.ProjectReference, SPermissions> answer);
			public abstract void Request_DownloadFile(string url, string outputFileName, Action<Result> answer);
			public abstract void AddWebBackgroundListener(Func<bool> listener);
			public abstract int MAX_UPLOAD_SIZE();
		}

		/// <summary>
		/// Null until SetWebAPI; every path that reaches the server checks it first.
		/// </summary>
		Web web;
		/// <summary>
		/// Non-null exactly while a project is open. OpenProject and CloseProject set it together
		/// with cache, so a non-null projectReference implies a non-null cache.
		/// </summary>
		vib.ProjectReference projectReference;
		Cache cache;

		/// <summary>
		/// OnProjectAfterLoad fires once the cache has been read; OnProjectBeforeClose fires while
		/// the markers are still there.
		/// </summary>
		public event Action OnProjectAfterLoad;
		public event Action OnProjectBeforeClose;
		/// <summary>An operation done here, for the notifier to pass to the other members.</summary>
		public event Action<SMarkerOperation> OnMarkerOperation;
		/// <summary>An operation another member did (from the notifier).</summary>
		public event Action<SMarkerOperation> OnRemoteMarkerOperation;

		public void SetWebAPI(Web web)
		{
			this.web = web;
		}

		public Web WebAPI
		{
			get { return web; }
		}

		public bool IsOpen()
		{
			return projectReference != null;
		}

		/// <summary>
		/// Set only when a request is actually sent, and cleared in its callback whatever the
		/// result. A failed early check never sets it.
		/// </summary>
		bool syncing;

		/// <summary>Whether the list of the open project's issues is being read from the server.</summary>
		public bool IsSyncingList()
		{
			return syncing;
		}

		/// <summary>When the issues of a project were last written here (DateTime.MinValue: never).</summary>
		public DateTime ProjectLastAccess(vib.ProjectReference reference)
		{
			// This is the local file time of markers.json, not the server time kept in
			// Cache.Synchronized.
			return Cache.LastWrite(reference);
		}

		public vib.ProjectReference CurrentProjectReference()
		{
			return projectReference;
		}

		public Cache getCache()
		{
			return cache;
		}

		/// <summary>Opens the issues of a project (the viewer's and the GUI's form: the project itself is not kept).</summary>
		public amazon.lib.Result OpenProject(vib.ProjectReference reference, vib.Project project, bool keepProjectPtr, bool enableEvents, bool readOnly)
		{
			// Reopens even an already open project: the overload below closes the current one
			// first, so its cache is written and its events fire.
			OpenProject(reference);
			// Must follow OpenProject, which resets readOnly to false.
			this.readOnly = readOnly;
			if (enableEvents && reference.IsCloudProject())
				TeamAndPermissionUpdate();	// the open cloud project's team and permissions (the tracker, the chat and the menus follow them)
			return amazon.lib.Result.OK;
		}

		/// <summary>Writes the open project's issues (commit: as they are to be sent).</summary>
		public void FlushCache(vib.Project project, bool commit)
		{
			FlushCache();
		}

		/// <summary>Reads the issues changed on the server since the last synchronisation into the cache; answer(result, percent).
		/// all: from the start (the whole list), not only what changed since the last synchronisation.</summary>
		public void SyncList(Action<amazon.lib.Result, int> answer, bool all = false)
		{
			// Cleared before the checks, so even a call that then fails leaves the next sync
			// sending no stamp.
			if (all && cache != null)
				cache.Synchronized = null;
			// Failures still report 100 percent, meaning nothing more will follow.
			if (web == null || projectReference == null)
			{
				if (answer != null) answer(amazon.lib.Result.Failed, 100);
				return;
			}
			syncing = true;
			// Sends cache.Synchronized as the stamp; it is null after all and on the first sync of
			// each open, since a new Cache starts without one.
			var op = new SMarkerOperation { code = SMarkerOperation.Code.ChangesFastGet, projectReference = projectReference, synchronized = cache.Synchronized };
			web.MarkerOperationExec(op, (res, done) =>
			{
				// Cleared before the answer runs, so its handler already sees no sync in progress.
				syncing = false;
				// Checks cache again because the project may have been closed while the request
				// was out.
				if (res == Result.Ok && cache != null)
				{
					// Each returned marker is turned into a MarkerDelete or MarkerSync operation
					// and applied with local false. Server changes thus replace or remove cached
					// markers by guid without entering the log of local changes.
					if (done.out_markers != null)
						foreach (var m in done.out_markers)
							cache.Apply(new SMarkerOperation { code = m.deleted ? SMarkerOperation.Code.MarkerDelete : SMarkerOperation.Code.MarkerSync, out_marker = m }, false);
					// The server's stamp is taken only on success, so a failed sync asks again
					// from the same point.
					cache.Synchronized = done.synchronized;
					// Called once after the whole batch, not once per marker.
					markersChanged();
				}
				if (answer != null) answer(res, 100);
			});
		}

		/// <summary>Opens the issues of a project (its local cache).</summary>
		public void OpenProject(vib.ProjectReference reference)
		{
			// Closing first lets OnProjectBeforeClose fire and the old cache be written before the
			// fields change.
			if (projectReference != null)
				CloseProject();
			projectReference = reference;
			cache = new Cache();
			cache.OpenProject(reference);
			loaded.Clear();
			readOnly = false;
			UserInfo.ProjectRefOpen(reference);
			// The event is copied to a local before the null test, so a handler removed in between
			// cannot cause a null call.
			var ev = OnProjectAfterLoad;
			if (ev != null) ev();
		}

		public void CloseProject()
		{
			// A no-op without a project, so CloseProject may be called more than once.
			if (projectReference == null)
				return;
			var ev = OnProjectBeforeClose;
			if (ev != null) ev();
			// The cache writes markers.json (clearing its log of changes) and empties its list
			// before being dropped.
			cache.CloseProject();
			cache = null;
			loaded.Clear();
			projectReference = null;
			UserInfo.ProjectRefClose();
		}

		/// <summary>Writes the cache of the open project.</summary>
		public void FlushCache()
		{
			// Does nothing while no project is open.
			if (cache != null)
				cache.Flush(null, true);
		}

		/// <summary>Runs an operation through the web API; done ones are passed on to the other members. One that cannot
		/// be sent (a local project: no notifier room; offline) is kept in the open project's cache as a local change.</summary>
		public void Exec(SMarkerOperation op, Action<Result, SMarkerOperation> answer)
		{
			bool read = op.code == SMarkerOperation.Code.MarkerRead || op.code == SMarkerOperation.Code.CommentGets || op.code == SMarkerOperation.Code.CommentFastGet;	// a read changes no issue
			// Changes need both a Web and an open gate. Reads only need a Web and go through even
			// with the gate shut.
			if (web == null || (!read && !web.MarkerOperationEnabled()))
			{
				// With local true the change enters the log of changes, so Changed reports it
				// until the next write.
				if (!read && cache != null)
				{
					cache.Apply(op, true);
					cache.Flush(null, true);	// written now: a quit does not close the project, whose close writes it
				}
				// Failed even when the change was kept locally: the caller learns only that the
				// server did not take it.
				if (answer != null) answer(Result.Failed, op);
				return;
			}
			// An operation that already names a project keeps it; only an unset one gets the open
			// project.
			op.projectReference = op.projectReference ?? projectReference;
			web.MarkerOperationExec(op, (res, done) =>
			{
				// Only a successful change is applied, using done as the server returned it, and
				// announced. It is logged like a local change until the next flush, while reads
				// and failures are only answered.
				if (res == Result.Ok && !read)
				{
					if (cache != null) cache.Apply(done, true);
					var ev = OnMarkerOperation;
					if (ev != null) ev(done);
				}
				if (answer != null) answer(res, done);
			});
		}

		/// <summary>The notifier is connected (again): issue operations may go to the server.</summary>
		public void OnConnectionEstablished()
		{
			// Only reopens the gate that Exec checks; nothing is sent from here.
			if (web != null)
				web.MarkerOperationEnable(true);
		}

		public void RemoteMarkerOperation(SMarkerOperation op)
		{
			if (cache != null)
			{
				// Applied with local false, so another member's change is never logged or sent
				// back.
				cache.Apply(op, false);
				markersChanged();	// the issues shown get the other user's change
				// For a deletion, looks in loaded for an entry whose GUID text equals the
				// operation's guid exactly, taking out_marker before in_marker as Cache.Apply
				// does.
				var gone = op.code == SMarkerOperation.Code.MarkerDelete ? loaded.Find(m => m.GUID.ToString() == (op.out_marker ?? op.in_marker).guid) : null;
				if (gone != null)
				{
					loaded.Remove(gone);
					var deleted = OnMarkerDeleted;
					if (deleted != null) deleted(gone);
				}
			}
			// Raised even when no project is open and the cache was skipped.
			var ev = OnRemoteMarkerOperation;
			if (ev != null) ev(op);
		}

		/// <summary>The issues of projects kept on this computer: a folder per project under FolderStorage.folder_path.</summary>
		public class Cache
		{
			public static class FolderStorage
			{
				/// <summary>
				/// Public and writable so the root can be moved. folderOf reads it on each call, so
				/// only caches opened afterwards use a new value.
				/// </summary>
				public static string folder_path = Path.Combine(Path.GetTempPath(), ".markers_cache");
			}

			const string markersFile = "markers.json";
			const string teamFile = "team.json";

			string folder;
			/// <summary>
			/// Passed to SMarker.ToJson on every write; ConvertCloudToLocal turns it off.
			/// </summary>
			bool cloud;
			/// <summary>
			/// Also the lock object guarding both this list and logChanges.
			/// </summary>
			readonly List<SMarker> markers = new List<SMarker>();
			readonly LinkedList<SMarkerOperation> logChanges = new LinkedList<SMarkerOperation>();

			/// <summary>Server time of the last synchronisation of the list.</summary>
			public string Synchronized;

			/// <summary>Whether operations were done here since the cache was last written.</summary>
			public bool Changed
			{
				// True from any Apply with local true until the next successful Flush.
				get { lock (markers) return logChanges.Count > 0; }
			}

			/// <summary>The operations done here since the cache was last written (oldest first): the log itself, which
			/// callers clear (the GUI before its clashes dialog) or extend (an older session's operations put first).</summary>
			public LinkedList<SMarkerOperation> getLogChanges()
			{
				// Returned live, without a copy or the lock, so callers change it outside the
				// markers lock.
				return logChanges;
			}

			internal static DateTime LastWrite(vib.ProjectReference reference)
			{
				// Path.Combine would throw on a null FolderName, hence the guard.
				if (reference.FolderName == null)
					return DateTime.MinValue;	// a cloud project with no local copy has no cache
				string path = Path.Combine(folderOf(reference), markersFile);
				return File.Exists(path) ? File.GetLastWriteTime(path) : DateTime.MinValue;
			}

			public List<SMarker> Markers
			{
				get { return markers; }
			}

			static string folderOf(vib.ProjectReference reference)
			{
				return Path.Combine(FolderStorage.folder_path, reference.FolderName);
			}

			/// <summary>
			/// Clears markers but leaves logChanges and Synchronized as they are; MarkerAPI always
			/// opens through a fresh Cache.
			/// </summary>
			public void OpenProject(vib.ProjectReference reference)
			{
				folder = folderOf(reference);
				cloud = reference.IsCloudProject();
				markers.Clear();
				string path = Path.Combine(folder, markersFile);
				// Without the file the project simply opens with no issues.
				if (File.Exists(path))
					read(File.ReadAllText(path, Encoding.UTF8));
			}

			/// <summary>Opens the issues an old (zip) project keeps in its file.</summary>
			public void OpenProjectZIP(vib.ProjectReference reference, vib.Project project, bool readOnly)
			{
				// The cache folder is still set, so later writes go to the cache folder and the
				// zip is only read.
				folder = folderOf(reference);
				cloud = reference.IsCloudProject();
				markers.Clear();
				if (!File.Exists(reference.FilePath))
					return;
				using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(reference.FilePath))
				{
					var entry = zip.GetEntry(markersFile);
					if (entry == null)
						return;
					using (var reader = new StreamReader(zip.GetInputStream(entry), Encoding.UTF8))
						read(reader.ReadToEnd());
				}
			}

			void read(string json)
			{
				// Adds to the list rather than replacing it, so callers clear it first. JSON that
				// is not an array adds nothing.
				var list = JsonMapper.ToObject(json);
				if (list != null && list.IsArray)
					markers.AddRange(SMarker.ListFromJson(list));
			}

			/// <summary>Puts the open issues in the cache folder of another project.</summary>
			public void CopyToFolder(string folderName)
			{
				// Changes folder for good, so every later Flush and CloseProject writes to the new
				// project's folder.
				folder = Path.Combine(FolderStorage.folder_path, folderName);
				Flush(null, true);
			}

			/// <summary>The copy of a cloud project's issues becomes a local project's: the server's own fields go.</summary>
			public void ConvertCloudToLocal()
			{
				// Changes only memory; the next Flush writes the markers without these fields and
				// with cloud off.
				foreach (var m in markers)
				{
					m.fields = null;
					m.last_changes = SMarker.dateZero;
				}
				cloud = false;
			}

			/// <summary>Brings a done operation into the cache (local: done here, kept in the log of changes).</summary>
			public void Apply(SMarkerOperation op, bool local = true)
			{
				// Prefers the server's version. With neither marker the operation is dropped
				// before logging, so it never appears in the log.
				var m = op.out_marker ?? op.in_marker;
				if (m == null)
					return;
				// Only fills an answered snapshot that lacks data_original, and only when the
				// request had a snapshot to copy it from.
				if (m != op.in_marker && op.in_marker != null && m.snapshot != null && m.snapshot.data_original == null && op.in_marker.snapshot != null)
					m.snapshot.data_original = op.in_marker.snapshot.data_original;	// the server answers the picture's address, not its bytes
				lock (markers)
				{
					// Logged under the same lock as the list change, so Changed and the markers
					// stay in step.
					if (local)
						logChanges.AddLast(op);
					// Matched by guid. An update replaces the whole object, a new marker goes to
					// the end, and deleting an unknown guid changes nothing (though it is still
					// logged when local).
					int i = markers.FindIndex(x => x.guid == m.guid);
					if (op.code == SMarkerOperation.Code.MarkerDelete)
					{
						if (i >= 0) markers.RemoveAt(i);
					}
					else if (i >= 0)
						markers[i] = m;
					else
						markers.Add(m);
				}
			}

			/// <summary>Writes the issues to the cache folder; answer(ok) when done.</summary>
			public void Flush(Action<bool> answer, bool sync)
			{
				// Without a folder nothing is written and answer gets false.
				bool ok = false;
				if (folder != null)
				{
					Directory.CreateDirectory(folder);
					// The JSON array is built by hand: an empty list writes "[]", and three
					// markers write "[a,b,c]".
					var sb = new StringBuilder("[");
					// The list is read under the lock, but the file is written outside it.
					lock (markers)
						for (int i = 0; i < markers.Count; i++)
							sb.Append(i == 0 ? "" : ",").Append(SMarker.ToJson(markers[i], true, cloud, true));
					sb.Append(']');
					File.WriteAllText(Path.Combine(folder, markersFile), sb.ToString(), Encoding.UTF8);
					// Cleared only after the write returns; if writing throws, the log is kept.
					lock (markers)
						logChanges.Clear();
					ok = true;
				}
				if (answer != null) answer(ok);
			}

			public void CloseProject()
			{
				if (folder != null)
					Flush(null, true);
				// With folder null, any later Flush becomes a no-op until the cache is opened
				// again.
				folder = null;
				markers.Clear();
			}

			public static void ClearCache(vib.ProjectReference reference)
			{
				if (reference.FolderName == null)
					return;	// a cloud project with no local copy has no cache
				string path = folderOf(reference);
				// Deletes the whole project folder recursively, team.json included.
				if (Directory.Exists(path))
					Directory.Delete(path, true);
			}

			/// <summary>The team kept with a project's issues (null when none was kept).</summary>
			public static List<vib.Project.TeamUser> TeamLoad(vib.ProjectReference reference)
			{
				// Returns null when no team file exists, and an empty list when the file holds an
				// empty array; each element becomes one TeamUser.
				string path = Path.Combine(folderOf(reference), teamFile);
				if (!File.Exists(path))
					return null;
				var list = JsonMapper.ToObject(File.ReadAllText(path, Encoding.UTF8));
				var team = new List<vib.Project.TeamUser>();
				foreach (JsonData u in list)
					team.Add(new vib.Project.TeamUser(u));
				return team;
			}
		}
	}

	/// <summary>An issue of the open project (its model lives with the viewer); api is the issue tracker.</summary>
	public partial class Marker
	{
		/// <summary>
		/// One shared tracker for every Marker; all issue code reaches the cache and server through
		/// it.
		/// </summary>
		public static MarkerAPI api = new MarkerAPI();
	}
}
