/*
 * Keeps the misc files (views, screenshots, tracks, sheets) of the open project as a list of items
 * plus a view per guid, saved as items.json in a per-project cache folder. SyncList asks the web
 * API for one file type, and merge reconciles the answer with the cached items of that type,
 * raising added, changed and deleted events. RemoteOperation applies what other members did. post
 * turns local operations into bytes for OnMiscFileOperation: the operation's JSON, then the view
 * if any. OpenProject must come first, since it sets the folder that Load, Save, SaveItem,
 * downloads and tiles use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using amazon.lib;
using LitJson;

namespace vim
{
	/// <summary>A misc file (view, screenshot, track, sheet) as the cloud describes it.</summary>
	public class SMiscFileItem
	{
		/// <summary>
		/// VIEWPOINT is an alias of Viewponit; both are 0, which is also the value of a new item's
		/// type.
		/// </summary>
		public enum TypeEnum
		{
			Viewponit = 0,
			VIEWPOINT = Viewponit,
			SCREENSHOT = 1,
			TRACK = 2,
			SHEET = 3,
		}

		/// <summary>
		/// merge falls back to viewpoint.guid when this is null.
		/// </summary>
		public string Id;
		/// <summary>
		/// -1 is what this code gives items with no cloud id: Import, DetachFromCloud, and
		/// SetHomeViewpoint for a view that is not loaded.
		/// </summary>
		public int belbevik_id = -1;
		public string Title;
		public TypeEnum type;
		/// <summary>A track's sound, length and first frame.</summary>
		public string soundLink;
		public float durationSec;
		public string firstFrame;
		public string previewImageLink;
		public string fullImageLink;
		public DateTime created;
		public SViewPoint viewpoint;
	}

	/// <summary>An operation on the misc files of a project: what is asked (code, file type), its input and output.</summary>
	public class SMiscFileOperation
	{
		/// <summary>
		/// Sent to other members as its int value, so reordering these members changes what is read
		/// at the other end.
		/// </summary>
		public enum Code
		{
			Add,
			Change,
			Remove,
			Remove_All,
			Delete_Batch,
			Send,
			Reconnect,
			GetChanges,
			RetreiveEnumerate,
			SetHomeViewpoint,
			PushSceneScreenshot,
			ADD_VIEWPOINT,
			ADD_VIEWPOINTS,
			CHANGE_VIEWPOINT,
			UPDATE_VIEWPOINTS,
			DELETE,
			ALIGN_SHEET_IMAGE_TO_POINT,
			UNALIGN_SHEET_IMAGE,
		}

		public Code code;
		public vib.Project.FileType fileType;
		public vib.ProjectReference projectReference;
		public vib.Project project;
		/// <summary>
		/// in_marker is the only item SerializeLengthDelimited carries. SyncList reads out_items
		/// and sheets from the answer.
		/// </summary>
		public SMiscFileItem in_marker;
		public List<SMiscFileItem> in_items;
		public SMiscFileItem out_marker;
		public List<SMiscFileItem> out_items;
		public SSheets sheets;
		/// <summary>The view an operation carries to the other members (sent after the operation).</summary>
		public SViewPoint viewpoint;

		/// <summary>The operation for the notifier (code, type, item); a view follows it length-delimited.</summary>
		public static void SerializeLengthDelimited(Stream stream, SMiscFileOperation op)
		{
			// A flat JSON object holding code, fileType and, when there is an item, guid, id and
			// title.
			var o = new JsonData();
			o["code"] = (int)op.code;
			o["fileType"] = (int)op.fileType;
			// Without an item only code and fileType go out. The receiving side then gets no
			// in_marker, and RemoteOperation ignores the operation.
			if (op.in_marker != null)
			{
				o["guid"] = op.in_marker.Id;
				o["id"] = op.in_marker.belbevik_id;
				// A null title becomes empty, so the string cast on reading always gets a string.
				o["title"] = op.in_marker.Title ?? string.Empty;
			}
			// The UTF-8 JSON is written with a length prefix, so several messages can share one
			// stream, as post does with the view.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(o.ToJson()));
		}

		public static SMiscFileOperation DeserializeLengthDelimited(Stream stream)
		{
			// Reads exactly one length-prefixed string and leaves the stream at what follows,
			// where post puts the view. The view itself is not read here.
			var o = JsonMapper.ToObject(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
			var op = new SMiscFileOperation
			{
				code = (Code)(int)o["code"],
				fileType = (vib.Project.FileType)(int)o["fileType"],
			};
			JsonData v;
			// guid, id and title are written together, so guid's presence decides whether the item
			// is rebuilt.
			if (o.TryGetValue("guid", out v))
				op.in_marker = new SMiscFileItem { Id = (string)v, belbevik_id = (int)o["id"], Title = (string)o["title"] };
			return op;
		}

		public override string ToString()
		{
			// Code Remove on a VIEWPOINT titled Front reads "Remove VIEWPOINT Front"; without an
			// item the text ends in a space.
			return string.Format("{0} {1} {2}", code, fileType, in_marker != null ? in_marker.Title : string.Empty);
		}
	}

	public static class SMiscFileItemExtensions
	{
		/// <summary>The cloud's description of a misc file, as of a date.</summary>
		public static SMiscFileItem create(this vib.Project.MiscFileItem item, DateTime created)
		{
			// type and viewpoint are left unset, so type is Viewponit whatever the item is.
			return new SMiscFileItem
			{
				Id = item.guid,
				belbevik_id = item.id,
				Title = item.title,
				previewImageLink = item.previewImageLink,
				fullImageLink = item.fullImageLink,
				created = created,
			};
		}
	}

	/// <summary>
	/// The misc files (views, screenshots, tracks, sheets) of the open project: the ones loaded, kept in a cache
	/// folder per project, synchronised with the cloud through the web API, and passed on to the other members.
	/// </summary>
	public class MiscFilesAPI
	{
		public static readonly MiscFilesAPI Instance = new MiscFilesAPI();

		public enum ItemSubtype
		{
			Full,
			Small,
			View,
			Marker,
			Watermark,
		}

		/// <summary>What the misc files ask of the server (the library gives it: RevisionControl.MiscFilesWeb).</summary>
		public abstract class Web
		{
			public abstract void Request_DownloadFile(string url, string outputFileName, Action<Result> answer);
			public abstract Result MiscfileOperationEnabled();
			public abstract void MiscFileOperationExec(SMiscFileOperation op, Action<Result, SMiscFileOperation> answer);
		}

		/// <summary>The loaded misc files of a project and their views, kept in a folder per project.</summary>
		public class Cache
		{
			public static class FolderStorage
			{
				/// <summary>
				/// Defaults to the temp folder. FolderOf reads this on each call, so projects
				/// opened after SetWorkingFolder use the new root while the open cache keeps its
				/// folder.
				/// </summary>
				public static string folder_path = Path.Combine(Path.GetTempPath(), ".miscfiles_cache");

				/// <summary>The project files are kept under the app's working (cache) folder.</summary>
				public static void SetWorkingFolder(string workingFolder)
				{
					folder_path = Path.Combine(workingFolder, ".miscfiles_cache");
				}
			}

			const string itemsFile = "items.json";

			/// <summary>
			/// views holds only the items that have a view, keyed by the item's guid.
			/// </summary>
			public List<vib.Project.MiscFileItem> items = new List<vib.Project.MiscFileItem>();
			public Dictionary<string, SViewPoint> views = new Dictionary<string, SViewPoint>();
			public string homeViewpoint;
			/// <summary>The project's sheets description (synced: as the cloud has it).</summary>
			public SSheets sheets;
			/// <summary>
			/// Null means nothing is written: Save returns false and SaveItem does nothing.
			/// </summary>
			internal string folder;

			public Cache Copy()
			{
				// The list and dictionary are new, but the items, views and sheets are the same
				// objects. Adding or removing in a copy leaves the original alone; editing an item
				// does not.
				return new Cache
				{
					items = new List<vib.Project.MiscFileItem>(items),
					views = new Dictionary<string, SViewPoint>(views),
					homeViewpoint = homeViewpoint,
					sheets = sheets,
					folder = folder,
				};
			}

			internal static string FolderOf(vib.ProjectReference reference)
			{
				// Path.Combine throws on a null FolderName, which ClearCache guards against.
				return Path.Combine(FolderStorage.folder_path, reference.FolderName);
			}

			/// <summary>Keeps a file of the project's misc files (e.g. a screenshot) in the cache folder.</summary>
			public void SaveItem(string name, Stream stream)
			{
				if (folder == null)
					return;
				string path = Path.Combine(folder, name);
				// Creates any subfolder the name contains, so a name like SCREENSHOT/x.png creates
				// the SCREENSHOT folder first.
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				using (var f = File.Create(path))
				{
					// Rewinds a seekable stream so one already read is copied whole. A
					// non-seekable one is copied from where it stands; File.Create overwrites an
					// existing file.
					if (stream.CanSeek) stream.Position = 0;
					stream.CopyTo(f);
				}
			}

			/// <summary>
			/// Needs folder set. A missing file leaves the cache as it was, and a file without
			/// items gives an empty list.
			/// </summary>
			internal void Load()
			{
				string path = Path.Combine(folder, itemsFile);
				if (!File.Exists(path))
					return;
				var saved = JsonMapper.ToObject<Saved>(File.ReadAllText(path, Encoding.UTF8));
				items = saved.items ?? new List<vib.Project.MiscFileItem>();
				views = new Dictionary<string, SViewPoint>();
				// Views are keyed by their own guid, so a later duplicate replaces an earlier one.
				if (saved.views != null)
					foreach (var v in saved.views) views[v.guid] = v;
				homeViewpoint = saved.homeViewpoint;
			}

			internal bool Save()
			{
				if (folder == null)
					return false;
				Directory.CreateDirectory(folder);
				// views is written as a plain list of its values; sheets is not part of the saved
				// shape.
				var saved = new Saved { items = items, views = views.Values.ToList(), homeViewpoint = homeViewpoint };
				File.WriteAllText(Path.Combine(folder, itemsFile), JsonMapper.ToJson(saved), Encoding.UTF8);
				return true;
			}

			/// <summary>
			/// LitJson maps these public fields to and from items.json.
			/// </summary>
			class Saved
			{
				public List<vib.Project.MiscFileItem> items;
				public List<SViewPoint> views;
				public string homeViewpoint;
			}

			public static void ClearCache(vib.ProjectReference reference)
			{
				if (reference.FolderName == null)
					return;	// a cloud project with no local copy has no cache
				string path = FolderOf(reference);
				// Deletes recursively, taking downloaded images and tiles with it, since
				// RequestItem and OpenTiledImage use the same folder.
				if (Directory.Exists(path))
					Directory.Delete(path, true);
			}

			/// <summary>Writes a sheets description to the log (one line a node and a sheet).</summary>
			public static void printSheet(SSheets sheets, string title)
			{
				var sb = new StringBuilder(title);
				print(sheets, sb, 1);
				Log.Write(sb.ToString());
			}

			static void print(SSheets node, StringBuilder sb, int depth)
			{
				if (node == null) return;
				// Indents two spaces per level with sheets two more. At depth 1 a node gets 2
				// spaces and its sheets 4; a child node then gets 4. sheets and nodes must not be
				// null.
				sb.Append('\n').Append(' ', depth * 2).Append(node.nodeName);
				foreach (var s in node.sheets) sb.Append('\n').Append(' ', depth * 2 + 2).Append(s.id).Append(' ').Append(s.GetName());
				foreach (var n in node.nodes) print(n, sb, depth + 1);
			}
		}

		Web web;
		/// <summary>
		/// Null until OpenProject; SyncList and SetHomeViewpoint do not reach the server without
		/// it.
		/// </summary>
		vib.Project project;
		/// <summary>
		/// Starts empty with no folder, so Save fails until OpenProject or FlushCache sets one.
		/// </summary>
		Cache cache = new Cache();

		public event Action<vib.Project.MiscFileItem> OnMiscFileAdded;
		public event Action<vib.Project.MiscFileItem> OnMiscFileDeleted;
		public event Action<vib.Project.MiscFileItem> OnMiscFileChanged;
		public event Action<string> OnChangeHomeViewpoint;
		public event Action OnSheetsUpdated;
		/// <summary>An operation done here, as bytes for the notifier to pass to the other members.</summary>
		public event Action<byte[]> OnMiscFileOperation;

		public void SetWebAPI(Web web)
		{
			this.web = web;
		}

		public vib.ProjectReference CurrentProjectReference()
		{
			return project != null ? project.GetProjectReference() : null;
		}

		public Cache getCache()
		{
			return cache;
		}

		public Cache GetItemsCacheCopy()
		{
			return cache.Copy();
		}

		public void SetItemsCache(Cache items)
		{
			// Keeps the current folder and stores its own copy, so restoring a snapshot never
			// redirects writes and later edits to the argument do not leak in.
			string folder = cache.folder;
			cache = items.Copy();
			cache.folder = folder;
		}

		/// <summary>Opens the misc files of a project from its cache folder (reload: read it again if it is the open one).</summary>
		public void OpenProject(vib.Project project, bool reload)
		{
			// The same project instance is skipped unless reload is set. A reload reads the file
			// again and drops unsaved changes and sheets.
			if (this.project == project && !reload)
				return;
			this.project = project;
			cache = new Cache { folder = Cache.FolderOf(project.GetProjectReference()) };
			cache.Load();
		}

		/// <summary>The link to the cloud is up again.</summary>
		public void OnConnectionEstablished()
		{
		}

		public IEnumerable<vib.Project.MiscFileItem> GetAllLoaded(vib.Project.FileType type)
		{
			// Copied into a list, so callers may change cache.items while iterating the result.
			return cache.items.Where(i => i.type == type).ToList();
		}

		/// <summary>A loaded file by its guid (or title).</summary>
		public vib.Project.MiscFileItem GetLoaded(string guidOrTitle)
		{
			// Any guid match wins over a title match; among titles the first item with that title
			// is returned.
			return cache.items.FirstOrDefault(i => i.guid == guidOrTitle) ?? cache.items.FirstOrDefault(i => i.title == guidOrTitle);
		}

		public SViewPoint GetView(vib.Project.MiscFileItem item)
		{
			SViewPoint vp;
			// A null item, a null guid or an item without a view all give null.
			return item != null && item.guid != null && cache.views.TryGetValue(item.guid, out vp) ? vp : null;
		}

		/// <summary>The local copy of a file (its preview or full image), downloaded first if needed: answer(result, path, item).</summary>
		public void RequestItem(vib.Project.MiscFileItem item, ItemSubtype subtype, Action<Result, string, vib.Project.MiscFileItem> answer)
		{
			// The guid is used, else the id as text. For example, guid null, id 42 and Small give
			// 42.small under the folder named after the type, in the cache folder or else the temp
			// folder.
			string name = (item.guid ?? item.id.ToString()) + (subtype == ItemSubtype.Small ? ".small" : string.Empty);
			string path = Path.Combine(cache.folder ?? Path.GetTempPath(), item.type.ToString(), name);
			// An existing file is answered at once, however old it is.
			if (File.Exists(path))
			{
				answer(Result.OK, path, item);
				return;
			}
			// Small takes the preview link. Every other subtype takes the full link, falling back
			// to the preview when there is none.
			string url = subtype == ItemSubtype.Small ? item.previewImageLink : item.fullImageLink ?? item.previewImageLink;
			if (web == null || string.IsNullOrEmpty(url))
			{
				// No Web or no link answers NotFound, without a path.
				answer(Result.NotFound, null, item);
				return;
			}
			// The path is passed on only when the download succeeds.
			web.Request_DownloadFile(url, path, res => answer(res, res == Result.OK ? path : null, item));
		}

		/// <summary>Reads the list of a type of files from the cloud into the loaded ones; answer(result, percent done).</summary>
		public void SyncList(vib.Project.FileType type, Action<Result, int> answer, bool wait = false)
		{
			// answer is always called, so it must not be null; no Web, no project or a closed gate
			// answers NoConnection.
			if (web == null || project == null || web.MiscfileOperationEnabled() != Result.OK)
			{
				answer(Result.NoConnection, 100);
				return;
			}
			var op = new SMiscFileOperation
			{
				code = SMiscFileOperation.Code.RetreiveEnumerate,
				fileType = type,
				project = project,
				projectReference = project.GetProjectReference(),
			};
			web.MiscFileOperationExec(op, (res, done) =>
			{
				// Items are merged only when the answer has a list, and sheets are replaced only
				// when it brings them.
				if (res == Result.OK && done.out_items != null)
					merge(type, done.out_items);
				if (res == Result.OK && done.sheets != null)
				{
					cache.sheets = done.sheets;
					var ev = OnSheetsUpdated;
					if (ev != null) ev();
				}
				answer(res, 100);
			});
		}

		void merge(vib.Project.FileType type, List<SMiscFileItem> cloud)
		{
			// Works on a copy of the cached items of this type only; other types are never
			// touched.
			var old = cache.items.Where(i => i.type == type).ToList();
			// Cloud items are matched by guid against the copy, and every match is removed from
			// it. For example, cached A and B against cloud B and C mark B changed, add C, and
			// leave A to be deleted.
			foreach (var s in cloud)
			{
				string guid = s.Id ?? (s.viewpoint != null ? s.viewpoint.guid : null);
				var item = old.FirstOrDefault(i => i.guid == guid);
				bool added = item == null;
				if (added)
				{
					item = new vib.Project.MiscFileItem { guid = guid, type = type };
					cache.items.Add(item);
				}
				else
					old.Remove(item);
				item.id = s.belbevik_id;
				// Falls back from the cloud title to the view's name, and then to the title
				// already cached.
				item.title = s.Title ?? (s.viewpoint != null ? s.viewpoint.name : item.title);
				item.previewImageLink = s.previewImageLink;
				item.fullImageLink = s.fullImageLink;
				item.date = s.created;
				// A view is stored only when the cloud sends one; otherwise the cached view stays.
				if (s.viewpoint != null && guid != null)
					cache.views[guid] = s.viewpoint;
				// Handlers run inside the loop, so they see the cache only partly merged.
				raise(added ? OnMiscFileAdded : OnMiscFileChanged, item);
			}
			foreach (var gone in old)
			{
				cache.items.Remove(gone);
				if (gone.guid != null) cache.views.Remove(gone.guid);
				raise(OnMiscFileDeleted, gone);
			}
		}

		static void raise(Action<vib.Project.MiscFileItem> ev, vib.Project.MiscFileItem item)
		{
			if (ev != null) ev(item);
		}

		/// <summary>Writes the loaded files of the project to its cache folder.</summary>
		public bool FlushCache(vib.Project project, bool deferred)
		{
			// Takes the folder from the given project when none is set; without either, Save
			// returns false.
			if (cache.folder == null && project != null)
				cache.folder = Cache.FolderOf(project.GetProjectReference());
			return cache.Save();
		}

		/// <summary>The project left the cloud: the files lose their cloud ids and links.</summary>
		public void DetachFromCloud()
		{
			// Changes only memory; views and the home view stay, and nothing is written until the
			// next flush.
			foreach (var item in cache.items)
			{
				item.id = -1;
				item.previewImageLink = null;
				item.fullImageLink = null;
			}
		}

		/// <summary>Makes a view the project's home view (locally, or in the cloud too).</summary>
		public void SetHomeViewpoint(SViewPoint vp, Action<Result> answer, bool localOnly)
		{
			// The home view changes locally and the event fires before any request. A failed
			// request later leaves the local change in place, and a null vp clears the home view.
			cache.homeViewpoint = vp != null ? vp.guid : null;
			var ev = OnChangeHomeViewpoint;
			if (ev != null) ev(cache.homeViewpoint);
			if (localOnly || web == null || project == null || vp == null)
			{
				if (answer != null) answer(Result.OK);
				return;
			}
			// The loaded item supplies the cloud id; a view that is not loaded sends -1.
			var item = GetLoaded(vp.guid);
			var op = new SMiscFileOperation
			{
				code = SMiscFileOperation.Code.SetHomeViewpoint,
				fileType = vib.Project.FileType.VIEWPOINT,
				project = project,
				projectReference = project.GetProjectReference(),
				in_marker = new SMiscFileItem { Id = vp.guid, belbevik_id = item != null ? item.id : -1, Title = vp.name, viewpoint = vp },
			};
			web.MiscFileOperationExec(op, (res, done) =>
			{
				// Only a successful change is passed on to the other members.
				if (res == Result.OK) post(done);
				if (answer != null) answer(res);
			});
		}

		void post(SMiscFileOperation op)
		{
			var ev = OnMiscFileOperation;
			// Without subscribers nothing is serialised.
			if (ev == null) return;
			using (var ms = new MemoryStream())
			{
				SMiscFileOperation.SerializeLengthDelimited(ms, op);
				// The operation's own view comes first, else the item's. SetHomeViewpoint fills
				// the item's, so the view travels with it.
				var vp = op.viewpoint ?? (op.in_marker != null ? op.in_marker.viewpoint : null);
				if (vp != null) SViewPoint.SerializeLengthDelimited(ms, vp);
				ev(ms.ToArray());
			}
		}

		/// <summary>An operation another member did (from the notifier): the loaded files follow it.</summary>
		public void RemoteOperation(SMiscFileOperation op)
		{
			if (op.in_marker == null)
				return;
			// Looked up by guid first, then by title.
			var item = GetLoaded(op.in_marker.Id);
			switch (op.code)
			{
				case SMiscFileOperation.Code.Remove:
				case SMiscFileOperation.Code.DELETE:
					if (item != null)
					{
						cache.items.Remove(item);
						cache.views.Remove(item.guid);
						raise(OnMiscFileDeleted, item);
					}
					break;
				case SMiscFileOperation.Code.SetHomeViewpoint:
					// Set from the id even when no such item is loaded.
					cache.homeViewpoint = op.in_marker.Id;
					var ev = OnChangeHomeViewpoint;
					if (ev != null) ev(cache.homeViewpoint);
					break;
				default:
					// Any other code adds or updates the item. DeserializeLengthDelimited never
					// fills op.viewpoint, so a view arrives only if the caller sets it after
					// reading the view that follows.
					bool added = item == null;
					if (added)
					{
						item = new vib.Project.MiscFileItem { guid = op.in_marker.Id, type = op.fileType };
						cache.items.Add(item);
					}
					item.id = op.in_marker.belbevik_id;
					item.title = op.in_marker.Title;
					if (op.viewpoint != null)
						cache.views[item.guid] = op.viewpoint;
					raise(added ? OnMiscFileAdded : OnMiscFileChanged, item);
					break;
			}
		}

		/// <summary>Writes the project's views to a file (JSON list).</summary>
		public ResultInfo Export(string fileName)
		{
			// Writes only the views, not the items or the home view; errors surface as exceptions
			// rather than a failing result.
			File.WriteAllText(fileName, JsonMapper.ToJson(cache.views.Values.ToList()), Encoding.UTF8);
			return ResultInfo.Ok;
		}

		/// <summary>Adds the views of an exported file to the project's (new ids, as local views).</summary>
		public void Import(string fileName)
		{
			var views = JsonMapper.ToObject<List<SViewPoint>>(File.ReadAllText(fileName, Encoding.UTF8));
			foreach (var vp in views)
			{
				// Each view gets a new guid, so importing the same file twice gives two sets. The
				// items are neither saved nor sent to other members.
				vp.guid = Guid.NewGuid().ToString();
				var item = new vib.Project.MiscFileItem { guid = vp.guid, title = vp.name, id = -1, type = vib.Project.FileType.VIEWPOINT, date = DateTime.UtcNow };
				cache.items.Add(item);
				cache.views[vp.guid] = vp;
				raise(OnMiscFileAdded, item);
			}
		}

		/// <summary>The tiles of a sheet's image as the cache keeps them (its description file in the sheet's folder), or null.</summary>
		public TiledImage OpenTiledImage(string sheetName)
		{
			// The description is read from the SHEET_TILE_IMAGE folder, then the sheet's folder,
			// then tiles.json.
			string folder = Path.Combine(cache.folder ?? Path.GetTempPath(), vib.Project.FileType.SHEET_TILE_IMAGE.ToString(), sheetName);
			string desc = Path.Combine(folder, "tiles.json");
			if (!File.Exists(desc))
				return null;
			var image = JsonMapper.ToObject<TiledImage>(File.ReadAllText(desc, Encoding.UTF8));
			// Name and folder are set after reading and override whatever the file holds.
			image.Name = sheetName;
			image.folder = folder;
			return image;
		}
	}
}
