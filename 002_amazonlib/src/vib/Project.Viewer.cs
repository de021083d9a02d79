/*
 * Gives the viewer its own branch of revisions (ProjectBranchType.ViewPoint), which is created,
 * renewed or re-parented onto the last main revision; its changes are the content rows, document
 * content rows and new documents written at its revision. Documents live in the current revision
 * are those created on the revision chain and not removed on it. Each row becomes a Sheet, Track,
 * Cad or screenshot object, and sheets are cached so callers share one object per uuid. A
 * read-only SQLite props.db answers the scene objects' properties by walking parent property sets.
 * Writes to db4 hold its lock, and the viewer hears of each change through the raised events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using amazon.lib;

namespace vib
{
	// The viewer's side of a v4 project: its own branch (ViewPoint) where it keeps its changes until they are
	// committed, its documents (sheets, tracks), its editor settings and the objects' properties of its scene.
	public abstract partial class Project
	{
		// the objects' properties of the viewer scene (props.db: the db tables StringsDictionary,
		// PropertyKeysValues, ObjectPropertiesHierarchy, ObjectsInSceneHierarchy)
		public class ViewerSceneProps : IDisposable
		{
			/// <summary>
			/// Null while no file is open; every public query checks it first and answers false,
			/// null or nothing.
			/// </summary>
			SQLiteConnection dbc;

			public ViewerSceneProps() { }

			public ViewerSceneProps(string dbPath) { Open(dbPath); }

			public void Open(string dbPath)
			{
				// Any earlier connection is closed first. A missing file leaves dbc null instead
				// of creating a database.
				Dispose();
				if (File.Exists(dbPath))
					dbc = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex, false);
			}

			/// <summary>
			/// An id missing from the dictionary gives null.
			/// </summary>
			string str(uint id)
			{
				var s = dbc.Find<db.StringsDictionary>(id);
				return s == null ? null : s.Value;
			}

			// the property sets of the object and of its parents, nearest first
			IEnumerable<long> chain(long propsId)
			{
				var seen = new HashSet<long>();
				// seen stops cycles: parents 5→7→5 yield 5 and 7, then end. Id 0 ends the chain.
				// The iterator is lazy, so a caller that stops early reads no further parents.
				for (long id = propsId; id != 0 && seen.Add(id);)
				{
					yield return id;
					var h = dbc.Table<db.ObjectPropertiesHierarchy>().Where(r => r.Id == id).FirstOrDefault();
					id = h == null ? 0 : h.ParentProperties;
				}
			}

			public bool GetProperty(vim.ObjectColliderDef def, string key, out string value)
			{
				return GetProperty(def, key, null, out value);
			}

			public bool GetProperty(vim.ObjectColliderDef def, string key, string groupKey, out string value)
			{
				value = null;
				if (dbc == null || def == null)
					return false;
				// Keys and groups are matched by their vim.Hash.Int values, not by text; a null
				// groupKey accepts any group.
				uint keyId = vim.Hash.Int(key);
				uint groupId = groupKey == null ? 0 : vim.Hash.Int(groupKey);
				foreach (var id in chain(def.DB_PropsId))
				{
					var row = dbc.Table<db.PropertyKeysValues>().Where(r => r.Id == id && r.KeyId == keyId).ToList()
						.FirstOrDefault(r => groupKey == null || r.GroupKeyId == groupId);
					if (row != null)
					{
						// The first set in the chain holding the key wins, so an object's own
						// value overrides its parents'.
						value = str(row.ValueId);
						return true;
					}
				}
				return false;
			}

			// the object's properties (withParents: with those it inherits) into data.descriptions
			public void GetProperties(vim.ObjectColliderDef def, vim.ObjectDescripData data, bool withParents)
			{
				if (dbc == null || def == null)
					return;
				// Entries are appended to data.descriptions without clearing it; key0 and key both
				// get the key's text.
				foreach (var id in withParents ? chain(def.DB_PropsId) : new[] { def.DB_PropsId })
					foreach (var r in dbc.Table<db.PropertyKeysValues>().Where(r => r.Id == id).ToList())
						data.descriptions.Add(new vim.EntryStringString { key0 = str(r.KeyId), key = str(r.KeyId), group = str(r.GroupKeyId), value = str(r.ValueId) });
			}

			// the objects in the scene under the object of that authoring tool id
			public List<long> GetHierarchyChilds(string authoringToolId)
			{
				if (dbc == null)
					return null;
				// The authoring tool id is hashed to a long and matched against EvvirelId. The
				// result is null without a database and empty when nothing matches.
				var key = (long)vim.Hash.Long(authoringToolId);
				return dbc.Table<db.ObjectsInSceneHierarchy>().Where(r => r.EvvirelId == key).ToList().Select(r => r.PropsId).ToList();
			}

			/// <summary>
			/// May be called repeatedly; afterwards the queries answer as for a missing file.
			/// </summary>
			public void Dispose()
			{
				if (dbc != null)
				{
					dbc.Close();
					dbc = null;
				}
			}
		}

		public ViewerSceneProps Prj4_ViewerSceneOpenProps()
		{
			// The first file of the VIEWER_PROPERTIES content is used when present, otherwise
			// props.db in FolderPath.
			var c = GetContent(db.ContentType.VIEWER_PROPERTIES);
			return new ViewerSceneProps(c == null || c.IsEmpty(0) ? Path.Combine(FolderPath, "props.db") : c.FullLocalPathByIndex(0));
		}

		#region viewer branch
		/// <summary>
		/// Changed means the current revision is the viewer branch and holds at least one content
		/// row, one document content row or one document created at it.
		/// </summary>
		public bool Prj4_IsViewerBranchChanged()
		{
			return currentProjectRev != null && currentProjectRev.branch_type == db.ProjectBranchType.ViewPoint
				&& (db4.Table<db.Content>().Where(r => r.project_revision_id == currentProjectRev.id).Count() > 0
					|| db4.Table<db.DocumentContent>().Where(r => r.project_revision_id == currentProjectRev.id).Count() > 0
					|| db4.Table<db.Document>().Where(r => r.created_project_revision_id == currentProjectRev.id).Count() > 0);
		}

		public bool prj4_is_viewer_branch_changed() { return Prj4_IsViewerBranchChanged(); }

		// the viewer's branch records when it changed last
		public void Prj4_UpdateViewerBranchChanges()
		{
			if (currentProjectRev == null)
				return;
			// The revision's created field is stamped with the UTC time as the moment of the last
			// change. The listeners then get the current changed flag.
			currentProjectRev.created = DateTime.Now.ToUniversalTime();
			lock (db4)
				db4.Update(currentProjectRev);
			raise(OnViewerBranchChanged, Prj4_IsViewerBranchChanged());
		}

		public void Prj4_CreateViewerRevision() { Prj4_createRevisionBranch(db.ProjectBranchType.ViewPoint, false, true); }

		// a new viewer branch from the last main revision (the old one goes)
		public void Prj4_selectViewerRevisionReNew()
		{
			// currentProjectRev is cleared because the branch it may point at was just deleted.
			Prj4_deleteBranches(db.ProjectBranchType.ViewPoint);
			currentProjectRev = null;
			Prj4_selectViewerRevision();
		}

		// the viewer branch moves onto the last main revision; current: it is the project the viewer shows
		public bool Prj4_updateViewerRevizionBranch(bool current)
		{
			if (storage == null)
				return false;
			int viewer = Prj4_QueryLastRevision(db.ProjectBranchType.ViewPoint);
			int main = Prj4_QueryLastRevision(db.ProjectBranchType.main);
			// Without a viewer branch, this falls back to Prj4_selectViewerRevision.
			if (viewer == 0)
				return Prj4_selectViewerRevision();
			var rev = db4.Find<db.ProjectRev>(viewer);
			var last = main == 0 ? null : db4.Find<db.ProjectRev>(main);
			// The revision is re-parented only when its parent differs: a viewer revision with
			// parent 12 while the last main revision is 15 gets parent_id 15 and that revision's
			// number. The scene change is raised only when current is true.
			if (last != null && rev.parent_id != last.id)
			{
				rev.parent_id = last.id;
				rev.number = last.number;
				lock (db4)
					db4.Update(rev);
				if (current)
					raise(OnViewerSceneChanged);
			}
			// The viewer revision is selected in every case.
			return Prj4_selectRevisonById(rev.id);
		}

		// the viewer's branch holds an import: it becomes the viewer's scene
		public ResultInfo Prj4_moveImportToViewer(db.ProjectRev import)
		{
			if (import == null)
				return new ResultInfo(Result.InvalidState, "no import");
			int viewer = Prj4_QueryLastRevision(db.ProjectBranchType.ViewPoint);
			// Every content, document content and view point content row, and every document
			// created at the import, moves to the viewer revision. Nothing moves when there is no
			// viewer revision or when the import is that revision, yet the event is still raised
			// and Ok returned.
			if (viewer != 0 && viewer != import.id)
				try_transaction_commit(dbc => {
					foreach (var t in new[] { "content", "documentcontent", "documentpartcontent" })
						dbc.Execute("UPDATE " + t + " SET project_revision_id = ? WHERE project_revision_id = ?", viewer, import.id);
					dbc.Execute("UPDATE document SET created_project_revision_id = ? WHERE created_project_revision_id = ?", viewer, import.id);
					return ResultInfo.Ok;
				});
			raise(OnViewerSceneChanged);
			return ResultInfo.Ok;
		}

		// back to a main revision: a new branch from it becomes the current revision
		public ResultInfo prj4_restore_revision(int number)
		{
			// The main revision is selected first, so the new branch is created from it.
			if (!Prj4_selectRevisonByNumber(number))
				return new ResultInfo(Result.NotFound, "no revision " + number);
			Prj4_createRevisionBranch(db.ProjectBranchType.ViewPoint, false, true);
			raise(OnViewerSceneChanged);
			return ResultInfo.Ok;
		}

		// the viewer scene of a 3.7 project copied into this one (its files and its contents' rows)
		public ResultInfo prj4_37copy_to_viewer(Project project37)
		{
			if (project37 == null || project37.storage == null || storage == null)
				return new ResultInfo(Result.InvalidOperation, "not v4 projects");
			// Files are copied before any row changes, and a failed copy returns its result with
			// no rows touched.
			var res = Utils.DirectoryCopy(project37.Prj4_currentBranchFolderPath(), Prj4_currentBranchFolderPath(), true);
			if (res != Result.OK)
				return new ResultInfo(res);
			// Each content type keeps one row at the current revision: an existing row takes the
			// 3.7 project's location, otherwise one is inserted.
			foreach (var c in project37.Prj4_AllContent().OfType<Content>())
				lock (db4)
				{
					var row = db4.Table<db.Content>().Where(r => r.content_type == c.content_type && r.project_revision_id == currentProjectRev.id).FirstOrDefault();
					if (row == null)
						db4.Insert(new db.Content { uuid = Guid.NewGuid().ToString("N"), content_type = c.content_type, project_revision_id = currentProjectRev.id, location = c.location });
					else
					{
						row.location = c.location;
						db4.Update(row);
					}
				}
			raise(OnViewerSceneChanged);
			return ResultInfo.Ok;
		}

		// the documents the update brought (made by revisions from number from_revision on) are told to the viewer,
		// but those of the revision excludedRevision (uuid: the one the viewer shows already)
		public void Prj4_documentsCacheApplyChangesAfterUpdate(int from_revision, string excludedRevision)
		{
			if (storage == null)
				return;
			// Each document's creating revision is looked up, and documents whose revision is not
			// found are left out. With from_revision 8, documents made at revisions 8 and 9 are
			// reported and those made at 7 are not, unless their revision's uuid equals
			// excludedRevision.
			var added = db4.Table<db.Document>().ToList()
				.Where(d => { var r = db4.Find<db.ProjectRev>(d.created_project_revision_id); return r != null && r.number >= from_revision && r.uuid != excludedRevision; })
				.Select(d => (IDocument)toDocument(d)).ToList();
			if (added.Count > 0)
				raise(OnDocumentListAdded, added);
		}

		// the viewer closes the project: its open documents are closed
		public void Prj4_DocumentCacheBeforeCloseProject()
		{
			if (storage == null)
				return;
			// Every document row is reported as closed, whatever its revision.
			raise(OnDocumentListClosed, db4.Table<db.Document>().ToList().Select(d => (IDocument)toDocument(d)).ToList());
		}

		// queued requests run one after the other on a worker thread; each answers OK when its work went through
		public class RequestQueue
		{
			readonly object sync = new object();
			/// <summary>
			/// The chain starts with a finished task, so the first request runs at once. Each later
			/// one is attached with ContinueWith and starts when the previous has ended, whether it
			/// succeeded or failed. The lock on sync keeps two pushes from attaching to the same
			/// task.
			/// </summary>
			System.Threading.Tasks.Task last = System.Threading.Tasks.Task.FromResult(true);

			public ProgressAsyncInterface PushRequest(Func<ProgressAsyncInterface, bool> work, Action<Result> answer)
			{
				var progress = new ProgressAsync(null, false);
				lock (sync)
					last = last.ContinueWith(_ => {
						Result res;
						// A cancel asked for before the start gives Canceled without running the
						// work. Work that returns false also gives Canceled, and an exception is
						// logged and gives Failed. TaskEnded is set before answer is called.
						try { res = progress.isCancelRequest() ? Result.Canceled : work(progress) ? Result.OK : Result.Canceled; }
						catch (Exception e) { Log.Write("request: {0}", e); res = Result.Failed; }
						progress.TaskEnded = true;
						if (answer != null)
							answer(res);
					});
				return progress;
			}
		}

		// the imports of models into the project (the GUI's requests wait for the running one)
		public readonly RequestQueue reqImport = new RequestQueue();

		// a model the CAD plugin exported (filePath) becomes the import branch's source; its thumbnail replaces the
		// old one. NoChanges when the source is the same file; NoViewerOpened when the project has no viewer branch yet
		public RequestImportModelResult Prj4_requestImportModel(string filePath, string oldThumbnailPath, long stream_id, long result_bytes, long shared_size, long original_bytes)
		{
			if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath) || storage == null)
				return RequestImportModelResult.Error;
			if (Prj4_QueryLastRevision(db.ProjectBranchType.ViewPoint) == 0)
				return RequestImportModelResult.NoViewerOpened;
			var current = GetContent(db.ContentType.SOURCE);
			// The sources are compared by file hash. When the current source file is not local,
			// the model is always imported.
			if (current != null && current.IsLocalExistByIndex(0) && Hash.file(0, current.FullLocalPathByIndex(0), -1, null) == Hash.file(0, filePath, -1, null))
				return RequestImportModelResult.NoChanges;
			// A new vt_sync_folder branch is created before the source and thumbnail are written;
			// if it fails, nothing is written.
			if (!Prj4_createRevisionBranch(db.ProjectBranchType.vt_sync_folder, false, true))
				return RequestImportModelResult.Error;
			Prj4_UpdateContent(Path.GetFileName(filePath), filePath, db.ContentType.SOURCE);
			if (!string.IsNullOrEmpty(oldThumbnailPath) && File.Exists(oldThumbnailPath))
				using (var s = File.OpenRead(oldThumbnailPath))
					Prj4_UpdateTrumb(s, "image/jpeg", true);
			return RequestImportModelResult.Ok;
		}

		// the markers may be written again (resultOk: what was written is kept)
		public void Prj4_unlockMarkersWrite(bool resultOk)
		{
			// Only a good result sets needCommit; USED_REV_ID is set to false in both cases.
			if (resultOk)
				Params.needCommit = true;
			Prj4_PropSet(db.ProjectPropType.USED_REV_ID, false);
		}
		#endregion

		#region documents
		Document toDocument(db.Document row)
		{
			// Every type not listed, VIEWPOINT_FROM_COMMENT among them, loads as a Sheet. Tracks
			// loaded here go through loadDocument only; loadTrack is what reads their body.
			switch (row.type)
			{
				case db.DocumentType.CAD_SCENE: return loadDocument<Cad>(row);
				case db.DocumentType.TRACK: return loadDocument<Track>(row);
				case db.DocumentType.SCREENSHOT: return loadScreenshot(row);
				default: return loadDocument<Sheet>(row);
			}
		}

		IEnumerable<db.Document> liveDocuments(db.DocumentType? type)
		{
			if (storage == null)
				return Enumerable.Empty<db.Document>();
			var chain = revisionChain(currentProjectRev);
			// With a chain holding revisions 3, 7 and 9, a document created at 7 and removed at 11
			// is live, while one removed at 7 is not. Rows are filtered in memory after loading
			// the whole table.
			return db4.Table<db.Document>().ToList().Where(d => (type == null || d.type == type.Value)
				&& (d.created_project_revision_id == 0 || chain.Contains(d.created_project_revision_id))
				&& (d.removed_project_revision_id == 0 || !chain.Contains(d.removed_project_revision_id)));
		}

		Sheet loadSheet(db.Document row)
		{
			return loadSheet(row, null);
		}

		// one sheet per document, read again at each list: the sheet a caller holds is the one the lists give
		readonly Dictionary<string, Sheet> sheets = new Dictionary<string, Sheet>();

		// the sheet with its drawing at that revision (null: the current one, the one held)
		internal Sheet loadSheet(db.Document row, db.ProjectRev rev)
		{
			Sheet held = null;
			// For the current revision, the held sheet is handed to loadDocument and stored again.
			// A sheet read at another revision gets none and is not cached.
			var s = (Sheet)loadDocument(row, rev == null && sheets.TryGetValue(row.uuid, out held) ? held : null);
			if (rev == null)
				sheets[row.uuid] = s;
			var tiles = queryDocumentContent(row.id, db.DocumentContentType.PATH, rev);
			s.Body = tiles == null ? null : createDocumentContent(tiles.id, row.type, tiles.type, tiles.sub_type, tiles.location, tiles);
			// Sub type SHEET gives Tiles, and PAGES gives Pages with the page and rotation of the
			// DocumentContent its content_id names. Anything else, or no content, gives LEGACY.
			s.BodyType = tiles != null && tiles.sub_type == db.DocumentContentSubType.SHEET ? Sheet.BodyTypeEnum.Tiles : Sheet.BodyTypeEnum.LEGACY;
			if (tiles != null && tiles.sub_type == db.DocumentContentSubType.PAGES)
			{
				db.DocumentContent pages;
				lock (db4)
					pages = db4.Find<db.DocumentContent>(tiles.content_id);
				s.BodyType = Sheet.BodyTypeEnum.Pages;
				s.PageNumber = pages.page;
				s.Rotation = pages.rotation;
			}
			return s;
		}

		// the sheets are the documents that are neither CAD files nor tracks nor screenshots
		public List<Sheet> Prj4_GetListSheets()
		{
			// Each call reloads every sheet and refreshes the cache.
			return liveDocuments(null).Where(d => d.type != db.DocumentType.CAD_SCENE && d.type != db.DocumentType.TRACK && d.type != db.DocumentType.SCREENSHOT).Select(loadSheet).ToList();
		}

		/// <summary>
		/// All sheets are reloaded to find one; null when no sheet has that uuid.
		/// </summary>
		public Sheet Prj4_GetSheet(string uuid) { return Prj4_GetListSheets().FirstOrDefault(s => s.uuid == uuid); }

		// the values each key of the sheets' descriptions takes
		public Dictionary<string, HashSet<string>> Prj4_GetSheetGroups()
		{
			var groups = new Dictionary<string, HashSet<string>>();
			foreach (var s in Prj4_GetListSheets())
				foreach (var d in s.GetDescriptions())
				{
					HashSet<string> values;
					// A value seen twice for a key is kept once.
					if (!groups.TryGetValue(d.Key, out values))
						groups.Add(d.Key, values = new HashSet<string>());
					values.Add(d.Value);
				}
			return groups;
		}

		Track loadTrack(db.Document row)
		{
			var t = (Track)loadDocument<Track>(row);
			var info = queryDocumentContent(row.id, db.DocumentContentType.PATH, null);
			if (info != null)
			{
				t.Body = createDocumentContent(info.id, row.type, info.type, info.sub_type, info.location, info);
				// The body's stream is disposed after the duration is read.
				using (var s = t.Body.GetStream())
					if (s != null)
					{
						string firstFrame;
						var seconds = tryGetTrackDuration(s, out firstFrame);
						// A negative duration gives 0; 2.5 seconds gives 2500 ms.
						t.body = new Track.TrackInfo { DurationMS = seconds < 0 ? 0 : (int)(seconds * 1000), FirstFrame = firstFrame };
					}
			}
			return t;
		}

		public List<Track> Prj4_GetTracks() { return liveDocuments(db.DocumentType.TRACK).Select(loadTrack).ToList(); }

		public Track Prj4_GetTrack(string uuid, db.ProjectRev rev = null) { return Prj4_GetTracks().FirstOrDefault(t => t.uuid == uuid); }

		// a sheet made of a page of a PDF (its file and its thumbnail copied into the project folder)
		public Sheet Prj4_AddSheetPDF(List<string> path, string thumbPath, string filePath, int pageIndex, string ocr, int rotation)
		{
			// The row is inserted first so that its id and uuid exist for the content row and the
			// copied files' names.
			var row = newDocument(db.DocumentType.VIEWPOINT_FROM_COMMENT, string.Join("/", path.ToArray()));
			lock (db4)
				db4.Insert(row);
			var location = copySheetFiles(row.uuid, thumbPath, filePath);
			// The content belongs to the revision the document was created at.
			lock (db4)
				db4.Insert(new db.DocumentContent { uuid = Guid.NewGuid().ToString("N"), document_id = row.id, project_revision_id = row.created_project_revision_id,
					type = db.DocumentContentType.PATH, sub_type = db.DocumentContentSubType.PAGES, location = location, page = pageIndex, rotation = rotation });
			var sheet = loadSheet(row);
			sheet.BodyType = Sheet.BodyTypeEnum.Pages;
			sheet.PageNumber = pageIndex;
			sheet.Rotation = rotation;
			raise(OnDocumentListAdded, new List<IDocument> { sheet });
			return sheet;
		}

		// copies a sheet's files into the project folder; their locations
		internal byte[] copySheetFiles(string uuid, string thumbPath, string filePath)
		{
			var dir = Path.Combine(Prj4_currentBranchFolderPath(), "sheets");
			Utils.EnsureDirectory(dir);
			var files = new List<vim.ItemLocation>();
			// The file comes before the thumbnail, so items[0] is the file when it exists. Missing
			// paths are skipped, so without a file the thumbnail becomes items[0].
			foreach (var f in new[] { filePath, thumbPath })
			{
				if (string.IsNullOrEmpty(f) || !File.Exists(f))
					continue;
				// With uuid "ab" and file "plan.pdf", the copy is "sheets/ab_plan.pdf", replacing
				// any earlier copy.
				var rel = "sheets/" + uuid + "_" + Path.GetFileName(f);
				File.Copy(f, Path.Combine(Prj4_currentBranchFolderPath(), rel), true);
				files.Add(Utils.LocalItemLocation(rel, Prj4_currentBranchFolderPath()));
			}
			return vim.ItemsLocation.SerializeToBytes(new vim.ItemsLocation { items = files });
		}

		// the sheet's drawing in the current revision becomes that content
		internal void setSheetContent(Sheet sheet, db.DocumentContentSubType subType, byte[] location, int page = 0, int rotation = 0)
		{
			// Without a current revision, the row goes to revision 0.
			int rev = currentProjectRev == null ? 0 : currentProjectRev.id;
			lock (db4)
			{
				var row = db4.Table<db.DocumentContent>().Where(r => r.document_id == sheet.id && r.type == db.DocumentContentType.PATH && r.project_revision_id == rev).FirstOrDefault();
				if (row == null)
					db4.Insert(new db.DocumentContent { uuid = Guid.NewGuid().ToString("N"), document_id = sheet.id, project_revision_id = rev,
						type = db.DocumentContentType.PATH, sub_type = subType, location = location, page = page, rotation = rotation });
				else
				{
					row.sub_type = subType;
					row.location = location;
					row.page = page;
					row.rotation = rotation;
					db4.Update(row);
				}
			}
			// Body is rebuilt from the content that queryDocumentContent gives for the current
			// view.
			var content = queryDocumentContent(sheet.id, db.DocumentContentType.PATH, null);
			sheet.Body = createDocumentContent(content.id, sheet.type, content.type, content.sub_type, content.location, content);
		}

		// the home view point of the current revision
		public ViewPoint Prj4_HomeViewPoint
		{
			get { return currentProjectRev == null ? null : Prj4_GetViewPoint(currentProjectRev.home_viewpoint_uuid, null); }
			// A null value clears the stored uuid; listeners hear of the change after it is
			// stored.
			set
			{
				prj4_HomeViewPointSet(value == null ? null : value.UUID);
				raise(OnHomeViewPointChanged, value);
			}
		}
		#endregion

		#region editor settings
		// the editor's scene settings (an editorSceneSettings content, JSON)
		public LitJson.JsonData Prj4_EditorSceneSettingsJson()
		{
			var c = GetContent(db.ContentType.editorSceneSettings);
			// Null when there is no such content or its file is not local.
			if (c == null || !c.IsLocalExistByIndex(0))
				return null;
			return LitJson.JsonMapper.ToObject(File.ReadAllText(c.FullLocalPathByIndex(0)));
		}

		public void Prj4_UpdateEditorSceneSettingsJson(LitJson.JsonData json)
		{
			if (storage == null || currentProjectRev == null)
				return;
			const string name = "editorSceneSettings.json";
			// The file has a fixed name in the branch folder, so each save overwrites the last
			// before the content row records it.
			File.WriteAllText(Path.Combine(Prj4_currentBranchFolderPath(), name), json.ToJson());
			lock (db4)
				saveContent(db.ContentType.editorSceneSettings, db4, currentProjectRev.id, 0, Prj4_currentBranchFolderPath(), name);
			raise(OnEditorSettingsChanged);
		}
		#endregion
	}
}
