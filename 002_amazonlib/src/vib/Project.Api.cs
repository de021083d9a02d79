using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using amazon.lib;

namespace vib
{
	// What the viewer, the GUI and the library ask of a v4 project: its revisions to select, its CAD files,
	// sheets and tracks, its preview, its items by name, and the events of its documents.
	public abstract partial class Project
	{
		public static event Action OnViewerSceneChanged;
		// told whether the viewer's branch holds changes not yet committed
		public static event Action<bool> OnViewerBranchChanged;
		public static event Action OnEditorSettingsChanged;
		public static event Action<ViewPoint> OnHomeViewPointChanged;
		public static event Action<List<IDocument>> OnDocumentListAdded;
		public static event Action<List<IDocument>> OnDocumentListRemoved;
		public static event Action<List<IDocument>> OnDocumentListClosed;
		public static event Action<List<DocumentChange>> OnDocumentListChanged;

		protected static void raise(Action a) { if (a != null) a(); }
		protected static void raise<T>(Action<T> a, T arg) { if (a != null) a(arg); }

		public string title { get { return Title; } }

		// the project lives in a shared location that the working folder mirrors
		public bool IsSyncWorkingFolderMode() { return !string.IsNullOrEmpty(Params.GetLocalStoragePath()); }

		public static bool IsExistProjectReference(ProjectReference reference)
		{
			return reference != null && reference.FilePath != null
				&& (File.Exists(reference.FilePath) || FolderStorage.Exists(reference.FolderPath));
		}

		#region revisions
		public bool Prj4_selectRevisonById(int id)
		{
			var rev = storage == null ? null : db4.Find<db.ProjectRev>(id);
			if (rev == null)
				return false;
			currentProjectRev = rev;
			Prj4_PropSet(db.ProjectPropType.branch_id, rev.id);
			raise(OnViewerBranchChanged, Prj4_IsViewerBranchChanged());
			return true;
		}

		public bool Prj4_SelectRevisonById(int id) { return Prj4_selectRevisonById(id); }

		public bool Prj4_selectRevisonByNumber(int number)
		{
			var rev = db4.Table<db.ProjectRev>().ToList().Where(r => r.number == number && isMain(r.branch_type)).FirstOrDefault();
			return rev != null && Prj4_selectRevisonById(rev.id);
		}

		// the viewer works on its own branch (ViewPoint) from the last main revision; made when there is none
		public bool Prj4_selectViewerRevision()
		{
			if (storage == null)
				return false;
			int id = Prj4_QueryLastRevision(db.ProjectBranchType.ViewPoint);
			if (id != 0)
				return Prj4_selectRevisonById(id);
			currentProjectRev = null;
			return Prj4_createRevisionBranch(db.ProjectBranchType.ViewPoint, false, true);
		}

		public void Prj4_deleteBranches(db.ProjectBranchType type)
		{
			foreach (var rev in db4.Table<db.ProjectRev>().ToList().Where(r => r.branch_type == type))
				Prj4_deleteBranch(rev, true);
		}

		// the folder of the current revision's own files
		public string Prj4_currentBranchFolderPath()
		{
			return currentProjectRev == null || string.IsNullOrEmpty(currentProjectRev.branch_folder)
				? FolderPath : Path.Combine(FolderPath, currentProjectRev.branch_folder);
		}

