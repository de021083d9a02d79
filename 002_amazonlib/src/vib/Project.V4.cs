using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;

namespace vib
{
	// The v4 project: its revisions (db.ProjectRev; the current one is the branch the user works in), its
	// properties (db.ProjectProp, one row per type), its contents and documents by revision. A content's state
	// at a revision is its row of that revision or of the nearest revision before it (parent_id chain).
	public abstract partial class Project
	{
		public db.ProjectRev currentProjectRev;
		// repairing a broken local copy: the sync takes the cloud's state whatever the local one is
		public bool cureMode;

		[Flags]
		public enum ContentLocationFlags { none = 0, local = 1, cloud = 2 }	// cloud: the file is in the storage (RequestContent, eventsync test bit 2)

		public static class ContentLocation
		{
			public const int Flags_CloudExist = (int)ContentLocationFlags.cloud;
		}

		// the settings the project keeps for its sync
		public class ProjectSettings
		{
			public int no_sync_vimed;
		}

		SQLiteConnection db4
		{
			get
			{
				if (storage == null)
					throw new InvalidOperationException("not a v4 project: " + ProjectPath);
				return storage.dbc;
			}
		}

		// runs action in a transaction, kept when it succeeds
		public amazon.lib.ResultInfo try_transaction_commit(Func<SQLiteConnection, amazon.lib.ResultInfo> action)
		{
			return transaction(action, false);
		}

		// runs action in a transaction that is always rolled back (queries)
		public amazon.lib.ResultInfo try_transaction_rollback(Func<SQLiteConnection, amazon.lib.ResultInfo> action)
		{
			return transaction(action, true);
		}

		amazon.lib.ResultInfo transaction(Func<SQLiteConnection, amazon.lib.ResultInfo> action, bool rollback)
		{
			return WorkingFolderDB.transaction(db4, action, rollback);
		}

		#region properties
		public string Prj4_PropAsString(db.ProjectPropType type)
		{
			var p = storage == null ? null : storage.dbc.Find<db.ProjectProp>(type);
			return p == null ? null : p.asString;
		}

		public int Prj4_PropAsInt(db.ProjectPropType type)
		{
			var p = storage == null ? null : storage.dbc.Find<db.ProjectProp>(type);
			return p == null ? -1 : p.asInt;
		}

		public bool Prj4_PropAsBool(db.ProjectPropType type)
		{
			var p = storage == null ? null : storage.dbc.Find<db.ProjectProp>(type);
			return p != null && p.asBool;
		}

		public amazon.lib.ResultInfo Prj4_PropSet(db.ProjectPropType type, string value) { return propSet(new db.ProjectProp { id = type, asString = value }); }
		public amazon.lib.ResultInfo Prj4_PropSet(db.ProjectPropType type, int value) { return propSet(new db.ProjectProp { id = type, asInt = value }); }
		public amazon.lib.ResultInfo Prj4_PropSet(db.ProjectPropType type, bool value) { return propSet(new db.ProjectProp { id = type, asBool = value }); }

		amazon.lib.ResultInfo propSet(db.ProjectProp prop)
		{
			if (storage == null)
				return new amazon.lib.ResultInfo(amazon.lib.Result.InvalidOperation, "not a v4 project");
			lock (storage.dbc)
				storage.dbc.InsertOrReplace(prop);
			return amazon.lib.ResultInfo.Ok;
		}

		public ProjectSettings Prj4_ProjectSettings()
		{
			return new ProjectSettings { no_sync_vimed = Params.SyncVimed ? 0 : 1 };
		}

		// the settings this computer changes, written with the project's parameters (a local change, not to commit)
		public void Prj4_UpdateProjectSettings(vim.ProjectSettingsLocation settings)
		{
			Params.noSyncVimed = settings.no_sync_vimed > 0 ? "1" : null;
			writeRevisionParamsLocal(Params.localDate == DateTime.MinValue ? DateTime.Now : Params.localDate, false, true);
		}

