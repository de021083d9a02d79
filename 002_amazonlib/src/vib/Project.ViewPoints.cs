/*
 * View points are stored as document parts of the ViewPoint kind, each with PATH and LOCATION
 * content rows kept per revision. Loading walks the revision chain and takes the first row of each
 * type it finds there, while saving always writes rows at the current revision, so older revisions
 * keep their own values. A part is listed when its creating revision is 0 or on the chain and its
 * removing revision is not. Loading and saving both record the bytes last seen (savedPath,
 * savedLocation) for IsChanged, and writes hold the lock on db4 before the document-list events
 * are raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;

namespace vib
{
	// The view points of a v4 project: document parts of the ViewPoint kind, each with its path (PATH content: its
	// name) and what it shows (LOCATION content: the SViewPoint), kept per revision like the documents.
	public abstract partial class Project
	{
		public partial class ViewPoint : IDocument
		{
			/// <summary>
			/// When null, SaveChanges and Remove return false.
			/// </summary>
			public Project project;
			// the placement of the model the view point was taken in (null: the scene's own)
			public vim.Transform_d transform;
			public DateTime created { get; set; }
			public IContent Body { get { return null; } }

			// what was last read or saved, to tell a change
			internal byte[] savedLocation;
			internal string savedPath;

			/// <summary>
			/// The path is compared joined with "/", so ["a","b"] and ["a/b"] both give "a/b" and
			/// count as equal. The location is compared as re-serialized bytes, and a view point
			/// without an sViewPoint never counts as changed by location.
			/// </summary>
			public bool IsChanged()
			{
				return savedPath != string.Join("/", path.ToArray())
					|| sViewPoint != null && (savedLocation == null || !savedLocation.SequenceEqual(vim.SViewPoint.SerializeToBytes(sViewPoint)));
			}

			// writes the name and what the view point shows at the current revision; false when it cannot be written
			public bool SaveChanges()
			{
				if (project == null || project.storage == null || project.currentProjectRev == null)
					return false;
				// The SViewPoint's name wins over the path: a name "Front" turns a path
				// ["Views","Top"] into ["Front"], and this path is what is stored.
				if (sViewPoint != null && sViewPoint.name != null)
					path = new List<string> { sViewPoint.name };
				lock (project.db4)
				{
					var part = project.db4.Table<db.DocumentPart>().Where(p => p.uuid == UUID).FirstOrDefault();
					if (part == null)
						return false;
					// An empty path stores a null name.
					part.name = path.Count == 0 ? null : path[path.Count - 1];
					project.db4.Update(part);
					// Contents go to rows of the current revision, inserted when that revision has
					// none yet.
					project.saveViewPointContents(part, this);
				}
				raise(OnDocumentListChanged, new List<DocumentChange> { new DocumentChange { doc = this, fields = DocumentChange.Fields.NAME | DocumentChange.Fields.CONTENT } });
				return true;
			}

			// removed from the current revision on
			public bool Remove()
			{
				if (project == null || project.storage == null || project.currentProjectRev == null)
					return false;
				lock (project.db4)
				{
					var part = project.db4.Table<db.DocumentPart>().Where(p => p.uuid == UUID).FirstOrDefault();
					if (part == null)
						return false;
					// The row is kept and only marked, so revisions whose chain lacks this id
					// still list the view point.
					part.removed_project_revision_id = project.currentProjectRev.id;
					project.db4.Update(part);
				}
				raise(OnDocumentListRemoved, new List<IDocument> { this });
				return true;
			}
		}

		// the uuid of the current revision's home view point (null: none)
		public string Prj4_HomeViewPointUUID
		{
			get { return currentProjectRev == null ? null : currentProjectRev.home_viewpoint_uuid; }
		}

		/// <summary>
		/// The first revision of the chain with a row of that type wins, so a revision that never
		/// rewrote the content inherits an earlier one.
		/// </summary>
		db.DocumentPartContent viewPointContent(int partId, db.DocumentContentType type, List<int> chain)
		{
			foreach (var id in chain)
			{
				var c = db4.Table<db.DocumentPartContent>().Where(r => r.document_part_id == partId && r.type == type && r.project_revision_id == id).FirstOrDefault();
				if (c != null)
					return c;
			}
			return null;
		}

		ViewPoint loadViewPoint(db.DocumentPart part, db.ProjectRev rev)
		{
			var chain = revisionChain(revOrCurrent(rev));
			var vp = new ViewPoint { project = this, UUID = part.uuid, title = part.name };
			var path = viewPointContent(part.id, db.DocumentContentType.PATH, chain);
			if (path != null && path.location != null)
				vp.path = vim.PathLocation.Deserialize(path.location).items;
			else if (part.name != null)
				vp.path = new List<string> { part.name };
			var location = viewPointContent(part.id, db.DocumentContentType.LOCATION, chain);
			if (location != null && location.location != null)
			{
				vp.sViewPoint = vim.SViewPoint.Deserialize(location.location);
				// savedLocation keeps the stored bytes, which IsChanged compares with a fresh
				// serialization.
				vp.savedLocation = location.location;
			}
			vp.savedPath = string.Join("/", vp.path.ToArray());
			return vp;
		}

		// writes the view point's path and location as the contents of its part at the current revision
		void saveViewPointContents(db.DocumentPart part, ViewPoint vp)
		{
			var pathBytes = vim.PathLocation.SerializeToBytes(new vim.PathLocation { items = new List<string>(vp.path) });
			var locationBytes = vp.sViewPoint == null ? null : vim.SViewPoint.SerializeToBytes(vp.sViewPoint);
			foreach (var kv in new[] { new KeyValuePair<db.DocumentContentType, byte[]>(db.DocumentContentType.PATH, pathBytes),
				new KeyValuePair<db.DocumentContentType, byte[]>(db.DocumentContentType.LOCATION, locationBytes) })
			{
				// A null location is skipped, so a view point without an sViewPoint leaves any
				// earlier LOCATION row in place.
				if (kv.Value == null)
					continue;
				var type = kv.Key;
				var row = db4.Table<db.DocumentPartContent>().Where(r => r.document_part_id == part.id && r.type == type && r.project_revision_id == currentProjectRev.id).FirstOrDefault();
				if (row == null)
					db4.Insert(new db.DocumentPartContent { uuid = Guid.NewGuid().ToString("N"), document_part_id = part.id,
						project_revision_id = currentProjectRev.id, type = type, location = kv.Value });
				else
				{
					row.location = kv.Value;
					db4.Update(row);
				}
			}
			vp.savedLocation = locationBytes;
			vp.savedPath = string.Join("/", vp.path.ToArray());
		}

		// the view points of the current revision, told to the documents' listeners as added
		public List<ViewPoint> Prj4_GetViewPoints()
		{
			var list = new List<ViewPoint>();
			if (storage == null)
				return list;
			var chain = revisionChain(currentProjectRev);
			lock (db4)
				list = db4.Table<db.DocumentPart>().Where(p => p.type == db.DocumentPartType.ViewPoint).ToList()
					.Where(p => (p.created_project_revision_id == 0 || chain.Contains(p.created_project_revision_id))
						&& (p.removed_project_revision_id == 0 || !chain.Contains(p.removed_project_revision_id)))
					.Select(p => loadViewPoint(p, null)).ToList();
			// Every call reports all listed view points as added, including ones reported before.
			raise(OnDocumentListAdded, list.Cast<IDocument>().ToList());
			return list;
		}

		// a view point the user made, saved at the current revision under its path; null when it cannot be saved
		public ViewPoint Prj4_AddUserViewPoint(List<string> path, vim.SViewPoint data)
		{
			if (storage == null || currentProjectRev == null || data == null)
				return null;
			// A missing guid is filled in on the caller's object, so data.guid and the part's uuid
			// match afterwards.
			if (string.IsNullOrEmpty(data.guid))
				data.guid = Guid.NewGuid().ToString("N");
			// The path is copied, so later changes to the caller's list do not reach the view
			// point.
			var vp = new ViewPoint { project = this, UUID = data.guid, path = new List<string>(path), sViewPoint = data, created = DateTime.Now };
			vp.title = vp.path.Count == 0 ? null : vp.path[vp.path.Count - 1];
			lock (db4)
			{
				var part = new db.DocumentPart { uuid = vp.UUID, external_uuid = data.guid, type = db.DocumentPartType.ViewPoint, name = vp.title,
					created_project_revision_id = currentProjectRev.id };
				db4.Insert(part);
				saveViewPointContents(part, vp);
			}
			raise(OnDocumentListAdded, new List<IDocument> { vp });
			return vp;
		}
	}
}
