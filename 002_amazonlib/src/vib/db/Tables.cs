/*
 * Classes mapped to SQLite tables by sqlite-net attributes: Table names the table, PrimaryKey with
 * AutoIncrement lets inserts assign ids, Indexed adds indexes and Ignore keeps computed members
 * out of the columns. Import, ProjectLink and ConnectedViewer are the tables WorkingFolderDB
 * creates. The other rows link to each other by integer ids, such as a content's revision or a
 * document part's document. The second namespace block has no Table attributes, so its tables take
 * the class names.
 */
using System;
using SQLite;

// The tables of a project's database (project.db in its folder), read and written with sqlite-net.
// A revision (ProjectRev) owns the rows its commit created; contents and document contents keep the
// location of their files as a serialised ItemLocation (location).
namespace vib.db
{
	[Table("project_rev")]
	public class ProjectRev
	{
		[PrimaryKey, AutoIncrement] public int id { get; set; }
		[Indexed] public string uuid { get; set; }
		public int number { get; set; }
		public ProjectBranchType branch_type { get; set; }
		public string branch_folder { get; set; }
		public int parent_id { get; set; }
		public string author { get; set; }
		public DateTime created { get; set; }
		public string notes { get; set; }
		public string description { get; set; }
		public string project_version { get; set; }
		public string home_viewpoint_uuid { get; set; }
		public long size { get; set; }
		// how the viewer of this revision is launched (the GUI keeps it)
		public string viewer_launch_cmd { get; set; }

		// what names the revision: its number for a main revision, else its kind and id
		[Ignore] public string Name
		{
			get
			{
				// Example: a main revision numbered 12 gives "12", and a SESSION revision with id
				// 5 gives "SESSION_5"; the invariant culture keeps the digits the same on every
				// machine.
				bool main = branch_type == ProjectBranchType.main || branch_type == ProjectBranchType.MAIN || branch_type == ProjectBranchType.Main || branch_type == ProjectBranchType.Trunk;
				return main ? number.ToString(System.Globalization.CultureInfo.InvariantCulture) : branch_type + "_" + id;
			}
		}

		/// <summary>
		/// A view over its revision: setting viewerLaunchCmd changes that revision's
		/// viewer_launch_cmd and nothing else.
		/// </summary>
		public sealed class ViewerData
		{
			readonly ProjectRev rev;
			internal ViewerData(ProjectRev rev) { this.rev = rev; }
			public string viewerLaunchCmd { get { return rev.viewer_launch_cmd; } set { rev.viewer_launch_cmd = value; } }
		}

		/// <summary>
		/// Every read makes a new wrapper around this same revision.
		/// </summary>
		[Ignore] public ViewerData viewerData { get { return new ViewerData(this); } }
	}

	// one row per property type (id); the value is kept as text and read as string, int or bool
	[Table("project_prop")]
	public class ProjectProp
	{
		/// <summary>
		/// The property type is the key itself and is not auto-assigned, so each type has at most
		/// one row and the caller sets id before inserting.
		/// </summary>
		[PrimaryKey] public ProjectPropType id { get; set; }
		public string value { get; set; }

		[Ignore] public string asString { get { return value; } set { this.value = value; } }

		[Ignore] public int asInt
		{
			// A missing or non-numeric value, such as null or "abc", reads as -1, the same as a
			// stored "-1".
			get { int v; return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : -1; }
			set { this.value = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
		}

		[Ignore] public bool asBool
		{
			// Only "1" or "true" in any letter case read as true; null, "0" and "yes" all read as
			// false.
			get { return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase); }
			set { this.value = value ? "1" : "0"; }
		}
	}

	[Table("content")]
	public class Content
	{
		[PrimaryKey, AutoIncrement] public int id { get; set; }
		[Indexed] public string uuid { get; set; }
		[Indexed] public int project_revision_id { get; set; }
		public ContentType content_type { get; set; }
		public byte[] location { get; set; }
	}

	[Table("document")]
	public class Document
	{
		[PrimaryKey, AutoIncrement] public int id { get; set; }
		[Indexed] public string uuid { get; set; }
		public string external_uuid { get; set; }
		public DocumentType type { get; set; }
		public string name { get; set; }
		public string description { get; set; }
		public int created_project_revision_id { get; set; }
		public int removed_project_revision_id { get; set; }
	}