		// makes the project a v4 project: its folder storage, its title, its first revision: a local branch, or, for a project
		// made for the cloud (its caller names the shared location, empty for the cloud's storage), the viewer's branch, which its commit takes
		public db.ProjectRev initProjectV4(string name, bool isFullScene, string sharedLocationPath = null)
		{
			if (storage == null)
				storage = FolderStorage.Exists(FolderPath) ? FolderStorage.Open(FolderPath) : FolderStorage.Create(FolderPath);
			Prj4_UpdateTitle(name, !string.IsNullOrEmpty(Params.bucketName));
			Prj4_PropSet(db.ProjectPropType.SCENE_VERSION, isFullScene ? 1 : 0);
			if (!string.IsNullOrEmpty(sharedLocationPath))
			{
				Params.cloudStorage = new ProjectParams.CloudStorage { api = "local", localDir = sharedLocationPath };
				Prj4_PropSet(db.ProjectPropType.storage_path, sharedLocationPath);
				Prj4_PropSet(db.ProjectPropType.storage_type, "local");
			}
			projectReference = null;
			var rev = currentProjectRev ?? createRevisionBranch(sharedLocationPath != null ? db.ProjectBranchType.ViewPoint : db.ProjectBranchType.LOCAL, false, true);
			if (GetContent(db.ContentType.editorSceneSettings) == null)
				Prj4_UpdateEditorSceneSettingsJson(LitJson.JsonMapper.ToObject("{}"));	// the editor's scene settings, its defaults: a new project's first content, which its commit uploads
			writeRevisionParamsLocal(DateTime.Now, true, true);
			return rev;
		}

		// the rows of a converted project take what its parameters say
		public void Prj4_FixConvertCloudProject2to4()
		{
			if (storage == null)
				return;
			if (!string.IsNullOrEmpty(Params.bucketName))
			{
				Prj4_PropSet(db.ProjectPropType.s3_id, Params.bucketName);
				Prj4_PropSet(db.ProjectPropType.Project_Bucket, Params.bucketName);
			}
			if (!string.IsNullOrEmpty(Params.title))
				Prj4_PropSet(db.ProjectPropType.title, Params.title);
		}

		// removes the files of the project folder that no content of any revision names
		public void Prj4_GC()
		{
			if (storage == null)
				return;
			var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			Action<byte[]> add = loc => { foreach (var l in Content.ParseLocations(loc).items) if (l != null && !string.IsNullOrEmpty(l.file_name)) used.Add(l.file_name.Replace('\\', '/')); };
			foreach (var c in db4.Table<db.Content>().ToList()) add(c.location);
			foreach (var c in db4.Table<db.DocumentContent>().ToList()) add(c.location);
			foreach (var c in db4.Table<db.DocumentPartContent>().ToList()) add(c.location);
			var branchFolders = db4.Table<db.ProjectRev>().ToList().Where(r => !string.IsNullOrEmpty(r.branch_folder)).Select(r => r.branch_folder + "/").ToList();
			foreach (var f in Directory.GetFiles(FolderPath, "*", SearchOption.AllDirectories))
			{
				var rel = toRelPath(f);
				if (rel == FolderStorage.DbFileName || rel.StartsWith(FolderStorage.DbFileName) || used.Contains(rel))
					continue;
				var inBranch = branchFolders.FirstOrDefault(b => rel.StartsWith(b, StringComparison.Ordinal));
				if (inBranch != null && used.Contains(rel.Substring(inBranch.Length)))
					continue;
				File.Delete(f);
			}
		}
		#endregion

		#region contents
		public bool Prj4_IsExistViewerScene()
		{
			return GetContent(db.ContentType.VIEWER_SCENE) != null || GetContent(db.ContentType.VIEWER_SCENE_DEF) != null;
		}

		// the viewer scene definition's file in the project folder
		public string Prj4_ViewerScene_DefinitionLocalFileName()
		{
			var c = GetContent(db.ContentType.VIEWER_SCENE_DEF);
			return c == null ? null : c.LocalPathByIndex(0);
		}

