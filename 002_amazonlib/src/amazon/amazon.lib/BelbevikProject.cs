/*
 * Fetches project items for a BelbevikProject from a local cache, a web link or S3 storage, and
 * syncs a whole project from the cloud into its ZIP storage. DownloadItems fills a caller-supplied
 * stream array, advances a shared progress object and writes fresh downloads back into the caches.
 * downloadFilesFromCloud stages files in a tmp.download folder under the project path, then opens
 * ZIP storage and writes each item into it. Along the way it updates the project's Params revision
 * and CRC fields. AllMiscFiles lists the misc items from Project.ItemsInfo.
 */
using System;
using System.IO;
using System.Threading;
using System.Web;
using vim4;
using vib;
using vib.scene;
using System.Collections.Specialized;
using amazon.lib.db;
using SQLite;
using System.Xml.Serialization;
using amazon.lib;
using System.Collections.Generic;

namespace amazon.lib
{
    partial class BelbevikProject : Project
    {
        #region download item
        /// <summary>
        /// Fills streams from index 0 for names[start] through names[start + count - 1], so streams
        /// needs at least count slots. Thumbnails are served locally or from the web. Every other
        /// type goes through an S3 session opened by S3Sample.ProcessExisting.
        /// </summary>
        public Result DownloadItems(IList<string> names, FileType fileType, int start, int count, System.IO.MemoryStream[] streams, BelbevikProgressArgs progress, float progressStep)
        {
            // The thumbnail path needs no user and no S3 connection; a cache miss is fetched from
            // the item's fullImageLink.
            if (fileType == FileType.Thumbnail)
            {
                // c is the write index into streams, so with start = 10 and count = 3,
                // names[10..12] land in streams[0..2].
                int c = 0;
                for (int i = start; i < start + count; i++)
                {
                    string name = names[i];
                    string s3Name = Project.MakeItemPath(fileType, name, false);
                    DateTime rev;
                    System.IO.MemoryStream stream = ExtractFileToStream(s3Name, out rev);
                    // A null stream and an empty one are both treated as not cached.
                    if (stream == null || stream.Length == 0)
                    {
                        stream = new System.IO.MemoryStream();
                        MiscFileItem ii;
                        getItemInfoByGuid(this.GetShortName(name, fileType), fileType, out ii);
                        // If the web download fails, the empty stream still goes into the slot and
                        // nothing is saved.
                        Result res = Web.downloadStream(ii.fullImageLink, stream);
                        if (res == Result.Ok)
                        {
                            this.saveItem(s3Name, stream, rev, false, fileType);
                        }
                    }
                    streams[c] = stream;
                    c++;
                }
                // This branch reports Ok whatever the per-item web downloads returned.
                return Result.Ok;
            }
            else
            {
                // A negative result from GetUser is returned unchanged, before any logging or S3
                // access.
                var r = User.GetUser(null, out var user, true, Params.bucketName);
                if (r < 0)
                    return r;
                // Only names[0] is logged, even when count covers several names.
                S3Sample.AccountDB.AddLogEntry(user != null ? user.Name : "anonimous", String.Format("Download item : '{0}', fileType = {1}", names[0], fileType));
                // The lambda runs with ConnectS3 | Silent, and the method returns the res field of
                // its ResultInfo.
                return S3Sample.ProcessExisting(user, this, () =>
                {
                    int c = 0;// Count
                    try
                    {
                        int openCount = 0;
                        for (int i = start; i < start + count; i++)
                        {
                            string name = names[i];
                            string s3Name = Project.MakeItemPath(fileType, name, false);
                            // Preview images are read, cached and saved under the thumbnail name
                            // derived from their item path.
                            if (fileType == FileType.PreviewImage)
                                s3Name = ToThumbnailName(s3Name);

                            DateTime rev;
                            var stream = ExtractFileToStream(s3Name, out rev);//if disk cache have this file
                            if (stream == null || stream.Length == 0)
                            {
                                stream = new System.IO.MemoryStream();
                                NameValueCollection metadata = new NameValueCollection();
                                Interlocked.Increment(ref openCount);
                                // The metadata is filled together with the body so the
                                // "compressed" flag can be checked below.
                                S3Sample.ReadingAnObject(s3Name, stream, "", metadata);//we need to know is file compressed 
                                // An object that reads back empty takes no slot and c does not
                                // advance, so later results move down one index.
                                if (stream.Length != 0)
                                {
                                    string comp = S3Sample.tryGetMetadata(metadata, "compressed");
                                    // Only the exact value "1" means compressed; any other or
                                    // absent value passes the raw stream through.
                                    if (comp == "1")//this file are compressed
                                    {
                                        // The decompressed copy takes the slot, and the raw stream
                                        // is closed because nothing else holds it.
                                        streams[c] = Utils.Decompress2Stream(stream, null, new System.IO.MemoryStream()) as System.IO.MemoryStream;
                                        stream.Close();
                                    }
                                    else
                                        streams[c] = stream;                                    

                                    string thumb = ToThumbnailName(s3Name);
                                    // If a thumbnail entry exists, the data goes through the
                                    // project's saveItem; otherwise it is stored only in the
                                    // MiscFilesAPI cache.
                                    if (IsEntryExist(thumb))
                                    {
                                        saveItem(s3Name, streams[c], rev, false, fileType);


                                    }
                                    else
                                    {
                                        vim.MiscFilesAPI.Instance.getCache().SaveItem(s3Name, streams[c]);
                                    }

                                    c++;
                                    Interlocked.Decrement(ref openCount);
                                }


                                {
                                    // Progress advances by progressStep for every name, whether
                                    // its object was found or came back empty.
                                    progress.Increment(progressStep);
                                }
                            }
                            else//get from disk cache
                            {
                                // A disk-cache hit skips the S3 read, the decompression and the
                                // save.
                                streams[c] = stream;
                                c++;
                                {
                                    progress.Increment(progressStep);//inc process cout
                                }
                            }
                        }
                    }
                    catch (S3Sample.GetObjectException exc)
                    {
                        // The first failing object stops the loop; its message is kept in
                        // RevisionControl.ErrorMessage, and slots filled before it stay filled.
                        RevisionControl.ErrorMessage = exc.Message;
                        return new ResultInfo(Result.Exception, null, exc);
                    }
                    return new ResultInfo(Result.Ok);

                }, S3Sample.ProcessFlags.ConnectS3 | S3Sample.ProcessFlags.Silent, true).res;

            }
        }