		// the title, kept in the project's properties (needCommit: the cloud has to learn it with the next commit)
		public amazon.lib.ResultInfo Prj4_UpdateTitle(string title, bool needCommit = true)
		{
			Params.title = title;
			projectReference = null;
			var res = Prj4_PropSet(db.ProjectPropType.title, title);
			return res.IsSucceeded ? Prj4_PropSet(db.ProjectPropType.title_need_commit, needCommit) : res;
		}

		// the parameters of a v4 project from its properties (those of the project file first, when it has them)
		public ProjectParams Prj4_getRevisionParamsLocal(string bucketName = null)
		{
			if (getRevisionParamsLocal() == null)
				Params = new ProjectParams();
			if (storage != null)
			{
				Params.version = ProjectParams.ClassVersion;
				Params.bucketName = Prj4_PropAsString(db.ProjectPropType.Project_Bucket) ?? Prj4_PropAsString(db.ProjectPropType.s3_id) ?? Params.bucketName;
				Params.title = Prj4_PropAsString(db.ProjectPropType.title) ?? Params.title;
				var storagePath = Prj4_PropAsString(db.ProjectPropType.storage_path) ?? Prj4_PropAsString(db.ProjectPropType.local_storage_path);
				var storageType = Prj4_PropAsString(db.ProjectPropType.storage_type) ?? Prj4_PropAsString(db.ProjectPropType.cloud_api);
				if (storagePath != null || storageType != null)
					Params.cloudStorage = new ProjectParams.CloudStorage { api = storageType, localDir = storagePath };
				var id = Prj4_PropAsInt(db.ProjectPropType.branch_id);
				currentProjectRev = id > 0 ? storage.dbc.Find<db.ProjectRev>(id) : null;
				if (currentProjectRev == null)
					currentProjectRev = storage.dbc.Table<db.ProjectRev>().OrderByDescending(r => r.id).FirstOrDefault();
				var last = queryLastRevision();
				Params.revision = last == null ? Params.revision : last.number.ToString(System.Globalization.CultureInfo.InvariantCulture);
				if (currentProjectRev != null)
					Params.homeViewpointId = currentProjectRev.home_viewpoint_uuid;
			}
			if (!string.IsNullOrEmpty(bucketName))
				Params.bucketName = bucketName;
			projectReference = null;
			return Params;
		}

		public string Prj4_FolderPath() { return FolderPath; }

		// the path of a file of the project folder relative to the folder
		public string toRelPath(string fullPath)
		{
			if (fullPath == null)
				return null;
			var root = Path.GetFullPath(FolderPath).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
			var full = Path.GetFullPath(fullPath);
			return full.StartsWith(root, StringComparison.Ordinal) ? full.Substring(root.Length).Replace('\\', '/') : fullPath;
		}
		#endregion

		#region revisions
		// the ids of the revision and of those before it, nearest first
		List<int> revisionChain(db.ProjectRev rev)
		{
			var chain = new List<int>();
			var dbc = db4;
			while (rev != null && !chain.Contains(rev.id))
			{
				chain.Add(rev.id);
				rev = rev.parent_id > 0 ? dbc.Find<db.ProjectRev>(rev.parent_id) : null;
			}
			return chain;
		}

		static bool isMain(db.ProjectBranchType t)
		{
			return t == db.ProjectBranchType.main || t == db.ProjectBranchType.MAIN || t == db.ProjectBranchType.Main || t == db.ProjectBranchType.Trunk;
		}

		// the id of the last revision of that kind (main: any main kind), 0 when there is none
		public int Prj4_QueryLastRevision(db.ProjectBranchType type)
		{
			var revs = db4.Table<db.ProjectRev>().ToList().Where(r => isMain(type) ? isMain(r.branch_type) : r.branch_type == type);
			var last = revs.OrderByDescending(r => r.number).ThenByDescending(r => r.id).FirstOrDefault();
			return last == null ? 0 : last.id;
		}

