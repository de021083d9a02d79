/*
 * All settings live in one JsonData tree read from the project. The schedule and source models
 * each hold a node of that tree, write into it directly, then call Changed, which marks the whole
 * model dirty and fires its event. Every child model relays that event, so any edit notifies all
 * listeners. ApplyChanges writes the tree back and clears the mark; Reset rereads it from the
 * project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LitJson;
using threading;
using vib;

namespace ImportAndSync
{
	/// <summary>
	/// The scenes and scheduler of the loaded project: its sources (the CAD documents it was imported from, with their
	/// source paths), each source's importer settings and schedule, and the project's schedule. They are kept in the
	/// project's editor scene settings ("sources", "schedule"); changes are held here until ApplyChanges writes them and
	/// starts the editor to apply them (as the visual settings do), or Reset drops them.
	/// </summary>
	public sealed class CommonScheduleModelImpl : ICommonScheduleModel
	{
		static CommonScheduleModelImpl instance;

		/// <summary>The model of the loaded project (made again when another project is loaded).</summary>
		public static CommonScheduleModelImpl Instance
		{
			get
			{
				var project = aux.Singleton<ProjectOpener>.Instance.LoadedProject;
				// A new model is made whenever the loaded project is another object, including
				// when it becomes null; listeners of the old model are not carried over.
				if (instance == null || instance.project != project)
					instance = new CommonScheduleModelImpl(project);
				return instance;
			}
		}

		readonly Project project;
		JsonData settings;
		List<IImporterSourceModel> models;

		public event Action OnModelWasChanged;

		CommonScheduleModelImpl(Project project)
		{
			this.project = project;
			SyncModel = new SyncModelImpl(this);
			Load();
		}

		public ISyncModel SyncModel { get; private set; }
		public IScheduleModel ScheduleModel { get; private set; }
		public IList<IImporterSourceModel> Models { get { return models; } }
		public bool WasChanged { get; private set; }

		/// <summary>Another app (the editor, an import) has the project's database.</summary>
		public bool isBusyDB
		{
			get { return DorviLin.ViewerMaster.instance != null && DorviLin.ViewerMaster.instance.IsLockHostDB; }
		}

		public bool IsCloud { get { return project != null && !project.IsLocal; } }

		/// <summary>
		/// True when any source has its own schedule active, and false when there are no sources.
		/// </summary>
		public bool DoScheduleCustomSettingsEnable
		{
			get { return models.Any(m => m.ScheduleModel.IsScheduleActive); }
		}

		void Load()
		{
			// Rereads the project's settings, or starts from an empty tree. The nodes Node adds
			// while reading stay only in memory until ApplyChanges.
			settings = project == null ? null : project.Prj4_EditorSceneSettingsJson();
			if (settings == null)
				settings = new JsonData();
			// Each call builds new schedule and source models; those made by an earlier call stay
			// subscribed to this model's event.
			ScheduleModel = new ScheduleModelImpl(this, Node(settings, "schedule"));
			models = new List<IImporterSourceModel>();
			if (project == null)
				return;
			var sources = Node(settings, "sources");
			// Every CAD scene document with a path becomes a source, keyed by its uuid and with
			// its name as the path. A document whose node says removed is left out.
			foreach (var doc in project.queryDocuments(vib.db.DocumentType.CAD_SCENE, vib.db.DocumentContentType.PATH, null))
			{
				var node = Node(sources, doc.uuid);
				bool removed;
				if (!node.TryGetValue("removed", out removed) || !removed)
					models.Add(new ImporterSourceModelImpl(this, doc.uuid, doc.name, node));
			}
		}

		/// <summary>
		/// Returns the child object under key. A missing, null or non-object child is replaced by
		/// an empty object stored in the parent, so later writes reach the tree; a value of 5
		/// becomes an empty object.
		/// </summary>
		internal static JsonData Node(JsonData parent, string key)
		{
			JsonData node;
			if (!parent.TryGetValue(key, out node) || node == null || !node.IsObject)
			{
				node = new JsonData();
				node.SetJsonType(JsonType.Object);
				parent[key] = node;
			}
			return node;
		}

		internal void Changed()
		{
			WasChanged = true;
			if (OnModelWasChanged != null)
				OnModelWasChanged();
		}

		public void RemoveSource(IImporterSourceModel source)
		{
			// Ignored for null or while the database is busy. The source is marked removed instead
			// of deleted, so Load keeps skipping it once applied. Until ApplyChanges runs, Reset
			// brings it back.
			if (source == null || isBusyDB)
				return;
			Node(Node(settings, "sources"), source.Id)["removed"] = true;
			models.Remove(source);
			Changed();
		}

		/// <summary>Writes the changes into the project and starts the editor to apply them; null when none were made.</summary>
		public vibAsyncProcess ApplyChanges()
		{
			// Writes nothing and returns null when no edit was made or no project is loaded.
			if (!WasChanged || project == null)
				return null;
			project.Prj4_UpdateEditorSceneSettingsJson(settings);
			// The mark is cleared right after writing and before the editor launches, so a failed
			// launch still leaves the settings written and WasChanged false.
			WasChanged = false;
			var process = new vibAsyncProcess();
			// Without a viewer master, the returned process is already finished with a
			// not-connected error.
			if (DorviLin.ViewerMaster.instance == null)
				process.Finish(amazon.lib.Result.INTERNAL_ERROR_NOT_CONNECTED);
			else
				DorviLin.ViewerMaster.instance.LaunchEditorForApplyChanges(process.Finish, process.Process);
			if (OnModelWasChanged != null)
				OnModelWasChanged();
			return process;
		}

		public void Reset()
		{
			// Drops every unapplied edit by rereading the project; the event fires even when
			// nothing changed.
			Load();
			WasChanged = false;
			if (OnModelWasChanged != null)
				OnModelWasChanged();
		}
	}

	/// <summary>A schedule kept in a node of the project's editor scene settings.</summary>
	sealed class ScheduleModelImpl : IScheduleModel
	{
		readonly CommonScheduleModelImpl common;
		readonly JsonData node;

		public event Action OnModelWasChanged;

		public ScheduleModelImpl(CommonScheduleModelImpl common, JsonData node)
		{
			this.common = common;
			this.node = node;
			// A change anywhere in the common model, in any schedule or source, fires this model's
			// event too.
			common.OnModelWasChanged += () => { if (OnModelWasChanged != null) OnModelWasChanged(); };
		}

		T Get<T>(string key, T otherwise)
		{
			T value;
			return node.TryGetValue(key, out value) ? value : otherwise;
		}

		void Set(string key, JsonData value)
		{
			// node belongs to the common tree, so this write is what ApplyChanges later saves.
			node[key] = value;
			common.Changed();
		}

		public bool IsScheduleActive
		{
			get { return Get("active", false); }
			set { if (value != IsScheduleActive) Set("active", value); }
		}

		public ScheduleDayEnum ScheduleDay
		{
			// Day flags are stored as one number: Monday and Friday are 1 + 16 = 17.
			get { return (ScheduleDayEnum)Get("days", 0); }
			set { if (value != ScheduleDay) Set("days", (int)value); }
		}

		public TimeSpan ScheduleTime
		{
			// Stored as minutes since midnight: 9:30 is 570. Seconds are cut off, so 9:30:45 is
			// stored as 570 as well.
			get { return TimeSpan.FromMinutes(Get("minutes", 0)); }
			set { if (value != ScheduleTime) Set("minutes", (int)value.TotalMinutes); }
		}

		/// <summary>Only a cloud project commits its updates.</summary>
		public bool IsAutomaticalyCommitEditable { get { return common.IsCloud; } }

		public bool DoesAutomaticalyCommit
		{
			get { return Get("commit", false); }
			set { if (value != DoesAutomaticalyCommit) Set("commit", value); }
		}

		/// <summary>The schedule is applied with the project's other changes (CommonScheduleModelImpl.ApplyChanges).</summary>
		public void ApplyChanges()
		{
			if (OnModelWasChanged != null)
				OnModelWasChanged();
		}
	}

	/// <summary>A source of the project: its importer's settings and schedule in its node of the editor scene settings.</summary>
	sealed class ImporterSourceModelImpl : IImporterSourceModel
	{
		readonly CommonScheduleModelImpl common;
		readonly JsonData node;

		public event Action OnModelWasChanged;

		public ImporterSourceModelImpl(CommonScheduleModelImpl common, string id, string path, JsonData node)
		{
			this.common = common;
			this.node = node;
			Id = id;
			// Load passes the document's name here; null becomes empty so the extension lookup
			// works.
			Path = path ?? string.Empty;
			ScheduleModel = new ScheduleModelImpl(common, CommonScheduleModelImpl.Node(node, "schedule"));
			common.OnModelWasChanged += () => { if (OnModelWasChanged != null) OnModelWasChanged(); };
		}

		public string Id { get; private set; }
		public string Path { get; private set; }
		public string SourceFilePath { get { return Path; } }
		public IScheduleModel ScheduleModel { get; private set; }

		public ImporterIdEnum ImporterId
		{
			get
			{
				// The lookup ignores case: "Tower.RVT" gives Revit, and a path without a listed
				// extension gives Unknown.
				switch (System.IO.Path.GetExtension(Path).ToLowerInvariant())
				{
					case ".fbx": return ImporterIdEnum.FBX;
					case ".ifc": return ImporterIdEnum.IFC;
					case ".rvt": return ImporterIdEnum.Revit;
					case ".dwg": return ImporterIdEnum.DWG;
					default: return ImporterIdEnum.Unknown;
				}
			}
		}

		public bool IsEditable { get { return !common.isBusyDB; } }

		bool Flag(string key)
		{
			bool value;
			// A missing flag reads as true, so every import option starts on.
			return !node.TryGetValue(key, out value) || value;
		}

		void SetFlag(string key, bool value)
		{
			// Unchanged values, and edits while the database is busy, are ignored without a change
			// event.
			if (value == Flag(key) || !IsEditable)
				return;
			node[key] = value;
			common.Changed();
		}

		public bool DoesUseRenderAppearence { get { return Flag("render"); } set { SetFlag("render", value); } }
		public bool DoesImportSheets { get { return Flag("sheets"); } set { SetFlag("sheets", value); } }
		public bool DoesImportViewpoints { get { return Flag("viewpoints"); } set { SetFlag("viewpoints", value); } }
		public bool DoesImport3dModel { get { return Flag("model3d"); } set { SetFlag("model3d", value); } }

		// a model's render appearance and a CAD file's sheets and viewpoints: what the importers read
		public bool IsRenderAppearenceEditable { get { return ImporterId != ImporterIdEnum.IFC; } }
		public bool IsImportSheetsEditable { get { return ImporterId == ImporterIdEnum.Revit || ImporterId == ImporterIdEnum.DWG; } }
		public bool IsImportViewpointsEditable { get { return ImporterId != ImporterIdEnum.FBX; } }
		public bool IsImport3dModelEditable { get { return ImporterId != ImporterIdEnum.DWG; } }
	}
}