        #endregion
        /// <summary>
        /// Downloads the bucket archive, opens ZIP storage at pParam.path, then places each named
        /// item into it. A failed download start or finish ends the method without reporting an
        /// error.
        /// </summary>
        public void downloadFilesFromCloud(string[] items, NewProject.Params pParam, BelbevikProgressArgs progress, bool forceLoadExisted = false)
        {
            // tmpDir is the staging folder, and CreateDirectory does not fail if it already
            // exists.
            string tmpDir = pParam.path + @"\tmp.download\";
            var targetRevDesc = pParam.projectRevDesc;
            var di = System.IO.Directory.CreateDirectory(tmpDir);

            // Downloads one revisioned item into tmpDir, runs successCallback, then writes the
            // file into the ZIP. If the download cannot start or finish, it returns without
            // calling the callback.
            void downloadItem(string itemName, bool isProject, string progressName, int revision, float progressScale, SuccCallback successCallback)
            {
                // A negative revision means no revision part in the cloud path: 3 gives "3", -1
                // gives "".
                string revisionName = revision >= 0 ? revision.ToString() : "";
                var tmpName = tmpDir + itemName;
                var ar = BeginDownloadFile(getCloudScenePath(itemName, revisionName, isProject), tmpName, null, null, progress.Child(progressScale, progressName, 1));
                if (ar == null)
                    return;
                if (EndDownloadFile(ar) != Result.Ok)
                    return;
                // The callback runs before the ZIP write, so Params already holds the new revision
                // and CRC if the write throws.
                successCallback();
                if (!IsOpened)
                    CreateZIPStorage(ProjectPath, null, true);
                using (var fs = System.IO.File.OpenRead(tmpName))
                {
                    Stream itemStream;
                    // Project parameter files are written exactly as downloaded; other items are
                    // decompressed in chunks through a 32 KB buffer.
                    if (isProject)
                        itemStream = fs;
                    else
                        itemStream = Utils.Decompress2ChunkedStream(fs, new byte[32768], null);
                    TryBeginUpdate();
                    ReplaceFileInZIP(itemName, itemStream);
                }
            }

            try
            {
                // The archive size is formatted once and reused in the log line and the progress
                // text.
                string fileSize = vib.Utils.DataSizeToString((long)pParam.projectRevDesc.archiveSize);
                Log.Write("downloadFilesFromCloud - Object size to download = {0}", fileSize);

                var itemsLen = items.Length;
                // Each downloaded item gets an equal share of the progress; with 4 items, each
                // child gets 0.25.
                var progressScale =1f / itemsLen;

                var result = Result.Ok;
                // When forcing, the archive goes straight into the project path. Otherwise it goes
                // into tmpDir, and arg_progress (0..1) is logged as a percent, so 0.42 logs "42%".
                if (forceLoadExisted)
                    result = DownloadFile(cloudBasePath + pParam.bucketName + @".zip", pParam.path, true);
                else
                {
                    result = DownloadFile(cloudBasePath + pParam.bucketName + @".zip", tmpDir, false, (arg_sender, arg_progress) =>
                    {
                        Log.Write("downloadFilesFromCloud - Downloading..." + (int)(arg_progress * 100) + "%");
                        progress.SetInner(arg_progress, String.Format("({0}/{1}) Sync project - Downloading...", 0, itemsLen), fileSize, pParam.projectDesc);
                    });
                }

                if (result != Result.Ok)
                {
                    // A failed archive download deletes the staging folder with everything in it.
                    di.Delete(true);
                    return;
                }

                // The storage is opened writable only when pParam.fileAccess is ReadWrite.
                CreateZIPStorage(pParam.path, null, pParam.fileAccess == FileAccess.ReadWrite);

                // A valid bucket name already set is kept; otherwise the one from pParam is taken.
                if (!this.Params.bucketName.isValidBucket())
                    this.Params.bucketName = pParam.bucketName;

                    // Download item only if item does not exist in local storage
                itemsLen = 0;
                // First pass: items the archive left in tmpDir are handed to beginReplaceFileInZIP
                // as decompressed chunked streams. The pass is skipped entirely when
                // forceLoadExisted is set.
                for (int i = 0; i < items.Length; ++i)
                {
                    var item = items[i];
                    if (!forceLoadExisted && System.IO.File.Exists(tmpDir + item))
                    {
                        if (beginReplaceFileInZIP(item, Utils.Decompress2ChunkedStream(System.IO.File.OpenRead(tmpDir + item))))
                            --itemsLen;
                    }
                }

            // download remaining items
            for (int i = 0; i < items.Length; ++i)
                {
                    var item = items[i];
                    // Second pass: this branch downloads the items still missing from tmpDir, or
                    // every item when forcing.
                    if (forceLoadExisted || !System.IO.File.Exists(tmpDir + item))
                    {
                        Log.Write("forceLoadExisted = {0}, res = {1}", forceLoadExisted, System.IO.File.Exists(tmpDir + item));
                        var progressName = String.Format("({0}/{1}) Sync project - Downloading item {2}", i, itemsLen, i + 1);
                        {
                            string revision;
                            switch (item)
                            {
                                // Watermark, sky and settings are fetched at the target revision,
                                // and their callbacks copy that revision and CRC into Params.
                                case Project.PARAM_FILE_WATERMARK:
                                    {
                                        downloadItem(item, true, progressName, targetRevDesc.watermarkRevision, progressScale, () =>
                                        {
                                            Params.watermarkRevision = targetRevDesc.watermarkRevision;
                                            Params.watermarkCRC = targetRevDesc.watermarkCRC;
                                        });
                                    }
                                    break;
                                case Project.PARAM_FILE_SKY:
                                    {
                                        downloadItem(item, true, progressName, targetRevDesc.skyRevision, progressScale, () =>
                                        {
                                            Params.skyRevision = targetRevDesc.skyRevision;
                                            Params.skyCRC = targetRevDesc.skyCRC;
                                        });
                                    }
                                    break;
                                case Project.PARAM_FILE_SETTINGS:
                                    {
                                        downloadItem(item, true, progressName, targetRevDesc.settingsRevision, progressScale, () =>
                                        {
                                            Params.settingsRevision = targetRevDesc.settingsRevision;
                                            Params.settingsCRC = targetRevDesc.settingsCRC;
                                        });
                                    }
                                    break;
                                // Template items are neither downloaded nor written here.
                                case Project.PARAM_FILE_TEMPLATE:
                                    break;
                                default:
                                    {
                                        var tmpName = tmpDir + item;
                                        if (forceLoadExisted || !System.IO.File.Exists(tmpDir + item))
                                        {
                                            // Other items are fetched without a revision, and a
                                            // failed start or finish abandons all remaining items.
                                            var ar = BeginDownloadFile(getCloudScenePath(item, revision = null, false), tmpName, null, null, progress.Child(progressScale, progressName, 1));
                                            if (ar == null)
                                                return;
                                            if (EndDownloadFile(ar) != Result.Ok)
                                                return;
                                        }
                                        // The scene item, TypePrefix plus the bucket's scene short
                                        // name, is deserialized and set as the project scene
                                        // instead of being stored in the ZIP.
                                        if (item == (TypePrefix + GetShortName(pParam.bucketName, FileType.Scene)))
                                        {
                                            try
                                            {
                                                var scene = Serializer.Read(tmpName);
                                                SetScene(scene);
                                            }
                                            catch (Exception)
                                            {
                                                throw;
                                            }
                                        }
                                        else
                                        {
                                            if (!IsOpened)
                                                CreateZIPStorage(ProjectPath, null, true);
                                            try
                                            {
                                                using (var fs = System.IO.File.OpenRead(tmpName))
                                                {
                                                    // Here the whole file is decompressed into memory
                                                    // before the ZIP replace, unlike the chunked stream
                                                    // used in downloadItem.
                                                    var bytes = Utils.Decompress(fs);
                                                    fs.Close();
                                                    using (var ms = new System.IO.MemoryStream(bytes))
                                                    {
                                                        TryBeginUpdate();
                                                        ReplaceFileInZIP(item, ms);
                                                    }
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                throw;
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                    else//use exist
                    {
                        // Items already staged still advance the progress by progressScale.
                        var progressName = String.Format("({0}/{1}) Sync project - Downloading item {2}", i, itemsLen, i + 1);
                        progress.Increment(progressScale, progressName, 1f);
                        {
                            switch (item)
                            {
                                case Project.PARAM_FILE_WATERMARK:
                                    // Watermark and sky files are moved from staging into the
                                    // project folder; File.Move throws if the target file already
                                    // exists.
                                    System.IO.File.Move(tmpDir + item, pParam.path + item);
                                    break;

                                case Project.PARAM_FILE_SKY:
                                    System.IO.File.Move(tmpDir + item, pParam.path + item);
                                    break;
                            }
                        }
                    }
                }
            }
            finally
            {
            }
        }


        /// <summary>
        /// A lazy sequence that rereads Project.ItemsInfo on each enumeration and yields misc files
        /// other than preview images and templates.
        /// </summary>
        public IEnumerable<ItemInfo> AllMiscFiles
        {
            get
            {
                foreach(var info in Project.ItemsInfo)
                {
                    if (info.IsMiscFile && info.Type != FileType.PreviewImage && info.Type!=FileType.Template)
                        yield return info;
                }
            }
        }
    }
}