		// puts a file into the project folder (as localName) as the content of that type of the current revision
		public void Prj4_UpdateContent(string localName, string fullPath, db.ContentType type)
		{
			var content = GetContent(type) ?? createContent(0, type, null);
			var dst = Path.Combine(Prj4_currentBranchFolderPath(), localName);
			Utils.EnsureDirectory(Path.GetDirectoryName(dst));
			if (!string.Equals(Path.GetFullPath(fullPath), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
				File.Copy(fullPath, dst, true);
			if (currentProjectRev != null)
				lock (db4)
					saveContent(content, db4, currentProjectRev.id, 0, Prj4_currentBranchFolderPath(), localName);
		}

		// the content of that type of the revision gets localName (a file of folder) at index
		public static void saveContent(db.ContentType type, SQLiteConnection dbc, int revisionId, int index, string folder, string localName)
		{
			var row = dbc.Table<db.Content>().Where(r => r.content_type == type && r.project_revision_id == revisionId).FirstOrDefault();
			var content = new Content(null, row == null ? 0 : row.id, type, row == null ? null : row.location);
			saveContent(content, dbc, revisionId, index, folder, localName);
		}

		// writes the content's row for the revision: its location with localName (in folder) at index
		public static void saveContent(IContent content, SQLiteConnection dbc, int revisionId, int index, string folder, string localName)
		{
			content.UpdateLocation(index, Utils.LocalItemLocation(localName, folder));
			var c = content as Content;
			if (c == null)
				return;
			var row = dbc.Table<db.Content>().Where(r => r.content_type == c.content_type && r.project_revision_id == revisionId).FirstOrDefault();
			if (row == null)
			{
				row = new db.Content { uuid = Guid.NewGuid().ToString("N"), content_type = c.content_type, project_revision_id = revisionId, location = c.location };
				dbc.Insert(row);
			}
			else
			{
				row.location = c.location;
				dbc.Update(row);
			}
			c.id = row.id;
			c.uuid = row.uuid;
			c.project_revision_id = revisionId;
		}

		// the project's preview (its thumbnail content, else the preview of the project file)
		public Stream GetLocalPreviewStream()
		{
			var c = storage == null ? null : GetContent(db.ContentType.thumb512);
			if (c != null && c.IsLocalExistByIndex(0))
				return c.GetStream();
			DateTime date;
			return ExtractFileToStream(ToThumbnailName(GetSceneName()), out date);
		}

		public Stream GetLocalPreviewSmallStream() { return GetLocalPreviewStream(); }
		public Stream Prj4_GetLocalPreviewSmallStream() { return GetLocalPreviewStream(); }

		// stores the project's thumbnail (a thumb512 content of the current revision)
		public ResultInfo Prj4_UpdateTrumb(Stream stream, string contentType, bool isLocal)
		{
			if (storage == null || currentProjectRev == null)
				return new ResultInfo(Result.InvalidOperation, "not a v4 project");
			var name = "thumb512" + (contentType == "image/png" ? ".png" : ".jpg");
			var dst = Path.Combine(Prj4_currentBranchFolderPath(), name);
			Utils.EnsureDirectory(Path.GetDirectoryName(dst));
			using (var fs = File.Create(dst))
			{
				if (stream.CanSeek)
					stream.Position = 0;
				stream.CopyTo(fs);
			}
			var content = GetContent(db.ContentType.thumb512) ?? createContent(0, db.ContentType.thumb512, null);
			lock (db4)
				saveContent(content, db4, currentProjectRev.id, 0, Prj4_currentBranchFolderPath(), name);
			return ResultInfo.Ok;
		}
		#endregion

		#region items
		// an item of the project file by name (of that type), else the file of that name in the project folder
		public Stream GetItemStream2(string name, out DateTime date, FileType fileType = FileType.Simple)
		{
			var ms = GetItemStreamCopy(name, out date, fileType);
			if (ms != null)
				return ms;
			var path = Path.Combine(FolderPath, MakePath(fileType, name));
			if (!File.Exists(path))
				return null;
			date = File.GetLastWriteTime(path);
			return File.OpenRead(path);
		}

		// the preview of an item
		public Stream GetPreviewStream(string name, FileType fileType)
		{
			DateTime date;
			return ExtractFileToStream(ToThumbnailName(MakePath(fileType, name)), out date);
		}

		// the names of the items of that type (without the type's folder, without previews)
		public List<string> GetFilesList(FileType fileType)
		{
			var dir = ItemsInfo[(int)fileType].Dir;
			var list = new List<string>();
			foreach (var e in this)
				if (e.IsFile && e.Name.StartsWith(dir, StringComparison.Ordinal) && !IsThumbnailName(e.Name) && GetTypeFromPath(e.Name) == fileType)
					list.Add(e.Name.Substring(dir.Length));
			return list;
		}

		// the start camera of the viewer is the view point's
		public void refreshParamsCamposByViewpoint(vim.SViewPoint vp)
		{
			if (vp == null || vp.camera == null)
				return;
			Params.campos = LitJson.JsonMapper.ToJson(vp.camera);
		}

		// per misc file group: the items the project file holds against those its parameters list (as synchronised)
		public IDictionary<string, difference.Changes> GetChanges(Func<List<string>, IEnumerable<string>, difference.Changes> getChanges)
		{
			var map = new Dictionary<string, difference.Changes>();
			foreach (var info in miscItems)
			{
				var listed = getLocalCopyMiscFiles(info.Dir, false) ?? new List<string>();
				var held = GetFilesList(info.Type);
				var ch = getChanges(listed, held);
				if (ch != null && ((ch.inserted != null && ch.inserted.Count > 0) || (ch.deleted != null && ch.deleted.Count > 0)))
					map[info.Dir] = ch;
			}
			return map;
		}

		public bool HasViewerChanges(Func<List<string>, IEnumerable<string>, difference.Changes> getChanges)
		{
			return Params.needCommit || GetChanges(getChanges).Count > 0;
		}
		#endregion

		#region documents
		// the document as its row tells (doc: the one held, read again)
		Document loadDocument<T>(db.Document row, T doc = null) where T : Document, new()
		{
			doc = doc ?? new T();
			doc.project = this; doc.id = row.id; doc.uuid = row.uuid; doc.external_uuid = row.external_uuid; doc.type = row.type; doc.name = row.name; doc.description = row.description; doc.created_project_revision_id = row.created_project_revision_id;
			doc.path = string.IsNullOrEmpty(row.name) ? new List<string>() : row.name.Split('/').ToList();
			var rev = db4.Find<db.ProjectRev>(row.created_project_revision_id);
			doc.created = rev == null ? DateTime.MinValue : rev.created;
			return doc;
		}

		IContent documentContent(int documentId, db.DocumentContentType type)
		{
			var r = queryDocumentContent(documentId, type, null);
			return r == null ? null : createDocumentContent(r.id, r.document_type, type, r.sub_type, r.location, r);
		}

		// the CAD files of the revision (null: the current one)
		public List<Cad> Prj4_GetCads(db.ProjectRev rev)
		{
			var list = new List<Cad>();
			if (storage == null)
				return list;
			var chain = revisionChain(revOrCurrent(rev));
			foreach (var row in db4.Table<db.Document>().Where(d => d.type == db.DocumentType.CAD_SCENE).ToList())
			{
				if (row.created_project_revision_id != 0 && !chain.Contains(row.created_project_revision_id))
					continue;
				var cad = (Cad)loadDocument<Cad>(row);
				cad.body = documentContent(row.id, db.DocumentContentType.EDITOR_CAD) as CadContent;
				cad.property = documentContent(row.id, db.DocumentContentType.PROPERTIES) as CadContent;
				cad.user_property = documentContent(row.id, db.DocumentContentType.PROPERTIES_USER) as CadContent;
				var link = queryDocumentContent(row.id, db.DocumentContentType.LINK, null);
				cad.link_responce = link;
				cad.link = link == null || link.location == null ? null : vim.LinkLocation.Deserialize(link.location);
				var imp = db4.Table<db.DocumentContent>().Where(r => r.document_id == row.id && r.type == db.DocumentContentType.LOCATION).FirstOrDefault();
				cad.import_local = imp == null || imp.location == null ? null : vim.ImportLocalLocation.Deserialize(imp.location);
				cad.Body = cad.body;
				list.Add(cad);
			}
			return list;
		}

		public bool Prj4_IsExistCads() { return Prj4_GetCads(null).Count > 0; }

		// a CAD file added to the current revision (path: its place in the documents tree)
		public Cad Prj4_AddCad(List<string> path)
		{
			var row = newDocument(db.DocumentType.CAD_SCENE, string.Join("/", path.ToArray()));
			lock (db4)
				db4.Insert(row);
			var cad = (Cad)loadDocument<Cad>(row);
			raise(OnDocumentListAdded, new List<IDocument> { cad });
			return cad;
		}
		#endregion
	}
}
