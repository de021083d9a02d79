/*
 * Project-wide operations on a v4 project: the thumbnail and scene description contents, view
 * point lookup across the revision chain, detaching and copying, uuid renewal, parameter writes
 * and closing. Most members do nothing or return null or InvalidOperation when storage is null,
 * which the copy methods report as not a v4 project. Row writes go through db4, some under its
 * lock and some inside try_transaction_commit. A cloud-to-local copy runs in a fixed order: later
 * revisions deleted, cloud properties cleared, then editor contents dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using amazon.lib;

namespace vib
{
	public abstract partial class Project
	{
		// the project's thumbnail (a thumb512 content)
		public class Trumb : Content
		{
			public Trumb() { }
			public Trumb(Project project, db.Responce r) : base(project, r.id, db.ContentType.thumb512, r.location, r) { }
		}

		public Trumb Prj4_GetTrumb()
		{
			// No storage means no query; no thumb512 row gives null rather than an empty Trumb.
			var r = storage == null ? null : queryContent(db.ContentType.thumb512, null);
			return r == null ? null : new Trumb(this, r);
		}

		// the scene description kept by the project (Data), the imported one apart
		public class SceneDesc
		{
			public vim.SceneDescContent Data;
		}

		/// <summary>
		/// The scene description content keeps scene_desc.bin in slot 0 and scene_desc_import.bin
		/// in slot 1, the index both scene description methods use.
		/// </summary>
		static string sceneDescFile(bool import) { return import ? "scene_desc_import.bin" : "scene_desc.bin"; }

		public SceneDesc Prj4_GetSceneDesc(bool import)
		{
			var c = GetContent(db.ContentType.SCENE_DESCRIPTION);
			int i = import ? 1 : 0;
			// A missing content, an empty slot or an absent file all give null.
			if (c == null || c.IsEmpty(i) || !c.IsLocalExistByIndex(i))
				return null;
			return new SceneDesc { Data = vim.SceneDescContent.Deserialize(File.ReadAllBytes(c.FullLocalPathByIndex(i))) };
		}

		public void Prj4_UpdateSceneDesc(vim.SceneDescContent data, bool import)
		{
			if (data == null || storage == null || currentProjectRev == null)
				return;
			var name = sceneDescFile(import);
			File.WriteAllBytes(Path.Combine(Prj4_currentBranchFolderPath(), name), vim.SceneDescContent.SerializeToBytes(data));
			// An existing content is reused, else createContent makes one with id 0; saveContent
			// then records the written name in slot 0 or 1 for the current revision under the db4
			// lock.
			var content = GetContent(db.ContentType.SCENE_DESCRIPTION) ?? createContent(0, db.ContentType.SCENE_DESCRIPTION, null);
			lock (db4)
				saveContent(content, db4, currentProjectRev.id, import ? 1 : 0, Prj4_currentBranchFolderPath(), name);
		}

		// a view point of the revision (a document part of that kind) by its uuid or its external uuid
		public ViewPoint Prj4_GetViewPoint(string uuid, db.ProjectRev rev)
		{
			if (storage == null || string.IsNullOrEmpty(uuid))
				return null;
			var chain = revisionChain(revOrCurrent(rev));
			// Only parts created with revision id 0 or in the chain count; of several matching
			// parts, the first such one in table order is used.
			var part = db4.Table<db.DocumentPart>().Where(p => p.type == db.DocumentPartType.ViewPoint && (p.uuid == uuid || p.external_uuid == uuid)).ToList()
				.FirstOrDefault(p => p.created_project_revision_id == 0 || chain.Contains(p.created_project_revision_id));
			return part == null ? null : loadViewPoint(part, rev);
		}

		public int Prj4_QueryLastRevisionNumber(db.ProjectBranchType type)
		{
			// No last revision (id 0) or a missing row gives -1 instead of a number.
			int id = Prj4_QueryLastRevision(type);
			var rev = id == 0 ? null : db4.Find<db.ProjectRev>(id);
			return rev == null ? -1 : rev.number;
		}

		// the project stays as a local one: its cloud properties are kept as "before detaching" and cleared
		public ResultInfo prj4_cloud_to_local()
		{
			if (storage == null)
				return new ResultInfo(Result.InvalidOperation, "not a v4 project");
			// The bucket and revision are stored first, before server_org, s3_id and
			// Project_Bucket are cleared, so the former cloud identity stays readable afterwards.
			Prj4_PropSet(db.ProjectPropType.server_org_before_detaching, Params.bucketName);
			Prj4_PropSet(db.ProjectPropType.revision_before_detaching, Params.revision);
			Prj4_PropSet(db.ProjectPropType.server_org, (string)null);
			Prj4_PropSet(db.ProjectPropType.s3_id, (string)null);
			Prj4_PropSet(db.ProjectPropType.Project_Bucket, (string)null);
			projectReference = null;
			return ResultInfo.Ok;
		}

		// a copy of a cloud project made local: the revisions after revision go, then as prj4_cloud_to_local()
		public ResultInfo prj4_cloud_to_local(int revision, bool excludeEditorContent)
		{
			if (storage == null)
				return new ResultInfo(Result.InvalidOperation, "not a v4 project");
			// A negative revision keeps all revisions; otherwise every revision numbered above it
			// goes, so revision 3 removes 4, 5 and onward. Rows are read into a list first so the
			// deletes do not run inside the open query.
			if (revision >= 0)
				foreach (var rev in db4.Table<db.ProjectRev>().ToList().Where(r => r.number > revision))
					Prj4_deleteBranch(rev, true);
			var res = prj4_cloud_to_local();
			// The local copy step runs only after detaching succeeded; a failure comes back
			// unchanged.
			return res.IsSucceeded ? prj4_local_to_local(excludeEditorContent) : res;
		}

		// a copy of a local project; excludeEditorContent: without the CAD files' editor scenes
		public ResultInfo prj4_local_to_local(bool excludeEditorContent)
		{
			if (storage == null)
				return new ResultInfo(Result.InvalidOperation, "not a v4 project");
			// Both editor content types are deleted together in one transaction.
			if (excludeEditorContent)
				try_transaction_commit(dbc => {
					dbc.Execute("DELETE FROM documentcontent WHERE type = ? OR type = ?", (int)db.DocumentContentType.EDITOR_CAD, (int)db.DocumentContentType.vimed);
					return ResultInfo.Ok;
				});
			projectReference = null;
			return ResultInfo.Ok;
		}

		// the folder storage opened again (after another process changed it)
		public void ReOpenStorage()
		{
			// Any open storage is closed first, then FolderPath is opened again.
			if (storage != null)
				storage.Close();
			storage = FolderStorage.Open(FolderPath);
		}

		// the main revisions, oldest first
		public List<db.ProjectRev> Prj4_GetListRevisions()
		{
			if (storage == null)
				return null;
			return db4.Table<db.ProjectRev>().ToList().Where(r => isMain(r.branch_type)).OrderBy(r => r.number).ToList();
		}

		// a revision of any branch (an import's, the viewer's) by its id, null when there is none
		public db.ProjectRev Prj4_GetRevision(int id)
		{
			return storage == null ? null : db4.Find<db.ProjectRev>(id);
		}

		// the misc file lists are the cloud's: a detached project keeps only its own (not yet uploaded) items
		public void DetachMiscFiles()
		{
			if (Params.miscFiles == null)
				return;
			// Groups with a null item list are skipped; in the others every entry IsJsonString
			// accepts is removed in place.
			foreach (var g in Params.miscFiles.Where(g => g.items != null))
				g.items.RemoveAll(IsJsonString);
		}

		// every row gets a new uuid: a local project uploaded as a new cloud project shares none with other copies
		public void Prj4_RenameGuids()
		{
			// Each row of the six tables gets its own new uuid, 32 hex digits with no dashes, all
			// in one transaction.
			try_transaction_commit(dbc => {
				foreach (var t in new[] { "project_rev", "content", "document", "documentcontent", "documentpart", "documentpartcontent" })
					foreach (var id in dbc.QueryScalars<int>("SELECT id FROM " + t))
						dbc.Execute("UPDATE " + t + " SET uuid = ? WHERE id = ?", Guid.NewGuid().ToString("N"), id);
				return ResultInfo.Ok;
			});
			// The held current revision still carries its old uuid, so it is read again by id.
			if (currentProjectRev != null)
				currentProjectRev = db4.Find<db.ProjectRev>(currentProjectRev.id);
		}

		// a local project about to be uploaded: its title, scene kind and shared location as the upload gives them
		public void updateProjectForUploadV4(string name, bool isFullScene, string sharedLocationPath)
		{
			Prj4_UpdateTitle(name, true);
			Prj4_PropSet(db.ProjectPropType.SCENE_VERSION, isFullScene ? 1 : 0);
			// An empty or null shared location clears storage_path, storage_type and cloudStorage;
			// a given one is stored with storage type local.
			Prj4_PropSet(db.ProjectPropType.storage_path, string.IsNullOrEmpty(sharedLocationPath) ? null : sharedLocationPath);
			Prj4_PropSet(db.ProjectPropType.storage_type, string.IsNullOrEmpty(sharedLocationPath) ? null : "local");
			Params.cloudStorage = string.IsNullOrEmpty(sharedLocationPath) ? null : new ProjectParams.CloudStorage { api = "local", localDir = sharedLocationPath };
			projectReference = null;
		}

		// when the project was synchronised last
		public void SetDate(DateTime date)
		{
			// The date is kept as a round-trip string in invariant culture; the local date is kept
			// unless it was never set (MinValue), in which case this date is written as the local
			// date too.
			Params.syncDate = date.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
			writeRevisionParamsLocal(Params.localDate == DateTime.MinValue ? date : Params.localDate, false, true);
		}

		// writes the parameters (with their author) to the project file
		public void WriteProjectParams(string author, DateTime date, bool needCommit = false)
		{
			Params.author = author;
			writeRevisionParamsLocal(date, needCommit, true);
		}

		// closes the project: its pending changes are kept when allowed, else dropped (revert: always dropped)
		public void RevertOrDispose(bool allowSave, bool revert = false)
		{
			// Dispose follows either branch, so the project is closed whether its changes were
			// committed or aborted.
			if (!allowSave || revert)
				AbortChanges();
			else
				CommitUpdates();
			Dispose();
		}
	}
}
