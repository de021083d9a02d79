/*
 * Document wraps a document row and keeps its place in the tree as a path list, which is joined
 * with slashes into the row's name when saved. Saving and removing write to db4 under its lock and
 * then raise the documents-list events with what changed. Sheet, Track and Cad add the body forms,
 * revisions and import location of their kind; a sheet's revisions are those holding a PATH
 * content for it. newDocument and insertDocument make a row and its first PATH content in the
 * current revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace vib
{
	// Documents of a v4 project (db.Document rows): sheets, tracks and CAD files; path is the document's place in
	// the documents tree (folders, then its name).
	public abstract partial class Project
	{
		public interface IDocument
		{
			string UUID { get; }
			List<string> path { get; }
			DateTime created { get; }
			// the document's main content (a sheet's drawing, a track's files, a CAD file's scene)
			IContent Body { get; }
			// true once removed
			bool Remove();
		}

		// a document; as a row it is the db.Document it was made from
		public class Document : db.Document, IDocument
		{
			public Project project;
			public string UUID { get { return uuid; } }
			/// <summary>
			/// Ignored by SQLite, so only name is stored; SaveChanges rebuilds name from path.
			/// </summary>
			[SQLite.Ignore] public List<string> path { get; set; }
			[SQLite.Ignore] public DateTime created { get; set; }
			[SQLite.Ignore] public IContent Body { get; set; }

			public Document() { path = new List<string>(); }

			// the name changed since the document was read or saved
			public bool IsChanged() { return string.Join("/", path.ToArray()) != (name ?? ""); }

			public string GetDescription() { return description; }

			// the description's "key: value" lines (a line without a colon is a key with no value)
			public Dictionary<string, string> GetDescriptions()
			{
				// A null description gives an empty dictionary. Blank lines are skipped, the text
				// before the first colon is the key and the rest is the value, both trimmed, and a
				// repeated key keeps its last value: "Floor: 2", "Floor: 3", "Draft" give Floor=3
				// and Draft with an empty value.
				var descriptions = new Dictionary<string, string>();
				foreach (var line in (description ?? "").Split('\n'))
				{
					if (line.Trim().Length == 0)
						continue;
					int colon = line.IndexOf(':');
					descriptions[(colon < 0 ? line : line.Substring(0, colon)).Trim()] = colon < 0 ? "" : line.Substring(colon + 1).Trim();
				}
				return descriptions;
			}

			public void SetDescription(string text) { description = text; }

			// writes the document's row (its place in the tree as its name)
			public void SaveChanges()
			{
				name = string.Join("/", path.ToArray());
				// A fresh db.Document with only the row fields is written, so the ignored members
				// never reach the database; InsertOrReplace overwrites the row with this id.
				lock (project.db4)
					project.db4.InsertOrReplace(new db.Document { id = id, uuid = uuid, external_uuid = external_uuid, type = type, name = name,
						description = description, created_project_revision_id = created_project_revision_id, removed_project_revision_id = removed_project_revision_id });
				// Listeners are told NAME only, even when the description changed too.
				raise(OnDocumentListChanged, new List<DocumentChange> { new DocumentChange { doc = this, fields = DocumentChange.Fields.NAME } });
			}

			// the document is removed from the current revision on
			public bool Remove()
			{
				// Without a current revision the removal revision is -1; the row is updated in
				// place, the removed event raised, and true always returned.
				removed_project_revision_id = project.currentProjectRev == null ? -1 : project.currentProjectRev.id;
				lock (project.db4)
					project.db4.Execute("UPDATE document SET removed_project_revision_id = ? WHERE id = ?", removed_project_revision_id, id);
				raise(OnDocumentListRemoved, new List<IDocument> { this });
				return true;
			}

			/// <summary>
			/// The last path element is the name, so A, B, plan gives plan; an empty or null path
			/// gives null.
			/// </summary>
			public string Name { get { return path == null || path.Count == 0 ? null : path[path.Count - 1]; } }

			public override string ToString() { return path == null ? UUID : string.Join("/", path.ToArray()); }
		}

		// a 2D sheet; its body (the drawing) comes in one of several forms
		public class Sheet : Document
		{
			public enum BodyTypeEnum { LEGACY, Tiles, Tiled, SVG, Pages, COLLADA, BULL_SHEET, VDF_ESX_6_5 }

			public BodyTypeEnum BodyType;
			public int PageNumber;
			// quarter turns
			public int Rotation;
			// the sheet's description (ports, camera reference) when it has one
			public vim.SSheet sheet;
			// the placement of the sheet's CAD document in the model
			public vim.Transform_d transform = new vim.Transform_d();
			// the tags the user gave the sheet
			public List<string> tags = new List<string>();
			public float ViewScale = 1f;
			public bool Is3d;

			// the project revisions in which the sheet's drawing changed, oldest first
			public List<db.ProjectRev> Revisions()
			{
				lock (project.db4)
				{
					// Revision ids of this sheet's PATH contents go into a set so a revision
					// counts once; all revisions are then read and filtered in memory, ordered by
					// number.
					var ids = new HashSet<int>(project.db4.Table<db.DocumentContent>().Where(c => c.document_id == id && c.type == db.DocumentContentType.PATH)
						.ToList().Select(c => c.project_revision_id));
					return project.db4.Table<db.ProjectRev>().ToList().Where(r => ids.Contains(r.id)).OrderBy(r => r.number).ToList();
				}
			}

			// the sheet as it was in that revision
			public IDocument SelectRevision(db.ProjectRev rev)
			{
				return project.loadSheet(this, rev);
			}

			// makes the drawing of that revision the current one (the caller saves the sheet)
			public void RestoreRevision(db.ProjectRev rev)
			{
				// That revision's PATH content gives the sub type and location, and the row its
				// content_id points at gives page and rotation; with no PATH content nothing
				// changes.
				var old = project.queryDocumentContent(id, db.DocumentContentType.PATH, rev);
				db.DocumentContent pages;
				lock (project.db4)
					pages = old == null ? null : project.db4.Find<db.DocumentContent>(old.content_id);
				if (old != null)
					project.setSheetContent(this, old.sub_type, old.location, pages.page, pages.rotation);
			}

			// the sheet's drawing becomes that page of a PDF (its file and its thumbnail copied into the project folder)
			public void UpdatePDF(string thumbPath, string filePath, int pageIndex, string ocr, int rotation)
			{
				// copySheetFiles, given the sheet's uuid, thumbnail and file, yields the location
				// saved with sub type PAGES; the body fields are set only afterwards.
				project.setSheetContent(this, db.DocumentContentSubType.PAGES, project.copySheetFiles(uuid, thumbPath, filePath), pageIndex, rotation);
				BodyType = BodyTypeEnum.Pages;
				PageNumber = pageIndex;
				Rotation = rotation;
			}
		}

		// a recorded camera track (video tour): its info and its sound
		public class Track : Document
		{
			// what the track's info tells: its duration and its first frame (JSON)
			public class TrackInfo
			{
				public int DurationMS;
				public string FirstFrame;
			}

			public TrackInfo body = new TrackInfo();
		}

		// a CAD file of the project: its scene (body), its properties, the user's properties
		public class Cad : Document
		{
			public CadContent body;
			public CadContent property;
			public CadContent user_property;
			// the links of the CAD file's scene (its scene tree)
			public vim.LinkLocation link;
			public db.Responce link_responce;
			// where the CAD file is imported from on this computer, and the schedule of its import (null: none)
			public vim.ImportLocalLocation import_local;

			// keeps where the CAD file is imported from (save: in the project's database, a LOCATION content)
			public bool ImportLocalUpdate(vim.ImportLocalLocation location, bool save)
			{
				// import_local changes even when saving then fails; with save false nothing is
				// written and true is returned.
				import_local = location;
				if (!save)
					return true;
				if (project == null || project.storage == null)
					return false;
				var bytes = vim.ImportLocalLocation.SerializeToBytes(location);
				// A new LOCATION row is tagged with the current revision id, or 0 without one; an
				// existing LOCATION row of the document, from any revision, is overwritten in
				// place.
				int rev = project.currentProjectRev == null ? 0 : project.currentProjectRev.id;
				lock (project.db4)
				{
					var row = project.db4.Table<db.DocumentContent>().Where(r => r.document_id == id && r.type == db.DocumentContentType.LOCATION).FirstOrDefault();
					if (row == null)
						project.db4.Insert(new db.DocumentContent { uuid = Guid.NewGuid().ToString("N"), document_id = id, project_revision_id = rev, type = db.DocumentContentType.LOCATION, location = bytes });
					else
					{
						row.location = bytes;
						project.db4.Update(row);
					}
				}
				return true;
			}

			// the CAD file at that path is the one this document is imported from
			public bool IsLocalImported(string path)
			{
				// Both paths are made absolute and compared ignoring case, so relative and
				// differently cased forms of one file match; an empty stored or given path gives
				// false.
				return import_local != null && !string.IsNullOrEmpty(import_local.cad_file_path) && !string.IsNullOrEmpty(path)
					&& string.Equals(System.IO.Path.GetFullPath(import_local.cad_file_path), System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
			}
		}

		// what changed in a document, for the documents-list events
		public class DocumentChange
		{
			/// <summary>
			/// Flags, so one change reports several fields: NAME combined with CONTENT is 3.
			/// </summary>
			[Flags]
			public enum Fields { None = 0, NAME = 1, CONTENT = 2, Body = 4 }

			public IDocument doc;
			public Fields fields;

			public string UUID { get { return doc == null ? null : doc.UUID; } }
		}

		// a new document of that type and title, at the current revision (stored by insertDocument)
		db.Document newDocument(db.DocumentType type, string title)
		{
			// The row has no id yet; its created revision is the current revision's id, or 0
			// without one.
			return new db.Document { uuid = Guid.NewGuid().ToString("N"), type = type, name = title,
				created_project_revision_id = currentProjectRev == null ? 0 : currentProjectRev.id };
		}

		// stores a new document and its content: the files it keeps (PATH of that sub type)
		void insertDocument(db.Document row, db.DocumentContentSubType subType, List<vim.ItemLocation> files)
		{
			lock (db4)
			{
				// The document goes in first because the PATH content takes its document_id and
				// revision from row after that insert; both run under one db4 lock.
				db4.Insert(row);
				db4.Insert(new db.DocumentContent { uuid = Guid.NewGuid().ToString("N"), document_id = row.id, project_revision_id = row.created_project_revision_id,
					type = db.DocumentContentType.PATH, sub_type = subType, location = vim.ItemsLocation.SerializeToBytes(new vim.ItemsLocation { items = files }) });
			}
		}
	}
}
