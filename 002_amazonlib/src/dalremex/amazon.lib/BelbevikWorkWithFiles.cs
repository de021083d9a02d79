/*
 * Uploads a project's changed file contents to cloud storage, compressing files that are flagged
 * for it and recording in the database which content locations now exist in the cloud.
 * uploadContents groups pending content paths by local file. Each file is compressed or not, then
 * goes through uploadActionFunc, then addToUpload or startUploadItem, and finally postUploadFunc.
 * Work runs on asynchronous delegates and upload callbacks that share counters, a queue and error
 * fields in uploadState. The caller polls those until everything is drained or an error is
 * recorded. commitV4_PostList separately posts a list to a web method in JSON batches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.IO;
using SQLite;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using vim;
using vib.db;
using Utils = vib.Utils;
using LogStopwatch = vib.Utils.LogStopwatch;
using GlobalConfig = vib.Utils.GlobalConfig;

namespace amazon.lib
{
    partial class BelbevikProject
    {
        /// <summary>
        /// Sends the list in batches of at most 100 items, each serialized to JSON under "data",
        /// with revision_uuid added only when non-empty. For example, 250 items go out as requests
        /// of 100, 100 and 50. The loop stops at the first non-Ok response and returns it;
        /// otherwise it returns the last response. An empty list makes no request and returns Ok.
        /// </summary>
        ResultInfo commitV4_PostList<T>(Web.Methods method, List<T> list, string revision_uuid = null)
        {
            int maxCount = 100;

            int numObjects = list.Count;
            int offsetObjects = 0;

            ResultInfo res = new ResultInfo(Result.Ok);

            while (offsetObjects < numObjects)
            {
                // Takes the remaining count, capped at the batch size; offsetObjects is advanced
                // inside the copy loop below.
                int count = numObjects - offsetObjects;
                if (count > maxCount)
                    count = maxCount;
                var lst = new List<T>(count);
                for (var i = 0; i < count; ++i)
                {
                    lst.Add(list[offsetObjects++]);
                }

                Web.RequestParams rp = new Web.RequestParams
                {
                    {"data", LitJson.JsonMapper.ToJson(lst)},
                };
                if (!string.IsNullOrEmpty(revision_uuid))
                    rp.Add("revision_uuid", revision_uuid);
                Web.Request(method, out res, rp.Get());
                
                if (res.res != Result.Ok)
                    break;
            }

            return res;
        }

        /// <summary>
        /// Reads the upload concurrency limit from the global configuration.
        /// </summary>
        static int MaxUploadTasks()
        {
            return GlobalConfig.GetMaxUploadTasks();
        }

        /// <summary>
        /// Starts one asynchronous upload, unless the global cancel flag is set. Its completion
        /// callback releases the item's share of the in-flight budget, runs the post-upload
        /// database step and then starts queued items. It also handles retry or failure.
        /// </summary>
        void startUploadItem(UploadItem item)
        {
            if (BelbevikProgressArgs.Canceled)
            {
                Log.Write("Canceling item '{0}'", toRelPath(item.LocalPath));
                return;

            }
            item.sw = Stopwatch.StartNew();

            // Size and task count are reserved before BeginUploadFile is called. addToUpload and
            // the queue drain see the new load at once, and the matching decrements in the
            // callback keep the counters balanced.
            Interlocked.Add(ref uploadState.currentUploadsSize, item.size);
            Interlocked.Increment(ref uploadState.numUploadTasks);


            BeginUploadFile(item.cloudPath, item.LocalPath, ar =>
            {
                // While this counter is nonzero, the wait loop in uploadContents keeps polling, so
                // it cannot finish while a callback is still queuing or retrying work.
                Interlocked.Increment(ref uploadState.uploadEndInvokeInProcess);
                try
                {
                    Interlocked.Add(ref uploadState.currentUploadsSize, -item.size);
                    Interlocked.Decrement(ref uploadState.numUploadTasks);

                    Log.Write("numUploadTasks {0}->{1}", uploadState.numUploadTasks + 1, uploadState.numUploadTasks);
                    // A failed result is only recorded in uploadRes and not retried here; the main
                    // loop notices it through checkForError and aborts.
                    Result r = EndUploadFile(ar);
                    if (r != Result.Ok)
                    {
                        uploadState.uploadRes = r;
                        return;
                    }
                    var it = ar.AsyncState as UploadItem;
                    if (it != null)
                    {
                        Log.Write("EndUploadItem [{3}] : '{0}', {2}, time={1}", toRelPath(item.LocalPath), vib.Utils.MillisecToString(item.sw.ElapsedMilliseconds), Log.appendSizeString(null, item.size), r);
                        postUploadFunc(item);
                    }
                    // Refills the pipeline while less than 104857600 bytes (100 MiB) are in
                    // flight, items are queued, and the task limit is not reached.
                    while (uploadState.currentUploadsSize < 104857600L && uploadState.uploadItemsQueue.Count > 0 && uploadState.numUploadTasks < uploadState.max_upload_tasks)
                    {
                        lock (uploadState.uploadItemsLock)
                        {
                            List<UploadItem> list = new List<UploadItem>(uploadState.uploadItemsQueue);
                            // Sorts a snapshot of the queue by ascending size, so small files fill
                            // the remaining byte budget first. The live queue is changed only by
                            // Remove below.
                            list.Sort(delegate(UploadItem a, UploadItem b) { return a.size > b.size ? 1 : (a.size == b.size ? 0 : -1); });

                            var curQueueSz = 104857600L - uploadState.currentUploadsSize;
                            foreach (var x in list)
                            {
                                // An item is started if it fits in the remaining budget, or if
                                // nothing is in flight at all. The second case lets a single file
                                // larger than 100 MiB still be uploaded.
                                if (x.size <= curQueueSz || uploadState.currentUploadsSize == 0)
                                {
                                    if (uploadState.numUploadTasks < uploadState.max_upload_tasks)
                                    {
                                        startUploadItem(x);
                                        bool b = uploadState.uploadItemsQueue.Remove(x);
                                        Log.Write("remove from upload queue '{0}' [{1}]", toRelPath(x.LocalPath), b);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // attempCount is incremented whether or not a retry follows. With
                    // maxUploadAttemps of 3, the failures on attempts 1 to 3 retry and the fourth
                    // failure is final.
                    bool retry = item.attempCount++ < uploadState.maxUploadAttemps;
                    // A user-cancel exception never retries; it only marks the whole upload as
                    // canceled.
                    if (exc is Amazon.Util.IUserCancelException)
                    {
                        retry = false;
                        Log.Write("CANCELING uploading item '{0}'", toRelPath(item.LocalPath));
                        uploadState.uploadRes = Result.Canceled;
                        return;
                    }
                    if (retry)
                        Log.Write("WARN attemp {2}/{3} uploading item '{1}' : [{0}]", exc.ToString(), toRelPath(item.LocalPath), item.attempCount, uploadState.maxUploadAttemps);
                    else
                        Log.Write("ERROR uploading item '{1}' : [{0}]", exc.ToString(), toRelPath(item.LocalPath));

                    if (retry)
                    {
                        // Each retried failure halves the concurrency limit, with a floor of 1, so
                        // 8 becomes 4, then 2, then 1. This lowers the pressure on the service for
                        // all later uploads.
                        if (uploadState.max_upload_tasks > 1)
                        {
                            int taskcnt = uploadState.max_upload_tasks / 2;
                            if (taskcnt < 1)
                                taskcnt = 1;
                            Interlocked.Exchange(ref uploadState.max_upload_tasks, taskcnt);
                            Log.Write("maxUploadTasks {0}->{1}", uploadState.max_upload_tasks + 1, uploadState.max_upload_tasks);
                        }

                        if (item.progress != null)
                        {
                            // Progress already reported for this item is subtracted, so the
                            // restarted upload counts from zero again.
                            item.progress.Increment(-item.progress.Value);
                            Log.Write("Decrement progress to '{0}'", item.progress.Value);
                        }

                        // The back-off doubles per attempt: 2 seconds after the first failure, 4
                        // after the second, 8 after the third. It sleeps on the callback thread.
                        int sleepSec = 1 << item.attempCount;
                        Log.Write("Sleeping {0}sec...", sleepSec);
                        System.Threading.Thread.Sleep(sleepSec*1000);
                        // The retry goes back through addToUpload, so it obeys the same byte and
                        // task limits as new items.
                        addToUpload(item);
                    }
                    else
                    {
                        // Once retries are exhausted, the exception and Error are stored for the
                        // polling loops in uploadContents to report.
                        uploadState.exception = exc;
                        uploadState.uploadRes = Result.Error;
                        return;
                    }
                }
                finally
                {
                    Interlocked.Decrement(ref uploadState.uploadEndInvokeInProcess);
                }
            }
            , item
            , item.progress
            );
        }
        /// <summary>
        /// Starts the item right away if the queued size reported by getUploadItemsSize is under
        /// 100 MiB and the task limit allows it. Otherwise it adds the item to the queue under
        /// uploadItemsLock. Queued items are started only by the drain loop in an upload completion
        /// callback.
        /// </summary>
        void addToUpload(UploadItem item)
        {
            long curQueueSz = uploadState.getUploadItemsSize();
            if (curQueueSz < 104857600L && uploadState.numUploadTasks < uploadState.max_upload_tasks)
            {
                startUploadItem(item);
            }
            else
            {
                lock (uploadState.uploadItemsLock)
                {
                    uploadState.uploadItemsQueue.Add(item);
                }
                Log.Write("added to upload queue '{0}' (curQueueSz={1}, tasks={2}/{3})", toRelPath(item.LocalPath), Log.appendSizeString(null, curQueueSz), uploadState.numUploadTasks, uploadState.max_upload_tasks);
            }
        }

        /// <summary>
        /// Compresses the original file with Deflate into a sibling file named with the "_tmp_"
        /// suffix and sets the item's cloud hash, cloud size and upload path to that file. It
        /// returns Item_Already_Exists when another item has already compressed the same source
        /// path, and Error on any exception.
        /// </summary>
        private ResultInfo doCompess(UploadItem it)
        {
            // The lambda given to LogStopwatch holds the matching decrement; uploadContents polls
            // numCompressTasks to know when compression work has finished.
            Interlocked.Increment(ref uploadState.numCompressTasks);
            using (LogStopwatch sw = new LogStopwatch(string.Format("doCompess: {1} '{0}'", toRelPath(it.OrigLocalPath), Log.appendSizeString(null, it.loc.size))
                , () =>
                {
                    Log.Write("numCompressTasks {0}->{1}", uploadState.numCompressTasks, uploadState.numCompressTasks - 1);
                    Interlocked.Decrement(ref uploadState.numCompressTasks);
                }))
            {
                ItemLocation compressed_l = null;
                try
                {
                    lock (uploadState.compressed_itemsLock)
                    {
                        // compressed_items is keyed by source path, so several upload items backed
                        // by the same file are compressed only once.
                        if (uploadState.compressed_items.TryGetValue(it.OrigLocalPath, out compressed_l))
                        {
                            Thread.Sleep(50);
                            // The first compressor holds this ItemLocation's lock for the whole
                            // compression. Locking it here waits for that result before its hash,
                            // size and file name are copied.
                            lock (compressed_l)
                            {
                                it.loc.cloud_hash = compressed_l.cloud_hash;
                                it.loc.cloud_size = compressed_l.cloud_size;
                                it.localCPath = compressed_l.file_name;
                                // The reused compressed copy still lowers the expected transfer
                                // total, by the original size minus the compressed size.
                                Log.Write("ScoreCounter.DecrementTotal by {0} due compressing", Log.appendSizeString(null, it.loc.size - it.loc.cloud_size));
                                ScoreCounter.DecrementTotal(it.loc.size - it.loc.cloud_size);
                                Log.Write("Item already compressed ");
                                return new ResultInfo(Result.Item_Already_Exists);
                            }
                        }
                        // The entry is registered while still under compressed_itemsLock, so a
                        // later item with the same path finds it and waits instead of compressing
                        // again.
                        compressed_l = new ItemLocation();
                        uploadState.compressed_items.Add(it.OrigLocalPath, compressed_l);
                    }
                    lock (compressed_l)
                    {
                        // A 16 KB buffer is used for the chunked copy and is reused below as the
                        // hashing buffer.
                        byte[] data = new byte[16 * 1024];
                        string compressedFileName = it.OrigLocalPath + "_tmp_";
                        using (DeflaterOutputStream sw_out = new DeflaterOutputStream(File.Create(compressedFileName)))
                        {
                            // Zip the file in buffered chunks
                            using (FileStream fs = File.OpenRead(it.OrigLocalPath))
                            {
                                bool copying = true;
                                while (copying)
                                {
                                    int bytesRead = fs.Read(data, 0, data.Length);
                                    if (bytesRead > 0)
                                    {
                                        sw_out.Write(data, 0, bytesRead);
                                    }
                                    else
                                    {
                                        copying = false;
                                    }
                                }
                            }
                        }
                        // The cloud hash and size describe the compressed file, because that file
                        // is what gets uploaded. They are stored both on the shared entry and on
                        // this item.
                        compressed_l.cloud_hash = it.loc.cloud_hash = Hash.file(0UL, compressedFileName, -1, data, false);
                        compressed_l.cloud_size = it.loc.cloud_size = new System.IO.FileInfo(compressedFileName).Length;
                        compressed_l.file_name = it.localCPath = compressedFileName;

                        Log.Write("ScoreCounter.DecrementTotal by {0} due compressing", Log.appendSizeString(null, it.loc.size - it.loc.cloud_size));
                        // The score total drops by the bytes compression saved. For example, a 10
                        // MB file compressed to 4 MB removes 6 MB from the expected transfer.
                        ScoreCounter.DecrementTotal(it.loc.size - it.loc.cloud_size);
                    }
                    // The ratio is the compressed size as a percentage of the original, using
                    // integer division: 1000 bytes to 250 bytes gives "ratio 25%". A zero-byte
                    // source shows "n/a" to avoid dividing by zero.
                    sw.ExtInfo = string.Format("ratio {0}%", it.loc.size == 0 ? "n/a" : (100 * it.loc.cloud_size / it.loc.size).ToString());
                }
                catch (Exception exc)
                {
                    if (compressed_l != null && compressed_l.hash == 0)
                        compressed_l.cloud_hash = 1;
                    Log.Write("doCompess : '{0}'", exc.ToString());
                    return new ResultInfo(Result.Error, exc.Message);
                }
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Runs once per unique file after its upload, or directly when the file already exists in
        /// the cloud. Calls are serialized on the postUploadList lock, so database writes from
        /// concurrent callbacks do not interleave.
        /// </summary>
        private ResultInfo postUploadFunc(UploadItem it)
        {
            lock (uploadState.postUploadList)
            {
                try
                {
                    Log.Write("postUpload : '{0}', {3} contents, cloudExist={1} idx=[{2}]", toRelPath(it.LocalPath), it.cloudExist, it.c.index, it.c_list.Count);
                    bool needForUpdate = false;
                    // Even when the file already exists in the cloud, some content paths sharing
                    // it may still lack the CloudExist flag, and those still need to be written.
                    if (it.cloudExist)
                    {
                        foreach (var it2 in it.c_list)
                        {
                            var l = it2.content.GetLocation(it2.index);
                            if ((l.cloud_flags & ContentLocation.Flags_CloudExist) == 0)
                            {
                                needForUpdate = true;
                                Log.Write("  need to update location");
                            }
                        }
                    }
                    if (!it.cloudExist || needForUpdate)
                    {
                        var cloudPath = it.c.content.CloudPathByIndex(it.c.index);
                        var cloudPathLower = cloudPath.ToLowerInvariant();
                        // The fingerprint is a 64-bit hash of the lower-cased cloud path, so paths
                        // that differ only in letter case map to the same row.
                        long cloud_fingerprint = (long)vim.Hash.Long(cloudPathLower);

                        // A fingerprint row is inserted only for a new upload. Every content
                        // location backed by this file gets the CloudExist flag, so uploadContents
                        // skips these locations next time.
                        var r = try_transaction_commit(dbc =>
                        {
                            if (!it.cloudExist)
                            {
                                var fp = new CloudFileFingerprint()
                                {
                                    hash = cloud_fingerprint
                                };
                                dbc.Insert(fp);
                            }
                            foreach (var it2 in it.c_list)
                            {
                                ItemLocation loc2 = it2.content.GetLocation(it2.index);
                                loc2.cloud_flags |= ContentLocation.Flags_CloudExist;
                                Log.Write("  updatingLocation : idx:{0}", it2.index);

                                // An UpdateLocation failure is returned from the transaction
                                // delegate as ERROR_SYNCPATH_UPDATE_ROW.
                                if (!it2.content.UpdateLocation(it2.index, loc2))
                                    return new ResultInfo(Result.ERROR_SYNCPATH_UPDATE_ROW);
                            }
                            return ResultInfo.Ok;
                        }
                        );
                        if (!r.IsSucceeded)
                        {
                            Log.Write("CommitV4 error: " + r.ToString());
                            return r;
                        }
                        // The temporary compressed file is deleted only by the item that created
                        // it. An item that reused another's compressed copy has noRemoveCompress
                        // set and leaves the file in place.
                        if (it.compressed && !it.noRemoveCompress)
                            vib.Utils.TryDeleteFile(it.localCPath);
                    }
                }
                catch
                {
                }
                finally
                {
                    // numProcessedItems counts unique files not yet finished. It is decremented on
                    // every path out of this method, and the last wait loop in uploadContents
                    // waits for it to reach zero.
                    Interlocked.Decrement(ref uploadState.numProcessedItems);
                }
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Resolves the item's cloud path and records its fingerprint for a new file. It then
        /// either schedules the upload or, for a file already in the cloud, counts it as
        /// transferred and runs the post-upload step right away.
        /// </summary>
        private ResultInfo uploadActionFunc(UploadItem it)
        {
            it.cloudPath = it.c.content.CloudPathByIndex(it.c.index);
            Log.Write("uploadAction: '{0}'->'{1}'", toRelPath(it.LocalPath), it.cloudPath);

            string cloudPathLower = it.cloudPath.ToLowerInvariant();
            long cloud_fingerprint = (long)vim.Hash.Long(cloudPathLower);
            UploadItem itemDublicate = null;

            // filesLock serializes the fingerprint insert between the synchronous caller and the
            // asynchronous compression callbacks.
            lock (uploadState.filesLock)
            {
                var r = try_transaction_rollback(dbc =>
                {
                    if (!it.cloudExist)
                    {
                        var fp = new CloudFileFingerprint()
                        {
                            hash = cloud_fingerprint
                        };
                        dbc.Insert(fp);
                    }
                    return ResultInfo.Ok;
                }
                );
                if (!r.IsSucceeded)
                {
                    Log.Write("CommitV4 error: " + r.ToString());
                    return r;
                }
            }
            if (!it.cloudExist)
                addToUpload(it);
            else
            {
                // A file that is already uploaded is removed from the expected total using its
                // compressed size when one is known, else its raw size, matching how
                // uploadContents summed upload_sz.
                long delta = it.loc.cloud_size > 0 ? it.loc.cloud_size : it.loc.size;

                Log.Write("ScoreCounter.DecrementTotal by {0} item already uploaded", Log.appendSizeString(null, delta));
                ScoreCounter.DecrementTotal(delta);
                it.progress.SetValue(1f);
                if (itemDublicate == null)
                {
                    var r2 = postUploadFunc(it);
                    if (!r2.IsSucceeded)
                        return r2;
                }
            }
            
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Uploads every locally present content path whose location lacks the CloudExist flag and
        /// blocks until all compression, upload and post-upload work is done. It returns the first
        /// recorded error, or Canceled when the content list is null, nothing needs uploading, or
        /// the user cancels.
        /// </summary>
        private ResultInfo uploadContents(ProjectRev branch, List<IContent> all_content, BelbevikProgressArgs progress)
        {
            // A fresh UploadState per call resets all counters, the queue and the error fields
            // shared by the callbacks.
            uploadState = new UploadState();
            using (LogStopwatch sw1 = new LogStopwatch(string.Format("uploadContents : {0} items (MaxUploadTasks={1}, NumUploadAttemps={2})", all_content == null ? 0 : all_content.Count, uploadState.max_upload_tasks, uploadState.maxUploadAttemps)
                 , () => { 
                     // The end callback of the outer stopwatch fills the progress bar only if no
                     // error was recorded, and it logs the score summary in every case.
                     if(uploadState.uploadRes == Result.Ok)
                         if (progress != null)
                             progress.SetValue(1);
                     Log.Write(ScoreCounter.ToString(null)); 
                 }))
           {
                if (all_content == null)
                    return new ResultInfo(Result.CANCELED);
                byte[] rdata = new byte[16 * 1024];
                  
                var res = ResultInfo.Ok;
                long upload_sz = 0;
                List<ContentPath> itemChain = new List<ContentPath>();
                foreach (var xf in all_content)
                {
                    var fcnt = xf.Pathes();
                    for (var i = 0; i < fcnt; i++)
                    {
                        var xl = xf.GetLocation(i);
                        // A path is uploaded only if it has a location, is not empty, and its file
                        // exists under the branch folder.
                        if (xl != null && !xf.IsEmpty(i) && xf.IsLocalExistByIndex(i, branch.branch_folder))
                        {
                            if ((xl.cloud_flags & ContentLocation.Flags_CloudExist) == 0)
                            {
                                itemChain.Add(new ContentPath() { content = xf, index = i });
                                upload_sz += xl.cloud_size > 0 ? xl.cloud_size : xl.size;
                            }
                        }
                    }
                }
                if (itemChain.Count == 0)
                {
                    return new ResultInfo(Result.CANCELED, "No contents to upload"); ;
                }
                Log.Write("{0} items to upload, sz<{1}", itemChain.Count, Log.appendSizeString(null, upload_sz));
                // The score counter is set up for a Commit operation; the total is added only when
                // InitIfNotExist returns true.
                if (ScoreCounter.InitIfNotExist(upload_sz, SyncOperation.Commit))
                    ScoreCounter.AddTotal(upload_sz);

               if (progress == null)
                   progress = new BelbevikProgressArgs("uploadContents");
                uploadState.progress_scale = 1f / itemChain.Count;
                // Collects the asynchronous compression calls so they can be waited on after the
                // loop.
                var list = new List<IAsyncResult>();

                int cnt_tmp = 0;
                // виключні ситуації, які можуть виникати при копіюанні одного і того ж файлу в різні локації, не враховуються
                Dictionary<string, List<ContentPath>> uniqueItems = new Dictionary<string, List<ContentPath>>();
                foreach (var it in itemChain)
                {
                    var f = it.content;
                    var itemloc = f.GetLocation(it.index);

                    var localpath = f.FullLocalPathByIndex(it.index, branch.branch_folder);

                    List<ContentPath> lst;
                    // Content paths are grouped by full local path, so a file referenced from
                    // several places is hashed, compressed and uploaded once, and postUploadFunc
                    // flags all of its paths.
                    if (!uniqueItems.TryGetValue(localpath, out lst))
                    {
                        lst = new List<ContentPath>();
                        uniqueItems.Add(localpath, lst);
                    }
                    lst.Add(it);
                }
                Log.Write("Starting upload : {0} files, {1} contentPathes", uniqueItems.Count, itemChain.Count);
                // Each unique file is counted once here and counted down once, by postUploadFunc
                // or by a failed asynchronous compression.
                uploadState.numProcessedItems = uniqueItems.Count;
                // Each file gets an equal share of the progress bar: with 4 unique files, each
                // child progress covers 0.25.
                uploadState.progress_scale = 1f / uniqueItems.Count;

                foreach (var uit in uniqueItems)
                {
                    var localpath = uit.Key;

                    Log.Write("{0} ====== '{1}'", cnt_tmp++, toRelPath(localpath));
                    
                    // Errors recorded by callbacks for earlier files stop the loop before more
                    // work is started.
                    if (uploadState.checkForError())
                    {
                        return new ResultInfo(uploadState.uploadRes);
                    }
                    var pair = uit.Value[0];

                    var f = pair.content;

                    var loc = f.GetLocation(pair.index);

                    // The file on disk is re-hashed and re-measured, and the stored location is
                    // corrected if it differs, so the upload describes the file as it is now.
                    UInt64 hash = Hash.file(0UL, localpath, -1, rdata, true);
                    long size = new System.IO.FileInfo(localpath).Length;

                    if (loc.size != size)
                    {
                        Log.Write("mismatch size {0} != {1}", loc.size, size);
                        loc.size  = size;
                    }

                    if (loc.hash != hash)
                    {
                        Log.Write("mismatch fingerprint {0} != {1}", loc.hash, hash);
                        loc.hash = hash;
                    }

                    // Bit 1 of cloud_flags marks the location as one to compress before upload.
                    bool needCompress = (loc.cloud_flags & 1) != 0;
                    
                    var uploadItem = new UploadItem(localpath)
                    {
                        c = pair,
                        c_list = uit.Value,
                        size = loc.cloud_size == 0 ? loc.size : loc.cloud_size,
                        progress = progress.Child(uploadState.progress_scale, Path.GetFileName(localpath))
                    };

                    if (needCompress)
                    {
                        delegateCompress compressFunc = doCompess;
                        // Only files larger than itemSizeToAsyncCompress are compressed on a
                        // delegate thread. Their callback runs uploadActionFunc and records any
                        // failure in uploadRes instead of returning it.
                        if (loc.size > itemSizeToAsyncCompress)
                        {
                            Interlocked.Increment(ref uploadState.doCompressEndInvokeInProcess);
                            list.Add( compressFunc.BeginInvoke(
                                uploadItem,
                                delegate(IAsyncResult ar)
                                {
                                    try
                                    {
                                        // A failed compression skips the upload and decrements
                                        // numProcessedItems itself, since postUploadFunc will
                                        // never run for this file.
                                        ResultInfo _r = compressFunc.EndInvoke(ar);
                                        if (_r.IsSucceeded)
                                        {
                                            uploadItem.noRemoveCompress = _r.res == Result.Item_Already_Exists;
                                            _r = uploadActionFunc(uploadItem);
                                        }
                                        else
                                            Interlocked.Decrement(ref uploadState.numProcessedItems);
                                        if (!_r.IsSucceeded)
                                            uploadState.uploadRes = _r.res;
                                    }
                                    catch (Exception exc)
                                    {
                                        Log.Write("ERROR compressing item '{1}' : [{0}]", exc.ToString(), toRelPath(uploadItem.LocalPath));
                                        uploadState.exception = exc;
                                        uploadState.uploadRes = Result.Error;
                                    }
                                    finally
                                    {
                                        Interlocked.Decrement(ref uploadState.doCompressEndInvokeInProcess);
                                    }
                                },
                                null
                                ));
                        }
                        else
                        {
                            res = doCompess(uploadItem);
                            if ( res.IsSucceeded)
                            {
                                uploadItem.noRemoveCompress = res.res == Result.Item_Already_Exists;
                                res = uploadActionFunc(uploadItem);
                            }
                        }
                    }
                    else
                    {
                        // Without compression the file is uploaded as is, so its cloud size and
                        // hash equal the local ones.
                        loc.cloud_size = loc.size;
                        loc.cloud_hash = loc.hash;
                        res = uploadActionFunc(uploadItem);
                    }

                    // Only synchronous paths set res; the first synchronous failure ends the whole
                    // upload.
                    if (! res.IsSucceeded)
                    {
                        return res;
                    }
                }
                if (list.Count > 0)
                {
                    using (var _sw = new LogStopwatch("Wait for compessing finished"))
                    {
                        Log.Write("{0} tasks remain", list.Count);
                        // First wait phase: blocks on each asynchronous compression handle in
                        // turn.
                        for (int i = 0; i < list.Count; i++)
                        {
                            IAsyncResult asr = list[i];
                            if (asr.AsyncWaitHandle != null)
                                asr.AsyncWaitHandle.WaitOne();
                            Log.Write("compessing task #{0} completed", i);
                        }
                    }
                }
                int wsleep = 100;
                int qp = 0;
                int qp2 = 0;
                int qp3 = 0;
                // Second wait phase: polls until no compression is running and no compression
                // callback is inside its body. The sleep grows 100, 200, 400, 800, then stays at
                // 1600 ms. A progress line is logged when a count changes or every 15 seconds.
                if (uploadState.numCompressTasks > 0 || uploadState.doCompressEndInvokeInProcess > 0)
                {
                    Stopwatch _sw2 = Stopwatch.StartNew();
                    using (var _sw = new LogStopwatch("Wait for compessing finished2"))
                    {
                        while (uploadState.numCompressTasks > 0 || uploadState.doCompressEndInvokeInProcess > 0)
                        {
                            if (uploadState.checkForError())
                            {
                                res = new ResultInfo(uploadState.uploadRes, "Upload failed");
                                return res;
                            }
                            if (qp != uploadState.numCompressTasks || _sw2.ElapsedMilliseconds > 15000 || uploadState.doCompressEndInvokeInProcess != qp3)
                            {
                                qp3 = uploadState.doCompressEndInvokeInProcess;
                                qp = uploadState.numCompressTasks;
                                _sw2 = Stopwatch.StartNew();
                                Log.Write("{0} tasks remain [{1}]", qp, qp3);
                            }
                            Thread.Sleep(wsleep);
                            if (wsleep < 1000)
                                wsleep *= 2;
                        }
                    }
                }
                qp = qp2 = qp3 = 0;
                // Third wait phase: done only when the queue is empty, no upload is active and no
                // upload callback is running. The last check is needed because a callback may
                // still be starting queued items or sleeping before a retry.
                using (var _sw = new LogStopwatch("Wait for uploads finished"))
                {
                    Stopwatch _sw2 = Stopwatch.StartNew();
                    while (true)
                    {
                        int inQueue2 = uploadState.uploadItemsQueue.Count;
                        if (inQueue2 == 0 && uploadState.numUploadTasks == 0 && uploadState.uploadEndInvokeInProcess == 0)
                            break;
                        if (uploadState.checkForError())
                        {
                            res = new ResultInfo(uploadState.uploadRes, "Upload failed");
                            return res;
                        }
                        if (qp != uploadState.numUploadTasks || qp2 != inQueue2 || qp3 != uploadState.uploadEndInvokeInProcess || _sw2.ElapsedMilliseconds > 15000)
                        {
                            qp = uploadState.numUploadTasks;
                            qp2 = inQueue2;
                            qp3 = uploadState.uploadEndInvokeInProcess;
                            _sw2 = Stopwatch.StartNew();
                            Log.Write("{0} items uploading, {1} items in queue [{2}]", qp, qp2, qp3);
                        }
                        Thread.Sleep(500);
                    }
                }
                if (uploadState.checkForError())
                {
                    res = new ResultInfo(uploadState.uploadRes, "Upload failed");
                    return res;
                }
                // CompareExchange with 0 and 0 changes nothing; it is used as an atomic read of a
                // counter that callbacks decrement on other threads.
                if (Interlocked.CompareExchange(ref uploadState.numProcessedItems, 0, 0) != 0)
                {
                    using (var _sw = new LogStopwatch("Wait for processing items completed"))
                    {
                        int qp4 = uploadState.numProcessedItems;
                        Stopwatch _sw2 = Stopwatch.StartNew();
                        // Last wait phase: waits for every unique file's post-upload database
                        // step, checking every 100 ms for recorded errors and for user
                        // cancellation.
                        while (Interlocked.CompareExchange(ref uploadState.numProcessedItems, 0, 0) != 0)
                        {
                            if (uploadState.checkForError())
                            {
                                res = new ResultInfo(uploadState.uploadRes, "Upload failed");
                                return res;

                            }

                            if (BelbevikProgressArgs.Canceled)
                            {
                                Log.Write("upload canceled");
                                res = new ResultInfo(Result.Canceled);
                                return res;

                            }
                            if (qp4 != uploadState.numProcessedItems || _sw2.ElapsedMilliseconds > 15000)
                            {
                                qp4 = uploadState.numProcessedItems;
                                _sw2 = Stopwatch.StartNew();
                                Log.Write("{0} items remain", qp4);
                            }
                            Thread.Sleep(100);
                        }
                    }
                }
                return res;
           }
        }
    }
}
