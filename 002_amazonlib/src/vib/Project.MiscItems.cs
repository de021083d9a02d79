/*
 * Reads and writes named items of the project's ZIP file: scene entries under the scene prefix,
 * misc files that the parameters list as JSON strings, items with their preview entries, and cloud
 * paths built from names and revisions. Writes go through ReplaceFileInZIP and deletes through
 * DeleteFileFromZIP. MakePath turns a short name and a FileType into an entry path, and
 * ToThumbnailName gives the preview's path for it. Misc file lookups read Params.miscFiles, so
 * they see only what the parameters hold at the time of the call. DownloadFile fetches a whole
 * archive through BeginDownloadFile and EndDownloadFile, then unpacks it with SharpZipLib.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;

namespace vib
{
	// Items of the project file by name: saving and deleting them with their previews, the scenes (.vims/),
	// the misc files the parameters list (as JSON of MiscFileItem), and the cloud paths of scene items.
	public abstract partial class Project
	{
		// the folder of the scene items in the project file and in the cloud
		protected const string TypePrefix = ".vims/";
		// where the cloud keeps whole projects (<bucket>.zip)
		protected const string cloudBasePath = "projects/";

		protected vib.scene.Scene scene;

		public void SetScene(vib.scene.Scene scene) { this.scene = scene; }

		public string GetSceneName()
		{
			// An empty or null lastScene falls back to the project name, so a project that never
			// saved a scene name still gets one.
			return string.IsNullOrEmpty(Params.lastScene) ? Name : Params.lastScene;
		}

		// the 1.5 format kept one scene and no parameters item
		public bool IsFormat_1_5()
		{
			// A prefix match with ordinal comparison, so "v1.5.3" counts; a null version is never
			// 1.5.
			return Params.version != null && Params.version.StartsWith("v1.5", StringComparison.Ordinal);
		}

		// the path of a scene item in the project's cloud folder (isProjItem: an item of the project itself, as settings)
		public static string getCloudScenePath(string fileName, string revision, bool isProjItem)
		{
			// For example ("a.vim", "3", false) gives ".vims/a.vim/3" and ("settings", null, true)
			// gives "settings"; the revision becomes a last path segment only when it is
			// non-empty.
			var path = (isProjItem ? "" : TypePrefix) + fileName;
			return string.IsNullOrEmpty(revision) ? path : path + "/" + revision;
		}

		// the scenes of the project file
		public List<string> Vims
		{
			get
			{
				var list = new List<string>();
				// Rebuilt on every get, so getNumVims rescans the whole archive. A nested entry
				// such as .vims/x/House.vim also yields House, since only the file name without
				// its extension is kept.
				foreach (var e in this)
					if (e.IsFile && e.Name.StartsWith(TypePrefix, StringComparison.Ordinal) && e.Name.EndsWith(".vim", StringComparison.Ordinal))
						list.Add(Path.GetFileNameWithoutExtension(e.Name));
				return list;
			}
		}

		public int getNumVims() { return Vims.Count; }

		// writes an item; isThumbnail: the item is a preview, kept as it is
		public void saveItem(string name, Stream stream, DateTime? date = null, bool isThumbnail = false, FileType fileType = FileType.Simple)
		{
			// Simple items and previews keep the caller's name as the entry path; other types go
			// through MakePath, so a preview must be passed with its full path.
			var path = fileType == FileType.Simple || isThumbnail ? name : MakePath(fileType, name);
			ReplaceFileInZIP(path, stream, date);
		}

		// an item written as text (a misc file list entry)
		public void PutTxtItem(FileType fileType, MemoryStream item, string name)
		{
			if (item == null)
				return;
			item.Position = 0;
			// With no name given, the stream's trimmed text becomes the name before GetShortName.
			// The position is reset before and after reading so that ReplaceFileInZIP writes the
			// whole stream.
			if (name == null)
				name = new StreamReader(item).ReadToEnd().Trim();
			item.Position = 0;
			ReplaceFileInZIP(MakePath(fileType, GetShortName(name, fileType)), item);
		}

		public void DeleteItemAndPreview(string path, FileType fileType = FileType.Simple, bool isShortName = true)
		{
			// The preview is removed by the path ToThumbnailName derives from the item's full
			// path, so deleting an item leaves no preview of it behind.
			var full = fileType == FileType.Simple ? path : MakePath(fileType, path);
			DeleteFileFromZIP(full);
			DeleteFileFromZIP(ToThumbnailName(full));
		}

		public static bool IsJsonString(string s)
		{
			// Only the outer braces are checked after trimming, and the content is not parsed;
			// null counts as empty and gives false.
			s = s == null ? "" : s.Trim();
			return s.StartsWith("{", StringComparison.Ordinal) && s.EndsWith("}", StringComparison.Ordinal);
		}

		// the type of a misc file from its path (kept when the path tells none)
		public void FindMiscFileType(string entryName, ref FileType fileType)
		{
			var t = GetTypeFromPath(ProjectFile.ExtractName(entryName));
			if (t != FileType.Simple && t != FileType.UNDEFINED)
				fileType = t;
		}

		// the preview entry of an item, when the project file has it
		public string FindPreviewItemName(string shortName, FileType fileType)
		{
			// A prefix match on the thumbnail path, so a preview saved with an extension appended
			// (as SaveItem does with thumbnailExt) is still found; the first such entry wins.
			var thumb = ToThumbnailName(MakePath(fileType, shortName));
			foreach (var e in this)
				if (e.Name.StartsWith(thumb, StringComparison.Ordinal))
					return e.Name;
			return null;
		}

		public static string getEntryNameFromThumb(string thumbName, FileType fileType)
		{
			return FromThumbnailName(thumbName);
		}

		// the misc file groups of the parameters
		protected IEnumerable<ItemInfo> miscItems { get { return ItemsInfo.Where(i => i.IsMiscFile); } }

		// the items of a misc file group as the parameters list them (null: none); when the cloud has none, the
		// entries that are not JSON (not from the cloud) are dropped
		protected List<string> getLocalCopyMiscFiles(string dir, bool isRemoteEmpty)
		{
			// A copy is returned, so callers can change the list without touching Params. For
			// example, items ["{...}", "a.png"] with isRemoteEmpty give ["{...}"].
			if (Params.miscFiles == null)
				return null;
			var group = Params.miscFiles.FirstOrDefault(g => g.type == dir);
			if (group == null || group.items == null)
				return null;
			return isRemoteEmpty ? group.items.Where(IsJsonString).ToList() : new List<string>(group.items);
		}

		// the misc file of that type whose guid is given, from the parameters' lists
		public bool getItemInfoByGuid(string guid, FileType fileType, out MiscFileItem item)
		{
			item = null;
			// The group is picked by the folder of the type's ItemsInfo entry, so the FileType
			// value is used directly as an index into ItemsInfo.
			var dir = ItemsInfo[(int)fileType].Dir;
			if (Params.miscFiles == null)
				return false;
			foreach (var g in Params.miscFiles.Where(g => g.type == dir && g.items != null))
				foreach (var json in g.items.Where(IsJsonString))
				{
					// Every JSON item is parsed again on each call. The argument also matches an
					// item whose numeric id prints as the same text, so "42" finds id 42.
					var it = LitJson.JsonMapper.ToObject<MiscFileItem>(json);
					if (it.guid == guid || it.id.ToString() == guid)
					{
						item = it;
						return true;
					}
				}
			return false;
		}

		// a track's duration (seconds) from its info (a JSON with "duration" and "preview", or a recorded track's frames), -1 when unknown
		public static float tryGetTrackDuration(Stream stream, out string firstFramePreview)
		{
			firstFramePreview = null;
			try
			{
				// The stream is rewound before reading and again after, so the caller can read it
				// from the start. A parse or cast failure lands in the catch, which also rewinds
				// and returns -1.
				stream.Position = 0;
				var data = LitJson.JsonMapper.ToObject(new StreamReader(stream).ReadToEnd());
				stream.Position = 0;
				if (data.Keys.Contains("preview"))
					firstFramePreview = (string)data["preview"];
				var frames = data.Keys.Contains("cameraStream") ? data["cameraStream"] : null;
				if (frames != null && frames.Count > 0)	// a recorded track's frames (Prj4_AddTrack): the first, and the last one's time
				{
					firstFramePreview = frames[0].ToJson();
					// The last frame's timer is taken as the length, so frames timed 0.0 to 12.5
					// give 12.5. The first frame's JSON replaces any preview string read above.
					return (float)(double)frames[frames.Count - 1]["timer"];
				}
				// Without frames, a duration key gives the length; otherwise the result is -1.
				return data.Keys.Contains("duration") ? (float)(double)data["duration"] : -1f;
			}
			catch (Exception)
			{
				stream.Position = 0;
				return -1f;
			}
		}

		// downloads a ZIP from the cloud and extracts it into folder (overwrite: replace the files there);
		// progress gets the part done
		public Result DownloadFile(string key, string folder, bool overwrite, Action<object, float> progress = null)
		{
			// The archive lands in a temporary file, which the finally deletes whether the
			// download, the extraction or a progress callback fails.
			var tmp = Path.GetTempFileName();
			try
			{
				// Begin is followed at once by End, so the call blocks until the download ends. A
				// failed result returns before the folder is touched.
				var res = EndDownloadFile(BeginDownloadFile(key, tmp, null, null));
				if (res != Result.OK)
					return res;
				if (progress != null)
					progress(this, 0.5f);
				Utils.EnsureDirectory(folder);
				// The last argument restores the entries' times on the extracted files. With
				// Overwrite.Never, files already in the folder keep their contents.
				new ICSharpCode.SharpZipLib.Zip.FastZip().ExtractZip(tmp, folder,
					overwrite ? ICSharpCode.SharpZipLib.Zip.FastZip.Overwrite.Always : ICSharpCode.SharpZipLib.Zip.FastZip.Overwrite.Never, null, null, null, true);
				if (progress != null)
					progress(this, 1f);
				return Result.OK;
			}
			finally
			{
				File.Delete(tmp);
			}
		}
	}
}