		// the last main revision (id, uuid, number), null when nothing was committed
		public db.Responce queryLastRevision()
		{
			if (storage == null)
				return null;
			int id = Prj4_QueryLastRevision(db.ProjectBranchType.main);
			var rev = id == 0 ? null : db4.Find<db.ProjectRev>(id);
			return rev == null ? null : new db.Responce { id = rev.id, uuid = rev.uuid, number = rev.number, project_revision_id = rev.id };
		}

		// no revision was ever committed or synchronised
		public bool Prj4_IsEmpty()
		{
			return storage == null || queryLastRevision() == null;
		}

		// removes a branch: its rows and its folder (updateCurrent: the current revision becomes the last main one)
		public bool Prj4_deleteBranch(db.ProjectRev branch, bool updateCurrent)
		{
			var res = try_transaction_commit(dbc => {
				dbc.Execute("DELETE FROM content WHERE project_revision_id = ?", branch.id);
				dbc.Execute("DELETE FROM documentcontent WHERE project_revision_id = ?", branch.id);
				dbc.Execute("DELETE FROM documentpartcontent WHERE project_revision_id = ?", branch.id);
				dbc.Execute("DELETE FROM documentpart WHERE created_project_revision_id = ?", branch.id);
				dbc.Execute("DELETE FROM document WHERE created_project_revision_id = ?", branch.id);
				dbc.Execute("DELETE FROM view_row WHERE project_rev_id = ?", branch.id);
				dbc.Delete<db.ProjectRev>(branch.id);
				return amazon.lib.ResultInfo.Ok;
			});
			if (res.IsSucceeded && !string.IsNullOrEmpty(branch.branch_folder))
			{
				var dir = Path.Combine(FolderPath, branch.branch_folder);
				if (Directory.Exists(dir))
					Directory.Delete(dir, true);
			}
			if (res.IsSucceeded && updateCurrent && currentProjectRev != null && currentProjectRev.id == branch.id)
			{
				int last = Prj4_QueryLastRevision(db.ProjectBranchType.main);
				currentProjectRev = last == 0 ? null : db4.Find<db.ProjectRev>(last);
				Prj4_PropSet(db.ProjectPropType.branch_id, last);
			}
			return res.IsSucceeded;
		}

		// the same (syncProject: the current revision becomes the last main one when it was the branch)
		public bool Prj4_deleteBranch(db.ProjectRev branch, bool syncProject, ProgressAsyncInterface progress = null)
		{
			var done = Prj4_deleteBranch(branch, updateCurrent: syncProject);
			if (progress != null)
				progress.set(1f);
			return done;
		}

		// a new branch from the current revision (or the last main one); copyRevisionFiles: the branch gets its
		// own folder with a copy of the project folder's files; syncProjectToBranch: it becomes the current revision
		public bool Prj4_createRevisionBranch(db.ProjectBranchType type, bool copyRevisionFiles, bool syncProjectToBranch)
		{
			return createRevisionBranch(type, copyRevisionFiles, syncProjectToBranch) != null;
		}

