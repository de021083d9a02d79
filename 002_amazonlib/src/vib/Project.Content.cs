/*
 * Content wraps a content row and lazily parses its location bytes into a list of file locations,
 * one slot per file index. Index lookups become local paths under the project folder, cloud keys
 * under the project id, existence checks and read streams. Subtype lookups first map the subtype
 * to an index through the subtypes array that derived classes set. UpdateLocation keeps the parsed
 * list, the bytes and the row in the table named by table in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;

namespace vib
{
	// Contents of a v4 project: a content is a set of files (one location per path: vim.ItemLocation, kept
	// serialised as vim.ItemsLocation in the row's location); locally its files lie in the project folder
	// (under the branch folder, when given), in the cloud under the project's id.
	public abstract partial class Project
	{
		public interface IContent
		{
			Project project { get; }
			int Pathes();
			vim.ItemLocation GetLocation(int index);
			bool UpdateLocation(int index, vim.ItemLocation location);
			bool IsEmpty(int index);
			string LocalPathByIndex(int index);
			string FullLocalPathByIndex(int index, string branchFolder = null);
			string CloudPathByIndex(int index);
			bool IsLocalExistByIndex(int index = 0, string branchFolder = null);
			int GetIndexBySubtype(ContentSubtype subtype);
			string LocalPath(ContentSubtype subtype = ContentSubtype._);
			string FullLocalPath(ContentSubtype subtype = ContentSubtype._);
			bool IsLocalExist(ContentSubtype subtype = ContentSubtype._);
			Stream GetStream(ContentSubtype subtype = ContentSubtype._);
			bool IsLocalEquals(byte[] location);
			byte[] location { get; }
		}

		// a content; as a row it is the db.Content it was made from
		public class Content : db.Content, IContent
		{
			public Project project { get; private set; }
			public db.Responce responce;
			// the subtypes of the paths, in path order (an empty list: every path is of subtype _)
			protected ContentSubtype[] subtypes = new ContentSubtype[0];
			/// <summary>
			/// Filled on first use by locations and afterwards changed only by UpdateLocation, so
			/// setting location by other means leaves it as it was.
			/// </summary>
			vim.ItemsLocation parsed;

			public Content() { }

			public Content(Project project, int id, db.ContentType type, byte[] location, db.Responce responce = null)
			{
				this.project = project;
				this.id = id;
				content_type = type;
				this.responce = responce;
				this.location = location;
			}

			vim.ItemsLocation locations
			{
				get
				{
					if (parsed == null)
						parsed = ParseLocations(location);
					return parsed;
				}
			}

			/// <summary>
			/// Null or empty bytes, or a null result from Deserialize, give an empty list rather
			/// than null, so every index method can count on items being there.
			/// </summary>
			public static vim.ItemsLocation ParseLocations(byte[] location)
			{
				var l = location == null || location.Length == 0 ? null : vim.ItemsLocation.Deserialize(location);
				if (l == null)
					l = new vim.ItemsLocation();
				if (l.items == null)
					l.items = new List<vim.ItemLocation>();
				return l;
			}

			public int Pathes() { return locations.items.Count; }

			/// <summary>
			/// Out-of-range indexes, including -1 from GetIndexBySubtype, give null instead of
			/// throwing.
			/// </summary>
			public vim.ItemLocation GetLocation(int index)
			{
				return index >= 0 && index < locations.items.Count ? locations.items[index] : null;
			}

			// the table of its row, which a new location is written to (a content made with no row: none)
			internal string table = "content";

			/// <summary>
			/// Indexes past the end are reached by padding with blank locations: with one file and
			/// index 3, slots 1 and 2 become empty and slot 3 takes the new one. The list is
			/// serialised back into location and, when there is a project and a non-zero id,
			/// written to the row under the db4 lock; a negative index changes nothing.
			/// </summary>
			public bool UpdateLocation(int index, vim.ItemLocation location)
			{
				if (index < 0)
					return false;
				while (locations.items.Count <= index)
					locations.items.Add(new vim.ItemLocation());
				locations.items[index] = location;
				this.location = vim.ItemsLocation.SerializeToBytes(locations);
				if (project != null && id != 0)
					lock (project.db4)
						project.db4.Execute("UPDATE " + table + " SET location = ? WHERE id = ?", this.location, id);
				return true;
			}

			/// <summary>
			/// A slot counts as empty both when it is missing and when it has no file_name, like
			/// the padding UpdateLocation adds.
			/// </summary>
			public bool IsEmpty(int index)
			{
				var l = GetLocation(index);
				return l == null || string.IsNullOrEmpty(l.file_name);
			}

			public string LocalPathByIndex(int index)
			{
				var l = GetLocation(index);
				return l == null ? null : l.file_name;
			}

			/// <summary>
			/// Stored names may use backslashes and are turned to forward slashes; a null
			/// branchFolder adds an empty segment, so FolderPath with a\x.jpg resolves to a/x.jpg
			/// directly in the project folder.
			/// </summary>
			public string FullLocalPathByIndex(int index, string branchFolder = null)
			{
				var rel = LocalPathByIndex(index);
				if (rel == null)
					return null;
				return Path.Combine(Path.Combine(project.FolderPath, branchFolder ?? ""), rel.Replace('\\', '/'));
			}

			/// <summary>
			/// Cloud keys never include a branch folder: with project Id abc and name a\x.jpg the
			/// key is abc/a/x.jpg.
			/// </summary>
			public string CloudPathByIndex(int index)
			{
				var rel = LocalPathByIndex(index);
				return rel == null ? null : project.Id + "/" + rel.Replace('\\', '/');
			}

			public bool IsLocalExistByIndex(int index = 0, string branchFolder = null)
			{
				var p = FullLocalPathByIndex(index, branchFolder);
				return p != null && File.Exists(p);
			}

			/// <summary>
			/// A listed subtype's position is its file index, so for SheetTilesContent imgThumb is
			/// 1; an unlisted one falls back to 0 only for _ and VDF, else -1, which the path
			/// methods turn into null.
			/// </summary>
			public int GetIndexBySubtype(ContentSubtype subtype)
			{
				int i = Array.IndexOf(subtypes, subtype);
				return i >= 0 ? i : (subtype == ContentSubtype._ || subtype == ContentSubtype.VDF ? 0 : -1);	// VDF: a sheet's drawing, its first file (the revision preview asks so)
			}

			public string LocalPath(ContentSubtype subtype = ContentSubtype._) { return LocalPathByIndex(GetIndexBySubtype(subtype)); }

			/// <summary>
			/// These subtype forms pass no branch folder, so they always resolve in the project
			/// folder itself.
			/// </summary>
			public string FullLocalPath(ContentSubtype subtype = ContentSubtype._) { return FullLocalPathByIndex(GetIndexBySubtype(subtype)); }

			public bool IsLocalExist(ContentSubtype subtype = ContentSubtype._) { return IsLocalExistByIndex(GetIndexBySubtype(subtype)); }

			/// <summary>
			/// The caller gets an open file stream to dispose; null means no slot or no file on
			/// disk.
			/// </summary>
			public Stream GetStream(ContentSubtype subtype = ContentSubtype._)
			{
				var p = FullLocalPath(subtype);
				return p != null && File.Exists(p) ? File.OpenRead(p) : null;
			}

			// the same files (names and hashes) as the other location
			public bool IsLocalEquals(byte[] location)
			{
				// Slots are compared in order: two null slots match, one null slot does not, else
				// both file_name and hash must be equal.
				var other = ParseLocations(location);
				if (other.items.Count != locations.items.Count)
					return false;
				for (int i = 0; i < other.items.Count; i++)
				{
					var a = locations.items[i];
					var b = other.items[i];
					if (a == null || b == null ? a != b : a.file_name != b.file_name || a.hash != b.hash)
						return false;
				}
				return true;
			}

			// the content's type when it belongs to the branch (has a row of its revision), else Undefined
			public virtual db.ContentType GetItemType(db.ProjectRev branch, SQLiteConnection dbc, List<int> viewRows)
			{
				// Only a row with this id tagged with exactly the branch's revision id counts;
				// rows of other revisions give Undefined.
				int myId = id;
				return dbc.Table<db.Content>().Where(r => r.id == myId && r.project_revision_id == branch.id).Count() > 0
					? content_type : db.ContentType.Undefined;
			}
		}

		// a content of a document (a CAD file's body, its properties, a sheet's tiles, a track's files)
		public class CadContent : Content
		{
			public int document_id;
			public db.DocumentContentType type;
			public db.DocumentContentSubType sub_type;

			/// <summary>
			/// The base type stays Undefined; table is switched so that UpdateLocation writes
			/// documentcontent rows.
			/// </summary>
			public CadContent(Project project, int id, db.DocumentContentType type, db.DocumentContentSubType subType, byte[] location, db.Responce responce = null)
				: base(project, id, db.ContentType.Undefined, location, responce)
			{
				table = "documentcontent";
				this.type = type;
				sub_type = subType;
			}

			public override db.ContentType GetItemType(db.ProjectRev branch, SQLiteConnection dbc, List<int> viewRows)
			{
				int myId = id;
				return dbc.Table<db.DocumentContent>().Where(r => r.id == myId && r.project_revision_id == branch.id).Count() > 0
					? db.ContentType.SOURCE : db.ContentType.Undefined;
			}
		}

		// a sheet's tiles: the tiles image and its description
		public class SheetTilesContent : CadContent
		{
			public SheetTilesContent(Project project, int id, db.DocumentContentType type, db.DocumentContentSubType subType, byte[] location, db.Responce responce = null)
				: base(project, id, type, subType, location, responce)
			{
				// Array order is file order: slot 0 holds imgStilStream and slot 1 imgThumb.
				subtypes = new[] { ContentSubtype.imgStilStream, ContentSubtype.imgThumb };
			}
		}

		// a PDF sheet's files: the PDF (its drawing, drawn by the vector document processor) and its thumbnail
		public class SheetPagesContent : CadContent
		{
			public SheetPagesContent(Project project, int id, db.DocumentContentType type, db.DocumentContentSubType subType, byte[] location, db.Responce responce = null)
				: base(project, id, type, subType, location, responce)
			{
				subtypes = new[] { ContentSubtype.RASTER, ContentSubtype.imgThumb };
			}
		}

		// a file to fetch for a content: where it goes locally, where it is in the cloud, its location
		public class RequestContentItem
		{
			public IContent item;
			public string localPath;
			public string cloudPath;
			public vim.ItemLocation location;
			public bool inserted;
		}
	}
}
