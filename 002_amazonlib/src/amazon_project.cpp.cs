/*
 * Keeps a project's viewer scene in step with cloud storage, using one scene definition that lists
 * blobs, while each mesh, texture, collider or object description points into a blob by index,
 * offset and length. GetSceneFmt2 downloads the remote definition and fetches only blobs whose
 * path and hash differ from the local copy. It then inflates or hash-checks them and writes
 * everything under the archive's viewer folder. PutSceneFmt2 repacks local entries into
 * size-capped blobs, uploads the blobs the remote lacks, and uploads the definition last.
 * ExportSceneToWebFolder repacks the same way into a folder without uploading.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using amazon.lib;
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ICSharpCode.SharpZipLib;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using Amazon.Util;
using System.Security.Cryptography;
using System.Management;

namespace amazon.lib
{
	internal partial class BelbevikProject : vib.Project
	{
        // --- scene fmt2

        internal Result GetSceneFmt2(string cloudPathName, string currentCloudRevision, BelbevikProgressArgs progress, UpdateMode updateMode)
        {
            // These two flags decide which texture variants are fetched later. When the runtime is
            // UnityEditor both are true, so DXT, PVRTC and default textures are all collected.
            // Otherwise only the variant that matches the native texture format qualifies.
            bool isUnityEditorDx11 = UnityHelper.Runtime == Runtime.UnityEditor || UnityHelper.nativeTextureFormat == NativeTextureFormat.Dxt;
            bool isUnityEditorPVRTC = UnityHelper.Runtime == Runtime.UnityEditor || UnityHelper.nativeTextureFormat == NativeTextureFormat.Pvrtc;

            // Stays null when the project is not opened or the folder storage cannot be opened.
            // Every later comparison against local content is then skipped, so the whole scene is
            // downloaded.
            vim.Storage localSceneStorage = null;
            if (IsOpened)
            {
                try
                {
                    localSceneStorage = vim.FolderStorage.Open(ProjectPath, "scene");
                }
                catch
                {
                }
            }

            // Every downloaded file lives under this directory. The finally block removes it
            // recursively on every exit, including the early SKIP return.
            string tempDirectory = ZipConstants.CreateTempDirectory();
            try
            {
	            Log.Write("Downloading scene fmt2...");
                Stopwatch chrono = Stopwatch.StartNew();

                string metaFolder = ".scene/viewer/";

                // 4 * 1024 * 4 = 16384 bytes. This one buffer is reused for hashing and inflating
                // every file in this method.
                byte[] buff = new byte[4 * 1024 * 4];

                // get scene file
                string sceneFmt2FileName = tempDirectory + "scene";
                // The definition is downloaded again on each attempt, because a failed inflate may
                // come from a corrupt download. The third SharpZipBaseException is rethrown. A
                // failure inside the download itself is not caught here and ends the method at
                // once.
                int attempNb = 0;
                while (attempNb < 3)
                {
	                EndDownloadFile(
                        BeginDownloadFile(
                            cloudPathName + "scene" + currentCloudRevision,
                            sceneFmt2FileName,
                            null,
                            null,
                            progress.Child(0.05f, null, 1.0f)));

                    try
                    {
                        _GetSceneFmt2_Inflate(tempDirectory, "scene", buff);
                        break;
                    }
                    catch (SharpZipBaseException)
                    {
                        Log.Write("SharpZipBaseException on {1}. Retrying...attemp:{0}", ++attempNb, ("scene" + currentCloudRevision));
                        if (attempNb >= 3)
                        {
                            throw;
                        }
                    }
                }

                // Hashes the local "scene" entry and the inflated remote definition, both from
                // seed 0. Equal values mean the remote scene matches what is stored locally, so
                // nothing is written and SKIP is returned.
                if (localSceneStorage != null)
                {
                    UInt64 metaDataForRemoteFile = 0;
                    using (Stream stream = localSceneStorage.OpenEntry("scene"))
                    {
                        metaDataForRemoteFile = Hash.stream(metaDataForRemoteFile, stream, buff);
                    }
                    UInt64 localHashFile = Hash.file(0, sceneFmt2FileName, -1, buff);
                    if (localHashFile == metaDataForRemoteFile)
                    {
                        return Result.SKIP;
                    }
                }

                // open scene fmt2
                vim.SceneDef sceneDef = null;
                // Reads the definition from the temporary file, which _GetSceneFmt2_Inflate has
                // already replaced in place with its inflated content.
                using (FileStream sceneFileStream = File.OpenRead(sceneFmt2FileName))
                {
                    sceneDef = vim.SceneDef.Deserialize(sceneFileStream);
                }

                progress.SetValue(0.05f);

                // An unsupported version is rejected before any blob is requested, so the archive
                // stays unchanged.
                if (!vim.SceneDef.IsSupportedVersion(sceneDef.major_version, sceneDef.minor_version))
                {
                    throw new Exception(string.Format("Not supported scene version {0}.{1}", sceneDef.major_version, sceneDef.minor_version));
                }

                // Only raw and zip blobs can be handled by the post-download step below. Any other
                // format aborts before anything is downloaded.
                foreach (vim.BlobDef blob in sceneDef.blobs)
                {
                    switch (blob.format)
                    {
                        case vim.BlobDef.Format.raw:
                            break;
                        case vim.BlobDef.Format.zip:
                            break;
                        default:
                            throw new Exception("Not supported file format");
                    }
                }

                // collect cloud file
                Dictionary<string, vim.BlobDef> itemFiles = new Dictionary<string, vim.BlobDef>();

                // isDefault stays true unless a platform texture list is used. A list counts only
                // when it exists and has exactly as many entries as the default list. For example,
                // 8 DXT entries against 10 textures fall back to the default textures.
                bool isDefault = true;
                if (isUnityEditorDx11 && sceneDef.textures_dxt != null && sceneDef.textures_dxt.Count == sceneDef.textures.Count)
                {
                    isDefault = false;
                    foreach (vim.TextureDef tex in sceneDef.textures_dxt)
                    {
                        _GetSceneFmt2_collectFileName(sceneDef, tex.storage, itemFiles);
                    }
                }

                if (isUnityEditorPVRTC && sceneDef.textures_pvrtc != null && sceneDef.textures_pvrtc.Count == sceneDef.textures.Count)
                {
                    isDefault = false;
                    foreach (vim.TextureDef tex in sceneDef.textures_pvrtc)
                    {
                        _GetSceneFmt2_collectFileName(sceneDef, tex.storage, itemFiles);
                    }
                }

                // When the runtime is UnityEditor, default textures are always collected as well.
                // With both variant lists complete, all three texture sets are fetched.
                if (isDefault || UnityHelper.Runtime == Runtime.UnityEditor)
                {
                    foreach (vim.TextureDef tex in sceneDef.textures)
                    {
                        _GetSceneFmt2_collectFileName(sceneDef, tex.storage, itemFiles);
                    }
                }

                // Keys in itemFiles are blob paths, so many textures, LODs or colliders packed
                // into the same blob add that blob only once.
                foreach (vim.TextureDef tex in sceneDef.lightMaps)
                {
                    _GetSceneFmt2_collectFileName(sceneDef, tex.storage, itemFiles);
                }

                foreach (vim.MeshDef mesh in sceneDef.meshes)
                {
                    var lods = mesh.lods;
                    if (lods != null)
                    {
                        foreach (vim.LodDef lod in lods)
                        {
                            _GetSceneFmt2_collectFileName(sceneDef, lod.storage, itemFiles);
                        }
                    }
                }

                if (sceneDef.tree_objects != null)
                {
                    _GetSceneFmt2_collectFileName(sceneDef, sceneDef.tree_objects.storage, itemFiles);
                }

                foreach (vim.ColliderDef col in sceneDef.colliders)
                {
                    _GetSceneFmt2_collectFileName(sceneDef, col.storage, itemFiles);
                }

                if (sceneDef.tree_colliders != null)
                {
                    _GetSceneFmt2_collectFileName(sceneDef, sceneDef.tree_colliders.storage, itemFiles);
                }

                foreach (vim.ObjectDescripDef objDesc in sceneDef.objectsDescrip)
                {
                    _GetSceneFmt2_collectFileName(sceneDef, objDesc.storage, itemFiles);
                }

                // Dropping the reference lets the parsed definition be collected. From here on
                // only the blob map is needed.
                sceneDef = null;

                // A local blob with the same path and hash as the remote one is neither downloaded
                // nor removed from the archive later. notToGetItems remembers those paths for the
                // save step.
                HashSet<string> notToGetItems = new HashSet<string>();
                if (localSceneStorage != null)
                {
                    foreach (vim.BlobDef blob in localSceneStorage.sceneDef.blobs)
                    {
                        if (itemFiles.ContainsKey(blob.path) && itemFiles[blob.path].hash == blob.hash)
                        {
                            notToGetItems.Add(blob.path);
                            itemFiles.Remove(blob.path);
                        }
                    }
                }

                // Every path that will be written is checked before any blob download. A blob path
                // that resolves outside the temporary directory fails with
                // ProjectIntegrityException.
                foreach (KeyValuePair<string, vim.BlobDef> file in itemFiles)
                {
                    _GetSceneFmt2_checkPath(tempDirectory, file.Key);
                }

                // download files
                List<System.IAsyncResult> waitResults = new List<System.IAsyncResult>();

                // The progress left up to 0.8 is shared evenly among the blobs. After the
                // definition step sets 0.05, ten blobs get 0.075 each. With no blobs to fetch the
                // loops below do not run, so the value is never used.
                float perItemValue = (0.8f - progress.Value) / itemFiles.Count;
                long totalFilesSize = 0;
                // Remote objects are named by hash, not by path. Size lookups and downloads
                // therefore both use cloudPathName plus the hash formatted in invariant culture.
                // Objects that return no info add nothing to the total.
                foreach (KeyValuePair<string, vim.BlobDef> file in itemFiles)
                {
                    string fullCloudObjectName = cloudPathName + file.Value.hash.ToString(CultureInfo.InvariantCulture);
                    var objinfo = S3Sample.GetObjectInfo(fullCloudObjectName, false);
                    if (objinfo != null)
                    {
                        totalFilesSize += objinfo.size;
                    }
                }
                if (ScoreCounter.InitIfNotExist(totalFilesSize, updateMode == UpdateMode.Checkout ? SyncOperation.Checkout : SyncOperation.Force))
                {
                    var scoreInfo = ScoreCounter.GetScoreInfo();
                    if (scoreInfo != null)
                    {
                        ScoreCounter.DecrementTotal(-totalFilesSize);
                    }
                }

                // Downloads run in batches of at most ten, or three on WebGL. For example, 25
                // blobs with a cap of 10 wait after the 10th, 20th and 25th start. The last batch
                // is closed because remainCount reaches zero rather than because the list is full.
                int remainCount = itemFiles.Count;
                int waitThreadNb = remainCount;
                int maxThreadNb = vim.HostApp.runtime == vim.HostApp.Runtime.WebGL ? 3 : 10;
                if (waitThreadNb > maxThreadNb) waitThreadNb = maxThreadNb;
                foreach (KeyValuePair<string, vim.BlobDef> file in itemFiles)
                {
                    waitResults.Add(
                        BeginDownloadFile(
                            cloudPathName + file.Value.hash.ToString(CultureInfo.InvariantCulture),
                            tempDirectory + file.Key,
                            null,
                            null,
                            progress.Child(perItemValue, null, 1.0f)));
                    remainCount--;

                    if (waitResults.Count == waitThreadNb || remainCount == 0)
                    {
                        // Every download in a batch is ended even after one fails, so no started
                        // transfer is left without its EndDownloadFile call. Only the last failure
                        // is rethrown.
                        Exception lastException = null;
                        foreach (System.IAsyncResult waitResult in waitResults)
                        {
                            try
                            {
                                EndDownloadFile(waitResult);
                            }
                            catch (Exception ex)
                            {
                                lastException = ex;
                            }
                        }
                        if (lastException != null)
                        {
                            throw lastException;
                        }
                        waitResults.Clear();
                    }
                }

                // After all batches finish, zip blobs are inflated in place and raw blobs are
                // checked by hash. Each blob gets up to three tries.
                foreach (KeyValuePair<string, vim.BlobDef> file in itemFiles)
                {
                    Log.Write("dowloading part : {0}, file.Value.format={1}", tempDirectory + file.Key, file.Value.format);
                    if (file.Value.format == vim.BlobDef.Format.zip)
                    {
                        int inflateAttempNb = 0;
                        while (inflateAttempNb < 3)
                        {
                            try
                            {
                                // The first try uses the file from the batched download. Later
                                // tries download it again before inflating, and the third
                                // SharpZipBaseException is rethrown.
                                if (inflateAttempNb > 0)
                                {
                                    EndDownloadFile(
                                       BeginDownloadFile(
                                       cloudPathName + file.Value.hash.ToString(CultureInfo.InvariantCulture),
                                       tempDirectory + file.Key,
                                       null,
                                       null,
                                       progress.Child(perItemValue, null, 1.0f)));
                                }

                                _GetSceneFmt2_Inflate(tempDirectory, file.Key, buff);
                                break;
                            }
                            catch (SharpZipBaseException)
                            {
	                            Log.Write("SharpZipBaseException on {1}. Retrying...attemp:{0}", ++inflateAttempNb, file.Key);
	                            if (inflateAttempNb >= 3)
	                            {
		                            throw;
	                            }
                            }
                        }
                    }
                    else
                    {
                        // A raw blob is hashed from seed 0 and compared with the hash in its
                        // definition, which is also its cloud object name. Each mismatch
                        // increments the counter and downloads the blob again. When the counter
                        // reaches three, the loop ends and ProjectIntegrityException is thrown.
                        int hashAttempNb = 0;
                        while (hashAttempNb < 3)
                        {
                            UInt64 hash = Hash.file(0, tempDirectory + file.Key, -1, null);
                            if (hash == file.Value.hash)
                            {
                                break;
                            }
                            hashAttempNb++;
                            EndDownloadFile(
                                     BeginDownloadFile(
                                     cloudPathName + file.Value.hash.ToString(CultureInfo.InvariantCulture),
                                     tempDirectory + file.Key,
                                     null,
                                     null,
                                     progress.Child(perItemValue, null, 1.0f)));
                        }
                        if (hashAttempNb == 3)
                            throw new ProjectIntegrityException("GetSceneFmt2 : check sum failed : " + file.Key);
                    }
                }

                progress.SetValue(0.9f);

                Log.Write("...downloading scene fmt2 done in {0} ms", chrono.ElapsedMilliseconds);
                chrono.Reset();

                Log.Write("Saving scene fmt2...");
                chrono.Start();

                // opened project case
                if (IsOpened)
                {
                    // When the archive is already open, viewer entries are removed unless their
                    // path is in notToGetItems. Those unchanged blobs stay in place and are not
                    // added again. Names are collected first, so deletion waits until the
                    // enumeration of this project has ended.
                    List<string> forRemove = new List<string>();
                    foreach (vib.ProjectEntry entry in this)
                    {
                        if (entry.IsFile && entry.Name.StartsWith(metaFolder))
                        {
                            // The viewer folder prefix is stripped before the lookup, because
                            // notToGetItems holds blob paths as they appear in the scene
                            // definition.
                            string path = entry.Name.Substring(metaFolder.Length);
                            if (!notToGetItems.Contains(path))
                                forRemove.Add(entry.Name);
                        }
                    }
                    foreach (string removeEntry in forRemove)
                    {
                        DeleteFileFromZIP(removeEntry);
                    }
                }
                else
                {
                    // A project that was not opened gets a new archive at ProjectPath before
                    // anything is added. In that case notToGetItems is empty, so every blob was
                    // downloaded.
                    CreateZIPStorage(ProjectPath);
                }

                // The definition and each downloaded blob are added under the viewer folder
                // between TryBeginUpdate and CommitUpdates.
                TryBeginUpdate();

                Add(tempDirectory + "scene", metaFolder + "scene");
                foreach (KeyValuePair<string, vim.BlobDef> file in itemFiles)
                {
                    Add(tempDirectory + file.Key, metaFolder + file.Key);
                }

                CommitUpdates();

                Log.Write("...saving scene fmt2 done in {0} ms", chrono.ElapsedMilliseconds);

                progress.SetValue(1.0f);
            }
            catch
            {
                throw;
            }
            finally
            {
                try
                {
                    // Cleanup errors are swallowed so they cannot hide the result or the exception
                    // of the main body.
                    Directory.Delete(tempDirectory, true);
                }
                catch
                {
                }
            }

            return Result.SUCCESS;
        }

        /// <summary>
        /// Resolves a storage reference to its blob through blob_index and records that blob under
        /// its path. If two blobs share a path, the first one seen is kept.
        /// </summary>
        private void _GetSceneFmt2_collectFileName(vim.SceneDef scene, vim.StorageDef st, Dictionary<string, vim.BlobDef> itemFiles)
        {
            string fileName = scene.blobs[st.blob_index].path;
            if (itemFiles.ContainsKey(fileName) == false)
            {
                itemFiles.Add(fileName, scene.blobs[st.blob_index]);
            }
        }

        /// <summary>
        /// Rejects a blob path that is empty, rooted, cannot be resolved, or resolves outside
        /// baseDirectory. The base gets a trailing separator first so that a sibling with the same
        /// prefix fails. With base C:\t\a\, the name ..\ab\x resolves to C:\t\ab\x, which does not
        /// start with C:\t\a\. The prefix comparison ignores case.
        /// </summary>
        private static void _GetSceneFmt2_checkPath(string baseDirectory, string fileName)
        {
            string basePath = Path.GetFullPath(baseDirectory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            string fullPath;
            try
            {
                // A malformed name makes Path.GetFullPath throw. That case is reported with the
                // same integrity exception as a path that escapes the base.
                fullPath = Path.GetFullPath(baseDirectory + fileName);
            }
            catch (Exception)
            {
                throw new ProjectIntegrityException("GetSceneFmt2 : invalid blob path : " + fileName);
            }

            if (string.IsNullOrEmpty(fileName) || Path.IsPathRooted(fileName) || !fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ProjectIntegrityException("GetSceneFmt2 : invalid blob path : " + fileName);
            }
        }

        /// <summary>
        /// Inflates fileNamePrefix + fileName into a sibling file ending in _tmp_, then replaces
        /// the original with it, so the name ends up holding the inflated data. If inflating
        /// throws, the compressed original is untouched and a retry can download over it.
        /// File.Create truncates any leftover temporary file.
        /// </summary>
        private void _GetSceneFmt2_Inflate(string fileNamePrefix, string fileName, byte[] buff)
        {
            string fileNameTmp = fileName + "_tmp_";

            using (FileStream outputStream = File.Create(fileNamePrefix + fileNameTmp))
            using (InflaterInputStream inputStream = new InflaterInputStream(File.OpenRead(fileNamePrefix + fileName)))
            {
                // Reads until the inflater reports nothing available; each chunk is at most the
                // caller's buffer length.
                while (inputStream.Available != 0)
                {
                    int count = inputStream.Read(buff, 0, buff.Length);
                    outputStream.Write(buff, 0, count);
                }
            }

            File.Delete(fileNamePrefix + fileName);
            File.Move(fileNamePrefix + fileNameTmp, fileNamePrefix + fileName);
        }

        /// <summary>
        /// Rebuilds the local scene's blob layout, compares the result with the remote revision,
        /// and uploads only what differs. The definition goes last, under nextRemoteRevision.
        /// Returns SKIP when the remote definition already equals the new one.
        /// </summary>
        internal Result PutSceneFmt2(string cloudPathName, string currentRemoteRevision, string nextRemoteRevision, BelbevikProgressArgs progress)
        {
            // The definition read from this storage is changed in place below. Its storage
            // offsets, blob indexes and blob list are rewritten to describe the new blobs.
            vim.FolderStorage localSceneStorage = vim.FolderStorage.Open(ProjectPath, "scene");

            string tempDirectory = ZipConstants.CreateTempDirectory();
            const string blobItemsBaseName = "items";
            const string blobTextsBaseName = "texs";
            const string blobLightsBaseName = "lights";
            const string blobTextsDxtBaseName = "texs_dxt";
            const string blobTextsPvrtcBaseName = "texs_pvrtc";

            // 32 * 1024 * 1024 = 33554432 bytes. A new blob starts only after a write pushes the
            // file past this size, so a blob can overrun the cap by its last entry. For meshes,
            // the overrun can be all LODs of the last mesh.
            const long MaxBlobSize = 32 * 1024 * 1024;

            vim.SceneDef currentSceneDef = localSceneStorage.sceneDef;
            var newBlobs = new List<vim.BlobDef>();

            vim.SceneDef remoteSceneDef = null;
            byte[] buff = new byte[4 * 1024 * 4];

            FileStream itemBlobFileStream = null;
            FileStream texBlobFileStream = null;
            System.IAsyncResult remoteSceneResult = null;
            try
            {
                // download currently remote scene fmt2
                progress.SetValue(0.0f);
                // The remote definition starts downloading before repacking, so the two overlap.
                // It is ended only after the new definition has been written. With no current
                // revision there is nothing to compare, and every blob is uploaded.
                if (string.IsNullOrEmpty(currentRemoteRevision) == false)
                {
                    remoteSceneResult =
                        BeginDownloadFile(
                        cloudPathName + "scene" + currentRemoteRevision,
                        tempDirectory + "scene" + currentRemoteRevision,
                        null,
                        null,
                        progress.Child(0.01f));
                }


                string itemBlobNameN;
                int itemBlobIndex = 0;
                // Each blob stream comes from _PutSceneFmt2_nextFile, which also appends the
                // matching BlobDef. So newBlobs.Count - 1 is always the index of the blob the open
                // stream writes into, and _PutSceneFmt2_entryCopy stores that index in each
                // storage record.
                itemBlobFileStream = _PutSceneFmt2_nextFile(true, null, tempDirectory, blobItemsBaseName, newBlobs, ref itemBlobIndex, out itemBlobNameN, buff);

                // Item blobs are zip compressed. The size check comes after the LOD loop, so all
                // LODs of one mesh land in the same blob.
                foreach (vim.MeshDef mesh in currentSceneDef.meshes)
                {
                    var lods = mesh.lods;
                    if (lods != null)
                    {
                        foreach (vim.LodDef lod in lods)
                        {
                            _PutSceneFmt2_entryCopy(localSceneStorage, lod.storage, itemBlobFileStream, buff, newBlobs.Count - 1);
                        }
                    }
                    if (itemBlobFileStream.Position > MaxBlobSize)
                        itemBlobFileStream = _PutSceneFmt2_nextFile(true, itemBlobFileStream, tempDirectory, blobItemsBaseName, newBlobs, ref itemBlobIndex, out itemBlobNameN, buff);
                }

                // Tree objects, colliders, tree colliders and object descriptions continue the
                // same item blob sequence. Each one is checked against the cap after its own copy.
                if (currentSceneDef.tree_objects != null)
                {
                    _PutSceneFmt2_entryCopy(localSceneStorage, currentSceneDef.tree_objects.storage, itemBlobFileStream, buff, newBlobs.Count - 1);
                    if (itemBlobFileStream.Position > MaxBlobSize)
                        itemBlobFileStream = _PutSceneFmt2_nextFile(true, itemBlobFileStream, tempDirectory, blobItemsBaseName, newBlobs, ref itemBlobIndex, out itemBlobNameN, buff);
                }
                foreach (vim.ColliderDef col in currentSceneDef.colliders)
                {
                    _PutSceneFmt2_entryCopy(localSceneStorage, col.storage, itemBlobFileStream, buff, newBlobs.Count - 1);
                    if (itemBlobFileStream.Position > MaxBlobSize)
                        itemBlobFileStream = _PutSceneFmt2_nextFile(true, itemBlobFileStream, tempDirectory, blobItemsBaseName, newBlobs, ref itemBlobIndex, out itemBlobNameN, buff);
                }
                if (currentSceneDef.tree_colliders != null)
                {
                    _PutSceneFmt2_entryCopy(localSceneStorage, currentSceneDef.tree_colliders.storage, itemBlobFileStream, buff, newBlobs.Count - 1);
                    if (itemBlobFileStream.Position > MaxBlobSize)
                        itemBlobFileStream = _PutSceneFmt2_nextFile(true, itemBlobFileStream, tempDirectory, blobItemsBaseName, newBlobs, ref itemBlobIndex, out itemBlobNameN, buff);
                }

                foreach (vim.ObjectDescripDef objDesc in currentSceneDef.objectsDescrip)
                {
                    _PutSceneFmt2_entryCopy(localSceneStorage, objDesc.storage, itemBlobFileStream, buff, newBlobs.Count - 1);
                    if (itemBlobFileStream.Position > MaxBlobSize)
                        itemBlobFileStream = _PutSceneFmt2_nextFile(true, itemBlobFileStream, tempDirectory, blobItemsBaseName, newBlobs, ref itemBlobIndex, out itemBlobNameN, buff);
                }
                // Passing a null name closes and finishes the last item blob without opening
                // another. An empty blob is dropped; a filled one is deflated and hashed.
                itemBlobFileStream = _PutSceneFmt2_nextFile(true, itemBlobFileStream, tempDirectory, null, newBlobs, ref itemBlobIndex, out itemBlobNameN, buff);

                progress.SetValue(0.05f);

                string texBlobNameN;
                int texBlobIndex = 0;
                // Texture groups use raw blobs, hashed as written. Each group restarts its
                // counter, so names run texs0, texs1, then lights0, texs_dxt0 and texs_pvrtc0.
                // Item blobs are named items0, items1 and so on.
                texBlobFileStream = _PutSceneFmt2_nextFile(false, null, tempDirectory, blobTextsBaseName, newBlobs, ref texBlobIndex, out texBlobNameN, buff);

                foreach (vim.TextureDef tex in currentSceneDef.textures)
                {
                    _PutSceneFmt2_entryCopy(localSceneStorage, tex.storage, texBlobFileStream, buff, newBlobs.Count - 1);
                    if (texBlobFileStream.Position > MaxBlobSize)
                        texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, blobTextsBaseName, newBlobs, ref texBlobIndex, out texBlobNameN, buff);
                }
                texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, null, newBlobs, ref texBlobIndex, out texBlobNameN, buff);

                texBlobIndex = 0;
                texBlobFileStream = _PutSceneFmt2_nextFile(false, null, tempDirectory, blobLightsBaseName, newBlobs, ref texBlobIndex, out texBlobNameN, buff);

                foreach (vim.TextureDef tex in currentSceneDef.lightMaps)
                {
                    _PutSceneFmt2_entryCopy(localSceneStorage, tex.storage, texBlobFileStream, buff, newBlobs.Count - 1);
                    if (texBlobFileStream.Position > MaxBlobSize)
                        texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, blobLightsBaseName, newBlobs, ref texBlobIndex, out texBlobNameN, buff);
                }
                texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, null, newBlobs, ref texBlobIndex, out texBlobNameN, buff);

                // Variant groups are packed only when their list exists. An existing but empty
                // list opens a blob that is dropped when it is finished.
                if (currentSceneDef.textures_dxt != null)
                {
                    texBlobIndex = 0;
                    texBlobFileStream = _PutSceneFmt2_nextFile(false, null, tempDirectory, blobTextsDxtBaseName, newBlobs, ref texBlobIndex, out texBlobNameN, buff);

                    foreach (vim.TextureDef tex in currentSceneDef.textures_dxt)
                    {
                        _PutSceneFmt2_entryCopy(localSceneStorage, tex.storage, texBlobFileStream, buff, newBlobs.Count - 1);
                        if (texBlobFileStream.Position > MaxBlobSize)
                            texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, blobTextsDxtBaseName, newBlobs, ref texBlobIndex, out texBlobNameN, buff);
                    }
                    texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, null, newBlobs, ref texBlobIndex, out texBlobNameN, buff);
                }

                if (currentSceneDef.textures_pvrtc != null)
                {
                    texBlobIndex = 0;
                    texBlobFileStream = _PutSceneFmt2_nextFile(false, null, tempDirectory, blobTextsPvrtcBaseName, newBlobs, ref texBlobIndex, out texBlobNameN, buff);

                    foreach (vim.TextureDef tex in currentSceneDef.textures_pvrtc)
                    {
                        _PutSceneFmt2_entryCopy(localSceneStorage, tex.storage, texBlobFileStream, buff, newBlobs.Count - 1);
                        if (texBlobFileStream.Position > MaxBlobSize)
                            texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, blobTextsPvrtcBaseName, newBlobs, ref texBlobIndex, out texBlobNameN, buff);
                    }
                    texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, null, newBlobs, ref texBlobIndex, out texBlobNameN, buff);
                }

                progress.SetValue(0.1f);

                // The blob list is replaced only after all copies. Until then,
                // _PutSceneFmt2_entryCopy looks up each entry's source path in the old list, using
                // the blob index it has not yet rewritten.
                currentSceneDef.blobs = newBlobs;

                // scene fmt2
                using (FileStream sceneFile = File.Create(tempDirectory + "scene"))
                {
                    vim.SceneDef.Serialize(sceneFile, currentSceneDef);
                }

                // compress and get StreamHash
                UInt64 metaDataForLocalSceneFile;
                float ratio;
                // The definition is deflated in place. Its hash covers the uncompressed bytes, so
                // it can be compared with the hash of the inflated remote definition below.
                _PutSceneFmt2_deflate(tempDirectory, "scene", "", buff, out metaDataForLocalSceneFile, out ratio);

                progress.SetValue(0.15f);

                // Any failure while fetching, inflating or parsing the remote definition is only
                // printed. remoteSceneDef then stays null, and every new blob counts as missing
                // remotely.
                if (remoteSceneResult != null)
                {
                    try
                    {
                        EndDownloadFile(remoteSceneResult);
                        _GetSceneFmt2_Inflate(tempDirectory, "scene" + currentRemoteRevision, buff);

                        var h2 = Hash.file(0, tempDirectory + "scene" + currentRemoteRevision, -1, null);
                        // An identical remote definition means the remote already holds this
                        // scene. The temp directory is removed and SKIP is returned before any
                        // upload. The blob streams are already closed here, because each group
                        // ended with a null-name call.
                        if (h2 == metaDataForLocalSceneFile)
                        {
                            try
                            {
                                Directory.Delete(tempDirectory, true);
                            }
                            catch
                            {
                            }

                            return Result.SKIP;
                        }

                        using (FileStream sceneFile = File.OpenRead(tempDirectory + "scene" + currentRemoteRevision))
                        {
                            remoteSceneDef = vim.SceneDef.Deserialize(sceneFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("CloudProject.PutSceneFmt2 ignore error: " + ex.ToString());
                    }
                }
            }
            catch
            {
                // On failure the pending remote download is ended first, then both streams are
                // closed. A stream that is still null makes Close throw, which the empty catch
                // absorbs. The exception is rethrown after the temp directory is removed.
                if (remoteSceneResult != null)
                {
                    try
                    {
                        EndDownloadFile(remoteSceneResult);
                    }
                    catch { }
                }

                try
                {
                    itemBlobFileStream.Close();
                }
                catch { }

                try
                {
                    texBlobFileStream.Close();
                }
                catch { }

                try
                {
                    Directory.Delete(tempDirectory, true);
                }
                catch
                {
                }

                throw;
            }

            // calculate scene size and blobs for upload
            GetProjectSize();
            GetEntrySize("scene.vimed");
            GetEntrySize(".sky/panorama");
            GetEntrySize("watermark");
            GetEntrySize(".jalrinex/settings");

            // A blob needs uploading unless the remote definition lists the same path with the
            // same hash. The first remote blob with a matching path decides. Files that cannot be
            // measured add nothing. The new definition is always counted.
            long sizeForUpload = 0;
            foreach (vim.BlobDef blob in newBlobs)
            {
                bool nextBlobIsUploaded = false;
                if (remoteSceneDef != null)
                {
                    foreach (vim.BlobDef blob2 in remoteSceneDef.blobs)
                    {
                        if (string.Equals(blob2.path, blob.path))
                        {
                            nextBlobIsUploaded = blob2.hash == blob.hash;
                            break;
                        }
                    }
                }

                if (nextBlobIsUploaded == false)
                {
                    try
                    {
                        sizeForUpload += (new FileInfo(tempDirectory + blob.path)).Length;
                    }
                    catch { }
                }
            }
            sizeForUpload += (new FileInfo(tempDirectory + "scene")).Length;

            if (ScoreCounter.InitIfNotExist(sizeForUpload, SyncOperation.Commit))
            {
                ScoreCounter.AddTotal(sizeForUpload);
            }

            // upload
            float perFileValue = (0.9f - progress.Value) / newBlobs.Count;
            // Uploads stop at the first failure. The exception is kept so the temp directory is
            // still removed before it is rethrown.
            Exception exc = null;
            // Each blob is stored under cloudPathName plus its hash, so a blob with unchanged
            // content keeps the same cloud name even when its path changes.
            foreach (vim.BlobDef blob in newBlobs)
            {
                bool nextBlobIsUploaded = false;
                if (remoteSceneDef != null)
                {
                    foreach (vim.BlobDef blob2 in remoteSceneDef.blobs)
                    {
                        if (string.Equals(blob2.path, blob.path))
                        {
                            nextBlobIsUploaded = blob2.hash == blob.hash;
                            break;
                        }
                    }
                }

                if (nextBlobIsUploaded == false)
                {
                    try
                    {
                        EndUploadFile(
                            BeginUploadFile(
                            cloudPathName + blob.hash.ToString(CultureInfo.InvariantCulture),
                            tempDirectory + blob.path,
                            null,
                            null,
                            progress.Child(perFileValue, blob.path)));
                    }
                    catch (Exception ex)
                    {
                        exc = ex;
                        break;
                    }
                }
            }

            progress.SetValue(0.9f);

            // update can't fail only after scene fmt2 upload
            if (exc == null)
            {
                // Unlike blobs, the definition is named by revision, in the same form GetSceneFmt2
                // builds from its revision argument.
                var ar = BeginUploadFile(cloudPathName + "scene" + nextRemoteRevision, tempDirectory + "scene");
                try
                {
                    EndUploadFile(ar);
                }
                catch (Exception ex)
                {
                    exc = ex;
                }
            }

            // A cleanup failure here is logged and does not replace the upload result.
            try
            {
                Directory.Delete(tempDirectory, true);
            }
            catch (Exception ex)
            {
                Log.Write("ERROR at PutSceneFmt2.Directory.Delete : {0}", ex.Message);
            }

            progress.SetValue(1.0f);

            if (exc != null)
            {
                throw exc;
            }

            return Result.SUCCESS;
        }

        /// <summary>
        /// Convenience overload that passes an empty file-name suffix, as PutSceneFmt2 needs.
        /// </summary>
        private static FileStream _PutSceneFmt2_nextFile(
            bool compressed,
            FileStream currentFileStream, string fileNamePrefix, string blobName,
            List<vim.BlobDef> blobs, ref int blobIndex,
            out string fileName, byte[] buff)
        {
            return _PutSceneFmt2_nextFile(compressed, currentFileStream, fileNamePrefix, blobName, "", blobs, ref blobIndex, out fileName, buff);
        }

        /// <summary>
        /// Closes the current blob stream and finishes its BlobDef. Unless blobName is null, it
        /// then appends a new BlobDef and creates its file. The current stream must belong to the
        /// last entry in blobs, which holds because every stream comes from this method. With a
        /// null name it returns null and sets blobNameN to null.
        /// </summary>
        private static FileStream _PutSceneFmt2_nextFile(
            bool compressed,
            FileStream currentFileStream, string fileNamePrefix, string blobName, string fileNameSuffix,
            List<vim.BlobDef> blobs, ref int blobIndex,
            out string blobNameN, byte[] buff)
        {
            if (currentFileStream != null)
            {
                // Position is read before Close, because a closed FileStream cannot report it.
                // Position 0 means no entry was written, for example a scene without lightmaps.
                // That BlobDef and its file are then dropped.
                bool empty = currentFileStream.Position == 0;
                currentFileStream.Close();

                vim.BlobDef bd = blobs[blobs.Count - 1];

                if (empty)
                {
                    blobs.RemoveAt(blobs.Count - 1);
                    try
                    {
                        File.Delete(fileNamePrefix + bd.path + fileNameSuffix);
                    }
                    catch
                    {
                    }
                }
                else if (bd.format == vim.BlobDef.Format.zip)
                {
                    // A zip blob is deflated in place and keeps the hash of its uncompressed
                    // bytes, plus the ratio of raw to compressed size. A raw blob is hashed as a
                    // file and gets ratio 1.
                    UInt64 hash;
                    float ratio;
                    _PutSceneFmt2_deflate(fileNamePrefix, bd.path, fileNameSuffix, buff, out hash, out ratio);
                    bd.hash = hash;
                    bd.CompressedRatio = ratio;
                }
                else
                {
                    bd.hash = Hash.file(0, fileNamePrefix + bd.path + fileNameSuffix, -1, null);
                    bd.CompressedRatio = 1.0f;
                }
            }

            if (blobName == null)
            {
                blobNameN = null;
                return null;
            }

            // The index is post-incremented. With blobIndex 0 the name is items0, and the next
            // call yields items1.
            blobNameN = blobName + (blobIndex++).ToString();

            var blob = new vim.BlobDef(){ path = blobNameN, format = compressed ? vim.BlobDef.Format.zip : vim.BlobDef.Format.raw };
            blobs.Add(blob);

            // The suffix goes on the file name only, not on the BlobDef path. Exported files
            // therefore carry .zip, while the definition lists the bare blob names.
            string name = fileNamePrefix + blobNameN + fileNameSuffix;
            return File.Create(name);
        }

        /// <summary>
        /// Streams fileNamePrefix + blobName + fileNameSuffix through a deflater into a temporary
        /// file, hashing each input chunk from seed 0 along the way. The compressed file then
        /// replaces the original. _tmp_ is inserted before the suffix, so items0.zip is compressed
        /// through items0_tmp_.zip.
        /// </summary>
        private static void _PutSceneFmt2_deflate(string fileNamePrefix, string blobName, string fileNameSuffix, byte[] buff, out UInt64 hash, out float ratio)
        {
            string fileNameTmp = blobName + "_tmp_";

            hash = 0;
            ratio = 0;

            using (DeflaterOutputStream outputStream = new DeflaterOutputStream(File.Create(fileNamePrefix + fileNameTmp + fileNameSuffix)))
            using (FileStream inputStream = File.OpenRead(fileNamePrefix + blobName + fileNameSuffix))
            {
                while (true)
                {
                    int count = inputStream.Read(buff, 0, buff.Length);
                    if (count <= 0)
                        break;
                    hash = Hash.encode(hash, buff, count);
                    outputStream.Write(buff, 0, count);
                }
                // The ratio is input length over compressed length; 1000 input bytes compressed to
                // 250 give 4.0.
                ratio = 1.0f * inputStream.Length / outputStream.Length;
            }

            File.Delete(fileNamePrefix + blobName + fileNameSuffix);
            File.Move(fileNamePrefix + fileNameTmp + fileNameSuffix, fileNamePrefix + blobName + fileNameSuffix);
        }

        /// <summary>
        /// Copies one entry of st.lenght bytes, starting at st.offset in its source blob, to the
        /// current end of to, then points st at the new location. Chunks are limited by the buffer
        /// size. With a 16384-byte buffer, 40000 bytes copy as 16384, 16384 and 7232. A short read
        /// throws IOException. A zero-length entry copies nothing but is still moved to the new
        /// blob.
        /// </summary>
        private static void _PutSceneFmt2_entryCopy(vim.Storage storage, vim.StorageDef st, Stream to, byte[] buff, int blob_index)
        {
            // The new offset is the destination position before writing, so consecutive entries in
            // one blob are packed back to back.
            long newOffset = to.Position;
            string name = storage.sceneDef.blobs[st.blob_index].path;
            long offset = st.offset;
            long lenght = st.lenght;

            using (Stream stream = storage.OpenEntry(name))
            {
                stream.Position = offset;
                while (lenght > 0)
                {
                    int chunk = buff.Length;
                    if (chunk > lenght)
                        chunk = (int)lenght;

                    int read = stream.Read(buff, 0, chunk);
                    if (read != chunk)
                        throw new IOException();

                    to.Write(buff, 0, chunk);
                    lenght -= chunk;
                }
            }

            // The storage record is rewritten only here, after its source path was resolved from
            // the old blob_index at the top.
            st.offset = newOffset;
            st.blob_index = blob_index;
        }

        /// <summary>
        /// Packs the local scene into blobs and a compressed definition, with .zip on every file
        /// name, and does no cloud comparison or upload. The layout matches PutSceneFmt2. Texture
        /// blobs also get the .zip name while staying uncompressed.
        /// </summary>
        internal static Result ExportSceneToWebFolder(vib.Project project, string projectName, string folder)
        {
            vim.FolderStorage localSceneStorage = vim.FolderStorage.Open(project.ProjectPath, "scene");
            // Names are built by plain concatenation, so unless projectName ends with a separator
            // it acts as a file-name prefix inside folder, as in folder + projectName +
            // items0.zip. Nothing is deleted afterwards, on success or on failure.
            string tempDirectory = folder + projectName;
            const string blobItemsBaseName = "items";
            const string blobTextsBaseName = "texs";
            const string blobLightsBaseName = "lights";
            const string blobTextsDxtBaseName = "texs_dxt";
            const string blobTextsPvrtcBaseName = "texs_pvrtc";
            string blobNameSuffix = ".zip";

            const long MaxBlobSize = 32 * 1024 * 1024;

            vim.SceneDef currentSceneDef = localSceneStorage.sceneDef;
            var newBlobs = new List<vim.BlobDef>();

            byte[] buff = new byte[4 * 1024 * 4];

            FileStream itemBlobFileStream = null;
            FileStream texBlobFileStream = null;
            try
            {
                string itemBlobNameN;
                int itemBlobIndex = 0;
                itemBlobFileStream = _PutSceneFmt2_nextFile(true, null, tempDirectory, blobItemsBaseName, blobNameSuffix, newBlobs, ref itemBlobIndex, out itemBlobNameN, buff);

                foreach (vim.MeshDef mesh in currentSceneDef.meshes)
                {
                    var lods = mesh.lods;
                    if (lods != null)
                    {
                        foreach (vim.LodDef lod in lods)
                        {
                            _PutSceneFmt2_entryCopy(localSceneStorage, lod.storage, itemBlobFileStream, buff, newBlobs.Count - 1);
                        }
                    }
                    if (itemBlobFileStream.Position > MaxBlobSize)
                        itemBlobFileStream = _PutSceneFmt2_nextFile(true, itemBlobFileStream, tempDirectory, blobItemsBaseName, blobNameSuffix, newBlobs, ref itemBlobIndex, out itemBlobNameN, buff);
                }

                if (currentSceneDef.tree_objects != null)
                {
                    _PutSceneFmt2_entryCopy(localSceneStorage, currentSceneDef.tree_objects.storage, itemBlobFileStream, buff, newBlobs.Count - 1);
                    if (itemBlobFileStream.Position > MaxBlobSize)
                        itemBlobFileStream = _PutSceneFmt2_nextFile(true, itemBlobFileStream, tempDirectory, blobItemsBaseName, blobNameSuffix, newBlobs, ref itemBlobIndex, out itemBlobNameN, buff);
                }

                foreach (vim.ColliderDef col in currentSceneDef.colliders)
                {
                    _PutSceneFmt2_entryCopy(localSceneStorage, col.storage, itemBlobFileStream, buff, newBlobs.Count - 1);
                    if (itemBlobFileStream.Position > MaxBlobSize)
                        itemBlobFileStream = _PutSceneFmt2_nextFile(true, itemBlobFileStream, tempDirectory, blobItemsBaseName, blobNameSuffix, newBlobs, ref itemBlobIndex, out itemBlobNameN, buff);
                }

                if (currentSceneDef.tree_colliders != null)
                {
                    _PutSceneFmt2_entryCopy(localSceneStorage, currentSceneDef.tree_colliders.storage, itemBlobFileStream, buff, newBlobs.Count - 1);
                    if (itemBlobFileStream.Position > MaxBlobSize)
                        itemBlobFileStream = _PutSceneFmt2_nextFile(true, itemBlobFileStream, tempDirectory, blobItemsBaseName, blobNameSuffix, newBlobs, ref itemBlobIndex, out itemBlobNameN, buff);
                }

                foreach (vim.ObjectDescripDef objDesc in currentSceneDef.objectsDescrip)
                {
                    _PutSceneFmt2_entryCopy(localSceneStorage, objDesc.storage, itemBlobFileStream, buff, newBlobs.Count - 1);
                    if (itemBlobFileStream.Position > MaxBlobSize)
                        itemBlobFileStream = _PutSceneFmt2_nextFile(true, itemBlobFileStream, tempDirectory, blobItemsBaseName, blobNameSuffix, newBlobs, ref itemBlobIndex, out itemBlobNameN, buff);
                }

                itemBlobFileStream = _PutSceneFmt2_nextFile(true, itemBlobFileStream, tempDirectory, null, blobNameSuffix, newBlobs, ref itemBlobIndex, out itemBlobNameN, buff);

                string texBlobNameN;
                int texBlobIndex = 0;
                texBlobFileStream = _PutSceneFmt2_nextFile(false, null, tempDirectory, blobTextsBaseName, blobNameSuffix, newBlobs, ref texBlobIndex, out texBlobNameN, buff);

                foreach (vim.TextureDef tex in currentSceneDef.textures)
                {
                    _PutSceneFmt2_entryCopy(localSceneStorage, tex.storage, texBlobFileStream, buff, newBlobs.Count - 1);
                    if (texBlobFileStream.Position > MaxBlobSize)
                        texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, blobTextsBaseName, blobNameSuffix, newBlobs, ref texBlobIndex, out texBlobNameN, buff);
                }

                texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, null, blobNameSuffix, newBlobs, ref texBlobIndex, out texBlobNameN, buff);

                texBlobIndex = 0;
                texBlobFileStream = _PutSceneFmt2_nextFile(false, null, tempDirectory, blobLightsBaseName, blobNameSuffix, newBlobs, ref texBlobIndex, out texBlobNameN, buff);
                foreach (vim.TextureDef tex in currentSceneDef.lightMaps)
                {
                    _PutSceneFmt2_entryCopy(localSceneStorage, tex.storage, texBlobFileStream, buff, newBlobs.Count - 1);
                    if (texBlobFileStream.Position > MaxBlobSize)
                        texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, blobLightsBaseName, blobNameSuffix, newBlobs, ref texBlobIndex, out texBlobNameN, buff);
                }
                texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, null, blobNameSuffix, newBlobs, ref texBlobIndex, out texBlobNameN, buff);

                if (currentSceneDef.textures_dxt != null)
                {
                    texBlobIndex = 0;
                    texBlobFileStream = _PutSceneFmt2_nextFile(false, null, tempDirectory, blobTextsDxtBaseName, blobNameSuffix, newBlobs, ref texBlobIndex, out texBlobNameN, buff);

                    foreach (vim.TextureDef tex in currentSceneDef.textures_dxt)
                    {
                        _PutSceneFmt2_entryCopy(localSceneStorage, tex.storage, texBlobFileStream, buff, newBlobs.Count - 1);
                        if (texBlobFileStream.Position > MaxBlobSize)
                            texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, blobTextsDxtBaseName, blobNameSuffix, newBlobs, ref texBlobIndex, out texBlobNameN, buff);
                    }
                    texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, null, blobNameSuffix, newBlobs, ref texBlobIndex, out texBlobNameN, buff);
                }

                if (currentSceneDef.textures_pvrtc != null)
                {
                    texBlobIndex = 0;
                    texBlobFileStream = _PutSceneFmt2_nextFile(false, null, tempDirectory, blobTextsPvrtcBaseName, blobNameSuffix, newBlobs, ref texBlobIndex, out texBlobNameN, buff);

                    foreach (vim.TextureDef tex in currentSceneDef.textures_pvrtc)
                    {
                        _PutSceneFmt2_entryCopy(localSceneStorage, tex.storage, texBlobFileStream, buff, newBlobs.Count - 1);
                        if (texBlobFileStream.Position > MaxBlobSize)
                            texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, blobTextsPvrtcBaseName, blobNameSuffix, newBlobs, ref texBlobIndex, out texBlobNameN, buff);
                    }
                    texBlobFileStream = _PutSceneFmt2_nextFile(false, texBlobFileStream, tempDirectory, null, blobNameSuffix, newBlobs, ref texBlobIndex, out texBlobNameN, buff);
                }

                // As in PutSceneFmt2, the definition's blob list is replaced only after every
                // entry has been copied out through the old list.
                currentSceneDef.blobs = newBlobs;

                // scene fmt2
                using (FileStream sceneFile = File.Create(tempDirectory + "scene" + blobNameSuffix))
                {
                    vim.SceneDef.Serialize(sceneFile, currentSceneDef);
                }

                // compress and get StreamHash
                UInt64 metaDataForLocalSceneFile;
                float ratio;
                // Compresses the definition file in place under its .zip name.
                _PutSceneFmt2_deflate(tempDirectory, "scene", blobNameSuffix, buff, out metaDataForLocalSceneFile, out ratio);
            }
            catch
            {
                // On failure the streams are closed, and the exception from a stream that was
                // never opened is swallowed. The original exception is then rethrown, and files
                // already written stay in folder.
                try
                {
                    itemBlobFileStream.Close();
                }
                catch { }

                try
                {
                    texBlobFileStream.Close();
                }
                catch { }

                throw;
            }

            return Result.SUCCESS;
        }
    }
}
