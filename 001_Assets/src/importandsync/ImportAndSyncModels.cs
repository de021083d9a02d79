/*
 * Declares the contracts of the import and sync settings and the enums their values take.
 * CommonScheduleModelImpl implements the schedule and source contracts over the project's editor
 * scene settings, where a schedule's days and time are stored as numbers and every edit waits for
 * ApplyChanges.
 */
using System;
using System.Collections.Generic;
using threading;

namespace ImportAndSync
{
	/// <summary>Whether the editor's files of a project are synced with it (Full) or left out (Partial).</summary>
	public enum SyncTypeEnum
	{
		Full = 0,
		Partial = 1,
	}

	/// <summary>The week days a scheduled update runs on (the day buttons' ids).</summary>
	[Flags]
	public enum ScheduleDayEnum
	{
		/// <summary>
		/// Days combine bitwise: Monday and Wednesday together are 5, and None means no day is
		/// chosen.
		/// </summary>
		None = 0,
		Monday = 1,
		Tuesday = 2,
		Wednesday = 4,
		Thursday = 8,
		Friday = 16,
		Saturday = 32,
		Sunday = 64,
	}

	/// <summary>The importer of a source file, by its kind (the import dialog takes IFC and FBX).</summary>
	public enum ImporterIdEnum
	{
		/// <summary>
		/// Given for any file extension the source model does not list.
		/// </summary>
		Unknown,
		FBX,
		IFC,
		Revit,
		DWG,
	}

	/// <summary>When the project's sources are updated and committed on their own.</summary>
	public interface IScheduleModel
	{
		event Action OnModelWasChanged;
		bool IsScheduleActive { get; set; }
		ScheduleDayEnum ScheduleDay { get; set; }
		TimeSpan ScheduleTime { get; set; }
		/// <summary>
		/// In CommonScheduleModelImpl, true only for a cloud project.
		/// </summary>
		bool IsAutomaticalyCommitEditable { get; }
		bool DoesAutomaticalyCommit { get; set; }
		void ApplyChanges();
	}

	/// <summary>A source file the project was imported from, with its importer's settings and its own schedule.</summary>
	public interface IImporterSourceModel
	{
		event Action OnModelWasChanged;
		string Id { get; }
		string Path { get; }
		string SourceFilePath { get; }
		ImporterIdEnum ImporterId { get; }
		/// <summary>
		/// False while another app holds the project's database; the import flags then refuse
		/// edits.
		/// </summary>
		bool IsEditable { get; }
		IScheduleModel ScheduleModel { get; }
		bool DoesUseRenderAppearence { get; set; }
		bool DoesImportSheets { get; set; }
		bool DoesImportViewpoints { get; set; }
		bool DoesImport3dModel { get; set; }
		bool IsRenderAppearenceEditable { get; }
		bool IsImportSheetsEditable { get; }
		bool IsImportViewpointsEditable { get; }
		bool IsImport3dModelEditable { get; }
	}

	/// <summary>The project's sources and its schedule, changed here and applied to the project together.</summary>
	public interface ICommonScheduleModel
	{
		event Action OnModelWasChanged;
		IList<IImporterSourceModel> Models { get; }
		IScheduleModel ScheduleModel { get; }
		/// <summary>
		/// Whether any source's own schedule is active.
		/// </summary>
		bool DoScheduleCustomSettingsEnable { get; }
		bool WasChanged { get; }
		void RemoveSource(IImporterSourceModel source);
		/// <summary>
		/// Returns null when there is nothing to apply.
		/// </summary>
		vibAsyncProcess ApplyChanges();
		void Reset();
	}

	/// <summary>How the project syncs (local or cloud, editor files in or out).</summary>
	public interface ISyncModel
	{
		event Action OnModelWasChanged;
		bool IsLocal { get; }
		SyncTypeEnum SyncType { get; set; }
	}
}
