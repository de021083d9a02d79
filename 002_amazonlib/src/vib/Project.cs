/*
 * Keeps a project file as a SharpZipLib ZipFile, with the folder storage beside it when there is
 * one, and reads and writes its named entries and its params item. Every access to the archive
 * goes through zipLock. A write either commits on its own or, after TryBeginUpdate sets the
 * updating flag, joins one pending ZIP update that CommitUpdates writes or AbortChanges drops. A
 * storage must be opened (OpenStorage, CreateZIPStorage, OpenFromFile or the folder variants)
 * before entries are read or written, and CloseStorage and Dispose both commit a pending update
 * before they close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;

namespace vib
{
	// A project as the product keeps it on disk: a project file (<name>.vimproj, a ZIP of items: the scene, settings,
	// sky, watermark, misc files by type) and, in the v4 format, the folder of the same name beside it with its
	// database (FolderStorage). It knows its parameters (Params) and its cloud id; amazon.lib.BelbevikProject gives the
	// cloud side (revisions, upload, download, locks).
	public abstract partial class Project : IDisposable, IEnumerable<ProjectEntry>
	{
		public const string PARAM_FILE_PARAMS = ".jalrinex/params";
		public const string PARAM_FILE_SETTINGS = ".jalrinex/settings";
		public const string PARAM_FILE_SKY = ".sky/panorama";
		public const string PARAM_FILE_WATERMARK = "watermark";
		public const string PARAM_FILE_TEMPLATE = ".jalrinex/template";

		// told the reference of each project that is closed
		public static Action<ProjectReference> ProjectClosed;

		public string ProjectPath { get; private set; }
		public ProjectParams Params;
		public FolderStorage storage;
		/// <summary>
		/// Null until a storage is opened; while it is null the read helpers return nothing, -1,
		/// false or null.
		/// </summary>
		protected ZipFile zip;
		/// <summary>
		/// Set by the open calls; with Read, ReplaceFileInZIP, TryBeginUpdate and
		/// writeRevisionParamsLocal write nothing.
		/// </summary>
		protected FileAccess access = FileAccess.ReadWrite;
		protected readonly object zipLock = new object();
		protected bool _disposed;
		/// <summary>
		/// True between TryBeginUpdate and CommitUpdates or AbortChanges; while it is set, single
		/// writes add to the open ZIP update instead of committing their own.
		/// </summary>
		bool updating;

		protected Project(string path)
		{
			// A null or empty path is kept as given; any other is made absolute, so ProjectPath,
			// FolderPath and the reference all work with full paths.
			ProjectPath = string.IsNullOrEmpty(path) ? path : Path.GetFullPath(path);
			Params = new ProjectParams();
		}

		public string Name { get { return Path.GetFileNameWithoutExtension(ProjectPath); } }

		public string Title
		{
			// With no stored title, the file name without its extension is shown.
			get { return string.IsNullOrEmpty(Params.title) ? Name : Params.title; }
			set { Params.title = value; }
		}

		// the cloud id of the project, null for a local one
		public string Id { get { return string.IsNullOrEmpty(Params.bucketName) ? null : Params.bucketName; } }

		public bool IsCloud { get { return Id != null; } }

		public virtual bool IsLocal { get { return !IsCloud; } }

		// the folder of the v4 format beside the project file
		public string FolderPath
		{
			// E.g. C:\w\house.vimproj gives C:\w\house.
			get { return Path.Combine(Path.GetDirectoryName(ProjectPath), Path.GetFileNameWithoutExtension(ProjectPath)); }
		}

		public bool IsFolderStorage { get { return storage != null; } }

		// the project file's archive (null when it is not open)
		public ZipFile zipManager { get { return zip; } }

		public SQLiteConnection sqliteConnection { get { return storage == null ? null : storage.dbc; } }

		public bool IsOpened { get { return zip != null || storage != null; } }

		public ProjectReference Reference { get { return GetProjectReference(); } }

		// the reference, made again when what it names changed
		protected ProjectReference projectReference;

		public ProjectReference GetProjectReference()
		{
			// The cached reference is reused while its bucket, file path and local storage dir all
			// still match, so callers get one instance until one of them changes; e.g. after
			// Params.bucketName is set, the next call builds a new one.
			var r = projectReference;
			if (r == null || r.BucketName != Id || r.FilePath != ProjectPath || r.LocalStoragePath != Params.GetLocalStoragePath())
				projectReference = r = new ProjectReference(Id, ProjectPath, Params.GetLocalStoragePath());
			return r;
		}

		#region storage
		// opens the project file as a ZIP of items (false, or the exception when throwEx, if it cannot be)
		public bool OpenStorage(string path, FileAccess access, bool throwEx)
		{
			try
			{
				this.access = access;
				if (!File.Exists(path))
					throw new FileNotFoundException("no project file", path);
				lock (zipLock)
					zip = new ZipFile(openFile(path, FileMode.Open, access));
				// The folder storage is only opened here, never created; without the folder the
				// project stays ZIP-only.
				if (FolderStorage.Exists(FolderPath))
					storage = FolderStorage.Open(FolderPath);
				return true;
			}
			catch (Exception e)
			{
				// The failure is always logged; with throwEx the same exception is rethrown,
				// otherwise false reports it.
				Log.Write("OpenStorage '{0}': {1}", path, e.Message);
				if (throwEx)
					throw;
				return false;
			}
		}

		// the project file: open by any number of holders, readers and writers (the library opens a project again while it is open)
		static FileStream openFile(string path, FileMode mode, FileAccess access)
		{
			return new FileStream(path, mode, access, FileShare.ReadWrite);
		}

		// creates an empty project file at path (replacing one that is there)
		public void CreateZIPStorage(string path, string bucketName = null, bool writable = true)
		{
			// The parent folder is created first so FileMode.Create does not fail on a missing
			// directory.
			Utils.EnsureDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
			lock (zipLock)
			{
				// Any archive already open is closed first so its handle does not hold the file
				// that is about to be truncated.
				if (zip != null)
					zip.Close();
				using (var fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
				using (var zos = new ZipOutputStream(fs))
				{
					// Finish writes the closing directory of an archive with no entries, which
					// ZipFile needs to open it.
					zos.Finish();
				}
				// With writable false the archive opens read-only, and later writes return false.
				access = writable ? FileAccess.ReadWrite : FileAccess.Read;
				zip = new ZipFile(openFile(path, FileMode.Open, access));
			}
			if (bucketName != null)
				Params.bucketName = bucketName;
		}

		// opens the project file and, when there, the folder storage; creates the project when it is not there
		protected void OpenFromFile(string bucketName, FileAccess access)
		{
			// A missing file is created only when writing is allowed; with Read access OpenStorage
			// throws FileNotFoundException instead.
			if (!File.Exists(ProjectPath) && access != FileAccess.Read)
				CreateZIPStorage(ProjectPath);
			else
			{
				OpenStorage(ProjectPath, access, true);
				Prj4_getRevisionParamsLocal();	// a project that is there: its parameters (its bucket, title, revision) as its file holds them
			}
			// A given bucket name overrides the one read from the file.
			if (bucketName != null)
				Params.bucketName = bucketName;
		}

		protected void openOrCreateFolderStorage(string bucketName)
		{
			// Opens or creates both halves, the project file first and then the folder storage,
			// creating whichever is missing.
			if (zip == null && !File.Exists(ProjectPath))
				CreateZIPStorage(ProjectPath);
			else if (zip == null)
				OpenStorage(ProjectPath, FileAccess.ReadWrite, true);
			if (storage == null)
				storage = FolderStorage.Exists(FolderPath) ? FolderStorage.Open(FolderPath) : FolderStorage.Create(FolderPath);
			if (bucketName != null)
				Params.bucketName = bucketName;
		}

		protected void openFolderStorage(string bucketName)
		{
			if (zip == null && File.Exists(ProjectPath))
				OpenStorage(ProjectPath, FileAccess.ReadWrite, true);
			if (storage == null)
				storage = FolderStorage.Open(FolderPath);
			if (zip == null)
				CreateZIPStorage(ProjectPath);	// the folder alone (a copy: Prj4_Dublicate) is the project: its file is made as a new project's is
			Prj4_getRevisionParamsLocal(bucketName);	// its parameters (its bucket, revision) as the project holds them
		}

		/// <summary>
		/// Maps a name to a ZIP entry name with slashes and no leading slash, e.g. \scene\a.bin
		/// becomes scene/a.bin.
		/// </summary>
		static string entryName(string name) { return name.Replace('\\', '/').TrimStart('/'); }

		public bool IsEntryExist(string name)
		{
			lock (zipLock)
				return zip != null && zip.GetEntry(entryName(name)) != null;
		}

		public long GetEntrySize(string name)
		{
			lock (zipLock)
			{
				var e = zip == null ? null : zip.GetEntry(entryName(name));
				// -1 means there is no such entry or no open archive.
				return e == null ? -1 : e.Size;
			}
		}

		public bool GetEntryCrc(string name, ref long crc)
		{
			lock (zipLock)
			{
				var e = zip == null ? null : zip.GetEntry(entryName(name));
				if (e == null)
					return false;
				crc = e.Crc;
				return true;
			}
		}

		// a copy of the entry in memory and its date; null when there is no such entry
		public MemoryStream ExtractFileToStream(string name, out DateTime date)
		{
			date = DateTime.MinValue;
			lock (zipLock)
			{
				var e = zip == null ? null : zip.GetEntry(entryName(name));
				if (e == null)
					return null;
				date = e.DateTime;
				// Math.Max keeps the capacity taken from the entry size from going negative.
				var ms = new MemoryStream((int)Math.Max(0, e.Size));
				using (var s = zip.GetInputStream(e))
					s.CopyTo(ms);
				// Rewound so the caller reads from the start.
				ms.Position = 0;
				return ms;
			}
		}

		public Stream GetFileStream(string name, ref DateTime date)
		{
			return ExtractFileToStream(name, out date);
		}

		// the item of the given type and name (MakePath), as a copy in memory
		public MemoryStream GetItemStreamCopy(string name, out DateTime date, FileType fileType = FileType.Simple)
		{
			return ExtractFileToStream(MakePath(fileType, name), out date);
		}

		// writes (or replaces) an entry: from stream, or, when stream is null, by writer. Inside an update
		// (TryBeginUpdate .. CommitUpdates) the entry is written when the update is committed; else at once.
		public bool ReplaceFileInZIP(string name, Stream stream, DateTime? date = null, bool disposeStream = false, Action<Stream> writer = null)
		{
			// Nothing is written to a read-only or closed project, and false tells the caller so.
			if (access == FileAccess.Read || zip == null)
				return false;
			name = entryName(name);
			// The data is copied into memory because in a batch the archive reads its source only
			// at CommitUpdate, after the caller may have disposed or moved its stream.
			var ms = new MemoryStream();
			if (stream != null)
			{
				// A stream that cannot seek is copied from wherever it stands.
				if (stream.CanSeek)
					stream.Position = 0;
				stream.CopyTo(ms);
				if (disposeStream)
					stream.Dispose();
			}
			else if (writer != null)
				writer(ms);
			// With neither a stream nor a writer, an empty entry is written.
			ms.Position = 0;
			lock (zipLock)
			{
				// An open batch takes this entry; otherwise the entry gets its own update,
				// committed at once.
				bool batch = updating;
				if (!batch)
					zip.BeginUpdate();
				// The entry date defaults to the current local time.
				zip.Add(new StreamSource(ms), new ZipEntry(name) { DateTime = date ?? DateTime.Now });
				if (!batch)
					zip.CommitUpdate();
			}
			return true;
		}

		public bool beginReplaceFileInZIP(string name, Stream stream)
		{
			// Starts or joins a batch, so this write waits for CommitUpdates; the stream is
			// disposed once it has been copied.
			TryBeginUpdate();
			return ReplaceFileInZIP(name, stream, null, true);
		}

		// adds a file of the disk as an entry
		public void Add(string fileName, string name)
		{
			lock (zipLock)
			{
				bool batch = updating;
				if (!batch)
					zip.BeginUpdate();
				zip.Add(fileName, entryName(name));
				if (!batch)
					zip.CommitUpdate();
			}
		}

		public void DeleteFileFromZIP(string name)
		{
			lock (zipLock)
			{
				var e = zip == null ? null : zip.GetEntry(entryName(name));
				// A missing entry or a closed archive is ignored.
				if (e == null)
					return;
				bool batch = updating;
				if (!batch)
					zip.BeginUpdate();
				zip.Delete(e);
				if (!batch)
					zip.CommitUpdate();
			}
		}

		// starts an update of the project file: the changes that follow are written together by CommitUpdates
		public bool TryBeginUpdate()
		{
			lock (zipLock)
			{
				if (zip == null || access == FileAccess.Read)
					return false;
				// Calls do not nest: only the first begins an update, and one CommitUpdates or
				// AbortChanges ends it for every caller.
				if (!updating)
				{
					zip.BeginUpdate();
					updating = true;
				}
				return true;
			}
		}

		public void CommitUpdates()
		{
			lock (zipLock)
			{
				if (!updating)
					return;
				// The flag is cleared before the commit, so even if the commit throws, later
				// writes commit on their own.
				updating = false;
				zip.CommitUpdate();
			}
		}

		public void FlushAndSave() { CommitUpdates(); }

		// drops the changes of the update in progress
		public void AbortChanges()
		{
			lock (zipLock)
			{
				if (!updating)
					return;
				updating = false;
				zip.AbortUpdate();
			}
		}

		public IEnumerator<ProjectEntry> GetEnumerator()
		{
			// Entries are copied into a list under the lock, so the caller enumerates a snapshot
			// without holding zipLock.
			var list = new List<ProjectEntry>();
			lock (zipLock)
				if (zip != null)
					foreach (ZipEntry e in zip)
						list.Add(new ProjectEntry(e.Name, e.IsFile, e.Size, e.DateTime));
			return list.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }

		// the size of the project file's entries
		public long GetProjectSize()
		{
			// Sums the uncompressed sizes of all entries; a project with no open archive gives 0.
			long size = 0;
			foreach (var e in this)
				size += e.Size;
			return size;
		}

		public MindTouch.IO.ChunkedMemoryStream ExtractFileToChunkedStream(string name, out DateTime date, out long crc)
		{
			crc = 0;
			// The CRC is read before extraction; when the entry is missing it stays 0 and null is
			// returned.
			GetEntryCrc(name, ref crc);
			using (var ms = ExtractFileToStream(name, out date))
			{
				if (ms == null)
					return null;
				var cms = new MindTouch.IO.ChunkedMemoryStream();
				ms.CopyTo(cms);
				cms.Position = 0;
				return cms;
			}
		}

		// the CRC-32 of the stream's content (from its start when resetPosition), added to crc
		public static void UpdateCRC(ref ICSharpCode.SharpZipLib.Checksum.Crc32 crc, Stream stream, bool resetPosition)
		{
			// With resetPosition a seekable stream is hashed from its start and rewound afterwards
			// so it can be read again; otherwise it is hashed from its current position and left
			// at its end.
			if (resetPosition && stream.CanSeek)
				stream.Position = 0;
			// The stream is read in 64 KiB chunks.
			var buf = new byte[64 * 1024];
			int n;
			while ((n = stream.Read(buf, 0, buf.Length)) > 0)
				crc.Update(new ArraySegment<byte>(buf, 0, n));
			if (resetPosition && stream.CanSeek)
				stream.Position = 0;
		}

		// the names of the entries under a folder of the project file
		public List<string> GetEntries(string dir)
		{
			var list = new List<string>();
			dir = entryName(dir);
			lock (zipLock)
			{
				if (zip == null)
					return list;
				// An ordinal, case-sensitive prefix match over files only; directory entries are
				// skipped.
				foreach (ZipEntry e in zip)
					if (e.IsFile && e.Name.StartsWith(dir, StringComparison.Ordinal))
						list.Add(e.Name);
			}
			return list;
		}

		/// <summary>
		/// Hands the archive the in-memory copy when the update is committed.
		/// </summary>
		sealed class StreamSource : IStaticDataSource
		{
			readonly Stream stream;
			public StreamSource(Stream stream) { this.stream = stream; }
			public Stream GetSource() { return stream; }
		}

		#endregion

		#region params
		// the parameters kept in the project file (null when there are none)
		public ProjectParams getRevisionParamsLocal()
		{
			DateTime date;
			using (var ms = ExtractFileToStream(PARAM_FILE_PARAMS, out date))
			{
				// With no params entry, or an empty one, Params stays as it was.
				if (ms == null || ms.Length == 0)
					return null;
				// Params is replaced wholly and the cached reference is dropped, so the next
				// Reference reflects the bucket and storage dir just read.
				Params = ProjectParams.Read(ms);
				projectReference = null;
				return Params;
			}
		}

		// writes Params to the project file, with the local date; needCommit marks local changes not yet committed
		public void writeRevisionParamsLocal(DateTime localDate, bool needCommit, bool force)
		{
			if (access == FileAccess.Read || zip == null)
				return;
			// localDate is stored both inside the params and as the entry date; needCommit is only
			// ever set here, never cleared.
			Params.localDate = localDate;
			if (needCommit)
				Params.needCommit = true;
			var ms = new MemoryStream();
			Params.Write(ms);
			ReplaceFileInZIP(PARAM_FILE_PARAMS, ms, localDate, true);
		}
		#endregion

		// the project file and database are closed; what was read stays
		public void CloseStorage()
		{
			// A pending batch is committed before closing so its changes reach the file.
			CommitUpdates();
			lock (zipLock)
			{
				if (zip != null)
				{
					zip.Close();
					zip = null;
				}
			}
			if (storage != null)
			{
				storage.Close();
				storage = null;
			}
		}

		protected void ThrowIfDisposed()
		{
			if (_disposed)
				throw new ObjectDisposedException(ProjectPath);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// A second Dispose does nothing.
			if (_disposed)
				return;
			_disposed = true;
			lock (zipLock)
			{
				if (zip != null)
				{
					// On dispose a pending batch is committed, not dropped.
					if (updating)
					{
						updating = false;
						zip.CommitUpdate();
					}
					zip.Close();
					zip = null;
				}
			}
			if (storage != null)
			{
				storage.Close();
				storage = null;
			}
			// Handlers are told only after the storage has closed; the reference is still built
			// from ProjectPath and Params, which stay readable.
			var closed = ProjectClosed;
			if (closed != null)
				closed(GetProjectReference());
		}
	}

	// an entry of the project file
	public class ProjectEntry
	{
		/// <summary>
		/// Copied from the ZipEntry during enumeration, so these values stay valid after the
		/// archive closes.
		/// </summary>
		public readonly string Name;
		public readonly bool IsFile;
		public readonly long Size;
		public readonly DateTime DateTime;

		public ProjectEntry(string name, bool isFile, long size, DateTime date)
		{
			Name = name;
			IsFile = isFile;
			Size = size;
			DateTime = date;
		}
	}
}