		db.ProjectRev createRevisionBranch(db.ProjectBranchType type, bool copyRevisionFiles, bool syncProjectToBranch)
		{
			if (storage == null)
				return null;
			var parent = currentProjectRev;
			if (parent == null)
			{
				int last = Prj4_QueryLastRevision(db.ProjectBranchType.main);
				parent = last == 0 ? null : db4.Find<db.ProjectRev>(last);
			}
			var branch = new db.ProjectRev {
				uuid = Guid.NewGuid().ToString("N"), branch_type = type, parent_id = parent == null ? 0 : parent.id,
				number = parent == null ? 0 : parent.number, created = DateTime.Now.ToUniversalTime(),
				author = parent == null ? null : parent.author, project_version = parent == null ? ProjectParams.ClassVersion : parent.project_version,
				home_viewpoint_uuid = parent == null ? null : parent.home_viewpoint_uuid,
			};
			lock (db4)
			{
				db4.Insert(branch);
				db4.Insert(new db.ViewRow { project_rev_id = branch.id });	// its main view (view_id 0), which a commit looks for
			}
			if (copyRevisionFiles)
			{
				branch.branch_folder = "branch_" + branch.id;
				var inProjectFolder = parent != null && string.IsNullOrEmpty(parent.branch_folder);	// beside the database and the branches' folders
				var from = parent == null ? null : Path.Combine(FolderPath, parent.branch_folder ?? "");
				if (from != null && Directory.Exists(from))
					Utils.DirectoryCopy(from, Path.Combine(FolderPath, branch.branch_folder), true, null,
						inProjectFolder ? rel => rel.StartsWith(FolderStorage.DbFileName) || rel.StartsWith("branch_") : (Func<string, bool>)null);
				else
					Utils.EnsureDirectory(Path.Combine(FolderPath, branch.branch_folder));
				db4.Update(branch);
			}
			if (syncProjectToBranch)
			{
				currentProjectRev = branch;
				Prj4_PropSet(db.ProjectPropType.branch_id, branch.id);
			}
			return branch;
		}

		// sets the home view point of the current revision
		public void prj4_HomeViewPointSet(string viewPointUuid)
		{
			Params.homeViewpointId = viewPointUuid;
			if (currentProjectRev == null)
				return;
			currentProjectRev.home_viewpoint_uuid = viewPointUuid;
			db4.Update(currentProjectRev);
		}
		#endregion

		#region contents
		public IContent createContent(int id, db.ContentType type, byte[] location, db.Responce responce = null)
		{
			return new Content(this, id, type, location, responce);
		}

		public IContent createDocumentContent(int id, db.DocumentType documentType, db.DocumentContentType type, db.DocumentContentSubType subType, byte[] location, db.Responce responce = null)
		{
			if (subType == db.DocumentContentSubType.SHEET)
				return new SheetTilesContent(this, id, type, subType, location, responce);
			if (subType == db.DocumentContentSubType.PAGES)
				return new SheetPagesContent(this, id, type, subType, location, responce);
			if (subType == db.DocumentContentSubType.IMAGE)
				return new ImageContent(this, id, type, subType, location, responce);
			if (subType == db.DocumentContentSubType.TRACK)
				return new TrackContent(this, id, type, subType, location, responce);
			return new CadContent(this, id, type, subType, location, responce);
		}

		public IContent createDocumentPartContent(int id, db.DocumentPartType partType, db.DocumentContentType type, db.DocumentContentSubType subType, byte[] location, db.Responce responce = null)
		{
			return new CadContent(this, id, type, subType, location, responce) { table = "documentpartcontent" };
		}

		public IContent createDocumentPartContent(int id, db.DocumentType documentType, db.DocumentContentType type, db.DocumentContentSubType subType, byte[] location, db.Responce responce = null)
		{
			return new CadContent(this, id, type, subType, location, responce) { table = "documentpartcontent" };
		}

		db.ProjectRev revOrCurrent(db.ProjectRev rev) { return rev ?? currentProjectRev; }

		// the content of that type at the revision (null: the current one)
		public db.Responce queryContent(db.ContentType type, db.ProjectRev rev)
		{
			foreach (var id in revisionChain(revOrCurrent(rev)))
			{
				var c = db4.Table<db.Content>().Where(r => r.content_type == type && r.project_revision_id == id).FirstOrDefault();
				if (c != null)
					return new db.Responce { id = c.id, content_id = c.id, uuid = c.uuid, content_type = c.content_type, location = c.location, project_revision_id = id };
			}
			return null;
		}

		public IContent GetContent(db.ContentType type)
		{
			if (storage == null)
				return null;
			var r = queryContent(type, null);
			return r == null ? null : createContent(r.id, type, r.location, r);
		}

