/*
 * Opens or creates a remote-backed project and reads its data from cloud storage through S3Sample
 * helpers. The vim table is a JSON text. It is rebuilt from the newest full stored revision by
 * replaying the line-based diff revisions stored after it, and fixJsonTextAfterMerge then repairs
 * separators that the line splicing breaks. Content files are fetched through presigned URLs into
 * a side file, checked against a hash, decompressed when flagged, and moved into place. Concurrent
 * requests for the same local path share one download, and all their callbacks get its result. The
 * file also handles screenshot preview titles and uploads, compressed per-revision string objects,
 * and the category-to-chunk-id map, which is stored as text lines.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Collections.Specialized;

using vib;

namespace amazon.lib
{
    partial class BelbevikProject : Project
    {
        private Dictionary<string, BelbevikProgressArgs> key2Progress = new Dictionary<string, BelbevikProgressArgs>();
        /// <summary>
        /// Guards the clear-and-refill of categoryChunks in getChunksFromStream.
        /// </summary>
        private object categoryChunksLock = new object();
        private object categoryLoadedBinaryChunksLock = new object();
        private object categoryLoadedBinaryGroupsLock = new object();
        private object categoryLoadedTextChunksLock = new object();

        /// <summary>
        /// Private, so instances come only from the static factories below, each of which opens or
        /// creates storage right after construction.
        /// </summary>
        private BelbevikProject(string path) : base(path)
        {
        }

        /// <summary>
        /// Always false, so this project type is always treated as remote-backed.
        /// </summary>
        public override bool IsLocal { get { return false; } }

        /// <summary>
        /// Returns the project only if its storage opened; otherwise it disposes the project and
        /// returns null. readOnly selects FileAccess.Read instead of ReadWrite. If reading the
        /// revision parameters throws, the error is logged, the half-opened project is disposed and
        /// the exception is rethrown, so a caller never gets a partly initialised project.
        /// </summary>
        public static Project Open(string pathOrName, string bucketName = null, bool readOnly = false, bool throwEx = false)
        {
            BelbevikProject p = new BelbevikProject(pathOrName);
            p.OpenStorage(p.ProjectPath, readOnly ? FileAccess.Read : FileAccess.ReadWrite, throwEx);

            try
            {
                if (p.IsOpened)
                {
                    // Revision parameters for bucketName are read only after storage is open,
                    // because they are read through that storage.
                    p.Prj4_getRevisionParamsLocal(bucketName);
                    return p;
                }
                else
                {
                    p.Dispose();
                    return null;
                }
            }
            catch (Exception e)
            {
                Log.Write("ERROR at Project.Open : {0} [{1}]", e, p.ProjectPath);
                p.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Unlike Open, never returns null and never disposes on failure, so any error handling
        /// after OpenFromFile is left to the caller.
        /// </summary>
        public static BelbevikProject Create(string pathOrName, string bucketName = null, FileAccess access = FileAccess.ReadWrite)
        {
            BelbevikProject p = new BelbevikProject(pathOrName);
            p.OpenFromFile(bucketName, access);
            return p;
        }

        /// <summary>
        /// Same factory pattern as Create, but backed by folder storage that is created if it does
        /// not exist yet.
        /// </summary>
        public static BelbevikProject OpenOrCreateFolderStorage(string pathOrName, string bucketName = null)
        {
            BelbevikProject p = new BelbevikProject(pathOrName);
            p.openOrCreateFolderStorage(bucketName);
            return p;
        }
        /// <summary>
        /// Folder-storage counterpart that only opens and does not create.
        /// </summary>
        public static BelbevikProject OpenFolderStorage(string pathOrName, string bucketName = null)
        {
            BelbevikProject p = new BelbevikProject(pathOrName);
            p.openFolderStorage(bucketName);
            return p;
        }

        /// <summary>
        /// Reads the cached copy of vimName (FileType.JustCopy) and returns its decompressed UTF-8
        /// JSON together with the hash, size and timestamp of that copy. All outputs are reset
        /// first, so they hold null, zero or default values when ERROR is returned.
        /// </summary>
        internal Result LoadVimTableRemoteCopy(string vimName, out string json_scene_local, out ulong? localCopyHash, out long size, out DateTime date)
        {
            json_scene_local = null;
            localCopyHash = null;
            size = 0;
            date = new DateTime();

            DateTime tm;
            using (MemoryStream localCopy = GetItemStreamCopy(vimName, out tm, FileType.JustCopy))
            {
                if (localCopy == null)
                {
                    RevisionControl.ErrorMessage = "No local copy";
                    return Result.ERROR;
                }

                // Hash and size are taken from the compressed bytes as stored, not from the
                // decompressed text.
                localCopyHash = Hash.Long(localCopy);
                size = localCopy.Length;
                using (MemoryStream msOut = Utils.Decompress2Stream(localCopy, null, new MemoryStream()) as MemoryStream)
                {
                    // GetBuffer returns the whole internal buffer, which can be longer than the
                    // written data and padded with zero bytes; the TrimEnd below strips those '\0'
                    // together with trailing spaces and newlines.
                    json_scene_local = Encoding.UTF8.GetString(msOut.GetBuffer());
                    json_scene_local = json_scene_local.TrimEnd(' ', '\n', '\0');
                }
            }
            date = tm;
            return Result.OK;
        }

        /// <summary>
        /// Reads the metadata of the object named prefix plus revision and parses its "Hash" entry
        /// into remoteHash. Returns ERROR_NOT_FOUND when the metadata can't be read. Returns
        /// ERROR_FILE when the entry is missing or isn't a ulong; in that case every metadata key
        /// and value is appended to ErrorMessage.
        /// </summary>
        static Result getRemoteVimTableHash(string vimTablePrefix, int remoteHeaderRevision, out ulong remoteHash)
        {
            remoteHash = 1;
            NameValueCollection metaRemote;
            const bool FULL_NAME = false;
            // The key is plain concatenation: prefix "vim_" and revision 5 give "vim_5".
            if (!S3Sample.ReadingMetadata(vimTablePrefix + remoteHeaderRevision,
                                          out metaRemote, FULL_NAME) || metaRemote == null)
            {
                RevisionControl.ErrorMessage = "no metadata";
                return Result.ERROR_NOT_FOUND;
            }
            string hashInMeta = S3Sample.tryGetMetadata(metaRemote, "Hash");
            if (!ulong.TryParse(hashInMeta, out remoteHash))
            {
                string[] toFormat = new string[metaRemote.Count];
                int i = 0;
                // Builds "key : value" strings so the whole metadata set appears in one error
                // message.
                foreach (string key in metaRemote)
                    toFormat[i++] = string.Format("{0} : {1}", key, metaRemote[key]);
                RevisionControl.ErrorMessage += string.Format(" No remote CRC for {0}, meta: {1}",
                                        vimTablePrefix + remoteHeaderRevision, string.Join(" ", toFormat));
                return Result.ERROR_FILE;
            }
            return Result.OK;
        }

        /// <summary>
        /// Rebuilds the vim table JSON for revision. It finds the newest full (non-diff) revision
        /// above localRevision, or falls back to the caller's local JSON. Then it replays every
        /// diff revision above that base in ascending order. Progress reaches 0.4 once the base is
        /// ready, and the remaining 0.6 is spread over the diffs.
        /// </summary>
        static internal string getRemoteVimTable(string vimTableKeyPrefix, int revision, int localRevision,
                                                    ref string json_scene_local,
                                                    BelbevikProgressArgs progress)
        {
            // nothing to combine
            if (localRevision == revision)
                localRevision = 0;

            // FIND difference versions with local
            List<int> revsWithDiffVersion = new List<int>();
            // Walks down from revision. Example: revision 7, localRevision 4, and 7 and 6 carry
            // "storediff" while 5 doesn't. The loop breaks at lastRevVersion 5 with
            // revsWithDiffVersion [6, 7]. If no full revision is met, lastRevVersion ends at
            // localRevision, and the local JSON becomes the base.
            int lastRevVersion = revision;
            for (; lastRevVersion > localRevision; --lastRevVersion)
            {
                NameValueCollection metaRemote;
                // A revision whose metadata can't be read is skipped: it is neither counted as a
                // diff nor does it end the walk.
                if (S3Sample.ReadingMetadata(vimTableKeyPrefix + lastRevVersion, out metaRemote))
                {
                    bool isDiff = metaRemote != null && !string.IsNullOrEmpty(S3Sample.tryGetMetadata(metaRemote, "storediff"));
                    // Inserting at the front keeps the list ascending even though the walk goes
                    // downward.
                    if (isDiff)
                        revsWithDiffVersion.Insert(0, lastRevVersion);
                    else
                        break;
                }
            }

            bool loadedFromStorage = false;
            // SCENE JSON
            byte[] msJsonLocBytes;
            string baseJson = json_scene_local;
            // Loads the base from storage when there is no local JSON, or when a full revision
            // newer than the local one was found. Otherwise the caller's JSON is the base for the
            // diffs.
            if (string.IsNullOrEmpty(json_scene_local) || lastRevVersion > localRevision)
            {
                using (MemoryStream msJsonLocal = new MemoryStream())
                {
                    S3Sample.ReadingAnObject(vimTableKeyPrefix + lastRevVersion.ToString(CultureInfo.InvariantCulture), msJsonLocal, "", null);
                    msJsonLocBytes = Utils.Decompress(msJsonLocal, null, null);
                    baseJson = Encoding.UTF8.GetString(msJsonLocBytes);
                    // A non-empty json_scene_local is never overwritten, even when a newer base
                    // was fetched; only an empty one is filled.
                    if (string.IsNullOrEmpty(json_scene_local))
                        json_scene_local = baseJson;
                    loadedFromStorage = true;
                }
            }

            string ret = null;
            {
                using (StringWriter resJson = new StringWriter(CultureInfo.InvariantCulture))
                {
                    // Fixes the line ending to "\n", so the rebuilt text splits into the same
                    // lines on every platform.
                    resJson.NewLine = "\n";
                    resJson.Write(baseJson);

                    progress.SetValue(0.4f);
                    // Revisions above the base are replayed; when the base already is revision,
                    // the text is returned without merging.
                    if (lastRevVersion != revision)
                    {
                        foreach (var loadRev in revsWithDiffVersion)
                        {
                            // Each diff applies to the output of the previous one: the current
                            // text is split into lines and the writer is emptied to receive the
                            // next version.
                            StringReader rdr = new StringReader(resJson.ToString());
                            resJson.GetStringBuilder().Length = 0;
                            List<string> currentRevLines = new List<string>();
                            string line;
                            while ((line = rdr.ReadLine()) != null)
                            {
                                currentRevLines.Add(line);
                            }

                            using (MemoryStream msDiff = new MemoryStream())
                            {
                                S3Sample.ReadingAnObject(vimTableKeyPrefix + loadRev.ToString(CultureInfo.InvariantCulture), msDiff, "", null);
                                int lastLine = 0;
                                int lastInsertLine = 0;
                                using (BinaryReader br = new BinaryReader(Utils.Decompress2Stream(msDiff, null, null)))
                                {
                                    // Diff layout: an int32 count, then per item four int32s
                                    // (deletedA, insertedB, StartA, StartB) followed by insertedB
                                    // strings in BinaryReader's length-prefixed format. All items
                                    // are read before any is applied.
                                    int numDiffs = br.ReadInt32();
                                    difff[] items = new difff[numDiffs];
                                    for (int i = 0; i < numDiffs; i++)
                                    {
                                        items[i] = new difff();
                                        difference.Diff.Item it = new difference.Diff.Item();
                                        it.deletedA = br.ReadInt32();
                                        it.insertedB = br.ReadInt32();
                                        it.StartA = br.ReadInt32();
                                        it.StartB = br.ReadInt32();
                                        items[i].item = it;
                                        if (it.insertedB > 0)
                                        {
                                            items[i].inserted = new string[it.insertedB];
                                            for (int j = 0; j < it.insertedB; ++j)
                                            {
                                                items[i].inserted[j] = br.ReadString();
                                            }
                                        }
                                    }
                                    // StartB indexes the new text and lastLine tracks the old
                                    // text; StartA is not consulted. Example: old [a,b,c,d] and
                                    // one item with StartB 1, deletedA 1 and inserted [x,y]. The
                                    // code copies a, skips b, writes x and y, and the tail then
                                    // copies c and d, giving [a,x,y,c,d]. Items must come in
                                    // ascending StartB order, because the copy loop only moves
                                    // forward.
                                    foreach (var item in items)
                                    {
                                        var it = item.item;
                                        var inserted = item.inserted;
                                        for (; lastInsertLine < it.StartB; ++lastInsertLine)
                                        {
                                            // If StartB reaches past the remaining old lines, this
                                            // indexing throws ArgumentOutOfRangeException.
                                            string copyLine = currentRevLines[lastLine];
                                            ++lastLine;
                                            resJson.WriteLine(copyLine);
                                        }
                                        lastLine += it.deletedA;
                                        for (int c = 0; c < it.insertedB; ++c)
                                            resJson.WriteLine(inserted[c]);
                                        lastInsertLine += it.insertedB;
                                    }
                                    // last part of the file is not changed
                                    for (; lastLine < currentRevLines.Count; ++lastLine)
                                    {
                                        resJson.WriteLine(currentRevLines[lastLine]);
                                    }
                                }
                            }
                            // Each diff adds 0.6/(revision - lastRevVersion). For revision 7 with
                            // base 5, two diffs add 0.3 each, so progress ends near 1.0.
                            progress.Increment(0.6f / (revision - lastRevVersion));
                        }
                        // Joining diff lines can leave a missing or extra separator where hunks
                        // meet, so the merged text is re-parsed and patched.
                        ret = fixJsonTextAfterMerge(resJson.ToString());
                    }
                    else if (loadedFromStorage)
                    {
                        // No diff was needed and the base fetched above already is the requested
                        // revision.
                        ret = baseJson;
                    }
                    else
                    {
                        using (MemoryStream msJsonLocal = new MemoryStream())
                        {
                            // Reached when nothing is pending and nothing was fetched, for example
                            // when revision is not above localRevision; the full object for
                            // revision is read directly.
                            S3Sample.ReadingAnObject(vimTableKeyPrefix + revision.ToString(CultureInfo.InvariantCulture),
                                msJsonLocal, "", null);
                            ret = Encoding.UTF8.GetString(Utils.Decompress(msJsonLocal, null, null));
                        }
                    }
                    char[] toTrim = { ' ', '\n', '\0' };
                    ret = ret.TrimEnd(toTrim);
                    return ret;
                }
            }
        }

        /// <summary>
        /// Parses the text with LitJson in a loop, fixing one spot per failed parse. After a
        /// failure it walks back from the reader position to the nearest line break. If the parser
        /// lists a comma among the expected symbols, a ',' is inserted there; otherwise that
        /// line-break character is removed. The loop ends when a parse succeeds or when no line
        /// break is found before the failure point; in that case the text is returned as it stands.
        /// </summary>
        static string fixJsonTextAfterMerge(string text)
        {
            while (true)
            {
                StringReaderWithPos strReader = new StringReaderWithPos(text);
                LitJson.JsonReader jsonReader = new LitJson.JsonReader(strReader);
                try
                {
                    LitJson.JsonMapper.ToObject(jsonReader);
                }
                catch (Exception) // problem now only separatoring coma
                {
                    // Key looked up in ExpectedSymbols to ask whether a separator is expected at
                    // the failure point.
                    const int comaToken = 44;
                    var expectedMap = jsonReader.ExpectedSymbols();
                    bool isComaExpected = false;
                    if (expectedMap != null)
                    {
                        int[] items;
                        isComaExpected = expectedMap.TryGetValue(comaToken, out items);
                    }
                    // StringReaderWithPos exposes how far the reader got, which is the start of
                    // the backward scan. Index 0 is never examined, because the scan stops when
                    // readPos reaches 0.
                    var readPos = strReader.Pos;
                    while (readPos > 0 )
                    {
                        if (text[readPos] == '\n' || text[readPos] == '\r')
                        {
                            if (isComaExpected)
                            {
                                text = text.Insert(readPos, ",");
                            }
                            else
                            {
                                text = text.Remove(readPos, 1);
                            }
                            break;
                        }
                        --readPos;
                    }
                    // No line break was found before the failure point, so there is nothing left
                    // to patch and the loop stops.
                    if (readPos <= 0)
                        break;
                    continue;
                }
                break;
            }
            return text;
        }

        /// <summary>
        /// Gathers every non-empty path of all content items and requests them as one batch. An
        /// item path is kept only when its location has cloud flag bit 2 and a local path. A null
        /// content list answers ERROR_BAD_RESULT, and any path with a null location answers
        /// ERROR_FILE before anything is requested. A null answer makes the call do nothing.
        /// </summary>
        public void RequestAllContent(Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            if (answer == null)
                return;
            List<Project.IContent> allContent = Prj4_AllContent();
            if (allContent == null)
            {
                answer(new ResultInfo(Result.ERROR_BAD_RESULT));
                return;
            }
            List<RequestContentItem> items = new List<RequestContentItem>(allContent.Count);
            foreach (IContent item in allContent)
            {
                int num = item.Pathes();
                for (int i = 0; i < num; ++i)
                {
                    if (!item.IsEmpty(i))
                    {
                        RequestContentItem item2 = new RequestContentItem
                        {
                            cloudPath = item.CloudPathByIndex(i),
                            localPath = item.FullLocalPathByIndex(i),
                            location = item.GetLocation(i)
                        };
                        if (item2.location == null)
                        {
                            answer(new ResultInfo(Result.ERROR_FILE, null, null));
                            return;
                        }
                        // Bit 2 is the flag the single-item overload logs as CLOUD_EXIST; paths
                        // without it or without a local path are skipped rather than failing the
                        // batch.
                        if ((item2.location.cloud_flags & 2) != 0
                            && !string.IsNullOrEmpty(item2.localPath))
                        {
                            items.Add(item2);
                        }
                    }
                }
            }
            RequestContent(items, answer, progress, numAttemps, priority);
        }

        public void RequestContent(List<RequestContentItem> items,
            Action<ResultInfo> answer, ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1)
        {
            RequestContent(items, 0, answer, progress, numAttemps, priority);
        }
        /// <summary>
        /// Calls answer exactly once: OK when every item succeeded, the first failing item's
        /// ResultInfo, or ERROR_CANCEL on cancellation. Per-item progress is merged into progress
        /// as a size-weighted sum.
        /// </summary>
        public void RequestContent(List<RequestContentItem> items, int timeout,
            Action<ResultInfo> answer, ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1)
        {
            if (answer == null)
                return;
            bool hasSizes = true;
            bool allHasLocalFiles = true;
            long totalsizes = 0;
            foreach (RequestContentItem item in items)
            {
                totalsizes += item.location.cloud_size;
                if (item.location.cloud_size == 0)
                    hasSizes = false;
                // Only files that are present count here, and items with an empty localPath don't
                // clear the flag. Existing files are not hash-checked at this point, and an empty
                // list answers OK at once.
                if (!string.IsNullOrEmpty(item.localPath) && !File.Exists(item.localPath))
                    allHasLocalFiles = false;
            }
            if (allHasLocalFiles)
            {
                if (progress != null)
                    progress.set(1);
                answer(ResultInfo.Ok);
                return;
            }

            int num = items.Count;
            List<float> items_scale = new List<float>(num);
            // Weights follow cloud sizes: 300 and 100 bytes give 0.75 and 0.25. If any size is
            // zero, every item gets an equal share of 1/num.
            if (hasSizes)
            {
                foreach (RequestContentItem item in items)
                {
                    items_scale.Add(item.location.cloud_size * 1f / totalsizes);
                }
            }
            else
            {
                float scale = 1f / num;
                foreach (RequestContentItem item in items)
                {
                    items_scale.Add(scale);
                }
            }
            List<bool> items_complete = new List<bool>(num);
            List<ProgressAsync> items_progress = new List<ProgressAsync>(num);
            // Marks pending items complete before cancelling them, so their later callbacks return
            // early and answer is not called a second time.
            Action cancelAll = () => {
                for (int i = 0; i < num; i++)
                {
                    if (!items_complete[i])
                    {
                        items_complete[i] = true;
                        items_progress[i].CancelRequest();
                    }
                }
            };
            Func<bool> isAllComplete = () => {
                for (int i = 0; i < num; i++)
                {
                    if (!items_complete[i])
                        return false;
                }
                return true;
            };
            if (progress != null)
            {
                progress.AddCancelRequestListener(() => {
                    // The items list is the single lock shared by this listener, the progress
                    // callbacks, the completion callbacks and the launch loop, so completion flags
                    // and answer calls never interleave.
                    lock (items)
                    {
                        if (!isAllComplete())
                        {
                            cancelAll();
                            answer(new ResultInfo(Result.ERROR_CANCEL));
                        }
                    }
                });
            }
            // Starts at -1 so the first computed value is always reported; after that, only
            // changes larger than 0.01 are forwarded.
            float value_reported = -1;
            for (int i = 0; i < num; i++)
            {
                items_complete.Add(false);
                // Each item's progress update recomputes the weighted total over all items and
                // sums their operation counters; op_part ends up as the last item's part. Outer
                // cancellation is also detected here on every update.
                ProgressAsync p1 = new ProgressAsync((pr) => {
                    if (progress != null)
                    {
                        lock (items)
                        {
                            if (progress.isCancelRequest())
                            {
                                if (!isAllComplete())
                                {
                                    cancelAll();
                                    answer(new ResultInfo(Result.ERROR_CANCEL));
                                }
                            }
                            else
                            {
                                float val = 0; long op_completed = 0, op_total = 0;
                                int op_part = 0;
                                for (int j = 0; j < num; j++)
                                {
                                    val += items_progress[j].Get() * items_scale[j];
                                    
                                    long op_completed2, op_total2;
                                    op_part = items_progress[j].GetOperation(out op_completed2, out op_total2);
                                    op_completed += op_completed2; op_total += op_total2;
                                }
                                if (Math.Abs(value_reported - val) > 0.01)
                                {
                                    value_reported = val;
                                    progress.setOperation(op_part, op_completed, op_total);
                                    progress.set(val);
                                }
                            }
                        }
                    }
                });
                items_progress.Add(p1);
            }
            // Holding the lock while issuing requests makes completions on other threads wait
            // until every request is issued. The loop stops once the next item is already marked
            // complete, which only cancelAll can have done at that point.
            lock (items)
            {
                for (int i = 0; i < num; i++)
                {
                    int indx = i;
                    if (items_complete[indx])
                        return;
                    RequestContent(items[indx],
                        timeout,
                        (ResultInfo resInfo, string filename) => {
                            lock (items)
                            {
                                if (items_complete[indx]) // already
                                    return;
                                items_complete[indx] = true;
                                // A success answers only when it is the last item to finish; a
                                // failure cancels the rest and passes its own ResultInfo through.
                                if (resInfo.res == Result.OK)
                                {
                                    if (isAllComplete())
                                    {
                                        answer(resInfo);
                                    }
                                }
                                else
                                {
                                    cancelAll();
                                    answer(resInfo);
                                }
                            }
                        },
                        items_progress[indx],
                        numAttemps,
                        priority);
                }
            }
        }
        public void RequestContent(RequestContentItem item, Action<ResultInfo, string> answer,
            ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1)
        {
            RequestContent(item, 0, answer, progress, numAttemps, priority);
        }
        /// <summary>
        /// Ensures the file for item exists at localPath. An existing file is reused if it has no
        /// expected hash or its hash matches; otherwise it is deleted and downloaded again.
        /// Concurrent calls for the same path share one download, whose waiters are listed in
        /// requestsContent. Early exits before registration call answer directly; later outcomes go
        /// through doAnswer so that every waiter is notified.
        /// </summary>
        public void RequestContent(RequestContentItem item, int timeout,
            Action<ResultInfo, string> answer,
            ProgressAsyncInterface progress = null,
            int numAttemps = -1, int priority = 1)
        {
            if (answer == null)
                return;
            if (string.IsNullOrEmpty(item.localPath))
            {
                Log.Write("RequestContentItem.localPath == null, Cancel");
                answer(new ResultInfo(Result.BAD_PARAM, "RequestContentItem.localPath == null", null), null);
                return;
            }
            // Lowercased so that paths differing only in case share one download and one waiter
            // list.
            string keyRequest = item.localPath.ToLowerInvariant();
            // Removes the waiter list under the lock and invokes the callbacks outside it, so a
            // callback can start a new request for the same path. An exception in one callback is
            // logged and does not stop the others.
            Action<ResultInfo, string> doAnswer = (ResultInfo resInfo, string path) => {
                List<Action<ResultInfo, string>> answers = null;
                lock (requestsContent)
                {
                    if (requestsContent.ContainsKey(keyRequest))
                    {
                        answers = requestsContent[keyRequest];
                        requestsContent.Remove(keyRequest);
                    }
                }
                if (answers != null)
                {
                    foreach (Action<ResultInfo, string> a in answers)
                    {
                        try
                        {
                            a(resInfo, path);
                        }
                        catch (Exception e)
                        {
                            Log.Write("{0}", e.ToString());
                        }
                    }
                }
            };
            if (File.Exists(item.localPath))
            {
                // location.hash is compared with the local file, while cloud_hash below is
                // compared with the downloaded file; zero means no check.
                if (item.location.hash != 0)
                {
                    ulong file_hash = Hash.file(0, item.localPath, -1);
                    if (file_hash == item.location.hash)
                    {
                        if (progress != null)
                        {
                            progress.setOperation(0, item.location.cloud_size, item.location.cloud_size);
                            progress.set(1);
                        }
                        answer(ResultInfo.Ok, item.localPath);
                        return;
                    }
                    else
                    {
                        // If a download for this path is already running, the caller joins it
                        // instead of deleting the file that download will replace.
                        lock (requestsContent)
                        {
                            if (requestsContent.ContainsKey(keyRequest))
                            {
                                requestsContent[keyRequest].Add(answer);
                                return;
                            }
                        }
                        try
                        {
                            File.Delete(item.localPath);
                            Log.Write("Bad hash. delete file {0}", item.localPath);
                        }
                        catch (Exception e)
                        {
                            Log.Write("{0}", e.ToString());
                            answer(new ResultInfo(Result.ERROR_FILE, e.Message, e), null);
                            return;
                        }
                    }
                }
                else
                {
                    if (progress != null)
                    {
                        progress.setOperation(0, item.location.cloud_size, item.location.cloud_size);
                        progress.set(1);
                    }
                    answer(ResultInfo.Ok, item.localPath);
                    return;
                }
            }
            // Checked before registering, so offline requests fail at once and leave no entry in
            // requestsContent.
            if (!Web.LastConnected)
            {
                answer(new ResultInfo(Result.ERROR_NO_CONNECTION), null);
                return;
            }
            // The first caller for a path creates the waiter list and carries on to download;
            // later callers append themselves and return.
            lock (requestsContent)
            {
                if (requestsContent.ContainsKey(keyRequest))
                {
                    requestsContent[keyRequest].Add(answer);
                    return;
                }
                else
                {
                    List<Action<ResultInfo, string>> a = new List<Action<ResultInfo, string>>();
                    a.Add(answer);
                    requestsContent.Add(keyRequest, a);
                }
            }
            // From here every exit goes through doAnswer, so all registered waiters get the result
            // and the path's entry is removed.
            if ((item.location.cloud_flags & 2) == 0)
            {
                Log.Write("RequestContentItem {0}, no CLOUD_EXIST flag, Cancel", item.localPath);
                doAnswer(new ResultInfo(Result.ERROR_FILE, 
                                        "RequestContent : no CLOUD_EXIST flag", null), null);
                return;
            }
            string cloudPath = this.Params.bucketName + "/" + item.cloudPath;
            // Example: bucket "b" and cloudPath "dir\f.bin" give "b/dir/f.bin".
            cloudPath = cloudPath.Replace('\\', '/');
            string url = getS3PresignedUrl(cloudPath, 120);
            if (url == null)
            {
                doAnswer(new ResultInfo(Result.ERROR_FILE), null);
                return;
            }
            // Downloads into "<localPath>_tmp_", so localPath appears only after verification and
            // the final move.
            string downloadPath = item.localPath + "_tmp_";
            Web.DownloadFileTry(url, downloadPath, timeout,
                (ResultInfo resInfo, NameValueCollection tmp0, bool tmp1) => {
                if (resInfo.res != Result.OK)
                {
                    doAnswer(resInfo, null);
                    return;
                }
                // Checked on the bytes as downloaded, before any decompression; a mismatch deletes
                // the temp file and reports ERROR_CRC.
                if (item.location.cloud_hash != 0)
                {
                    ulong hash = Hash.file(0, downloadPath, -1);
                    if (hash != item.location.cloud_hash)
                    {
                        try { File.Delete(downloadPath); } catch { }
                        Log.Write("RequestContentItem {0}, crc error, Cancel", item.localPath);
                        doAnswer(new ResultInfo(Result.ERROR_CRC, "download file crc error", null), null);
                        return;
                    }
                }
                // Bit 1 makes the download get decompressed into "<localPath>_tm2_", which then
                // replaces downloadPath as the file to move.
                if ((item.location.cloud_flags & 1) != 0)
                {
                    try
                    {
                        string txt = item.localPath + "_tm2_";
                        using (FileStream s = File.OpenRead(downloadPath))
                        using (FileStream o = File.Create(txt))
                        {
                            Utils.Decompress2Stream(s, null, o);
                        }
                        File.Delete(downloadPath);
                        downloadPath = txt;
                    }
                    catch (Exception e)
                    {
                        try { File.Delete(item.localPath + "_tm2_"); } catch { }
                        try { File.Delete(downloadPath); } catch { }
                        Log.Write("{0}", e.ToString());
                        Log.Write("RequestContentItem {0}, decompress exeption, Cancel", item.localPath);
                        doAnswer(new ResultInfo(Result.ERROR_CRC, e.Message, null), null);
                        return;
                    }
                }
                try
                {
                    // File.Move throws if localPath already exists. In that case both localPath
                    // and the temp file are deleted and ERROR_CRC is reported.
                    File.Move(downloadPath, item.localPath);
                }
                catch (Exception e)
                {
                    Log.Write("Bad move. delete file {0}", item.localPath);
                    try
                    {
                        File.Delete(item.localPath);
                    }
                    catch { }
                    try { File.Delete(downloadPath); }
                    catch { }
                    doAnswer(new ResultInfo(Result.ERROR_CRC, e.Message, null), null);
                    return;
                }
                doAnswer(ResultInfo.Ok, item.localPath);
            },
            progress, numAttemps, priority);
        }

        /// <summary>
        /// Builds two entries: index 0 with suffix "" for PreviewLink and index 1 with suffix
        /// "_thumb" for SmallPreviewLink. A link that is null leaves that entry's stream null.
        /// Downloaded streams are returned undisposed, so the caller owns them.
        /// </summary>
        private ScreenshotInfo[] getScreenShot(string vimName, BelbevikProgressArgs progress = null)
        {
            ScreenshotInfo[] ret = new ScreenshotInfo[2];
            string[] suffixes = new string[] { "", "_thumb" };
            string[] postfixes = new string[] { "", "_small" };
            string[] links = new string[] { S3Sample.RemoteHeader.PreviewLink, 
                                            S3Sample.RemoteHeader.SmallPreviewLink };
            for (int i = 0; i < suffixes.Length; ++i)
            {
                string suffix = suffixes[i];
                string postfix = postfixes[i];
                ret[i] = new ScreenshotInfo();
                ret[i].suffix = suffix;
                if (links[i] != null)
                {
                    MemoryStream s2 = new MemoryStream();
                    Web.downloadStream(links[i], s2, null, progress);
                    ret[i].stream = s2;
                }
            }
            return ret;
        }

        private string makeProjectPreviewTitle(string vimName, string revisionStr)
        {
            // Example: "scene" and "0" give "scene/screen0.jpg".
            return vimName + "/screen" + revisionStr + ".jpg";
        }

        /// <summary>
        /// Accepts titles whose last path segment, after a '/' or '\' that isn't the final
        /// character, starts with "screen" and has an int between that prefix and the last four
        /// characters. Example: "scene/screen12.jpg" gives segment "screen12.jpg" and number length
        /// 12-6-4 = 2; "12" parses, so the result is true. "screen12.jpg" alone has no slash and
        /// returns false.
        /// </summary>
        public static bool isProjectPreviewTitle(string title)
        {
            if (string.IsNullOrEmpty(title))
                return false;
            int indxLastSlash = title.LastIndexOfAny(new char[] { '\\', '/' });
            if (indxLastSlash < 0 || indxLastSlash == title.Length - 1)
                return false;
            title = (indxLastSlash > 0) ? title.Substring(indxLastSlash + 1) : title;
            const string screenstr = "screen";
            if (title.StartsWith(screenstr))
            {
                const string jpgExt = ".jpg";
                int numberLength = title.Length - screenstr.Length - jpgExt.Length;
                if (numberLength > 0)
                {
                    string numStr = title.Substring(screenstr.Length, numberLength);
                    int number;
                    if (int.TryParse(numStr, out number))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal Result putSceneScreenshot()
        {
            // Uses the default scene, producing the title "scene/screen0.jpg".
            return putSceneScreenshot("scene", "0");
        }

        private Result putSceneScreenshot(string vimName, string revisionStr, bool bAsync = false)
        {
            DateTime tm;
            Result err = Result.OK;

            string title = makeProjectPreviewTitle(vimName, revisionStr);

            // Looks up the .jpg named like vimName in project storage; when there is none, OK is
            // returned and nothing is uploaded.
            MemoryStream jpg = ExtractFileToStream(vib.Utils.ChangeExtension(vimName, ".jpg"), out tm);
            if (jpg == null)
                return err;
            List<Web.MultipartFormDataItem> items = new List<Web.MultipartFormDataItem> {
                new Web.MultipartFormDataItem
                {
                    content = jpg,
                    content_type = "image/jpeg",
                    name = "pic",
                    filename = "s1.jpg"
                }
            };
            Web.Methods method = Web.Methods.PROJECT_SET_PREVIEW;
            // Sent as multipart field "pic", with bucketName as the project id and title as the
            // preview name; a failure is logged and returned.
            Web.Upload(method, items, out err,
                                        new string[] { Web.PROJECT_ID_TAG, Params.bucketName,
                                                        "title", title  });
            if (err != Result.OK)
            {
                Log.Write("Error uploading screenshot [{0}]", err);
            }
            return err;
        }

        /// <summary>
        /// Encodes data as UTF-8, compresses it and starts an asynchronous write of the object name
        /// in category. The compressed stream is disposed in the completion callback, not here,
        /// because the write is still reading it. Returns null when compression yields no stream.
        /// </summary>
        internal static IAsyncResult writeString(string data, string name, string category)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data);
            MemoryStream stream = Utils.Compress(bytes);
            if (stream != null)
            {
                return S3Sample.BeginWritingAnObject(name, stream, category, null,
                                (IAsyncResult ar) => {
                    stream.Dispose();
                });
            }
            return null;
        }

        /// <summary>
        /// Reads the newest existing revision at or below revision: it tries revision, then
        /// revision-1 and so on down to 0. The first object found is decompressed and returned;
        /// null means none exists. Example: revision 3 with suffix "_x" tries "3_x", "2_x", "1_x",
        /// then "0_x".
        /// </summary>
        internal static String readString(int revision, string category, string suffix = null)
        {
            string ret = null;
            using (MemoryStream ms = new MemoryStream())
                for (; revision >= 0; --revision)
                {
                    string revStr = revision.ToString(CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(suffix))
                        revStr += suffix;

                    if (S3Sample.ReadingAnObject(revStr, ms, category, null, true))
                    {
                        ret = Encoding.UTF8.GetString(Utils.Decompress(ms, null, null));
                        break;
                    }
                }
            return ret;
        }

        /// <summary>
        /// Serialises categoryChunks as one line per category, "key/" followed by the chunk set's
        /// toString, then compresses the UTF-8 text. getChunksFromStream reads this format back.
        /// Returns null when no map exists.
        /// </summary>
        protected override MemoryStream getChunksStream()
        {
            byte[] bytes = null;
            using (StringWriter wrt = new StringWriter(CultureInfo.InvariantCulture))
            {
                if (categoryChunks != null)
                {
                    foreach (KeyValuePair<string, HashSet<ulong>> pair in categoryChunks)
                    {
                        wrt.Write(pair.Key);
                        wrt.Write('/');
                        wrt.WriteLine(pair.Value.toString());
                    }
                    bytes = Encoding.UTF8.GetBytes(wrt.ToString());
                    return Utils.Compress(bytes);
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces categoryChunks from a stream in the format written by getChunksStream. Under
        /// the lock, each line is split on '/': token 0 is the category and token 1 is parsed as
        /// the id set. Lines whose set fails to parse are skipped, and a repeated category makes
        /// Dictionary.Add throw.
        /// </summary>
        private void getChunksFromStream(MemoryStream s)
        {
            lock (categoryChunksLock)
            {
                if (categoryChunks == null)
                    categoryChunks = new Dictionary<string, HashSet<ulong>>();
                categoryChunks.Clear();
                string txt = Encoding.UTF8.GetString(Utils.Decompress(s));
                using (StringReader rdr = new StringReader(txt))
                {
                    string line;
                    while ((line = rdr.ReadLine()) != null)
                    {
                        string[] token = line.Split('/');
                        HashSet<ulong> res;
                        if (Extensions.tryParse(token[1], out res))
                            categoryChunks.Add(token[0], res);
                    }
                }
            }
            // In cureMode each category's ids are checked against the batch returned by DBClient,
            // and ids it lacks are removed from the set in place. A null batch or an exception
            // leaves that category unchanged. This pass runs outside the lock.
            if (cureMode)
            {
                foreach (var pair in categoryChunks)
                {
                    IDictionary<ulong, string> str = null;
                    string key = pair.Key;
                    var ch_list = pair.Value;
                    try {
                        S3Sample.DBClient.GetChunksBatch(key, out str);
                        if (str != null) {
                            List<ulong> toRemove = new List<ulong>();
                            foreach (var c in ch_list) {
                                if (!str.ContainsKey(c))
                                    toRemove.Add(c);
                            }
                            if (toRemove.Count > 0) {
                                Log.Write("{1}: missed {0} items", toRemove.Count, key);
                                ch_list.ExceptWith(toRemove);
                            }
                        }
                    } catch (Exception) {
                    }
                }
            }
        }
    }
}