	[Table("documentcontent")]
	public class DocumentContent
	{
		[PrimaryKey, AutoIncrement] public int id { get; set; }
		[Indexed] public string uuid { get; set; }
		[Indexed] public int document_id { get; set; }
		[Indexed] public int project_revision_id { get; set; }
		public DocumentContentType type { get; set; }
		public DocumentContentSubType sub_type { get; set; }
		public byte[] location { get; set; }
		public int link_responce { get; set; }
		// a PDF sheet's page and its quarter turns (sub_type PAGES)
		public int page { get; set; }
		public int rotation { get; set; }
	}

	[Table("documentpart")]
	public class DocumentPart
	{
		[PrimaryKey, AutoIncrement] public int id { get; set; }
		[Indexed] public string uuid { get; set; }
		public string external_uuid { get; set; }
		[Indexed] public int document_id { get; set; }
		public DocumentPartType type { get; set; }
		public string name { get; set; }
		public int created_project_revision_id { get; set; }
		public int removed_project_revision_id { get; set; }
	}

	[Table("documentpartcontent")]
	public class DocumentPartContent
	{
		[PrimaryKey, AutoIncrement] public int id { get; set; }
		[Indexed] public string uuid { get; set; }
		[Indexed] public int document_part_id { get; set; }
		[Indexed] public int project_revision_id { get; set; }
		public DocumentContentType type { get; set; }
		public DocumentContentSubType sub_type { get; set; }
		public byte[] location { get; set; }
	}

	[Table("view_row")]
	public class ViewRow
	{
		[PrimaryKey, AutoIncrement] public int id { get; set; }
		[Indexed] public int project_rev_id { get; set; }
		public int view_id { get; set; }
	}

	// a record of the scheduled CAD import (WorkingFolderDB): a task started, its report (result and the times
	// of its steps, in ticks), the last login, an error
	[Table("import")]
	public class Import
	{
		[PrimaryKey, AutoIncrement] public int id { get; set; }
		/// <summary>
		/// Indexed so records can be picked by kind (task, login, error, report).
		/// </summary>
		[Indexed] public ImportRecordType type { get; set; }
		public DateTime date { get; set; }
		public string bucketName { get; set; }
		public string folderName { get; set; }
		public string cad_uuid { get; set; }
		public string cad_file_path { get; set; }
		public string project_title { get; set; }
		public int result { get; set; }
		public string result_info { get; set; }
		public string user_info { get; set; }
		public long update_time { get; set; }
		public long export_time { get; set; }
		public long convert_time { get; set; }
		public long commit_time { get; set; }
	}

	// the project a CAD file (by its id and path) is linked to
	[Table("project_link")]
	public class ProjectLink
	{
		[PrimaryKey, AutoIncrement] public int id { get; set; }
		public string bucketName { get; set; }
		public string folderName { get; set; }
		[Indexed] public string cad_id { get; set; }
		public string cad_file_path { get; set; }

		// empty values as null, the path in one form
		public void Normalise()
		{
			if (string.IsNullOrEmpty(bucketName)) bucketName = null;
			if (string.IsNullOrEmpty(folderName)) folderName = null;
			if (string.IsNullOrEmpty(cad_id)) cad_id = null;
			// GetFullPath resolves a relative path against the process's current directory; for
			// example, "a.dwg" read in C:\w becomes C:\w\a.dwg. Letter case is left alone, so
			// paths that differ only in case stay different keys.
			cad_file_path = string.IsNullOrEmpty(cad_file_path) ? null : System.IO.Path.GetFullPath(cad_file_path);
		}
	}

	// a viewer that was connected to a project (by folder and revision name)
	[Table("connected_viewer")]
	public class ConnectedViewer
	{
		[PrimaryKey, AutoIncrement] public int id { get; set; }
		public string folderName { get; set; }
		public string revisionName { get; set; }
		public DateTime date { get; set; }
	}
}

// The viewer's object properties database (props.db of a converted project): strings by hash, each object's
// property keys and values, the objects' property hierarchy and their place in the scene.
namespace vib.db
{
	public class StringsDictionary
	{
		/// <summary>
		/// The hash key of the string; one row per hash.
		/// </summary>
		[PrimaryKey] public uint Id { get; set; }
		public string Value { get; set; }
	}

	public class PropertyKeysValues
	{
		public long Id { get; set; }
		public uint GroupKeyId { get; set; }
		public uint KeyId { get; set; }
		public uint ValueId { get; set; }
	}

	public class ObjectPropertiesHierarchy
	{
		public long Id { get; set; }
		public long ParentProperties { get; set; }
	}

	public class ObjectsInSceneHierarchy
	{
		public long EvvirelId { get; set; }
		public long PropsId { get; set; }
		public int SceneIndex { get; set; }
	}
}
