/*
 * Adds a per-file form of ProcessExisting. After connecting, it copies the cloud listing in key
 * order and calls the callback for each file with its index and one shared FilesProgress, stopping
 * at the first negative result. FilesProgress turns a file index plus the bytes done within that
 * file into an overall fraction, and tells the callback whether a cancel was asked.
 */
using System.Collections.Generic;
using System.Linq;

namespace amazon.lib
{
	/// <summary>The per-file form of ProcessExisting the update piece of RevisionControl calls.</summary>
	public partial class S3Sample
	{
		/// <summary>Called for each file of the project's cloud listing; a result below 0 stops the operation.</summary>
		internal delegate Result FileFunc(BelbevikProject project, bool uploadMode, MiscFileInfo file, int index, FilesProgress progress);

		/// <summary>Progress over the listed files; Update says false when the operation was canceled.</summary>
		internal class FilesProgress
		{
			readonly BelbevikProgressArgs progress;
			readonly int count;

			public FilesProgress(BelbevikProgressArgs progress, int count)
			{
				this.progress = progress;
				this.count = count;
			}

			public bool Update(string name, long done, long size, int index, bool uploadMode, MiscFileInfo file, bool reducedFileSystem)
			{
				if (progress != null && count > 0)
					progress.SetValue((index + (size > 0 ? (float)done / size : 1f)) / count, name);
				return !BelbevikProgressArgs.Canceled && !SyncCanceled;
			}
		}

		/// <summary>Connects as ProcessExisting does, then calls func for each file the cloud lists for the project (in key order).</summary>
		internal static ResultInfo ProcessExisting(User user, BelbevikProject project, FileFunc func, ProcessFlags flags = ProcessFlags.ConnectBoth,
			bool openRead = true, vib.ProjectReference reference = null, string funcName = null, BelbevikProgressArgs progress = null)
		{
			return ProcessExisting(user, project, () =>
			{
				List<MiscFileInfo> files;
				// The listing is copied under the lock, so the loop walks a fixed snapshot without
				// holding the lock while callbacks run.
				lock (remotedFilesLock)
					files = remotedFiles == null ? new List<MiscFileInfo>() : remotedFiles.GetList().OrderBy(p => p.Key).Select(p => p.Value).ToList();
				var filesProgress = new FilesProgress(progress, files.Count);
				for (int i = 0; i < files.Count; i++)
				{
					// uploadMode is passed as the inverse of openRead.
					var res = func(project, !openRead, files[i], i, filesProgress);
					if (res < Result.OK)
						return new ResultInfo(res);
				}
				return ResultInfo.Ok;
			}, flags, openRead, reference, funcName);
		}
	}
}