		// the content of that type of the document at the revision (null: the current one)
		public db.Responce queryDocumentContent(int documentId, db.DocumentContentType type, db.ProjectRev rev)
		{
			var doc = db4.Find<db.Document>(documentId);
			foreach (var id in revisionChain(revOrCurrent(rev)))
			{
				var c = db4.Table<db.DocumentContent>().Where(r => r.document_id == documentId && r.type == type && r.project_revision_id == id).FirstOrDefault();
				if (c != null)
					return new db.Responce {
						id = c.id, content_id = c.id, document_id = documentId, uuid = c.uuid, type = c.type, sub_type = c.sub_type,
						location = c.location, project_revision_id = id,
						document_type = doc == null ? default(db.DocumentType) : doc.type, external_uuid = doc == null ? null : doc.external_uuid,
					};
			}
			return null;
		}

		// the documents of that type (id, uuid, name) that have a content of that type at the revision
		public List<db.Responce> queryDocuments(db.DocumentType documentType, db.DocumentContentType contentType, db.ProjectRev rev)
		{
			var list = new List<db.Responce>();
			foreach (var doc in db4.Table<db.Document>().Where(d => d.type == documentType).ToList())
			{
				var c = queryDocumentContent(doc.id, contentType, rev);
				if (c != null)
					list.Add(new db.Responce { id = doc.id, document_id = doc.id, content_id = c.id, uuid = doc.uuid, external_uuid = doc.external_uuid, document_type = doc.type, name = doc.name, type = contentType, sub_type = c.sub_type, location = c.location });
			}
			return list;
		}

		// the contents of the current revision, as contents (rows)
		protected List<Content> _contents { get { return Prj4_AllContent().Cast<Content>().ToList(); } }

		// the thumbnail content of the last main revision before the branch
		protected IContent queryLastRevisionThumbContent(SQLiteConnection dbc, db.ProjectRev branch)
		{
			int last = Prj4_QueryLastRevision(db.ProjectBranchType.main);
			var rev = last == 0 ? null : dbc.Find<db.ProjectRev>(last);
			var r = rev == null ? null : queryContent(db.ContentType.thumb512, rev);
			return r == null ? null : createContent(r.id, db.ContentType.thumb512, r.location, r);
		}

		// the content of that type of the document part at the revision (null: the current one)
		public db.Responce queryDocumentPartContent(int documentPartId, db.DocumentContentType type, db.ProjectRev rev)
		{
			foreach (var id in revisionChain(revOrCurrent(rev)))
			{
				var c = db4.Table<db.DocumentPartContent>().Where(r => r.document_part_id == documentPartId && r.type == type && r.project_revision_id == id).FirstOrDefault();
				if (c != null)
					return new db.Responce { id = c.id, content_id = c.id, uuid = c.uuid, type = c.type, sub_type = c.sub_type, location = c.location, project_revision_id = id };
			}
			return null;
		}

		// the contents of the current revision, and the files of its documents (screenshots, tracks, sheets, CAD files)
		public List<IContent> Prj4_AllContent()
		{
			var list = new List<IContent>();
			if (storage == null)
				return list;
			foreach (db.ContentType t in Enum.GetValues(typeof(db.ContentType)))
			{
				var c = t == db.ContentType.Undefined ? null : GetContent(t);
				if (c != null)
					list.Add(c);
			}
			var chain = currentProjectRev == null ? new List<int> { 0 } : revisionChain(currentProjectRev);
			var seen = new HashSet<Tuple<int, db.DocumentContentType>>();
			foreach (var rev in chain)
				foreach (var r in db4.Table<db.DocumentContent>().Where(r => r.project_revision_id == rev).ToList())
					if (seen.Add(Tuple.Create(r.document_id, r.type)))
						list.Add(createDocumentContent(r.id, default(db.DocumentType), r.type, r.sub_type, r.location));
			return list;
		}
		#endregion
	}
}
