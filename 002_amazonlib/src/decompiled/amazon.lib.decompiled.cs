/*
 * Members of the project class that move project data between local storage, a remote object store
 * and a web API. Chunk loaders fetch one category's chunk text in batches through
 * S3Sample.DBClient and cache it per category in owner.categoryLoadedTextChunks under its lock;
 * LoadFilterDB then reads those batches lazily as chunks are requested by hash. GetHeader calls
 * the projectGet endpoint, retries only on timeouts, and caches the parsed header and a copy of
 * the raw JSON in static fields guarded by getHeaderLock. PutHeader sends the revision description
 * back through projectCommit. Lock and Unlock wrap the server-side project lock, and ProjectLocker
 * releases it on Dispose only if it was acquired.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using LitJson;
using SQLite;
using difference;
using vib;
using vib.db;
using vib.scene;
using static vib.Utils;
using vim;

namespace amazon.lib
{
	internal partial class BelbevikProject : vib.Project
	{
		/// <summary>
		/// Loads the text chunks of one category in batches and shares the result with every other
		/// loader through the owner's per-category cache.
		/// </summary>
		private sealed class CategoryChunksLoader
		{
			public BelbevikProject owner;

			public string category;

			/// <summary>
			/// The hashes wanted by the caller; null means the whole category is requested, and the
			/// cache entry is then marked allLoaded.
			/// </summary>
			public HashSet<ulong> chunksSet;

			/// <summary>
			/// The iterator is passed by ref so each call resumes where the previous batch stopped,
			/// and hasMoreItems reports whether GetChunksBatch left items unread. The returned
			/// dictionary is the cached one, which grows with each batch, so it holds every batch
			/// loaded so far and not just the latest.
			/// </summary>
			public IDictionary<ulong, string> LoadChunks(ref IEnumerator<ulong> iter, out bool hasMoreItems)
			{
				LoadedDBChunks loadedDBChunks;
				bool res;
				// Only the lookup is locked, because the dictionary is shared by the loaders of
				// all categories.
				lock (owner.categoryLoadedTextChunksLock)
				{
					res = owner.categoryLoadedTextChunks.TryGetValue(category, out loadedDBChunks);
				}
				hasMoreItems = false;
				// An enumerator over the requested set is created only on the first load of a
				// category; when chunksSet is null the iterator stays null and is passed to
				// GetChunksBatch that way.
				if (iter == null && chunksSet != null && !res)
				{
					iter = chunksSet.GetEnumerator();
				}
				if (!res)
				{
					// allLoaded is true when no set limits the load, so later calls for this
					// category return the cache without querying again.
					loadedDBChunks = new LoadedDBChunks
					{
						allLoaded = (chunksSet == null)
					};
					hasMoreItems = S3Sample.DBClient.GetChunksBatch(category, out loadedDBChunks.chunks, iter);
					lock (owner.categoryLoadedTextChunksLock)
					{
						owner.categoryLoadedTextChunks.Add(category, loadedDBChunks);
					}
				}
				else if (!loadedDBChunks.allLoaded)
				{
					// A caller with no iterator for a partly cached category gets one over only
					// the requested hashes not yet cached. For example, chunksSet {1,2,3} with 2
					// already cached yields an iterator over 1 and 3.
					if (iter == null)
					{
						if (chunksSet == null)
						{
							// A partly loaded category cannot be completed without knowing which
							// hashes are wanted.
							throw new ArgumentNullException("chunksSet == null not supported");
						}
						HashSet<ulong> hashSet = new HashSet<ulong>(chunksSet, UInt64Comparer.Instance);
						foreach (KeyValuePair<ulong, string> chunk in loadedDBChunks.chunks)
						{
							hashSet.Remove(chunk.Key);
						}
						iter = hashSet.GetEnumerator();
					}
					hasMoreItems = S3Sample.DBClient.GetChunksBatch(category, out var chunks, iter);
					// The new batch is merged into the cached dictionary so the next lookup sees
					// it together with the earlier batches.
					foreach (KeyValuePair<ulong, string> item in chunks)
					{
						loadedDBChunks.chunks.Add(item.Key, item.Value);
					}
				}
				// When the category is already fully loaded, nothing is fetched and hasMoreItems
				// stays false.
				return loadedDBChunks.chunks;
			}
		}

		private sealed partial class StreamsReadState
		{
			public BelbevikProgressArgs progress;

			public float progressStep;

			public MemoryStream[] streams;

			public BelbevikProject owner;

			public IList<string> names;

			public FileType fileType;

			public int start;

			public int count;
		}

		/// <summary>
		/// Decides which chunk hashes an upload pass skips: those outside changedChunks, when that
		/// set is given, and those already recorded in the shared processed set.
		/// </summary>
		private class PutFilter : IFilter
		{
			private HashSet<ulong> processedChunks;

			private HashSet<ulong> changedChunks;

			private int numProceeded;

			public int NumProceeded => numProceeded;

			public PutFilter(HashSet<ulong> chunks, HashSet<ulong> changedChunks)
			{
				processedChunks = chunks;
				this.changedChunks = changedChunks;
			}

			/// <summary>
			/// The changed-set test runs before the Add, so filtered-out hashes are never recorded.
			/// For example, with changedChunks {5}, hash 7 is skipped, hash 5 is counted and passes
			/// the first time, and a second 5 fails the Add and is skipped.
			/// </summary>
			public bool IsSkip(ulong hash)
			{
				if (changedChunks != null && !changedChunks.Contains(hash))
				{
					return true;
				}
				if (!processedChunks.Add(hash))
				{
					return true;
				}
				numProceeded++;
				return false;
			}
		}

		/// <summary>
		/// Serves chunks by hash from a dictionary cache and fills missing ones from the chunk
		/// group's stream when it holds an element for that hash.
		/// </summary>
		private class LoadFilter : ILoadFilter
		{
			private IDictionary<ulong, Chunk> processedChunks;

			private HashSet<ulong> changedChunks;

			private Func<ulong, bool> skipDelegate;

			private S3Sample.ChunkGroup chunkGroup;

			private int numLoaded;

			public int NumLoaded => numLoaded;

			public LoadFilter(Func<ulong, bool> skipDelegate, IDictionary<ulong, Chunk> chunks, HashSet<ulong> changedChunks, S3Sample.ChunkGroup chunkGroup)
			{
				processedChunks = chunks;
				this.changedChunks = changedChunks;
				this.skipDelegate = skipDelegate;
				this.chunkGroup = chunkGroup;
			}

			public void Clean()
			{
				if (processedChunks != null)
				{
					processedChunks.Clear();
				}
			}

			/// <summary>
			/// A cached chunk gets its Hash recomputed from its data before the loaded and success
			/// callbacks run. Otherwise a new T is created, filled by one of the two not-loaded
			/// callbacks, and then passed to the success callback.
			/// </summary>
			public void GetLoaded<T>(ulong hash, Action<T> actionIfNotLoaded, Action<T, Stream, S3Sample.Element> actionIfNotLoadedStream, Action<T> actionIfLoaded, Action<T> actionIfSuccess, Action actionBatchFlush) where T : Chunk, new()
			{
				if (processedChunks.TryGetValue(hash, out Chunk loaded))
				{
					loaded.Hash = Extensions.getHash(loaded.Data);
					T loadedChunk = loaded as T;
					actionIfLoaded?.Invoke(loadedChunk);
					actionIfSuccess?.Invoke(loadedChunk);
					return;
				}
				T newChunk = new T();
				// The new chunk is registered before it is filled, so a repeat request for the
				// same hash gets this same object.
				processedChunks.Add(hash, newChunk);
				if (actionIfNotLoadedStream != null)
				{
					// The key is the hash as an invariant-culture decimal string. When an element
					// is found, the stream callback fills the chunk and the plain not-loaded
					// callback is cleared, so only one fill path runs.
					S3Sample.Element element = chunkGroup.GetChunk(hash.ToString(CultureInfo.InvariantCulture), out string key);
					if (element != null)
					{
						actionIfNotLoadedStream(newChunk, chunkGroup.GetStream(key), element);
						actionIfNotLoaded = null;
					}
				}
				actionIfNotLoaded?.Invoke(newChunk);
				actionIfSuccess?.Invoke(newChunk);
			}

			/// <summary>
			/// Every query counts toward NumLoaded and nothing is skipped.
			/// </summary>
			public bool IsSkip(ulong hash)
			{
				numLoaded++;
				return false;
			}

			public void SetChunk(ulong hash, Chunk chunk)
			{
				processedChunks[hash] = chunk;
			}
		}

		/// <summary>
		/// Cache entry for one category: chunk text by hash, with allLoaded meaning the dictionary
		/// holds the entire category.
		/// </summary>
		private class LoadedDBChunks
		{
			public IDictionary<ulong, string> chunks;

			public bool allLoaded;
		}

		/// <summary>
		/// Resolves chunks from batched text loaded through loadChunksFunc and deserializes each
		/// one only when it is requested.
		/// </summary>
		private class LoadFilterDB : ILoadFilter
		{
			private IDictionary<ulong, string> processedChunks;

			private HashSet<ulong> changedChunks;

			/// <summary>
			/// Maps a scene element Id to the hash of its local version; GetLoaded uses it to
			/// detect conflicts with the remote chunk.
			/// </summary>
			private IDictionary<int, ulong> locallyChangedChunksSet;

			private LoadChunksDelegate loadChunksFunc;

			private Func<ulong, bool> skipDelegate;

			private IDictionary<int, string> conflictedChunks;

			private int numLoaded;

			/// <summary>
			/// Position in the batch sequence, kept across GetLoaded calls so each fetch continues
			/// the previous one.
			/// </summary>
			private IEnumerator<ulong> chunksIterator;

			public int NumLoaded => numLoaded;

			public LoadFilterDB(Func<ulong, bool> skipDelegate, LoadChunksDelegate loadChunksFunc, HashSet<ulong> changedChunks, IDictionary<int, ulong> locallyChangedChunksSet, IDictionary<int, string> conflicts)
			{
				processedChunks = null;
				this.changedChunks = changedChunks;
				this.locallyChangedChunksSet = locallyChangedChunksSet;
				this.loadChunksFunc = loadChunksFunc;
				this.skipDelegate = skipDelegate;
				conflictedChunks = conflicts;
			}

			public void Clean()
			{
				if (processedChunks != null)
				{
					processedChunks.Clear();
				}
			}

			public bool IsSkip(ulong hash)
			{
				numLoaded++;
				return false;
			}

			/// <summary>
			/// The first call loads the first batch. Each loop pass then looks the hash up and, if
			/// it is absent, fetches the next batch. Because the loader returns its cumulative
			/// dictionary, chunks from earlier batches stay visible.
			/// </summary>
			public void GetLoaded<T>(ulong hash, Action<T> actionIfNotLoaded, Action<T, Stream, S3Sample.Element> actionIfNotLoadedStream, Action<T> actionIfLoaded, Action<T> actionIfSuccess, Action actionBatchFlush) where T : Chunk, new()
			{
				bool hasMoreItems = false;
				if (processedChunks == null)
				{
					processedChunks = loadChunksFunc(ref chunksIterator, out hasMoreItems);
				}
				// Starts true, so one further batch is always tried after a miss, even when the
				// first load reported no more items.
				bool loadNextBatch = true;
				while (true)
				{
					if (processedChunks.TryGetValue(hash, out string text))
					{
						T chunk;
						// There are two decoding modes: the raw text is wrapped as a HierStream,
						// or it is parsed as JSON with LitJson.
						if (HierStream.IsUseFileStream)
						{
							chunk = new T();
							chunk.SetData(HierStream.CreateFromString(text));
						}
						else
						{
							chunk = JsonMapper.ToObject<T>(text);
						}
						chunk.Hash = hash;
						ISceneElement sceneElement = chunk as ISceneElement;
						// A scene element whose Id maps to a different local hash is a conflict.
						// For example, local Id 12 with hash 100 against a remote chunk with hash
						// 200 throws SceneConflictException carrying 100.
						if (sceneElement != null && locallyChangedChunksSet != null && locallyChangedChunksSet.TryGetValue(sceneElement.Id, out ulong localHash) && localHash != hash)
						{
							throw new SceneConflictException(localHash, null);
						}
						actionIfSuccess?.Invoke(chunk);
						return;
					}
					if (!loadNextBatch)
					{
						break;
					}
					// The loader runs asynchronously so that actionBatchFlush can process the work
					// gathered so far while the next batch is fetched; EndInvoke then returns the
					// updated dictionary and iterator.
					IAsyncResult asyncResult = loadChunksFunc.BeginInvoke(ref chunksIterator, out hasMoreItems, null, null);
					actionBatchFlush?.Invoke();
					processedChunks = loadChunksFunc.EndInvoke(ref chunksIterator, out hasMoreItems, asyncResult);
					loadNextBatch = hasMoreItems;
				}
				// Reached only when the batches are exhausted without finding the hash. It logs
				// the dictionary size, or -1, then throws with the chunk type and hash.
				Log.Write("processedChunks : {0}", (processedChunks != null) ? processedChunks.Count : (-1));
				throw new S3Sample.GetObjectException(string.Format("{0} chunk '{1}'", typeof(T).Name, hash));
			}

			/// <summary>
			/// Does nothing, because this filter keeps only text and never holds chunk objects.
			/// </summary>
			public void SetChunk(ulong hash, Chunk chunk)
			{
			}
		}

		/// <summary>
		/// Compares JSON strings of MiscFileItem by title only, so items with the same title are
		/// equal whatever their other fields hold. The hash also comes from the title, which keeps
		/// it consistent with Equals; every call parses the JSON again.
		/// </summary>
		private class ScreenshotEqComparer : EqualityComparer<string>
		{
			public override bool Equals(string x, string y)
			{
				MiscFileItem first = JsonMapper.ToObject<MiscFileItem>(x);
				MiscFileItem second = JsonMapper.ToObject<MiscFileItem>(y);
				return first.title == second.title;
			}

			public override int GetHashCode(string obj)
			{
				MiscFileItem item = JsonMapper.ToObject<MiscFileItem>(obj);
				return EqualityComparer<object>.Default.GetHashCode(item.title);
			}
		}

		internal class Changes
		{
			public SceneChangedFlags flags;

			public long vimedCRC;

			public long skyCRC;

			public long watermarkCRC;

			public long settingsCRC;
		}

		/// <summary>
		/// One file to upload. LocalPath prefers localCPath over the original path whenever
		/// localCPath is set.
		/// </summary>
		private class UploadItem
		{
			public string localCPath;

			public string cloudPath;

			private string localPath;

			public long size;

			public ContentPath c;

			public List<ContentPath> c_list;

			public bool cloudExist;

			public Stopwatch sw;

			public bool noRemoveCompress;

			public BelbevikProgressArgs progress;

			public int attempCount;

			public string OrigLocalPath => localPath;

			public string LocalPath
			{
				get
				{
					if (!string.IsNullOrEmpty(localCPath))
					{
						return localCPath;
					}
					return localPath;
				}
			}

			/// <summary>
			/// True only when localCPath is set and differs from the original path ignoring case,
			/// so "a.bin" against "A.BIN" counts as not compressed.
			/// </summary>
			public bool compressed => !string.IsNullOrEmpty(localCPath) && string.Compare(localCPath, localPath, ignoreCase: true) != 0;

			public ItemLocation loc => c.content.GetLocation(c.index);

			/// <summary>
			/// Integer division truncates: 1,500,000 bytes gives 1464 KB and 1 MB.
			/// </summary>
			public int sizeKB => (int)(size / 1024);

			public int sizeMB => (int)(size / 1048576);

			public UploadItem(string localPath)
			{
				this.localPath = localPath;
			}
		}

		/// <summary>
		/// Counters, queues and limits shared by concurrent compression and upload tasks; each
		/// collection has its own lock object.
		/// </summary>
		private class UploadState
		{
			internal readonly int maxUploadAttemps;

			internal long currentUploadsSize;

			internal int numCompressTasks;

			/// <summary>
			/// Volatile so that a result set by one task is seen by the others when they poll
			/// checkForError.
			/// </summary>
			internal volatile Result uploadRes;

			internal int numUploadTasks;

			internal int uploadEndInvokeInProcess;

			internal int doCompressEndInvokeInProcess;

			internal int max_upload_tasks;

			internal Exception exception;

			internal int numProcessedItems;

			internal object uploadItemsLock = new object();

			internal List<UploadItem> uploadItemsQueue = new List<UploadItem>();

			internal object compressed_itemsLock = new object();

			internal Dictionary<string, ItemLocation> compressed_items = new Dictionary<string, ItemLocation>();

			internal object filesLock = new object();

			internal Dictionary<string, List<UploadItem>> postUploadList = new Dictionary<string, List<UploadItem>>();

			internal float progress_scale = 1f;

			internal long getUploadItemsSize()
			{
				return currentUploadsSize;
			}

			/// <summary>
			/// A stored exception is rethrown first; otherwise a negative uploadRes counts as
			/// failure.
			/// </summary>
			internal bool checkForError()
			{
				if (exception != null)
				{
					throw exception;
				}
				return (int)uploadRes < 0;
			}

			/// <summary>
			/// The task limit and the attempt limit are read once, when the state is created.
			/// </summary>
			internal UploadState()
			{
				max_upload_tasks = BelbevikProject.MaxUploadTasks();
				maxUploadAttemps = GlobalConfig.GetNumUploadAttemps();
			}
		}

		/// <summary>
		/// A StringReader that tracks how many characters have been consumed, for callers that need
		/// a position within the source string.
		/// </summary>
		private class StringReaderWithPos : StringReader
		{
			public int Pos { get; private set; }

			public int Length { get; private set; }

			public StringReaderWithPos(string s)
				: base(s)
			{
				Length = s.Length;
			}

			public override int Read()
			{
				Pos++;
				return base.Read();
			}

			/// <summary>
			/// Pos advances by the count actually read, which can be less than requested near the
			/// end of the string.
			/// </summary>
			public override int Read(char[] buffer, int index, int count)
			{
				int num = base.Read(buffer, index, count);
				Pos += num;
				return num;
			}

			public override string ReadLine()
			{
				string result = base.ReadLine();
				if (result != null)
				{
					Pos += result.Length;
				}
				return result;
			}

			public override string ReadToEnd()
			{
				// ReadToEnd consumes the rest of the string, so Pos jumps straight to Length.
				Pos = Length;
				return base.ReadToEnd();
			}
		}

		private class difff
		{
			public Diff.Item item;

			public string[] inserted;
		}

		/// <summary>
		/// The constructor requests the server lock and sets locked only on Result.OK, so Dispose
		/// releases only a lock this instance holds; use it in a using block.
		/// </summary>
		private class ProjectLocker : IDisposable
		{
			private string bucketName;

			private bool locked;

			public ProjectLocker(string bucketName)
			{
				Result res;
				Web.Request(Web.Methods.projectLock, out res, new string[2]
				{
					Web.PROJECT_ID_TAG,
					bucketName
				});
				this.bucketName = bucketName;
				locked = res == Result.OK;
			}

			public void Dispose()
			{
				if (locked)
				{
					Unlock(bucketName);
				}
			}
		}

		private static Dictionary<string, List<Action<ResultInfo, string>>> requestsContent = new Dictionary<string, List<Action<ResultInfo, string>>>();

		private static List<string> SimpleDBCategories = new List<string> { "Materials", "Lights", "Objects" };

		/// <summary>
		/// Guards the _currentHeader and _data cache shared by GetHeader and ClearProjectInfoCache.
		/// </summary>
		private static object getHeaderLock = new object();

		/// <summary>
		/// The write is asynchronous, so the stream is disposed in the completion callback rather
		/// than here. A null stream means nothing is written.
		/// </summary>
		internal void WriteRemoteChunks()
		{
			MemoryStream stream = getChunksStream();
			if (stream != null)
			{
				S3Sample.BeginWritingAnObject("project.chunks", stream, "project", null, delegate
				{
					stream.Dispose();
				});
			}
		}

		/// <summary>
		/// Each object gets its own copy and its own callback, so either write can finish first
		/// without disposing the other's stream.
		/// </summary>
		internal void WriteSettings()
		{
			DateTime dateTime;
			MemoryStream stream = base.GetItemStreamCopy(".jalrinex/settings", out dateTime);
			if (stream != null)
			{
				S3Sample.BeginWritingAnObject("settings", stream, "project", null, delegate
				{
					stream.Dispose();
				});
			}
			MemoryStream propsStream = base.GetItemStreamCopy(".jalrinex/objectcustomprops", out dateTime);
			if (propsStream != null)
			{
				S3Sample.BeginWritingAnObject("objectcustomprops", propsStream, "project", null, delegate
				{
					propsStream.Dispose();
				});
			}
		}

		/// <summary>
		/// The chunk list is parsed only when the read succeeded.
		/// </summary>
		internal void ReadRemoteChunksList()
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				if (S3Sample.ReadingAnObject("project.chunks", memoryStream, "project"))
				{
					getChunksFromStream(memoryStream);
				}
			}
		}

		/// <summary>
		/// Only objectcustomprops is read back, and it is saved with the current time as its
		/// timestamp.
		/// </summary>
		internal void ReadSettings()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				if (S3Sample.ReadingAnObject("objectcustomprops", stream, "project"))
				{
					saveItem(".jalrinex/objectcustomprops", stream, DateTime.Now);
				}
			}
		}

		/// <summary>
		/// Progress is split per vim, 0.3/numVims for loading and 0.7/numVims for reverting; with 4
		/// vims that is 0.075 and 0.175. The first failing scene aborts all changes and returns its
		/// result, and FlushAndSave runs only after every scene succeeds.
		/// </summary>
		internal ResultInfo Revert(BelbevikProgressArgs progress)
		{
			Result result = Result.OK;
			int numVims = getNumVims();
			foreach (string vimName in base.Vims)
			{
				DateTime timestamp = DateTime.Now;
				Scene2 scn = LoadScene(vimName, ref timestamp, progress.Child(0.3f / (float)numVims, "loadscene: " + vimName));
				if ((result = RevertScene(scn, vimName, progress.Child(0.7f / (float)numVims, "revertscene: " + vimName))) != 0)
				{
					AbortChanges();
					return new ResultInfo(result);
				}
			}
			FlushAndSave();
			return new ResultInfo(Result.OK);
		}

		internal void SyncDate()
		{
			if (base.Params != null)
			{
				DateTime.TryParse(base.Params.syncDate, out var _);
			}
		}

		/// <summary>
		/// Returns null when no user is found, leaving res as GetUser's result.
		/// </summary>
		public override IDisposable CreateClient(out Result res, bool finishS3TaskOnDispose = true)
		{
			User user;
			res = User.GetUser(null, out user, false, base.Params.bucketName);
			if (user == null)
			{
				return null;
			}
			return S3Sample.CreateClient(user, this, out res, finishS3TaskOnDispose);
		}

		internal static ResultInfo GetHeader(ProjectReference reference, out BelbevikProjectInfo header)
		{
			JsonData data;
			return GetHeader(reference, out header, out data);
		}

		[Obsolete("GetHeader by projectId has been deprecated in favor of the GetHeader by reference")]
		internal static ResultInfo GetHeader(string projectId, out BelbevikProjectInfo header)
		{
			JsonData data;
			return GetHeader(new ProjectReference(projectId), out header, out data);
		}

		/// <summary>
		/// Forces the next GetHeader call to query the server.
		/// </summary>
		internal static void ClearProjectInfoCache()
		{
			lock (getHeaderLock)
			{
				_currentHeader = null;
				_data = null;
			}
		}

		internal static ResultInfo GetHeader(ProjectReference reference, out BelbevikProjectInfo header, out JsonData data)
		{
			string bucketName = reference.BucketName;
			data = null;
			// An empty bucket name yields a placeholder header instead of null.
			if (string.IsNullOrEmpty(bucketName))
			{
				header = new BelbevikProjectInfo(null, null);
				return new ResultInfo(Result.BucketNameEmpty, "projectId is empty");
			}
			lock (getHeaderLock)
			{
				// The cache is reused only with more than 100 minutes left before Expired, the
				// same user token and the same bucket. A header that expires in 90 minutes is
				// fetched again.
				if (_currentHeader != null && (_currentHeader.Expired - DateTime.Now).TotalMinutes > 100.0 && UserInfo.CurrentUser != null && _currentHeader.UserToken == UserInfo.CurrentUser.Token && _currentHeader.bucketName == bucketName)
				{
					Log.Write("reusing projectGet, access = {0}", _currentHeader.accessLevel);
					// The raw data comes back as a deep copy made by a JSON round-trip, so callers
					// can change it without altering the cache.
					data = ((_data != null) ? JsonMapper.ToObject(JsonMapper.ToJson(_data)) : null);
					header = _currentHeader;
					return new ResultInfo(Result.OK);
				}
				using (LogStopwatch logStopwatch = new LogStopwatch("GetHeader"))
				{
					// The cache is cleared before the request, so a failed request leaves no stale
					// entry behind.
					_currentHeader = null;
					_data = null;
					header = null;
					if (UserInfo.CurrentUser == null)
					{
						_currentHeader = new BelbevikProjectInfo(null, null){bucketName = bucketName};
						header = _currentHeader;
						return new ResultInfo(Result.NotLoggedIn);
					}
					Web.RequestParams requestParams = new Web.RequestParams{
						{ Web.PROJECT_ID_TAG },
						{ bucketName }
					};
					// Up to 3 attempts are made on TIMEOUT, 500 ms apart. After the third timeout
					// TIMEOUT is returned and _currentHeader stays null.
					int num = 0;
					int num2 = 3;
					while (true)
					{
						data = Web.Request(Web.Methods.projectGet, out ResultInfo res, requestParams.Get());
						if (res.res == Result.OK)
						{
							break;
						}
						if (res.res != Result.TIMEOUT)
						{
							// On any other failure a NONE-access header is cached. Unless the
							// error is UnknownServerError, the cached team list is searched for
							// the current user's email, ignoring case, to recover the access
							// level.
							_currentHeader = new BelbevikProjectInfo(null, null){bucketName = bucketName, accessLevel = ProjectAccess.NONE};
							if (res.res != Result.UnknownServerError)
							{
								List<Project.TeamUser> list = MarkerAPI.Cache.TeamLoad(reference);
								if (list != null)
								{
									foreach (Project.TeamUser item in list)
									{
										if (string.Compare(item.EMail, UserInfo.CurrentUserEMail, ignoreCase: true) == 0)
										{
											_currentHeader.accessLevel = (ProjectAccess)item.AccessLevel;
											break;
										}
									}
								}
							}
							header = _currentHeader;
							return res;
						}
						if (++num >= num2)
						{
							return new ResultInfo(Result.TIMEOUT);
						}
						Thread.Sleep(500);
					}
					_data = JsonMapper.ToObject(JsonMapper.ToJson(data));
					JsonData jsonData = null;
					JsonData jsonData2 = data["revision"];
					ProjectAccess projectAccess = ProjectAccess.NONE;
					string text = null;
					string text2 = null;
					if (jsonData2 != null)
					{
						jsonData = jsonData2["author"];
						int num3 = (int)jsonData2["number"];
						long num4 = (long)jsonData2["size"];
					}
					else
					{
						// Here _data stays cached but _currentHeader stays null, so the next call
						// fails the reuse check and queries again.
						return new ResultInfo(Result.UnknownServerError, "No revision data");
					}
					projectAccess = User.readAccessLevel(data);
					JsonData jsonData3 = data["preview"];
					if (jsonData3 != null)
					{
						text = (string)jsonData3;
					}
					jsonData3 = data["smallPreview"];
					if (jsonData3 != null)
					{
						text2 = (string)jsonData3;
					}
					data.TryGetValue("isLocal", out bool res2);
					string localStorage = null;
					// localPath is read only when isLocal is true.
					if (res2)
					{
						data.TryGetValue("localPath", out localStorage);
					}
					header = new BelbevikProjectInfo(text, text2){
						bucketName = data["id"].ToString(),
						Name = (string)data["title"],
						accessLevel = projectAccess,
						localStorage = localStorage
					};
					data.TryGetValue("frozen", out header.suspended);
					data.TryGetValue("archived", out header.archived);
					// A missing viewpoint is stored as -1.
					if (!data.TryGetValue("viewpoint", out header.viewpoint))
					{
						header.viewpoint = -1;
					}
					// memberLicenseId becomes -1 only when the member and license objects exist
					// but the license has no id; if either object is absent, the field keeps its
					// initial value.
					if (data.TryGetValue("member", out var value) && value.TryGetValue("license", out var value2) && !value2.TryGetValue("id", out header.memberLicenseId))
					{
						header.memberLicenseId = -1;
					}
					ProjectRevision revision = header.revision;
					revision.number = (int)jsonData2["number"];
					revision.size = (long)jsonData2["size"];
					revision.author.fullName = User.GetFullName(jsonData);
					revision.author.id = (int)jsonData["id"];
					revision.description = (string)jsonData2["description"];
					// If the description is not a valid description object, the fields come from
					// the revision object instead: the project version and, for versions that
					// order below "v4.00" by string comparison, the older per-part fields. Any
					// exception is swallowed and leaves desc partly filled.
					if (!readParamsFromDesc(revision.description, out revision.desc))
					{
						try
						{
							revision.desc.projectVersion = (string)jsonData2["project_version"];
							if (string.Compare(revision.desc.projectVersion, "v4.00") < 0)
							{
								JsonData jsonData4 = jsonData2["sceneRevision"];
								if (jsonData4 != null)
								{
									revision.desc.vimedRevision = (int)jsonData4;
								}
								revision.desc.camPos = (string)jsonData2["campos"];
								revision.desc.vimedCRC = (int)jsonData2["vimed_crc"];
								revision.desc.viewerRevision = (int)jsonData2["viewerRevision"];
								// When both keys are read, vimedRevision overwrites the value
								// taken from sceneRevision.
								revision.desc.vimedRevision = (int)jsonData2["vimedRevision"];
								revision.desc.size = (int)jsonData2["revision_size"];
								JsonData jsonData5 = jsonData2["skyRevision"];
								if (jsonData5 != null)
								{
									revision.desc.skyRevision = (int)jsonData5;
								}
								else
								{
									revision.desc.skyRevision = -1;
								}
								JsonData jsonData6 = jsonData2["watermarkRevision"];
								if (jsonData6 != null)
								{
									revision.desc.watermarkRevision = (int)jsonData6;
								}
								else
								{
									revision.desc.watermarkRevision = -1;
								}
								JsonData jsonData7 = jsonData2["settingsRevision"];
								if (jsonData7 != null)
								{
									revision.desc.settingsRevision = (int)jsonData7;
								}
								else
								{
									revision.desc.settingsRevision = -1;
								}
							}
						}
						catch
						{
						}
					}
					revision.date = RevisionControl.getDate(jsonData2["created"]);
					// The header is cached only after every field has been read.
					_currentHeader = header;
					logStopwatch.ExtInfo = $"access = {_currentHeader.accessLevel}";
				}
			}
			return new ResultInfo(Result.OK);
		}

		private static string writeParamsToDesc(RevisionDesc desc)
		{
			return JsonMapper.ToJson(desc);
		}

		/// <summary>
		/// Returns false when desc is not a JSON object or fails to deserialize. Missing revision
		/// keys are set to -1 so they are not mistaken for revision 0; for example,
		/// {"skyRevision":3} leaves watermarkRevision and settingsRevision at -1.
		/// </summary>
		internal static bool readParamsFromDesc(string desc, out RevisionDesc revDesc)
		{
			try
			{
				JsonData jsonData = JsonMapper.ToObject(desc);
				if (!jsonData.IsObject)
				{
					revDesc = default(RevisionDesc);
					return false;
				}
				bool flag = jsonData.TryGetValue("skyRevision", out string result);
				bool flag2 = jsonData.TryGetValue("watermarkRevision", out result);
				bool flag3 = jsonData.TryGetValue("settingsRevision", out result);
				revDesc = JsonMapper.ToObject<RevisionDesc>(desc);
				if (!flag)
				{
					revDesc.skyRevision = -1;
				}
				if (!flag2)
				{
					revDesc.watermarkRevision = -1;
				}
				if (!flag3)
				{
					revDesc.settingsRevision = -1;
				}
			}
			catch
			{
				revDesc = default(RevisionDesc);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Before the commit, desc.size is set to the bytes transferred according to ScoreCounter,
		/// or 0 when there is no score info. The desc is sent both as serialized JSON and as
		/// separate parameters, and scene_changed is true when vimedRevision is zero or more.
		/// </summary>
		internal static Result PutHeader(BelbevikProjectInfo header, User user)
		{
			Result result = Result.OK;
			ScoreCounter.ScoreInfo scoreInfo = ScoreCounter.GetScoreInfo();
			header.revision.desc.size = ((scoreInfo != null) ? scoreInfo.transferredBytes : 0);
			Web.Request(Web.Methods.projectCommit, out result, new string[28]
			{
				Web.PROJECT_ID_TAG,
				header.bucketName,
				"size",
				header.revision.size.ToString(CultureInfo.InvariantCulture),
				"revizion_size",
				header.revision.desc.size.ToString(),
				"version",
				header.revision.desc.projectVersion,
				"description",
				writeParamsToDesc(header.revision.desc),
				"scene_changed",
				(header.revision.desc.vimedRevision >= 0) ? "true" : "false",
				"campos",
				header.revision.desc.camPos,
				"vimed_crc",
				header.revision.desc.vimedCRC.ToString(),
				"viewerRevision",
				header.revision.desc.viewerRevision.ToString(),
				"vimedRevision",
				header.revision.desc.vimedRevision.ToString(),
				"skyRevision",
				header.revision.desc.skyRevision.ToString(),
				"watermarkRevision",
				header.revision.desc.watermarkRevision.ToString(),
				"settingsRevision",
				header.revision.desc.settingsRevision.ToString(),
				"userComment",
				header.revision.desc.userComment
			});
			return result;
		}

		/// <summary>
		/// Disposing the returned object releases the lock, but only if acquiring it succeeded.
		/// </summary>
		internal static IDisposable Lock(string bucketName)
		{
			ProjectLocker result = new ProjectLocker(bucketName);
			return result;
		}

		internal static Result Unlock(string bucketName)
		{
			Result res;
			Web.Request(Web.Methods.projectUnlock, out res, new string[2]
			{
				Web.PROJECT_ID_TAG,
				bucketName
			});
			return res;
		}

		/// <summary>
		/// Only checks that a user is given.
		/// </summary>
		internal ResultInfo GetCheckLimits(User user)
		{
			if (user == null)
			{
				return new ResultInfo(Result.UnknownUser);
			}
			return ResultInfo.Ok;
		}

		internal Result SwitchToRevision(int revision)
		{
			Result res;
			Web.Request(Web.Methods.projectSwitchToRevision, out res, new string[4]
			{
				Web.PROJECT_ID_TAG,
				base.Params.bucketName,
				"number",
				revision.ToString()
			});
			return res;
		}

		private ScreenshotInfo[] getSceneScreenShots(string vimName2, BelbevikProgressArgs progressScrn)
		{
			return getScreenShot(vimName2);
		}

		private ScreenshotInfo[] getSceneScreenShotsWithProgress(string vimName2, BelbevikProgressArgs progress2)
		{
			return getScreenShot(vimName2);
		}

		/// <summary>
		/// Deletes each merged branch and stops at the first failure with ProjectNotLoad; branches
		/// deleted before that stay deleted.
		/// </summary>
		private ResultInfo deleteMergedBranches(SQLiteConnection dbc)
		{
			TableQuery<ProjectRev> tableQuery = dbc.Table<ProjectRev>().Where((ProjectRev row) => row.branch_type == ProjectBranchType.BRANCH_TYPE_MERGED);
			if (tableQuery != null)
			{
				foreach (ProjectRev item in tableQuery)
				{
					if (!Prj4_deleteBranch(item, updateCurrent: true))
					{
						return new ResultInfo(Result.ProjectNotLoad);
					}
				}
			}
			return new ResultInfo(Result.OK);
		}

		/// <summary>
		/// Turns every merged branch back into a regular branch and tracks the highest revision
		/// number above the current one. For example, with current revision 10 and merged 12 and
		/// 15, the result is 15 and the home viewpoint comes from revision 15's row, unless
		/// viewpoint animation is on or the project is empty. The current-revision property is
		/// written even when it is unchanged.
		/// </summary>
		private ResultInfo unmergeBranches(SQLiteConnection dbc)
		{
			int num = Prj4_PropAsInt(ProjectPropType.PROJECT_PT_CURRENT_REVISION_NUMBER);
			TableQuery<ProjectRev> tableQuery = dbc.Table<ProjectRev>().Where((ProjectRev row) => row.branch_type == ProjectBranchType.BRANCH_TYPE_MERGED);
			ProjectRev projectRev = null;
			foreach (ProjectRev item in tableQuery)
			{
				item.branch_type = ProjectBranchType.BRANCH_TYPE_BRANCH;
				dbc.Update(item);
				if (num < item.number)
				{
					num = item.number;
					projectRev = item;
				}
			}
			if (projectRev != null && !Prj4_PropAsBool(ProjectPropType.PROJECT_PT_VIEWPOINTS_ANIMATION) && !Prj4_IsEmpty())
			{
				prj4_HomeViewPointSet(projectRev.home_viewpoint_uuid);
			}
			return Prj4_PropSet(ProjectPropType.PROJECT_PT_CURRENT_REVISION_NUMBER, num);
		}
	}
}
