/*
 * Bridges the project's abstract transfer and sync API to Amazon S3 and a web service, keyed by
 * the bucket name in Params. Begin/End pairs wrap S3Sample async objects, and the two progress
 * callbacks route byte counts into BelbevikProgressArgs found either on the sender or in
 * key2Progress by object key. Chunk filters share lazily built per-category caches that
 * CleanCategories drops together. Misc files (screenshots, tracks, other items) are compared with
 * remote lists, uploaded or deleted, and recorded back into Params.miscFiles. Screenshots travel
 * as JSON MiscFileItem strings, so their server id and guid are what identify them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using vib;
using Amazon.S3.Internal;
using LitJson;
using vim;
using Amazon.S3;

namespace amazon.lib
{
	internal partial class BelbevikProject : vib.Project
	{
		const Int64 HUGE_SIZE = 104857600; // 100Mb
		const Int64  maxUploadQueueSize = 104857600; // 100Mb
		const Int64 itemSizeToAsyncCompress = 10485760; // 10Mb 
		const int minUploadTasks = 1;
		IDictionary<string, HashSet<UInt64>> categoryChunks;
		IDictionary<string, IDictionary<UInt64, vib.scene.Chunk>> categoryLoadedBinaryChunks;
		IDictionary<string, S3Sample.ChunkGroup> categoryLoadedBinaryGroups;
		IDictionary<string, LoadedDBChunks> categoryLoadedTextChunks;
		List<MiscFileItem> screenshotList;
		UploadState uploadState;
		Amazon.S3.IAmazonS3 _s3client;
		static BelbevikProjectInfo _currentHeader;
		static JsonData _data;

		void uploadFileProgressCallback(object sender, Amazon.S3.Model.TransferProgressArgs e)
		{
			// Uploads that carry their own progress object report through the sender; the else
			// branch falls back to the per-key map filled by the download and upload starters.
			S3Sample.IBelbevikProgress prog = sender as S3Sample.IBelbevikProgress;
			if(prog != null) {
				if(prog.Progress != null) {
					bool counterCreated = false;
					// The score counter is created at most once per progress object and not when
					// the bar is already near full, so a repeated final callback does not start a
					// new count; counterCreated tells Increment this was the first report.
					if(prog.Progress.counter == null && prog.Progress.Value < 0.99f) {
						prog.Progress.counter = ScoreCounter.ProcessFile(e.TransferredBytes, e.TotalBytes, prog.Progress.SizeRatio, ScoreCounter.objType.uploadFile);
						counterCreated = true;
					}
					if(prog.Progress.counter != null)
						prog.Progress.counter.UpdateTransfered(e.TransferredBytes, prog.Progress.SizeRatio);
					// Fractions are of the whole object, e.g. TotalBytes 200 and
					// IncrementTransferred 50 give incr 0.25.
					float progValue = 1f * e.TransferredBytes / e.TotalBytes;
					var incr = 1f * e.IncrementTransferred / e.TotalBytes;
					// When the reported position is not ahead of the value already shown, the
					// current value is subtracted, e.g. progValue 0.25 with Value 0.6 gives incr
					// 0.25 - 0.6 = -0.35 and the bar moves back.
					if(prog.Progress.Value != 0 && progValue <= prog.Progress.Value) {
						Log.Write("Decrement progress: {0}<={1}", progValue, prog.Progress.Value);
						incr -= prog.Progress.Value;
					}
					prog.Progress.Increment(incr, null, counterCreated);
				}
			} else {
				var writeObjectArgs = e as Amazon.S3.Model.WriteObjectProgressArgs;
				BelbevikProgressArgs progressArgs;
				if(writeObjectArgs != null && key2Progress.TryGetValue(writeObjectArgs.Key, out progressArgs))
					progressArgs.Increment(1f * e.IncrementTransferred / e.TotalBytes);
			}
		}
		/// <summary>
		/// Same counter logic as the upload callback, but the progress object is found only by
		/// object key.
		/// </summary>
		void downloadFileProgressCallback(object sender, Amazon.S3.Model.WriteObjectProgressArgs e)
		{
			BelbevikProgressArgs progressArgs;
			if(key2Progress.TryGetValue(e.Key, out progressArgs)) {
				bool counterCreated = false;
				if(progressArgs.counter == null && progressArgs.Value < 0.99f) {
					progressArgs.counter = ScoreCounter.ProcessFile(e.TransferredBytes, e.TotalBytes, progressArgs.SizeRatio, ScoreCounter.objType.downloadFile);
					counterCreated = true;
				}
				if(progressArgs.counter != null)
					progressArgs.counter.UpdateTransfered(e.TransferredBytes, progressArgs.SizeRatio);
				progressArgs.Increment(1f * e.IncrementTransferred / e.TotalBytes, null, counterCreated);
				// The key is dropped once the last byte arrives, so key2Progress holds only
				// transfers still in flight.
				if(e.TransferredBytes == e.TotalBytes)
					key2Progress.Remove(e.Key);
			}
		}
		/// <summary>
		/// Returns null instead of an async result when no bucket is set, so callers must check
		/// before calling EndDownloadFile.
		/// </summary>
		public override IAsyncResult BeginDownloadFile(string keyOrPath, string outputFilePath, AsyncCallback callback, object @object, EventArgs progress = null)
		{
			if(string.IsNullOrEmpty(Params.bucketName))
				return null;
			var downloadInfo = new S3Sample.DownloadInfo
			{
				projectName = Params.bucketName,
				filePath = outputFilePath,
				downloadFileProgressCallback = downloadFileProgressCallback
			};
			downloadInfo.Set(keyOrPath);
			// A file download is always tracked, using a default progress object when the caller
			// passes none or another EventArgs type.
			var pro = progress as BelbevikProgressArgs ?? new BelbevikProgressArgs("DownloadFile");
			// Registration happens after Set has resolved the key, because the callback looks
			// entries up by that resolved key.
			key2Progress[downloadInfo.key] = pro;
			Log.Write("BeginDownloadFile : {0}", keyOrPath);
			return new S3Sample.BeginDownloadFileFunc(downloadInfo, callback, @object);
		}

		public override IAsyncResult BeginDownloadFile(string keyOrPath, Stream stream, AsyncCallback callback, object @object, EventArgs progress = null)
		{ 
			if(string.IsNullOrEmpty(Params.bucketName))
				return null;
			var downloadInfo = new S3Sample.DownloadInfo
			{
				projectName = Params.bucketName,
				stream = stream,
				downloadFileProgressCallback = downloadFileProgressCallback
				
			};
			downloadInfo.Set(keyOrPath);
			// Stream downloads are tracked only when the caller supplies a BelbevikProgressArgs.
			if(progress is BelbevikProgressArgs)
				key2Progress[downloadInfo.key] = progress as BelbevikProgressArgs;
			Log.Write("BeginDownloadStream : {0}", keyOrPath);
			return new S3Sample.BeginDownloadFileFunc(downloadInfo, callback, @object);
		}
		public override Result EndDownloadFile(IAsyncResult asyncResult)
		{
			var s3AsyncResult = asyncResult as S3Sample.BeginDownloadFileFunc;
			if(s3AsyncResult == null) {
				Log.Write("EndDownloadFile : s3AsyncResult == null");
				return Result.ArgumentError;
			}
			// EndInvoke waits for the transfer and supplies the Result that is returned.
			var rez = s3AsyncResult.EndInvoke();
			Log.Write("EndDownloadFile : {0}", rez);
			return rez;
		}

		/// <summary>
		/// Initiates the asynchronous upload of a file.
		/// </summary>
		/// 
		/// <param name="callback">An AsyncCallback delegate that is invoked when the operation completes.</param>
		/// 
		/// <returns>An IAsyncResult that can be used to poll or wait for results, or both; this value is also needed when invoking EndUploadFile.</returns>
		public override IAsyncResult BeginUploadFile(string keyOrPath, string inputFilePath, AsyncCallback callback, object @object, EventArgs progress = null)
		{
			if(string.IsNullOrEmpty(Params.bucketName))
				return null;
			// The file path is given here; the stream overload passes null and sets stream
			// instead.
			var uploadInfo = new S3Sample.UploadInfo(Params.bucketName, inputFilePath, "", uploadFileProgressCallback);
			uploadInfo.Set( keyOrPath);
			uploadInfo.progress = progress as BelbevikProgressArgs;
			// FileInfo is read only for the log line; its Length throws if the input file does not
			// exist.
			var fi = new FileInfo(inputFilePath);
			Log.Write("BeginUploadFile : -> '{0}', {1}", keyOrPath,
				Log.appendSizeString(null, fi.Length));
			return new S3Sample.BeginUploadFileFunc(uploadInfo, callback, @object);
		}
		public override IAsyncResult BeginUploadFile(string keyOrPath, Stream stream, AsyncCallback callback, object @object, EventArgs progress = null)
		{
			if(string.IsNullOrEmpty(Params.bucketName))
				return null;
			var uploadInfo = new S3Sample.UploadInfo(Params.bucketName, null, "", uploadFileProgressCallback);
			uploadInfo.stream = stream;
			uploadInfo.Set( keyOrPath);
			uploadInfo.progress = progress as BelbevikProgressArgs;
			Log.Write("BeginUploadStream : {0}", keyOrPath);
			return new S3Sample.BeginUploadFileFunc(uploadInfo, callback, @object);
		}
		public override Result EndUploadFile(IAsyncResult asyncResult)
		{
			if(asyncResult == null) {
				Log.Write("EndUploadFile : asyncResult == null");
				return Result.ArgumentError;
			}
			var s3AsyncResult = asyncResult as S3Sample.BeginUploadFileFunc;
			// An IAsyncResult that is not the upload object itself is unwrapped to the inner
			// S3Sample result before giving up with ArgumentError.
			if(s3AsyncResult == null)
				s3AsyncResult = S3Sample.FromInnerAsyncResult(asyncResult) as S3Sample.BeginUploadFileFunc;
			if(s3AsyncResult == null) {
				Log.Write("EndUploadFile : s3AsyncResult == null");
				return Result.ArgumentError;
			}
			var rez = s3AsyncResult.EndInvoke();
			Log.Write("EndUploadFile : {0}", rez);
			return rez;
		}

		/// <summary>
		/// Resets every per-category cache so the next filter request rebuilds them; chunk groups
		/// are closed first because they hold open resources.
		/// </summary>
		internal void CleanCategories()
		{
			categoryChunks = null;
			categoryLoadedBinaryChunks = null;
			categoryLoadedTextChunks = null;
			if(categoryLoadedBinaryGroups != null) {
				foreach(var group in categoryLoadedBinaryGroups) {
					var chunkGroup = group.Value;
					if(chunkGroup != null)
						chunkGroup.Close();
				}
				categoryLoadedBinaryGroups = null;
			}
		}

		/// <summary>
		/// Builds a filter over the chunks already known remotely for the category; the first call
		/// fills categoryChunks from ReadRemoteChunksList while holding the lock, so later callers
		/// see a complete map.
		/// </summary>
		internal IFilter GetPutFilter(string category, HashSet<UInt64> chunksSet)
		{
			HashSet<UInt64> lastChunksInDB;
			lock(categoryChunksLock) {
				if(categoryChunks == null) {
					categoryChunks = new Dictionary<string, HashSet<UInt64>>();
					ReadRemoteChunksList();
				}
			}
			lock(categoryChunksLock) {
				// An unknown category gets an empty set that is stored in the map, so the returned
				// filter and later calls share one set.
				if(!categoryChunks.TryGetValue(category, out lastChunksInDB)) {
					lastChunksInDB = new HashSet<UInt64>(UInt64Comparer.Instance);
					categoryChunks.Add(category, lastChunksInDB);
				}
			}
			return new PutFilter(lastChunksInDB, chunksSet);
		}
		/// <summary>
		/// Categories in SimpleDBCategories take the text path; all others share a ChunkGroup and a
		/// chunk dictionary per category that live until CleanCategories.
		/// </summary>
		internal ILoadFilter GetLoadedFilter(Func<UInt64, bool> skipDelegate, string category, HashSet<UInt64> chunksSet, IDictionary<int, UInt64> locallyChangedChunksSet, IDictionary<int, string> conflicts)
		{
			if(SimpleDBCategories.Contains(category))
				return GetLoadedFilterDB(skipDelegate, category, chunksSet, locallyChangedChunksSet, conflicts);
			S3Sample.ChunkGroup lastGroupInDB;
			IDictionary<UInt64, vib.scene.Chunk> lastChunksInDB;
			lock(categoryLoadedBinaryGroupsLock) {
				if(categoryLoadedBinaryGroups == null)
					categoryLoadedBinaryGroups = new Dictionary<string, S3Sample.ChunkGroup>();
				if(!categoryLoadedBinaryGroups.TryGetValue(category, out lastGroupInDB)) {
					lastGroupInDB = new S3Sample.ChunkGroup(category);
					categoryLoadedBinaryGroups.Add(category, lastGroupInDB);
				}
			}
			lock(categoryLoadedBinaryChunksLock) {
				if(categoryLoadedBinaryChunks == null)
					categoryLoadedBinaryChunks = new Dictionary<string, IDictionary<UInt64, vib.scene.Chunk>>();
			}
			lock(categoryLoadedBinaryChunksLock) {
				if(!categoryLoadedBinaryChunks.TryGetValue(category, out lastChunksInDB)) {
					lastChunksInDB = new Dictionary<UInt64, vib.scene.Chunk>(UInt64Comparer.Instance);
					categoryLoadedBinaryChunks.Add(category, lastChunksInDB);
				}
			}
			return new LoadFilter(skipDelegate, lastChunksInDB, chunksSet, lastGroupInDB);
		}
		ILoadFilter GetLoadedFilterDB(Func<UInt64, bool> skipDelegate, string category, HashSet<UInt64> chunksSet, IDictionary<int, UInt64> locallyChangedChunksSet, IDictionary<int, string> conflicts)
		{
			lock(categoryLoadedTextChunksLock) {
				if(categoryLoadedTextChunks == null)
					categoryLoadedTextChunks = new Dictionary<string, LoadedDBChunks>();
			}
			// The delegate pages through remote chunk lists: it advances chunksIter and sets
			// hasMoreItems so LoadFilterDB can ask for more.
			LoadChunksDelegate ld = (ref IEnumerator<UInt64> chunksIter, out bool hasMoreItems) => {
				var chunks = LoadRemoteChunksListCore(category, ref chunksIter, out hasMoreItems);
				return chunks;
			};
			return new LoadFilterDB(skipDelegate, ld, chunksSet, locallyChangedChunksSet, conflicts);
		}
		#region TEXT_ITEM
		/// <summary>
		/// Downloads text items in parallel into MemoryStreams positioned at zero; a failed item
		/// leaves a null slot, and count below zero means all names.
		/// </summary>
		public override MemoryStream[] DownloadItems(IList<string> names, out Result res, FileType fileType = FileType.UNDEFINED, int start = 0, int count = -1)
		{
			res = Result.UnknownError;
			if(count < 0)
				count = names.Count;
			// Nothing to fetch counts as success and returns null rather than an empty array.
			if(count == 0 || names.Count == 0) {
				res = Result.OK;
				return null;
			}
			var streams = new MemoryStream[count];
			var ticket = vim.UserInfo.CurrentTicket;
			var progress = new BelbevikProgressArgs("DownloadItems");
			var progressStep = 1f / count;
			res = RevisionControl.Try(() => {			
				ParallelOptions po = new ParallelOptions();
				// The degree of parallelism comes from settings, so concurrent S3 reads are
				// bounded.
				po.MaxDegreeOfParallelism = vib.Settings.Instance.ParallelDownloadCount;
				Parallel.For(start, count, po, i => {
					try {
						string s3Key = MakeItemPath(fileType, names[i]);
						MemoryStream ms = new MemoryStream();
						var result = S3Sample.ReadingAnObject(s3Key, ms, "");
						if(result) {
							ms.Position = 0;
							streams[i] = ms;
						}
					} catch(Exception ex) {
						Log.Write("DownloadItems:{0}", ex.Message);
					}
				});
				// Items are stored only after all downloads finish, then the Vimed timestamp is
				// set inside the Try block.
				foreach(var item in streams) {
					PutTxtItem(fileType, item, null);
				}
				Params.Vimed = DateTime.Now;
				return Result.OK;
			}, "DownloadItems");
			// Saved after the Try block runs, whatever result it produced.
			FlushAndSave();
			return streams;
		}
		#endregion TEXT_ITEM
		#region MISC_ITEM
		/// <summary>
		/// Replaces the caller's stream with a compressed copy and sets metadata marking it
		/// compressed with duration and first-frame preview, so the later S3 write carries them;
		/// the original stream is closed.
		/// </summary>
		void ProcessTrackEntry(string entryName, ref MemoryStream stream, ref string[] metadata)
		{
			string firstFramePreview;
			var trackDuration = tryGetTrackDuration(stream, out firstFramePreview);
				metadata = new string[] {
					"compressed", "1",
					"durationSec", trackDuration.ToString(),
					"firstFrame", firstFramePreview
				};
			var shortName = Path.GetFileName(entryName);
			Result trackRes;
			// Registers the track with the web service by its file name only, not the full entry
			// path.
			Web.Request(Web.Methods.trackAdd, out trackRes,
				"project_id", Params.bucketName, "name", shortName,
				"duration", trackDuration.ToString(),
				"preview", firstFramePreview);
			DateTime vimed;
			// When a local copy exists under the short name it is also compressed and written
			// under the TRACK item path; the compressed buffer is disposed in the write callback,
			// after the upload ends.
			using(var szFile = GetItemStreamCopy(shortName, out vimed, FileType.TRACK)) {
				if(szFile != null) {
					var compressedStream = Utils.Compress(szFile.GetBuffer(), (int)szFile.Length);
					S3Sample.BeginWritingAnObject(MakeItemPath(FileType.TRACK, shortName), compressedStream, "", callback: ar => {
						compressedStream.Dispose();
						}, metadata: metadata);
				}
			}
			var newStream = Utils.Compress(stream.GetBuffer(), (int)stream.Length);
			stream.Close();
			stream = newStream;
		}

		/// <summary>
		/// Posts the image as a multipart form to the screenshot endpoint; id stays -1 unless the
		/// request returns OK, and then comes from the response's "id" field.
		/// </summary>
		Result uploadScreenshot(Stream screenshotStream, string title, out int id, BelbevikProgressArgs progress)
		{
			var res = Result.UnknownError;
			var mfdi = new Web.MultipartFormDataItem
			{
				content = screenshotStream,
				content_type = "image/jpeg",
				name = "pic",
				filename = "s1.jpg"
			};
			var Upload_screenshots = Web.Methods.screenShotCreate;
			var uploaded = Web.Upload(Upload_screenshots, new List<Web.MultipartFormDataItem>() { mfdi }, out res, progress,
				Web.PROJECT_ID_TAG, Params.bucketName,
				"title", title);
			id = -1;
			if(res == Result.OK)
				 id = (int)uploaded["id"];
			return res;
		}
		/// <summary>
		/// Owns the stream: it is disposed after the web upload or in the S3 write callback. Only
		/// the screenshot path returns a server id; every other path returns -1.
		/// </summary>
		int PutScreenshot(Stream stream, string title, string entryId, bool isScreenshot, BelbevikProgressArgs progress)
		{
			if(stream == null)
				return -1;
			if(isScreenshot) {
				int id;
				var res = Result.UnknownError;
				long streamLength = 0;
				try {
					streamLength = stream.Length;
				} catch { }
				using(ScoreCounter.ProcessS3(streamLength, 1f, ScoreCounter.objType.uploadFile)) {
					try {
						res = uploadScreenshot(stream, title, out id, progress);
					} finally {
						stream.Dispose();
					}
				}
				if(res != Result.OK)
					return -1;
				return id;
			}
			// Non-screenshot content goes to S3 under the title as key, with the entry id stored
			// as "hash" metadata.
			S3Sample.BeginWritingAnObject(title, 
				stream, "", 
				metadata: new[] { "hash", entryId}, 
				callback: ar => {
					stream.Dispose();
				});
			return -1;
		}
		int PutThumbnail(string thumbnailName, string entryId)
		{
			if(thumbnailName == null)
				return -1;
			DateTime tnVimed;
			// A missing thumbnail copy yields null, which PutScreenshot turns into -1.
			var screenshotContentMemStream = GetItemStreamCopy(thumbnailName, out tnVimed);
			return PutScreenshot(screenshotContentMemStream, thumbnailName, entryId, false, null);
		}
		/// <summary>
		/// Puts one screenshot or regular misc file onto s3
		/// It does NOT treat thumbnails as separate file: when putting misc file it's thumbnail loaded and uploaded too.
		/// _entryName parameter may be either:
		/// - filename of a misc file : thumbnail versions of such files will be found and uploaded;
		/// - filename of a json file describing screenshot
		/// - |HASH|file_name: hash and filename are separated with '|' delimiter 
		/// </summary>
		internal Result PutMiscFile(string _entryName, FileType fileType, out string changedItem, BelbevikProgressArgs progress)
		{
			DateTime itemVimed;
			string thumbnailName = null;
			changedItem = null;
			Result res = Result.OK;
			// When no type is given it is inferred from the name before branching.
			if(fileType == FileType.UNDEFINED)
				FindMiscFileType(_entryName, ref fileType);
			if(fileType == FileType.SCREENSHOT) {
				var item = JsonMapper.ToObject<MiscFileItem>(_entryName);
				// Only screenshots not yet on the server (id below zero) may be uploaded here
				// while a remote header exists.
				if(item.id >= 0 && S3Sample.RemoteHeader != null)
					throw new ArgumentException("PutScreenshot with id >= 0");
				// Screenshot content is looked up as the item's guid with a .jpg extension.
				var screenshotContentMemStream = GetItemStreamCopy(
					vib.Utils.ChangeExtension(item.guid, ".jpg"), out itemVimed, FileType.SCREENSHOT);
				if(screenshotContentMemStream != null) {
					item.id = PutScreenshot(screenshotContentMemStream, item.title, null, true, progress);
					// The updated JSON with the new server id is passed out so the caller can
					// replace its entry.
					changedItem = JsonMapper.ToJson(item);
				} else {
					Log.Write("PutMiscFile : screenshot {0} not found", item.guid);
					return Result.NoSuchRemoteFile;
				}
			} else {
				string entryId;
				string miscFileName = ProjectFile.ExtractNameAndSecond(_entryName, out entryId);
				// A thumbnail name is mapped back to its main entry; for other non-track files the
				// preview is searched by short name. Tracks get no thumbnail.
				if(miscFileName.Contains(".thumbnails")) {
					thumbnailName = miscFileName;
					miscFileName = getEntryNameFromThumb(miscFileName, fileType);
				} else if(fileType != FileType.TRACK) {
					var shortName = GetShortName(miscFileName, fileType);
					thumbnailName = FindPreviewItemName(shortName, fileType);
				}
				var szFile = GetItemStreamCopy(miscFileName, out itemVimed);
				if(szFile != null) {
					// The thumbnail goes up before the main file, and only when the main file
					// exists locally.
					PutThumbnail(thumbnailName, entryId);
					if(fileType == FileType.SCREENSHOT) {
						PutScreenshot(szFile, miscFileName, entryId, false, progress);
					} else {
						string[] metadata = null;
						if(fileType == FileType.TRACK) {
							ProcessTrackEntry(miscFileName, ref szFile, ref metadata);
						}
						S3Sample.BeginWritingAnObject(miscFileName, szFile, "", 
							metadata: metadata, 
							callback: ar => {
							szFile.Dispose();
						});
					}
				} else {
					Log.Write("PutMiscFile : skipped thumb '{0}', no corresponding entry exist", _entryName);
					res = Result.NoSuchRequestedFile2Write;
				}
			}
			return res;
		}
		#endregion MISC_ITEM
		/// <summary>
		/// Brings one remote entry into the local store. For JSON screenshots it downloads the
		/// preview, stores it as a thumbnail under a fresh guid and returns the updated JSON; on
		/// failure it returns the item unchanged. For other entries it copies the first remote
		/// thumbnail whose name starts with the item's thumbnail name.
		/// </summary>
		string updateThumbnailsFromCloudNoMarkers(string item, IEnumerable<string> remotedThumbnails)
		{
			var mark = DateTime.Now;
			MiscFileItem mobj;
			MemoryStream ms;
			Result res;
			if(IsJsonString(item)) {
				mobj = JsonMapper.ToObject<MiscFileItem>(item);
				ms = new MemoryStream();
				using(var sc = ScoreCounter.ProcessS3(0, 1f)) {
					res = Web.downloadStream(mobj.previewImageLink, ms);
					if(res == Result.OK) {
						sc.Size = ms.Length;
						ms.Position = 0;
						mobj.guid = Guid.NewGuid().ToString();
						var itemPath = MakeItemPath(FileType.SCREENSHOT, mobj.guid);
						var thumbName = ToThumbnailName(itemPath);
						saveItem(thumbName, ms, mark, true, FileType.SCREENSHOT);
						return JsonMapper.ToJson(mobj);
					}
					// Size -1 marks the counted transfer as failed.
					sc.Size = -1;
				}
			} else {
				var filename = ProjectFile.ExtractName(item);
				var thumbName = ToThumbnailName(filename);
				foreach(var tn in remotedThumbnails) {
					if(tn.StartsWith(thumbName)) {
						ms = new MemoryStream();
						S3Sample.ReadingAnObject(thumbName, ms, "");
						SaveItem(filename, null, FileType.UNDEFINED, mark, ms);
						break;
					}
				}
			}
			return item;
		}
		/// <summary>
		/// Brings lst in line with the remote list: removed entries are deleted locally with their
		/// previews and added ones are fetched. Returns false when GetLists reports nothing to do.
		/// </summary>
		bool ChangeFilesListNoMarkers(List<string> lst, IEnumerable<string> remoted, IEnumerable<string> remotedThumbnails, IComparer<string> comparer, EqualityComparer<string> eqComparer = null)
		{
			var ch = Belbevik.GetChanges(lst, remoted);
			List<string> toRemoveGUIDs;
			List<string> toAddGUIDs, toRemove, toAdd;
			if(!ch.GetLists(out toRemoveGUIDs, out toAdd, out toRemove, out toAddGUIDs, comparer, eqComparer))
				return false;

			var itemsCount = lst.Count;
			foreach(var r in toRemove) {
				string itemPath = null;
				try {
					// Entries that are not JSON throw here and are resolved by thumbnail name
					// below.
					var item = JsonMapper.ToObject<MiscFileItem>(r);
					if(item.id == -1)
						continue; // данные из вима именно об этом файле, мы их не будем удалять со стороны открытого вима, т.к. не знаем есть элемент с таким id на сервере или нет. А если мы его удалим и он там будет все так же, мы потом обломаемся... Хотя если мы уже считываем список с сервера...
					itemPath = MakeItemPath(FileType.SCREENSHOT, item.guid);
				} catch(JsonException) {
					// Not Json
				}
				lst.Remove(r);
				if(itemPath == null)
					itemPath = FromThumbnailName(ProjectFile.ExtractName(r));
				DeleteItemAndPreview(itemPath);
			}
			foreach(var item in toRemoveGUIDs) {
				lst.Remove(item);
			}
			foreach(var item in toAdd) {
				lst.Add(updateThumbnailsFromCloudNoMarkers(item, remotedThumbnails));
			}
			foreach(var item in toAddGUIDs) {
				lst.Add(updateThumbnailsFromCloudNoMarkers(item, remotedThumbnails));
			}
			// Change is judged by list length only, e.g. one removal plus one addition leaves the
			// count equal and returns false.
			return itemsCount != lst.Count;
		}
		IEnumerable<ItemInfo> GetMiscItems()
		{
			foreach(var item in miscItems) {
				yield return item;
			}
		}
		public override void ClearScreenshotsCache() 
		{
			screenshotList = null;
		}
		/// <summary>
		/// Only screenshots are supported; any other type returns ArgumentError. The result list is
		/// cached until ClearScreenshotsCache.
		/// </summary>
		protected override Result GetScreenshotsOrTracks(FileType fileType, out List<MiscFileItem> list)
		{
			var res = Result.NoSuchRemoteFile;
			list = null;
			var dir = ItemsInfo[(int)(fileType)].Dir;
			if(fileType == FileType.SCREENSHOT) {
				if(screenshotList != null) {
					list = screenshotList;
					return Result.OK;
				}
				var data = Web.Request(Web.Methods.screenShotList, 
					out 
					res, 
					Web.PROJECT_ID_TAG, Params.bucketName);
				if(res != Result.OK)
					return res;
				// An empty remote list is passed on to the local listing.
				var isRemoteEmpty = data.Count == 0;
				
				var lstLocal = getLocalCopyMiscFiles(ItemsInfo[2].Dir, isRemoteEmpty);
				if(lstLocal != null) {
					// due to bug in v.5.2.999.49064 check files for correctness 
					bool deleteSome = false;
					// Any local entry that is not a valid JSON object has its file deleted, and
					// then the whole local list is emptied so every remote screenshot is fetched
					// again.
					foreach(var item in lstLocal) {
						try {
							var lData = JsonMapper.ToObject(item);
							if(lData.GetJsonType() == LitJson.JsonType.None) {
								DeleteItemAndPreview(FromThumbnailName(ProjectFile.ExtractName(item)));
								deleteSome = true;
							}
						} catch(JsonException) {
							DeleteItemAndPreview(FromThumbnailName(ProjectFile.ExtractName(item)));
							deleteSome = true;
						}
					}
					if(deleteSome)
						lstLocal.Clear();
					// The cache is assigned before it is filled, so it refers to the same list
					// that is returned.
					screenshotList = list = new List<MiscFileItem>(data.Count);
					List<string> remoted = new List<string>();
					foreach(JsonData d in data) {
						var url = d["url"];
						var im = new MiscFileItem
						{
							id = (int)d["id"],
							title = (string)d["title"],
							previewImageLink = (string)url["small"],
							fullImageLink = (string)url["original"],
						};
						// Screenshots whose title marks them as the project preview are left out
						// of both the returned and the compared lists.
						if(isProjectPreviewTitle(im.title))
							continue;
						list.Add(im);
						var json = JsonMapper.ToJson(im);
						remoted.Add(json);
					}
					// try thumbnails:
					bool hasChanges = ChangeFilesListNoMarkers(lstLocal, remoted, remoted, new ScreenshotComparer(), new ScreenshotEqComparer());
                    // OK signals that the local copy changed; an unchanged copy gives
                    // NoSuchRemoteFile though list is still filled. With no local copy the OK from
                    // the request stands.
                    if(hasChanges)
						res = Result.OK;
					else
						res = Result.NoSuchRemoteFile;
				}
			} else {
				res = Result.ArgumentError;
			}
			return res;
		}
		/// <summary>
		/// Queues both the main entry and its thumbnail for deletion, building the thumbnail path
		/// from the item name when none is given.
		/// </summary>
		static internal void addToDeletedList(FileType type, string thumbName, string itemName, List<string> objectsToDelete)
		{
			if(string.IsNullOrEmpty(thumbName))
				thumbName = MakeItemPath(type, itemName, true);
			objectsToDelete.Add(getEntryNameFromThumb(thumbName, type));
			objectsToDelete.Add(thumbName);
		}
		/// <summary>
		/// Applies change lists per misc category: uploads changed and added items, deletes removed
		/// ones, then updates the matching group in Params.miscFiles. Returns NoSuchRemoteFile when
		/// no category has changes.
		/// </summary>
		internal Result CommitMiscFiles(IDictionary<string, vib.difference.Changes> categoryMap, BelbevikProgressArgs progress)
		{
			var res = Result.NoSuchRemoteFile;
			int categoriesCount = 0;
			vib.difference.Changes changes;
			foreach(var info in GetMiscItems()) {
				if(categoryMap.TryGetValue(info.Dir, out changes))
					categoriesCount++;
			}
			if(categoriesCount == 0)
				return Result.NoSuchRemoteFile;
			ScoreCounter.InitIfNotExist(0, SyncOperation.UpdateItems);
			// Progress is split evenly, e.g. two categories give 0.5 each, and four changed items
			// in one get 0.125 of the total each.
			float step = 1f / (categoriesCount > 0 ? categoriesCount : 1);
			foreach(var info in GetMiscItems()) {
				var category = info.Dir;
				if(!categoryMap.TryGetValue(category, out changes))
					continue;
				var categoryProgress = progress.Child(step, "commit" + category);
				IComparer<string> comparer;
				if(info.Type == FileType.SCREENSHOT)
					comparer = new ScreenshotComparer();
				else
					comparer = new RevisionControl.VimItemCompare();
				List<string> removed, added, deleted, changed;
				if(!changes.GetLists(out removed, out added, out deleted, out changed, comparer, null))
					continue;
				// Items that fail to upload are removed and the index stepped back so the next
				// item is not skipped; they are then not recorded in the group.
				for(int i = 0; i < changed.Count; i++) {
					string changedItem;
					if(PutMiscFile(changed[i], info.Type, out changedItem, categoryProgress.Child(1f / changed.Count, "commitItem" + i)) == Result.OK) {
						if(changedItem != null)
							changed[i] = changedItem;
						res = Result.OK;
					} else {
						changed.RemoveAt(i);
						i--;
					}
				}
				foreach(var item in added) {
					string changedItem;
					if(PutMiscFile(item, info.Type, out changedItem, null) == Result.OK)
						res = Result.OK;
				}
				var objectsToDelete = new List<string>();
				foreach(var item in deleted) {
					if(info.Type == FileType.SCREENSHOT) {
						var screenshot = JsonMapper.ToObject<MiscFileItem>(item);
						// Screenshots are deleted on the web service by id, and res takes that
						// request's outcome; other files are queued for one S3 batch delete.
						Web.Request(Web.Methods.screenShotDelete, out res, Web.SCREENSHOT_ID_TAG, screenshot.id.ToString());
					} else {
						var thumbName = ProjectFile.ExtractName(item);
						addToDeletedList(info.Type, thumbName, null, objectsToDelete);
					}
				}
				MiscFilesGroup group = null;
				if(Params.miscFiles == null) {
					Params.miscFiles = new List<MiscFilesGroup>();
				} else {
					foreach(var existingGroup in Params.miscFiles) {
						// A group matches by its type or by its first item starting with the
						// category name; otherwise a new group is created and added.
						if(existingGroup.type == category || existingGroup.items.Count > 0 && existingGroup.items[0].StartsWith(category)) {
							group = existingGroup;
							break;
						}
					}
				}
				if(group == null) {
					group = new MiscFilesGroup(category) { items = new List<string>() };
					Params.miscFiles.Add(group);
				}
				foreach(var item in removed)
					group.items.Remove(item);
				foreach(var item in deleted)
					group.items.Remove(item);
				group.items.AddRange(added);
				// Entries in this group are JSON screenshots: each changed one replaces the entry
				// with the same guid, and non-JSON entries met during the search are removed.
				if(group.type == ItemsInfo[2].Dir) {
					foreach(var item in changed) {
						var changedScreenshot = JsonMapper.ToObject<MiscFileItem>(item);
						// The loaded screenshot with the same title gets the server id so
						// in-memory state matches the stored entry.
						var loaded = vim.MiscFilesAPI.Instance.GetLoaded(changedScreenshot.title);
						if(loaded != null)
							loaded.id = changedScreenshot.id;
						for(int j = 0; j < group.items.Count; j++) {
							var groupItem = group.items[j];
							if(!IsJsonString(groupItem)) {
								group.items.RemoveAt(j);
								j--;
							} else {
								var existing = JsonMapper.ToObject<MiscFileItem>(groupItem);
								if(changedScreenshot.guid == existing.guid) {
									group.items[j] = item;
									break;
								}
							}
						}
					}
				} else {
					group.items.AddRange(changed);
				}
				S3Sample.DeleteObjects(objectsToDelete);
				// Any processed category makes the overall result OK, even after a failed delete
				// request.
				res = Result.OK;
			}
			return res;
		}
		/// <summary>
		/// Commits a new scene with header, scene and new flags, plus the Vimed flags when
		/// SyncVimed is set; revisionStr must parse as an integer or int.Parse throws.
		/// </summary>
		internal Result PutNewScene(DateTime vimDate, string revisionStr, BelbevikProgressArgs progress, out Changes changes)
		{
			GetSceneName();
			int revision = int.Parse(revisionStr);
			changes = new Changes
			{
				flags = SceneChangedFlags.Header | SceneChangedFlags.Scene | SceneChangedFlags.New
					| (Params.SyncVimed ? SceneChangedFlags.Vimed | SceneChangedFlags.SyncVimed : 0)
			};
			return PutScene(ref changes, vimDate, revision, null, progress);
		}
	}
}
