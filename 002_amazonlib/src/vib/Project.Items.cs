/*
 * Each FileType maps to its folder and extension in ItemsInfo, whose entries are in enum order so
 * (int)type indexes them. Paths are built by putting the folder in front of a name, types are
 * found back from a path by its longest matching folder, and previews are named by adding the
 * thumbnail suffix. All path work uses forward slashes; backslashes in names are turned into them
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace vib
{
	// Items of a project by type: each type keeps its items in a folder of the project (ItemsInfo[type].Dir), and
	// an item's preview beside it under the thumbnail name.
	public abstract partial class Project
	{
		/// <summary>
		/// The values are indexes into ItemsInfo, so an added or moved value needs an entry at the
		/// same position there; Screenshot and Viewpoint are aliases of existing values.
		/// </summary>
		public enum FileType
		{
			UNDEFINED = 0,
			Simple = 1,
			SCREENSHOT = 2,
			TRACK = 3,
			TRACK_PREVIEW_IMAGE = 4,
			TRACK_JPG = 5,
			TRACK_SOUND = 6,
			SHEET = 7,
			SHEET_TILE_IMAGE = 8,
			VIEW = 9,
			VP = 10,
			VIEWPOINT = 11,
			OBJECT_VIEWPOINT = 12,
			Marker = 13,
			Watermark = 14,
			Scene = 15,
			vzs = 16,
			VimTable = 17,
			ORIGINAL = 18,
			Template = 19,
			Attached = 20,
			DocContentImage = 21,
			PreviewImage = 22,
			Thumbnail = 23,
			Image = 24,
			screenshotMetadata = 25,
			JustCopy = 26,
			Unknown = 27,

			Screenshot = SCREENSHOT,
			Viewpoint = VIEWPOINT,
		}

		// where a misc file's part lies: the item, its preview, its video
		public enum LocationType { LF_ITEM, LF_PREVIEW, LF_VIDEO }

		public class ItemInfo
		{
			public readonly FileType Type;
			public readonly string Dir;
			public readonly string Ext;
			// a misc file of the project (screenshots, tracks, sheets, views...) that the cloud lists apart
			public readonly bool IsMiscFile;

			public ItemInfo(FileType type, string dir, string ext, bool isMiscFile = false)
			{
				Type = type;
				Dir = dir;
				Ext = ext;
				IsMiscFile = isMiscFile;
			}
		}

		/// <summary>
		/// A preview is named by this suffix after the item's full path, extension included, so
		/// ToThumbnailName and FromThumbnailName undo each other.
		/// </summary>
		public const string ThumbnailSuffix = ".thumb";

		// indexed by FileType
		public static readonly ItemInfo[] ItemsInfo = {
			new ItemInfo(FileType.UNDEFINED, "", ""),
			new ItemInfo(FileType.Simple, "", ""),
			new ItemInfo(FileType.SCREENSHOT, ".screenshots/", ".jpg", true),
			new ItemInfo(FileType.TRACK, ".tracks/", ".track", true),
			new ItemInfo(FileType.TRACK_PREVIEW_IMAGE, ".tracks/preview/", ".jpg", true),
			new ItemInfo(FileType.TRACK_JPG, ".tracks/jpg/", ".jpg", true),
			new ItemInfo(FileType.TRACK_SOUND, ".tracks/sound/", ".ogg", true),
			new ItemInfo(FileType.SHEET, ".sheets/", "", true),
			new ItemInfo(FileType.SHEET_TILE_IMAGE, ".sheets/tiles/", "", true),
			new ItemInfo(FileType.VIEW, ".views/", "", true),
			new ItemInfo(FileType.VP, ".vp/", "", true),
			new ItemInfo(FileType.VIEWPOINT, ".viewpoints/", "", true),
			new ItemInfo(FileType.OBJECT_VIEWPOINT, ".viewpoints/objects/", "", true),
			new ItemInfo(FileType.Marker, ".markers/", "", true),
			new ItemInfo(FileType.Watermark, ".watermark/", "", true),
			new ItemInfo(FileType.Scene, ".vims/", ".vim"),
			new ItemInfo(FileType.vzs, ".vzs/", ".vzs"),
			new ItemInfo(FileType.VimTable, ".vimtable/", ""),
			new ItemInfo(FileType.ORIGINAL, ".original/", ""),
			new ItemInfo(FileType.Template, ".template/", "", true),
			new ItemInfo(FileType.Attached, ".attached/", "", true),
			new ItemInfo(FileType.DocContentImage, ".doccontent/", ".jpg"),
			new ItemInfo(FileType.PreviewImage, ".preview/", ".jpg", true),
			new ItemInfo(FileType.Thumbnail, ".thumbnails/", ".jpg"),
			new ItemInfo(FileType.Image, ".images/", ".jpg"),
			new ItemInfo(FileType.screenshotMetadata, ".screenshots/meta/", ".json"),
			new ItemInfo(FileType.JustCopy, "", ""),
			new ItemInfo(FileType.Unknown, "", ""),
		};

		// the path of an item of the given type in the project
		public static string MakePath(FileType type, string name)
		{
			// An empty name gives the folder itself; a name already under the folder is kept, so
			// repeating the call changes nothing: SCREENSHOT with a.jpg gives .screenshots/a.jpg,
			// and that result stays as it is. The extension is never added.
			var dir = ItemsInfo[(int)type].Dir;
			if (string.IsNullOrEmpty(name))
				return dir;
			name = name.Replace('\\', '/');
			return name.StartsWith(dir, StringComparison.Ordinal) && dir.Length > 0 ? name : dir + name;
		}

		// the item's path, or its preview's path
		public static string MakeItemPath(FileType type, string name, bool preview = false)
		{
			var path = MakePath(type, name);
			return preview ? ToThumbnailName(path) : path;
		}

		// the type whose folder holds the path (the deepest such folder)
		public static FileType GetTypeFromPath(string path)
		{
			// The longest matching folder wins, so .tracks/sound/x.ogg is TRACK_SOUND, not TRACK;
			// a path under no folder is Simple, and null or empty is UNDEFINED.
			if (string.IsNullOrEmpty(path))
				return FileType.UNDEFINED;
			path = path.Replace('\\', '/');
			var best = FileType.Simple;
			int bestLen = 0;
			foreach (var info in ItemsInfo)
				if (info.Dir.Length > bestLen && path.StartsWith(info.Dir, StringComparison.Ordinal))
				{
					best = info.Type;
					bestLen = info.Dir.Length;
				}
			return best;
		}

		public static string ToThumbnailName(string path) { return path + ThumbnailSuffix; }

		public static bool IsThumbnailName(string path) { return path != null && path.EndsWith(ThumbnailSuffix, StringComparison.Ordinal); }

		public static string FromThumbnailName(string path)
		{
			// A name without the suffix comes back unchanged.
			return IsThumbnailName(path) ? path.Substring(0, path.Length - ThumbnailSuffix.Length) : path;
		}

		// the name of an item without its type's folder
		public string GetShortName(string path, FileType type)
		{
			// Only the type's own folder is stripped; a path elsewhere, or a type with no folder,
			// comes back with just its slashes normalised.
			var dir = ItemsInfo[(int)type].Dir;
			path = path.Replace('\\', '/');
			return dir.Length > 0 && path.StartsWith(dir, StringComparison.Ordinal) ? path.Substring(dir.Length) : path;
		}

		// "<name> (<key>)" for lists that show items of several revisions
		public static string MakeShortName(string name, string key)
		{
			// An empty key, or one equal to the name, leaves the name bare: plan with r2 gives
			// plan (r2), plan with plan gives plan.
			return string.IsNullOrEmpty(key) || key == name ? name : string.Format("{0} ({1})", name, key);
		}

		// a group of misc files of one type kept in the project's parameters
		[Serializable, System.Runtime.Serialization.DataContract]
		public class MiscFilesGroup
		{
			[System.Runtime.Serialization.DataMember] public string type;
			[System.Runtime.Serialization.DataMember] public List<string> items;

			public MiscFilesGroup() { }
			public MiscFilesGroup(string type) { this.type = type; }
		}
	}
}
