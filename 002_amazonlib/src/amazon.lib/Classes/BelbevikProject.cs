/*
 * Moves the parts of a cloud scene between the local ZIP-backed project and cloud storage: the
 * vimed scene, the viewer scene, the sky panorama, the watermark and the settings. It also syncs
 * and reverts chunk-based scenes. PutScene drives uploads from the changed flags. It starts vimed
 * on a background delegate through BeginPutSingleItem and uploads the other items synchronously
 * through PutSingleItem. It then waits for vimed, saves a screenshot, flushes async writes, copies
 * CRCs into Params and deletes the temp files. GetScene_1_5 downloads the parts newer than the
 * revisions in Params into a temp directory and replaces their ZIP entries. GetScene and
 * RevertScene compare vim table hashes and serialized text to decide whether to reload chunks and
 * rewrite the .vim entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Text;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using MindTouch.IO;
using vib;
using vib.scene;
using Enumerable = System.Linq.Enumerable;

namespace amazon.lib
{
    internal partial class BelbevikProject : Project
    {
#region additional methods for Cloud project 

        /// <summary>
        /// Compresses and uploads one stream that has already been extracted, and blocks until the
        /// upload ends. BeginPutSingleItem runs it through a delegate so that it overlaps other
        /// uploads. It always returns true, and the outcome goes into res, which the caller reads
        /// after EndInvoke.
        /// </summary>
        internal bool PutSingleItem2(string filename, Stream stream, string sRevision, BelbevikProgressArgs progress, ref Result res, ref List<string> tmpFileNames)
        {
            // Splits this item's progress share: 30% for compression and the remaining 70% for the
            // upload.
            const float progressCompressChunkStream = 0.3f;
            const float progressUploadDownloadFile = 1 - progressCompressChunkStream;
            
            var startTime = Stopwatch.StartNew();
            // The settings entry is uploaded raw, and every other item is first compressed into a
            // chunked stream. The same flag selects the project-item form of the cloud path.
            var isProjItem = filename == ".jalrinex/settings";
            Stream cstream;
            if (isProjItem)
                cstream = stream;
            else
            {
                Log.Write("compressing '{0}'...", filename);
				cstream = stream.CompressToChunkedStream(progress.Child(progressCompressChunkStream, "compress", 1));
                Log.Write("..compressing done at '{0}'sec.", startTime.ElapsedMilliseconds / 1000);
            }
            // The compressed data is spooled to a temp file so the upload reads from disk. If
            // creating or writing the file throws, tempFile is cleared and the upload is given the
            // stream instead.
            string tempFile = ZipConstants.GetTempFileName();
            try
            {
                using (FileStream fs = File.Create(tempFile))
                    StreamUtils.Copy(cstream, fs, new byte[16384]);
            }
            catch
            {
                tempFile = String.Empty;
            }
            // Size reported to ScoreCounter, where a non-seekable stream counts as 100. The total
            // grows only when InitIfNotExist returns true.
            long streamSize = cstream.CanSeek ? cstream.Length : 100;
            if (ScoreCounter.InitIfNotExist(streamSize, SyncOperation.Commit))
                ScoreCounter.AddTotal(streamSize);
            
            BelbevikProgressArgs uploadProgress = progress.Child(progressUploadDownloadFile, "upload", 1);
            var cloudScenePath = getCloudScenePath(filename, sRevision, isProjItem);
            IAsyncResult ar;
            if (String.IsNullOrEmpty(tempFile))
                ar = BeginUploadFile(cloudScenePath, cstream, null, null, uploadProgress);
            else
            {
                ar = BeginUploadFile(cloudScenePath, tempFile, null, null, uploadProgress);
                // Temp file names are collected so that PutScene deletes them only after every
                // upload has ended.
                tmpFileNames.Add(tempFile);
            }

            // Waits on this thread for the upload to finish.
            res = EndUploadFile(ar);
            // For a stream larger than 104857600 bytes, projectGetAccess is requested after the
            // upload, and res then holds that request's result instead of the upload's.
            if(streamSize > 104857600L)
                Web.Request(Web.Methods.projectGetAccess, out res, new[] { Web.PROJECT_ID_TAG, Params.bucketName });

            return true;
        }

        /// <summary>
        /// Extracts the entry to a chunked stream, producing its CRC, and starts PutSingleItem2
        /// asynchronously. Returns false with ar null when the entry can't be extracted. Otherwise
        /// the caller must later cast ar to AsyncResult and call EndInvoke with ref arguments to
        /// receive res and the temp file list, as PutScene does.
        /// </summary>
        internal bool BeginPutSingleItem(string filename, out long crc, string sRevision, BelbevikProgressArgs progress, out IAsyncResult ar, ref Result res, 
            ref List<string> tmpFileNames)
        {
            ar = null;
            DateTime date;
            var stream = ExtractFileToChunkedStream(filename, out date, out crc);
            if (stream == null)
                return false;

            var action = new BeginPutSingleItem2Delegate(PutSingleItem2);
            // The final values of the ref parameters reach the caller only through EndInvoke on
            // this delegate.
            ar = action.BeginInvoke(filename, stream, sRevision, progress, ref res, ref tmpFileNames, null, null);
            return true;
        }

        /// <summary>
        /// Synchronous counterpart of the Begin/PutSingleItem2 pair: extracts, compresses (except
        /// settings), spools to a temp file and uploads in one call. It returns true with res set
        /// once the upload ends. It returns false with ar null when nothing could be extracted, and
        /// the extracted stream is disposed on return either way.
        /// </summary>
        internal bool PutSingleItem(string filename, out long crc, string sRevision, BelbevikProgressArgs progress, out IAsyncResult ar, ref Result res,
            ref List<string> tmpFileNames)
        {
            DateTime date;
            using (Stream stream = ExtractFileToChunkedStream(filename, out date, out crc))
            {
                if (stream != null)
                {
	                const float progressCompressChunkStream = 0.3f;
		            const float progressUploadDownloadFile = 1 - progressCompressChunkStream;
                    
                    var startTime = Stopwatch.StartNew();
                    var isProjItem = filename == ".jalrinex/settings";
                    Stream cstream;
                    if (isProjItem)
                        cstream = stream;
                    else
                    {
                        Log.Write("compressing '{0}'...", filename);
                        cstream = stream.CompressToChunkedStream(progress.Child(progressCompressChunkStream, "compress", 1));
                        Log.Write("..compressing done at '{0}'sec.", startTime.ElapsedMilliseconds / 1000);
                    }
                    string tempFile = ZipConstants.GetTempFileName();
                    try
                    {
                        using (FileStream fs = File.Create(tempFile))
                            StreamUtils.Copy(cstream, fs, new byte[16384]);
                    }
                    catch
                    {
                        tempFile = String.Empty;
                    }

                    long streamSize = cstream.CanSeek
                        ? cstream.Length
                        : 100;
                    if (ScoreCounter.InitIfNotExist(streamSize, SyncOperation.Commit))
                        ScoreCounter.AddTotal(streamSize);

                    BelbevikProgressArgs uploadProgress = progress.Child(progressUploadDownloadFile, "upload",
                        1);
                    var cloudScenePath = getCloudScenePath(filename, sRevision, isProjItem);
                    if (String.IsNullOrEmpty(tempFile))
                        ar = BeginUploadFile(cloudScenePath, cstream, null, null, uploadProgress);
                    else
                    {
                        ar = BeginUploadFile(cloudScenePath, tempFile, null, null, uploadProgress);
                        tmpFileNames.Add(tempFile); 
                    }

                    // Above 104857600 bytes, projectGetAccess is requested after the upload and
                    // its result replaces the upload result in res. Otherwise only the upload
                    // result is kept.
                    if (streamSize > 104857600L)
                    {
                        res = EndUploadFile(ar);

                        Web.Request(Web.Methods.projectGetAccess, out res, new[] { Web.PROJECT_ID_TAG, Params.bucketName });
                    }
                    else
                    {
                        res = EndUploadFile(ar);
                    }

                    return true;
                }
            }
            ar = null;
            return false;
        }

        /// <summary>
        /// Uploads every part flagged in changes1 for the given revision and returns the combined
        /// result. On a normal return, Vimed is always cleared from changes1.flags. Sky, Watermark
        /// and Settings stay only if their entries could be extracted, and Viewer stays only after
        /// a successful viewer upload.
        /// </summary>
        internal Result PutScene(ref Changes changes1, DateTime vimDate, int revision, string remoreRevisionStr, BelbevikProgressArgs progress)
        {
            using (var logStopwatch = new vib.Utils.LogStopwatch("PutScene"))
            {
                List<string> tmpFileNames = new List<string>();

                RevisionControl.ErrorMessage = "";
                        
                Result res = Result.Skipped;

                // Progress shares: vimed and viewer get 0.4 each, sky and watermark 0.05, and
                // settings none. With every part flagged they total 0.9, and the screenshot step
                // adds the remaining 0.1.
                float pViewer = 0.4f;
                float pVimed = 0.4f;
                const float pSky = 0.05f;
                const float pWater = 0.05f;
                const float pSett = 0;

                // With no viewer change, vimed takes 0.9 of the progress.
                if ((changes1.flags & SceneChangedFlags.Viewer) == 0)
                    pVimed = 0.9f;

                string stRevision = revision.ToString();

                IAsyncResult vmArr = null;
                IAsyncResult skyArr = null;
                IAsyncResult wmArr = null;
                IAsyncResult settArr = null;
                long vimedCRC;
                // Vimed uploads in the background so that the sky, watermark, settings and viewer
                // uploads overlap it. It is joined below, before the screenshot.
                if ((changes1.flags & SceneChangedFlags.Vimed) != 0)
                {
                    // The extracted CRC is copied into changes1.vimedCRC only when the item
                    // couldn't be started and changes1.vimedCRC is still zero.
                    if (!BeginPutSingleItem("scene.vimed", out vimedCRC, stRevision, progress.Child(pVimed, "uploadVimedScene"), out vmArr, ref res, ref tmpFileNames)
                        && changes1.vimedCRC == 0)
                        changes1.vimedCRC = vimedCRC;
                    // The Vimed flag is cleared whether or not the upload started.
                    changes1.flags &= ~SceneChangedFlags.Vimed;
                }
                // Sky, watermark and settings upload synchronously and write their CRCs straight
                // into changes1. The flag is dropped when the entry couldn't be extracted.
                if ((changes1.flags & SceneChangedFlags.Sky) != 0)
                {
                    if (!PutSingleItem(".sky/panorama", out changes1.skyCRC, stRevision, progress.Child(pSky, "uploadSky"), out skyArr, ref res, ref tmpFileNames))
                    {
                        changes1.flags &= ~SceneChangedFlags.Sky;
                    }
                }
                if ((changes1.flags & SceneChangedFlags.Watermark) != 0)
                {
                    if (!PutSingleItem("watermark", out changes1.watermarkCRC, stRevision, progress.Child(pWater, "uploadWatermark"), out wmArr, ref res, ref tmpFileNames))
                    {
                        changes1.flags &= ~SceneChangedFlags.Watermark;
                    }
                }
                if ((changes1.flags & SceneChangedFlags.Settings) != 0)
                {
                    if (!PutSingleItem(".jalrinex/settings", out changes1.settingsCRC, stRevision, progress.Child(pSett, "uploadSettings"), out settArr, ref res, ref tmpFileNames))
                    {
                        changes1.flags &= ~SceneChangedFlags.Settings;
                    }
                }

                // The Viewer flag is cleared first and set again only after a successful upload,
                // so a missing or skipped viewer scene leaves it off.
                if ((changes1.flags & SceneChangedFlags.Viewer) != 0)
                {
                    changes1.flags &= ~SceneChangedFlags.Viewer;
                    if (IsEntryExist(".scene/viewer/scene"))
                    {
                        if ((changes1.flags & SceneChangedFlags.Vimed) == 0)
                            pViewer = 0.9f;

                        // The previous viewer revision is passed only when a remote header exists
                        // and Params.viewerRevision is not negative; otherwise it is null.
                        var oldRevStr = S3Sample.RemoteHeader != null 
                                ? Params.viewerRevision >= 0 ? Params.viewerRevision.ToString() : null
                                : null;
                        var cloudPath = getCloudScenePath("viewer", "", false);
                        var res1 = PutSceneFmt2(cloudPath, oldRevStr, stRevision, progress.Child(pViewer, "uploadViewerScene"));
                        if (res1 == Result.Succ)
                        {
                            res = res1;
                            changes1.flags |= SceneChangedFlags.Viewer;
                        }
                        else if(res1 != Result.Skipped)
                        {
                            // Any viewer failure other than Skipped returns at once, before vimed
                            // is joined, the Params CRCs are updated or the temp files are
                            // deleted.
                            return res1;
                        }
                    }
                }
                // Joins the background vimed upload. Its res overwrites the current result, and
                // EndInvoke brings back the temp file names it added.
                if (vmArr != null)
                {
                    AsyncResult ar = (AsyncResult) vmArr;
                    var d = (BeginPutSingleItem2Delegate) ar.AsyncDelegate;
                    Log.Write("Waiting for vimed...");
                    d.EndInvoke(ref res, ref tmpFileNames, vmArr);
                    Log.Write("...vimed uploaded");
                }
                // A scene screenshot is stored only when the overall result is Succ.
                if(res == Result.Succ)
                {
                    var sceneName = GetSceneName();
                    putSceneScreenshot(sceneName, stRevision, true);
                
	                progress.Increment(0.1f);
                }
                
                // Pending async writes are flushed before the uploaded CRCs are recorded.
                S3Sample.FinishAsyncWriteTasks();

                // Params CRCs are updated only for items whose upload was started, that is, whose
                // async result is non-null.
                if (vmArr != null) Params.vimedCRC = changes1.vimedCRC;
                if (skyArr != null) Params.skyCRC = changes1.skyCRC;
                if (wmArr != null) Params.watermarkCRC = changes1.watermarkCRC;
                if (settArr != null) Params.settingsCRC = changes1.settingsCRC;

                // Temp files are deleted only now, after all uploads have ended, and delete
                // failures are ignored.
                foreach (string fileName in tmpFileNames)
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch
                    {
                    }
                }
                // A Skipped result leaves the progress value untouched.
                if(res != Result.Skipped) progress.SetValue(1);
                logStopwatch.ExtInfo = res.ToString();
                return res;
            }
        }
        
        /// <summary>
        /// Returns this instance. GetScene stores this method in S3Sample.S3_DB.getProjectFunc
        /// before loading chunks.
        /// </summary>
        internal BelbevikProject getProject()
        {
            return this; 
        }

        /// <summary>
        /// Downloads the scene parts needed for revDesc into the project ZIP and records their
        /// revisions and CRCs in Params. Replace and ReplaceLocalCopy return Skipped without doing
        /// anything. Checkout and RevertToRevision fetch every part with a non-negative revision,
        /// and other modes fetch only parts newer than Params. For example, skyRevision 5 against
        /// Params.skyRevision 5 skips the sky. The result comes from the vimed or viewer step, and
        /// OK triggers saving screenshots.
        /// </summary>
        internal Result GetScene_1_5(RevisionDesc revDesc, BelbevikProgressArgs progress, UpdateMode updateMode = UpdateMode.Default, int sceneRevision = -1)
        {
            if (updateMode == UpdateMode.Replace || updateMode == UpdateMode.ReplaceLocalCopy)
            {
                return Result.Skipped;
            }
            IAsyncResult scrnResult = null;
            GetScreenshotFunc getScreenshot = (vimName2, progressScrn) =>
            {
                return getScreenShot(vimName2, null);
            };
            
            var hasViewer = revDesc.viewerRevision >= 0;
            var hasVimed = revDesc.vimedRevision >= 0;
            var hasSky = revDesc.skyRevision >= 0;
            var hasWater = revDesc.watermarkRevision >= 0;
            var hasSettings = true;

            if (updateMode == UpdateMode.Checkout || updateMode == UpdateMode.RevertToRevision)
            {
                hasViewer = revDesc.viewerRevision >= 0;
                hasVimed = revDesc.vimedRevision >= 0;
                hasSky = revDesc.skyRevision >= 0;
                hasWater = revDesc.watermarkRevision >= 0;
            }
            else
            {
                hasViewer = revDesc.viewerRevision > Params.viewerRevision;
                hasVimed = revDesc.vimedRevision > Params.vimedRevision;
                hasSky = revDesc.skyRevision > Params.skyRevision;
                hasWater = revDesc.watermarkRevision > Params.watermarkRevision;
                hasSettings = revDesc.settingsRevision > Params.settingsRevision;
            }

            int remoteVimedRevision = revDesc.vimedRevision;

            // Without an available editor on Windows or macOS, sky and watermark are never
            // fetched. Vimed is then fetched only when its remote revision is non-negative and the
            // project already has a scene.vimed entry.
            var isEditorAvalable = (Amazon.Util.UnityHelper.Runtime == Amazon.Util.Runtime.Windows ||
                                    Amazon.Util.UnityHelper.Runtime == Amazon.Util.Runtime.MacOS) &&
                                   RevisionControl.IsEditorAvalable();

            if (!isEditorAvalable)
            {
                hasVimed =  revDesc.vimedRevision >= 0 && IsEntryExist("scene.vimed");
                hasSky = false;
                hasWater = false;
            }

            IAsyncResult vsArr = null;
            // All downloads land in one temp directory that is removed near the end. Item names
            // are appended to tmpDir without adding a separator.
            string tmpDir = ZipConstants.CreateTempDirectory();
            string tmpFile = tmpDir + "scene.vimed";
            Result res = Result.Skipped;
           
            float pVimed = 0.4f;
            float pViewer = 0.4f;
            const float pSky = 0.05f;
            const float pWater = 0.05f;
            const float pSett = 0;

            // Downloads one item into tmpDir, using an empty revision string when the revision is
            // negative. Only on Succ does it run successCallback to record Params, open the ZIP
            // storage if needed, decompress non-project items and replace the ZIP entry. A failed
            // download changes nothing.
            UpdateProjItemDelegate updateProjItem = (itemName, isProject, progressName, revision, progressScale, successCallback) =>
            {
                string revStr = revision >= 0 ? revision.ToString() : "";
                string fname2 = tmpDir + itemName;
                var result = BeginDownloadFile(getCloudScenePath(itemName, revStr, isProject), fname2, null, null,
                    progress.Child(progressScale, progressName));
                if (result != null && EndDownloadFile(result)== Result.Succ)
                {
                    successCallback();
                    if(!IsOpened)
                        CreateZIPStorage(ProjectPath);

                    { // update project in memory
                        Stream stream;
                        using (var fs = File.OpenRead(fname2))
                        {
                            if (isProject) stream = fs;
                            else stream = fs.Decompress2ChunkedStream(new byte[32768]);
                            TryBeginUpdate();
                            ReplaceFileInZIP(itemName, stream, null, false);
                        }
                    }
                }
            };


            Result vsRes = Result.Skipped;
            if (hasVimed)
            {
			    // With no viewer to fetch, vimed's progress share doubles to 0.8.
			    if(!hasViewer) 
				    pVimed *= 2;
			
                S3Sample.MiscFileInfo info = null;
                string vimedPath = null;
                // Walks back from the remote vimed revision until an object is found, and
                // usePreviousObjectIfAbsent is off only for revision 0. Example: remote revision 3
                // tries 3, then 2, 1 and 0, stopping at the first one that returns info.
                for (int rev = remoteVimedRevision; rev >= 0; rev--)
                {
                    string revStr = rev.ToString();
                    var usePreviousObjectIfAbsent = rev > 0;
                    vimedPath = getCloudScenePath("scene.vimed", revStr, false);
                    info = S3Sample.GetObjectInfo(vimedPath, usePreviousObjectIfAbsent);
                    if (info != null)
                        break;
                }

                if (info != null)
                {

                    var size = info.size;

                    ScoreCounter.Init(size, updateMode == UpdateMode.Checkout ? SyncOperation.Update : SyncOperation.Download);

                    // The vimed download starts asynchronously so the viewer download below
                    // overlaps it.
                    vsArr = BeginDownloadFile(vimedPath, tmpFile, null, null, progress.Child(pVimed, "loadVimedScene"));
                    // Above 104857600 bytes, the download is awaited at once, vsArr is cleared and
                    // projectGetAccess is requested. vsRes then carries the download result into
                    // the check below.
                    if (info.size > 104857600L)
                    {
                        vsRes = EndDownloadFile(vsArr);
                        vsArr = null;
                        Web.Request(Web.Methods.projectGetAccess, out res, new[] { Web.PROJECT_ID_TAG, Params.bucketName });
                    }
                }
            }

            // For RevertToRevision, the revisions recorded in Params come from the remote header's
            // revision, while the downloads still use the revisions in revDesc.
            RevisionDesc targetRevDesc = updateMode == UpdateMode.RevertToRevision? S3Sample.RemoteHeader.revision.desc : revDesc;
          
            if (hasViewer)
            {
                if (!hasVimed)
                    pViewer *= 2;

               
                res = GetSceneFmt2(getCloudScenePath("viewer", "", false), revDesc.viewerRevision.ToString(), 
                    progress.Child(pViewer, "loadViewerScene"), updateMode);
                // The viewer revision is recorded on OK and also on Skipped.
                if (res == Result.OK || res == Result.Skipped)
                {
                    Params.viewerRevision = targetRevDesc.viewerRevision;
                }
            }
            // Reached when the vimed download is still pending, or has already finished OK on the
            // large-file path.
            if (vsRes == Result.OK || vsArr != null)
            {
                res = vsArr != null ? EndDownloadFile(vsArr) : Result.OK;
                if (res == Result.OK)
                {
                    if (!IsOpened)
                        CreateZIPStorage(ProjectPath);
                        
                    Params.vimedRevision = targetRevDesc.vimedRevision;
                    Params.vimedCRC = targetRevDesc.vimedCRC;

                    using (var fs = File.OpenRead(tmpFile))
                    {
                        ChunkedMemoryStream cms = fs.Decompress2ChunkedStream(new byte[32678]);

                        // The CRC of the decompressed vimed data is compared with the existing ZIP
                        // entry. When they match, the entry is left alone and res becomes Skipped;
                        // otherwise the entry is replaced. Params revision and CRC have already
                        // been set in both cases.
                        Crc32 crc2 = new Crc32();
                        Project.UpdateCRC(ref crc2, cms, true);
                        long crcEntry = 0;
                        if (GetEntryCrc("scene.vimed", ref crcEntry) && crcEntry == crc2.Value)
                        {
                            res = Result.Skipped;
                        }
                        else
                        {
                            TryBeginUpdate();
                            ReplaceFileInZIP("scene.vimed", cms, null, false);
                        }
                    }
                }
            }
            // Sky, watermark and settings are applied after vimed. Settings is passed as a project
            // item, so it is stored without decompression.
            if (hasSky)
            {
                updateProjItem(".sky/panorama", false, "loadSky", revDesc.skyRevision, pSky, 
                    () =>
                    {
                        Params.skyRevision = targetRevDesc.skyRevision;
                        Params.skyCRC = targetRevDesc.skyCRC;
                    });
            }
            if (hasWater)
            {
                updateProjItem("watermark", false, "loadWatermark", revDesc.watermarkRevision, pWater, 
                    () =>
                    {
                        Params.watermarkRevision = targetRevDesc.watermarkRevision;
                        Params.watermarkCRC = targetRevDesc.watermarkCRC;
                    });
            }
            if (hasSettings)
            {
                updateProjItem(".jalrinex/settings", true, "loadSettings", revDesc.settingsRevision, pSett, 
                    () =>
                {
                    Params.settingsRevision = targetRevDesc.settingsRevision;
                    Params.settingsCRC = targetRevDesc.settingsCRC;
                });
            }
            
            // Failures while removing the temp directory are ignored.
            try
            {
                Directory.Delete(tmpDir, true);
            }
            catch
            {
            }
            
            // Screenshots are saved only when the final result is OK.
            if (res == Result.OK)
            {
                var sceneName = "scene";
                var images = getScreenshot(sceneName, null);
                foreach (var img in images)
                {
                    if (img.stream != null)
                        saveItem(vib.Utils.ChangeExtension(sceneName + img.suffix, ".jpg"), img.stream);
                }
                if (scrnResult != null)
                {
                    images = getScreenshot.EndInvoke(scrnResult);
                    foreach (var img in images)
                    {
                        if (img.stream != null)
                            ReplaceFileInZIP(vib.Utils.ChangeExtension(sceneName + img.suffix, ".jpg"), img.stream, null, true);
                    }
                }
            }

            progress.SetValue(1);
            
            return res;
        }


        /// <summary>
        /// Brings a chunked scene up to sceneRevision and throws for 1.5-format projects, which use
        /// GetScene_1_5. It returns Skipped when the revision and remote vim table hash match the
        /// stored remote copy and the scene is not older or serializes identically. Otherwise it
        /// works out which chunk categories changed remotely and locally, loads chunks, stores the
        /// remote table and rewrites the .vim entry.
        /// </summary>
        internal Result GetScene(Scene2 scene, string vimName, DateTime sceneDate, BelbevikProgressArgs progress,
            UpdateMode updateMode = UpdateMode.Default, int sceneRevision = -1, int localRevision = 0)
        {
            IAsyncResult scrnResult = null;
            GetScreenshotFunc getScreenshot = (vimName2, progress2) =>
            {
                return getScreenShot(vimName2, null);
            };

            if (IsFormat_1_5())
                throw new ApplicationException("calling project.GetScene for 1.5");

            string localVimTable = null;
            ulong? remoteVimHash = null;
            
            bool vimNotEqual = false;
            DateTime fileDate = sceneDate, remoteDate = DateTime.Now;
            ulong remoteVimTableHash = 1;
            string remoteVimTable = null;
            long oldViewerCrc;
            
            string path = vimName + "/vimTable";

            // Any failure while fetching the remote table hash ends the call with that result.
            Result res = getRemoteVimTableHash(path, sceneRevision, out remoteVimTableHash);
            if (res != Result.OK)
                return res;

            // Checkout and Replace ignore the stored remote copy by using Undefined, which forces
            // the full path below.
            res = updateMode == UpdateMode.Checkout || updateMode == UpdateMode.Replace? Result.Undefined :  LoadVimTableRemoteCopy(vimName, out localVimTable, out remoteVimHash, out oldViewerCrc, out remoteDate);
            if (res == Result.OK && sceneRevision == localRevision && remoteVimTableHash == remoteVimHash)
            {
                if (scene.IsLoaded)
                {
                    // A local scene dated at or after the stored remote copy returns Skipped
                    // without comparing content.
                    if (sceneDate >= remoteDate)
                    {
                        return Result.Skipped;
                    }
                    else
                    {
                        string serLocVimtTable = Belbevik.Serialize(scene);
                        if (String.Compare(serLocVimtTable, localVimTable) == 0)
                        {
                            return Result.Skipped;
                        }
                        // A local scene that differs, or a missing local .vim, makes the stored
                        // remote copy the table to load, with no category changes.
                        vimNotEqual = true;
                        Log.Write1("Difference between local copy and local file!");
                    }
                }
                else
                {
                    Log.Write1("No local '{0}.vim' file.", vimName);
                    vimNotEqual = true;
                }
            }
            // Chunks are written as ids here. The serialization is the current local state used
            // for change detection.
            Belbevik.SetWriteChunksAsId(true);
            string serializedJson = Belbevik.Serialize(scene);

            if (vimNotEqual)
            {
                remoteVimTable = localVimTable.TrimEnd(' ', '\n', '\0');
                scene.categoryChanges = null;
            }
            else
            {
                ulong remoteLocVimTableHash;
                // When the local and target revisions match, or on Checkout, the target hash is
                // reused instead of making a second request. NoContent from that request is
                // tolerated.
                if (localRevision == sceneRevision || updateMode == UpdateMode.Checkout)
                {
                    res = Result.OK;
                    remoteLocVimTableHash = remoteVimTableHash;
                } else
                    res = getRemoteVimTableHash(path, localRevision, out remoteLocVimTableHash);
                if (res != Result.OK && res!=Result.NoContent)
                    return res;

                // If the stored copy no longer matches the remote table at localRevision, the copy
                // is discarded and localRevision reset to 0. The table is then fetched without a
                // base, and no category changes are computed.
                if(remoteLocVimTableHash != remoteVimHash)
                {
                    localVimTable = null;
                    localRevision = 0;
                    remoteVimHash = null;
                }

                remoteVimTable = getRemoteVimTable(path, sceneRevision, localRevision, 
                    ref localVimTable, progress.Child(0.1f));
                // Remote changes compare the stored copy with the new remote table, and local
                // changes compare it with the current scene serialization.
                if (remoteVimHash != null)
                {
                    Belbevik.GetChangedChunks(localVimTable, remoteVimTable, false,
                        out scene.categoryChanges);
                    Belbevik.GetChangedChunks(localVimTable, serializedJson, false,
                        out scene.categoryLocallyChanges);
                }
                else scene.categoryChanges = null;

                // Screenshots are fetched only when categoryLocallyChanges is null. With UseAsync,
                // the fetch runs on a delegate and is collected after the chunks load.
                if (scene.categoryLocallyChanges == null)
                {
                    if (S3Sample.UseAsync)
                    {
                        scrnResult = getScreenshot.BeginInvoke(vimName, null, null, null);
                    }
                    else
                    {
                        {
                            var images = getScreenshot(vimName, null);

                            foreach (var img in images)
                            {
                                if (img.stream != null)
                                    saveItem(vib.Utils.ChangeExtension(vimName + img.suffix, ".jpg"),
                                        img.stream);
                            }
                        }
                    }
                }
            }
            progress.SetValue(0.1f);
            // ReplaceLocalCopy skips chunk loading and the .vim rewrite. The final argument is
            // false for Checkout and Replace, and true otherwise.
            if (updateMode != UpdateMode.ReplaceLocalCopy)
            {
                S3Sample.S3_DB.getProjectFunc = getProject;
                scene.LoadChunks(sceneRevision, remoteVimTable,
                    progress.Child(0.8f, "loadchunks"), updateMode == UpdateMode.Checkout||updateMode == UpdateMode.Replace ? false : true);
            }
            // The fetched remote table is stored compressed as the new remote copy, dated with
            // fileDate. This is skipped when the stored copy itself was used.
            if (!vimNotEqual)
            {
                var bytes = Encoding.UTF8.GetBytes(remoteVimTable);

                SaveItem(vimName, Utils.Compress(bytes), FileType.VimTable, fileDate);
            }
            if (updateMode != UpdateMode.ReplaceLocalCopy)
            {
                if (scrnResult != null)
                {
                    var images = getScreenshot.EndInvoke(scrnResult);
                    foreach (var img in images)
                    {
                        if (img.stream != null)
                            ReplaceFileInZIP(vib.Utils.ChangeExtension(vimName + img.suffix, ".jpg"), img.stream, null, true);
                    }
                }
                var fname = vib.Utils.ChangeExtension(vimName, ".vim");
                scene.FixChunksId();
                Belbevik.SetWriteChunksAsId(true);
                serializedJson = Belbevik.Serialize(scene);

                // When the rewritten scene differs from the remote table, the .vim entry is dated
                // one second after the vim table copy saved with fileDate.
                if (String.Compare(serializedJson, remoteVimTable) != 0)
                {
                    fileDate = fileDate.AddSeconds(1);
                }
                // The .vim entry is written through a callback that serializes the scene straight
                // into the ZIP entry stream.
                ReplaceFileInZIP(fname, null, fileDate, true, s =>
                {
                    
                    Log.Write("Saving scene...");
                    Stopwatch sw = Stopwatch.StartNew();
                    Serializer.Write(scene, s, true);
                    Log.Write("...saving scene done in {0} ms", sw.ElapsedMilliseconds);
                });
            }

            return Result.OK;
        }

        /// <summary>
        /// Reads the scene's .vim entry into a new Scene2 and collects its chunks. It returns null
        /// only when loading reports an error message, which stays in RevisionControl.ErrorMessage.
        /// A missing entry yields a scene with nothing loaded.
        /// </summary>
        public Scene2 LoadScene(String vimName, ref DateTime date, BelbevikProgressArgs progress)
        {
            Scene2 scene = new Scene2(this);
            using (Stream s = GetFileStream(vib.Utils.ChangeExtension(vimName, ".vim"), ref date))
            {
                if (s != null)
                {
                    RevisionControl.ErrorMessage = scene.LoadFromStream(s, progress);
                    if (!String.IsNullOrEmpty(RevisionControl.ErrorMessage))
                        return null;
                }
            }
            VimTable vimTable = null;
            scene.CollectChunks(vimTable);
            return scene;
        }
		
        
        /// <summary>
        /// Reloads scene chunks from the stored remote vim table copy at the remote header's
        /// revision, then rewrites the .vim entry with that copy's date. It returns the load result
        /// when the stored copy can't be read, and OK otherwise.
        /// </summary>
        private Result RevertScene(Scene2 scene, string vimName, BelbevikProgressArgs progress)
        {
            string localVimTable = null;
            ulong? remoteVimHash = null;
            
            DateTime remoteDate = DateTime.Now;

            long oldViewerCrc;

            Result res = LoadVimTableRemoteCopy(vimName, out localVimTable, out remoteVimHash, 
                out oldViewerCrc, out remoteDate);
            if (res != Result.OK) return res;

            Belbevik.SetWriteChunksAsId(true);
            string serializedJson = localVimTable;
            var rvs = scene.LoadChunks(S3Sample.RemoteHeader.revision.number, serializedJson,
                progress.Child(1, "loadchunks"), false);
            if (rvs)
            {
                scene.FixChunksId();

                MemoryStream ms = new MemoryStream();

                Serializer.Write(scene, ms, false);
                Belbevik.SetWriteChunksAsId(true);
                Belbevik.Serialize(scene);
                rvs = ReplaceFileInZIP(vimName + ".vim", ms, remoteDate, true);
                // When replacement fails, the memory stream is disposed and the failure is logged.
                if (!rvs)
                {
                    ms.Dispose();
                    Log.Write("{0} : scene not replaced", vimName);
                }
            }
            return Result.OK;
        }
#endregion
    }
}
