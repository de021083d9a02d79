/*
 * Reads, writes, copies, deletes and lists project objects in an Amazon S3 bucket, or in a local
 * folder through LocalClient, under keys that start with the current project name. Process and
 * ProcessExisting fill the shared static state: the client, the key prefix, the flags and a cached
 * listing of remote files. They then run a caller's function, wait for queued async reads and
 * writes, and end with Cleanup, which resets that state; most other static methods only work while
 * it is set. Existence checks use the cached listing instead of a request, and every successful
 * put or copy adds its key to that listing. BatchWrite packs many small streams into shared master
 * objects and records where each one sits in a compressed "groups" index. ChunkGroup reads that
 * index back to find each element inside its master. The Begin/End wrappers run work on delegates
 * and register themselves in lists that FinishAsyncWriteTasks and FinishAsyncReadTasks drain.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon.Util;
using ICSharpCode.SharpZipLib.Core;
using LitJson;
using MindTouch.IO;
using vib;
using vib.scene;
using vim;
using Object = vib.scene.Object;

namespace amazon.lib {
    public partial class S3Sample {
        /// <summary>
        /// Bit flags for Process and ProcessExisting: which connections to open, whether to skip
        /// the timing log, whether to lock the project for the call, and whether to rebuild the
        /// cached file listing. They are stored in the static flags field for the length of a call,
        /// and any value other than None there makes a later Process call run its function directly
        /// as a nested call.
        /// </summary>
        [System.Flags]
        internal enum ProcessFlags {
            None = 0,
            ConnectDB = 1,
            ConnectS3 = 2,
            ConnectBoth = ConnectDB | ConnectS3,
            Silent = 4,
            LockProject = 8,
            ForceUpdateListFiles = 16
        }

        /// <summary>
        /// Extension of the sidecar file that LocalClient writes next to a data file to hold its
        /// metadata; EndListObjects leaves such files out of listings, and DeleteObjects removes
        /// them together with their data file.
        /// </summary>
        private const string MetadataExt = ".metadata";
        
	    /// <summary>
        /// S3 Settings
        /// </summary>
        public class Settings {
            /// <summary>
            /// Settings mode enumeration
            /// </summary>
            public enum Mode {
                /// <summary>
                /// The constructor casts the integer from GlobalConfig.GetSettingsMode to this
                /// enum, so these numbers must match what that setting returns.
                /// </summary>
                Production = 0,
                Devel = 1,
                Stage = 2
            }
            
            /// <summary>
            /// True in Devel and Stage modes, false in Production and always false on an enterprise
            /// host; the constructor copies it into UnityHelper.IsTestRuntime.
            /// </summary>
            public bool UseTest;

            /// <summary>
            /// Bucket that holds every project key; the constructor picks it from the mode or the
            /// enterprise host, and set replaces it.
            /// </summary>
            public string ProjectsBucket;

            /// <summary>
            /// Use stage instead of standart region url
            /// </summary>
            public bool useStage;

            public string S3ServiceURL;
            public int numAttemps = 3;
            public bool UseSSL { get; private set; }
			
            /// <summary>
            /// Lifetime as stored; the public getter returns it with two minutes taken off.
            /// </summary>
            private int tokenLifeTimeMinutes;
            public int TokenLifeTimeMinutes {
                // Values of 2 or less come back unchanged, larger ones come back 2 less, e.g. the
                // 120 set by the constructor reads as 118.
                get { return tokenLifeTimeMinutes <= 2 ? tokenLifeTimeMinutes : tokenLifeTimeMinutes - 2; }
                private set { tokenLifeTimeMinutes = value; }
            }

            public void set(string service_url, string project_bucket, bool isMultiUpload) {
                try {
                    if (
                        !service_url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                     && !service_url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    ) {
                        service_url = "http://" + service_url;
                    }
                    var uri = new UriBuilder(service_url);
                    S3ServiceURL = uri.Host;
                    // Default ports are left out because the scheme GetS3Config adds already
                    // implies them.
                    if (uri.Port != 80 && uri.Port != 443) {
                        S3ServiceURL += ":" + uri.Port;
                    }
                
                    // GetLeftPart(UriPartial.Scheme) yields the scheme with its "://" separator,
                    // so only https URLs turn SSL on.
                    UseSSL = "https://".Equals(uri.Uri.GetLeftPart(UriPartial.Scheme), StringComparison.InvariantCultureIgnoreCase);
                }
                catch (Exception e) {
                    // A bad URL is only logged; S3ServiceURL and UseSSL keep their earlier values.
                    Log.Write("ERROR at setEnterprise : {0}", e.Message);
                }
                ProjectsBucket = project_bucket;
                // threadedUploadFile reads this to choose between 10 MiB parts and a single
                // request.
                isMultipartUpload = isMultiUpload;
            }

            public bool isMultipartUpload = true;
            /// <summary>
            /// Chooses the bucket and test flag from the global settings mode, with SSL on by
            /// default. An enterprise host then overrides the mode: no test runtime, plain HTTP,
            /// bucket "projects" and a null S3ServiceURL, so set must supply the endpoint before a
            /// client is built. A mode value outside the three cases leaves ProjectsBucket null.
            /// </summary>
            public Settings() {
                var mode = (Mode)vib.Utils.GlobalConfig.GetSettingsMode();
                UseSSL = true;
                switch (mode) {
                    case Mode.Devel:
                        ProjectsBucket = "vimprojects_api";
                        UseTest = true;
                        break;
                    case Mode.Stage:
                        ProjectsBucket = "vimprojects_stage";
                        useStage = true;
                        UseTest = true;
                        break;
                    case Mode.Production:
                        ProjectsBucket = "vimprojects";
                        UseTest = false;
                        break;
                }

                if (HostApp.IsEnterprise) {
                    UseTest = false;
                    S3ServiceURL = null;
                    this.UseSSL = false;
                    this.ProjectsBucket = "projects";
                }
                UnityHelper.IsTestRuntime = UseTest;
                TokenLifeTimeMinutes = 120;
            }
		}
        /// <summary>
        /// When true, InitDBClient creates an S3_DB as the DBClient.
        /// </summary>
        public static readonly bool UseS3_DB = true;
		public static readonly bool UseWriteS3_DB = UseS3_DB;

        /// <summary>
        /// The one settings instance shared by every static member; building it reads the global
        /// mode and the host type once, when the class is first used.
        /// </summary>
        public static readonly Settings settings = new Settings();
        /// <summary>
        /// Hooks cancellation so that a cancel request reaches the active client through DoCancel.
        /// </summary>
        static S3Sample() {
            BelbevikProgressArgs.OnDoCancel += DoCancel;
        }

        internal static string ProjectsBucket { get { return settings.ProjectsBucket; } }


        /// <summary>
        /// Pending async writes and uploads. Each Begin*Func wrapper adds itself when it starts and
        /// removes itself in EndInvoke, and FinishAsyncWriteTasks ends whatever is still listed.
        /// Always access the list under listWriteTasksLockObj.
        /// </summary>
        private static List<IAsyncResult> listWriteTasks = new List<IAsyncResult>();
        private static object listWriteTasksLockObj = new object();
        /// <summary>
        /// Pending async reads and downloads, handled the same way under listReadTasksLockObj.
        /// </summary>
        private static List<IAsyncResult> listReadTasks = new List<IAsyncResult>();
        private static object listReadTasksLockObj = new object();

	    /// <summary>
	    /// Prefix that S3 puts on user metadata header names; tryGetMetadata looks names up with
	    /// it, and TryReadMetadata adds it to names stored without it.
	    /// </summary>
	    private static readonly string _prefix = "x-amz-meta-";

	    /// <summary>
	    /// Last-modified time of the object most recently copied into a caller's stream by
	    /// ReadingAnObject; not updated when the caller passes no stream.
	    /// </summary>
	    internal static DateTime ReadingObjectLastModified;

        /// <summary>
        /// Loads a LocalClient sidecar through ObjectDescripData and returns false with null
        /// metadata when the file is absent. Every key is given the "x-amz-meta-" prefix if it
        /// lacks it, e.g. "name" becomes "x-amz-meta-name" while "x-amz-meta-name" stays as it is.
        /// Lookups through tryGetMetadata then find values the same way as for real S3 responses.
        /// </summary>
        private static bool TryReadMetadata(string metaPath, out NameValueCollection metadata) {
            if (!File.Exists(metaPath)) {
                metadata = null;
                return false;
            }
            using (var fs = File.OpenRead(metaPath)) {
                var data = ObjectDescripData.Deserialize(fs);
                metadata = new NameValueCollection(data.descriptions.Count);
                foreach (EntryStringString entry in data.descriptions) {
                    string name = entry.key.StartsWith(_prefix) ? entry.key : _prefix + entry.key;
                    metadata.Add(name, entry.value);
                }
            }
            return true;
        }

        /// <summary>
        /// Opens the data file for a key under destDir, or the key itself as a path when destDir is
        /// empty, and fills in its FileInfo. A missing file throws from File.Open. The caller owns
        /// the returned stream. Metadata stays null when there is no sidecar, whose path is built
        /// from the data file name with MetadataExt through vib.Utils.ChangeExtension.
        /// </summary>
        public static Stream ReadLocalObject(string destDir, string key, out NameValueCollection Metadata, out System.IO.FileInfo fi) {
            Metadata = null;
            string path = string.IsNullOrEmpty(destDir) ? key : Path.Combine(destDir, key);
            var stream = File.Open(path, FileMode.Open);
            fi = new System.IO.FileInfo(path);
            string dir = Path.GetDirectoryName(path);
            string fileName = Path.GetFileName(key);
            string metaPath = vib.Utils.ChangeExtension(Path.Combine(dir, fileName), MetadataExt);
            TryReadMetadata(metaPath, out Metadata);
            return stream;
        }

        /// <summary>
        /// Maps the delegate's own IAsyncResult, such as the one an AsyncCallback receives, back to
        /// the write or upload wrapper that started it, so the caller can pass the wrapper to
        /// EndWritingAnObject. Returns null when no registered wrapper owns it, e.g. once it has
        /// already been ended and removed.
        /// </summary>
        internal static System.IAsyncResult FromInnerAsyncResult(IAsyncResult ar) {
            lock(listWriteTasksLockObj) {
                foreach (IAsyncResult w in listWriteTasks) {
                    var tw = w as BeginWritingAnObjectFunc;
                    if (tw != null && tw.InnerAsyncResult == ar) {
                        return tw;
                    }
                    var t = w as BeginUploadFileFunc;
                    if (t != null && t.InnerAsyncResult == ar) {
                        return t;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the list under the lock and ends each task outside it, because each EndInvoke
        /// takes the same lock to remove itself and would otherwise change the list while it is
        /// being enumerated. Each end blocks until its write finishes, and a failed write rethrows
        /// here, which stops the loop before the rest are ended.
        /// </summary>
        internal static void FinishAsyncWriteTasks() {
            List<IAsyncResult> currentList;
            lock(listWriteTasksLockObj) {
                currentList = new List<IAsyncResult>(listWriteTasks);
            }
            if (currentList.Count > 0) {
                Log.Write("FinishAsyncWriteTasks : '{0}' tasks", currentList.Count);
            }
            foreach (IAsyncResult w in currentList) {
                EndWritingAnObject(w);
            }
            listWriteTasks.Clear();
        }
        
        /// <summary>
        /// Starts PutObject on a delegate's async invocation and registers it in listWriteTasks.
        /// With bCopyStream the data is first copied into a MemoryStream from the stream's current
        /// position, so the caller may reuse its stream at once. Otherwise the caller's stream is
        /// read in the background and must be left alone until EndWritingAnObject, which rewinds it
        /// to 0.
        /// </summary>
        internal static IAsyncResult BeginWritingAnObject(string keyName, Stream stream, string category, string[] metadata = null, 
            AsyncCallback callback = null, object state = null, bool bCopyStream = false) {
                return new BeginWritingAnObjectFunc(keyName, stream, category, metadata, callback, state, bCopyStream);
        }
        /// <summary>
        /// Waits for a write or upload started through the wrappers and rethrows its exception; any
        /// other IAsyncResult is ignored.
        /// </summary>
        internal static void EndWritingAnObject(IAsyncResult asyncResult) {
            BeginWritingAnObjectFunc res1 = asyncResult as BeginWritingAnObjectFunc;
            if (res1 != null) {
                res1.EndInvoke();
                return;
            }
            
            BeginUploadFileFunc res = asyncResult as BeginUploadFileFunc;
            if (res != null) {
                res.EndInvoke();
                return;
            }
        }
        
        /// <summary>
        /// Ends every pending read and download the same way FinishAsyncWriteTasks does for writes;
        /// their boolean and Result values are discarded, but their exceptions propagate.
        /// </summary>
        internal static void FinishAsyncReadTasks() {
            List<IAsyncResult> currentList;
            lock(listReadTasksLockObj) {
                currentList = new List<IAsyncResult>(listReadTasks);
            }
            foreach (IAsyncResult r in currentList) {
                EndReadingAnObject(r);
            }
            listReadTasks.Clear();
        }
        /// <summary>
        /// Runs ReadingAnObject in the background. The caller's stream is filled there, so it must
        /// not be touched until EndReadingAnObject returns.
        /// </summary>
        internal static IAsyncResult BeginReadingAnObject(string keyName, Stream stream, string category, NameValueCollection metadata = null, bool bSilent = false,
            AsyncCallback callback = null, object state = null)
        {
            return new BeginReadingAnObjectFunc(keyName, stream, category, metadata, bSilent, callback, state);
        }
        /// <summary>
        /// Returns ReadingAnObject's own result for a read wrapper; a download wrapper counts as
        /// true only when it returned Result.Success, and any other object gives false.
        /// </summary>
        internal static bool EndReadingAnObject(IAsyncResult asyncResult) {
            if (asyncResult is BeginReadingAnObjectFunc) {
                var f0 = (BeginReadingAnObjectFunc)asyncResult;
                return f0.EndInvoke();
            }

            var f = asyncResult as BeginDownloadFileFunc;
            return f != null && f.EndInvoke() == Result.Success;
        }

	    /// <summary>
	    /// Base64 of the UTF-8 bytes, so that any text fits in an ASCII-only metadata header, e.g.
	    /// "é" (bytes C3 A9) becomes "w6k=". GetMetadataValue decodes such values when they are
	    /// stored under the parameter name plus "Base64".
	    /// </summary>
	    internal static string MakeUSASCIICompatible(string str) {
		    return Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
	    }

	    /// <summary>
	    /// Active client, set by Process, ProcessExisting or S3ClientWrapper and set to null by
	    /// Cleanup; every request method uses it, and so do the listing callbacks.
	    /// </summary>
	    private static IAmazonS3 client;
	    /// <summary>
	    /// Key prefix for the current project, set by SetCurrentBucket and cleared by Cleanup;
	    /// reads, copies and deletes refuse to run while it is empty.
	    /// </summary>
	    private static string uniqProjectName;
	    /// <summary>
	    /// Storage class given to every PutObject and every TransferUtility upload.
	    /// </summary>
	    private static S3StorageClass storageClass = S3StorageClass.ReducedRedundancy;
        /// <summary>
        /// Flags of the Process or ProcessExisting call in progress, None when no call is running;
        /// Cleanup resets it.
        /// </summary>
        private static ProcessFlags flags;
        /// <summary>
        /// Serialises the connect, run and drain part of Process and ProcessExisting across
        /// threads.
        /// </summary>
        private static object processLock = new object();
		/// <summary>
		/// Guards reads and updates of remotedFiles, which async writes and copies change from
		/// other threads.
		/// </summary>
		private static object remotedFilesLock = new object();

        /// <summary>
        /// Looks up "x-amz-meta-" plus paramName, then the whole name in upper case, e.g.
        /// "x-amz-meta-name" and then "X-AMZ-META-NAME". upper is true only when the upper-case
        /// lookup found a value. A miss on both returns the collection's null or empty value with
        /// upper false.
        /// </summary>
        internal static string tryGetMetadata(NameValueCollection metadata, string paramName, out bool upper) {
            var name = _prefix + paramName;
            string res = metadata[name];
            upper = false;
            if (String.IsNullOrEmpty(res)) {
                upper = true;
                res = metadata[name.ToUpper()];
                if (String.IsNullOrEmpty(res)) {
                    upper = false;
                }
            }
            return res;
        }
        
        internal static string tryGetMetadata(NameValueCollection metadata, string paramName) {
            bool upper;
            return tryGetMetadata(metadata, paramName, out upper);
        }
        /// <summary>
        /// Returns the plain value when present. Otherwise, only if makeUSASCIICompatible is set,
        /// it reads the Base64 variant and decodes it, e.g. paramName "comment" tries
        /// "x-amz-meta-comment", "X-AMZ-META-COMMENT" and then "x-amz-meta-commentBase64".
        /// defaultValue comes back when nothing is found, and a value that is not valid Base64
        /// throws FormatException.
        /// </summary>
        internal static string GetMetadataValue(NameValueCollection metadata, string paramName, 
            bool makeUSASCIICompatible = false, string defaultValue = null)
        {
            bool upper;
            string value = tryGetMetadata(metadata, paramName, out upper);
            if (String.IsNullOrEmpty(value)) {
                if (makeUSASCIICompatible) {
                    const string Base64 = "Base64";
                    string findName = _prefix + paramName + Base64;
                    if (upper) {
                        findName = findName.ToUpper(CultureInfo.InvariantCulture);
                    }
                    value = metadata[findName];
                    if (String.IsNullOrEmpty(value)) {
                        return defaultValue;
                    }
                    value = Encoding.UTF8.GetString(Convert.FromBase64String(value));
                }
                else {
                    return defaultValue;
                 }
            }
            return value;
        }

        /// <summary>
        /// Builds "project/.category/key". For example, project "p1", category "Objects" and key
        /// "5" give "p1/.Objects/5", no category gives "p1/5", and no project gives ".Objects/5".
        /// The same shape is produced by DownloadInfo, whose default folder ".files" matches
        /// category "files".
        /// </summary>
        internal static string GetKeyFullName(string keyName, string category) {
            string fullName = "";
            if (!string.IsNullOrEmpty(uniqProjectName)) {
                fullName = uniqProjectName + '/';
            }
            if (!string.IsNullOrEmpty(category)) {
                fullName = fullName + '.' + category + '/';
            }
            return fullName + keyName;
        }

        /// <summary>
        /// Packs many small streams into fewer stored objects; Add queues a stream, and Dispose
        /// stores what is left together with the index that lets ChunkGroup find each element
        /// again.
        /// </summary>
        internal interface IBatchWrite: IDisposable {
            bool Add(string keyName, Stream s, string category, string[] metadata);
        }

        /// <summary>
        /// Copies each added stream into one MemoryStream buffer sized batchSize. When the next
        /// stream would go past the buffer's capacity, or maxElemsInBatch elements are queued,
        /// Flush stores the buffer as one master object named after its first element. A group is
        /// recorded for every master with two or more elements. On Dispose all groups, including
        /// those already stored for the category, are written back as the compressed "groups"
        /// object.
        /// </summary>
        private class BatchWriteReset : IBatchWrite {
            /// <summary>
            /// 64 KiB copy buffer reused by every Add.
            /// </summary>
            private byte[] tmpBuf = new byte[64 * 1024];

            private MemoryStream stream;
            private int numFlushes;
            private int numObjects;
            private int totalBytes;
            private int maxElemsInBatch;
            private int batchSize;
            private string category;
            private List<Element> elems = new List<Element>();
            private List<ElemGroup> groups = new List<ElemGroup>();

            internal BatchWriteReset(string category, int batchSize, int maxElemsInBatch) {
                this.category = category;
                this.maxElemsInBatch = maxElemsInBatch;
                this.batchSize = batchSize;
            }

            /// <summary>
            /// Stores the queued batch as one object under the first element's key. The length is
            /// cut to the write position because the buffer is reused, and a smaller batch must not
            /// carry stale bytes from a larger earlier one. The upload is skipped when the cached
            /// listing already holds that key. A single element gets no group, so it is read back
            /// as an ordinary object under its own key.
            /// </summary>
            void Flush() {
                if (elems.Count == 0) {
                    return;
                }
                numFlushes++;
                stream.SetLength(stream.Position);
                stream.Position = 0;
                if (!CheckReadObject(elems[0].keyName, true, false, category)) {
                    PutObject(elems[0].keyName, stream, category, elems[0].metadata);
                }
                stream.Position = 0;
                if (elems.Count > 1) {
                    groups.Add(new ElemGroup {master = elems[0].keyName, elems = new List<Element>(elems)});
                }
                elems.Clear();
            }

            /// <summary>
            /// Serialises all groups with LitJson, compresses the UTF-8 bytes with Utils.Compress
            /// and stores the result as "groups" in this category; nothing is written while there
            /// are no groups.
            /// </summary>
            void writeGroups() {
                if (groups.Count > 0) {
                    string data = JsonMapper.ToJson(groups);
                    var bytes = Encoding.UTF8.GetBytes(data);
                    using (var s = Utils.Compress(bytes)) {
                        PutObject("groups", s, category);
                    }
                }
            }

            /// <summary>
            /// Loads the groups already stored for the category, so writeGroups adds to them
            /// instead of replacing them; a missing index is read silently and leaves the list
            /// empty.
            /// </summary>
            void readGroups() {
                using (var s = new MemoryStream()) {
                    if (ReadingAnObject("groups", s, category, bSilent: true)) {
                        var data = Encoding.UTF8.GetString(Utils.Decompress(s));
                        groups = deserialiseGroups(data);
                    }
                }
            }

            #region IBatchWrite Members

            /// <summary>
            /// Flushes the last partial batch before writeGroups so that its group is part of the
            /// stored index.
            /// </summary>
            public void Dispose() {
                Flush();
                writeGroups();
                if (numObjects > 0) {
                    Log.Write("{2} : objs/flushes :{0}/{1}", numObjects, numFlushes, category);
                }
            }

            /// <summary>
            /// On the first Add the existing index is loaded and the buffer created. Each element
            /// records its byte offset in the buffer before its data is appended. For example, with
            /// batchSize 1000 and three 400-byte streams, the first two sit at offsets 0 and 400.
            /// The third would end at 1200, past the capacity of 1000, so the first two are flushed
            /// as one group and the third starts a new batch at offset 0. A stream larger than the
            /// empty buffer is still copied in whole, and the MemoryStream grows to hold it.
            /// </summary>
            public bool Add(string keyName, Stream s, string category, string[] metadata) {
                numObjects++;
                
                if (stream == null) {
                    readGroups();
                    stream = new MemoryStream(batchSize);
                }
                if (stream.Position + s.Length > stream.Capacity
                    || maxElemsInBatch > 0 && elems.Count == maxElemsInBatch) {
                    Flush();
                }

                totalBytes += (int)s.Length;
                elems.Add(new Element {keyName = keyName, offsetInMaster = (int)stream.Position, metadata = metadata});
                Utils.Copy(s, stream, tmpBuf);
                return true;
            }
            #endregion
        }

        /// <summary>
        /// maxElemsInBatch 0 means the batch is limited only by its byte size.
        /// </summary>
        internal static IBatchWrite BatchWrite(string category, int batchSize, int maxElemsInBatch = 0) {
            return new BatchWriteReset(category, batchSize, maxElemsInBatch);
        }

		[System.Reflection.Obfuscation(Exclude = true)]
        internal class Element {
            public string keyName;
            public int offsetInMaster;
            [Hidden]public int length;
            [Hidden] public string masterKey;
            public string[] metadata;
        }
		[System.Reflection.Obfuscation(Exclude = true)]
        private class ElemGroup {
            public string master;
            public List<Element> elems;
        }

        /// <summary>
        /// Parses the stored index field by field; length and masterKey are not read. metadata
        /// stays null when the entry has none or has an empty array. Malformed JSON throws from
        /// JsonMapper.
        /// </summary>
        private static List<ElemGroup> deserialiseGroups(string groupsString) {
            List<ElemGroup> groups = null;
            {
                groups = new List<ElemGroup>();
                var jGroups = JsonMapper.ToObject(groupsString);
                foreach (JsonData jg in jGroups) {
                    var g = new ElemGroup();
                    g.master = (string)jg["master"];
                    var elems = jg["elems"];
                    g.elems = new List<Element>();
                    foreach (JsonData e in elems) {
                        var elem = new Element();
                        elem.keyName = (string)e["keyName"];
                        elem.offsetInMaster = (int)e["offsetInMaster"];
                        var data = e["metadata"];
                        if (data != null && data.Count > 0) {
                            elem.metadata = new string[data.Count];
                            for (var i = 0; i < data.Count; i++) {
                                var mData = data[i];
                                elem.metadata[i] = (string)mData;
                            }
                        }
                        g.elems.Add(elem);
                    }
                    groups.Add(g);
                }
            }
            return groups;
        }

        /// <summary>
        /// Read side of BatchWrite. GetChunk finds which master holds a key, loading the "groups"
        /// index on first use, and GetStream returns that master's data. Up to four masters are
        /// kept in memory at once in round-robin slots, so a fifth evicts the slot used longest
        /// ago, and later lookups of the evicted master download it again.
        /// </summary>
        internal class ChunkGroup {
            private string category;
            public ChunkGroup(string category) {
                this.category = category;
            }
            /// <summary>
            /// Closes every cached master stream and empties its slot, so the next GetStream for
            /// any master downloads it again.
            /// </summary>
            public void Close() {
                for (int i = 0; i < streams.Length; i++) {
                    var s = streams[i];
                    if (s != null && s.stream != null) {
                        s.stream.Close();
                        streams[i] = null;
                    }
                }
            }
            private class StreamInfo {
                public Stream stream;
                public string masterKey;
            }
            /// <summary>
            /// Four cache slots (2 * 2).
            /// </summary>
            private StreamInfo[] streams = new StreamInfo[2 * 2];
            private int nextFreeIndex = 0;

            private List<ElemGroup> groups;
            /// <summary>
            /// Needs GetChunk first, so that groups is loaded and masterKey names a known group. A
            /// cached master is returned as it is, so callers position the stream at offsetInMaster
            /// themselves. On a miss the next slot is used and the index wraps, e.g. after slot 3
            /// it goes back to 0. The slot's stream is rewound and refilled by ReadingAnObject,
            /// which is not silent, so a missing master throws GetObjectException.
            /// </summary>
            internal Stream GetStream(string masterKey) {
                foreach (var e in streams) {
                    if (e != null && e.masterKey == masterKey) {
                        return e.stream;
                    }
                }

                var groupInfo = streams[nextFreeIndex];
                if (groupInfo == null) {
                    groupInfo = new StreamInfo();
                    streams[nextFreeIndex] = groupInfo;
                }
                if (++nextFreeIndex == streams.Length) {
                    nextFreeIndex = 0;
                }
                groupInfo.masterKey = masterKey;

                var g = groups.Find(gr => gr.master == masterKey);
                int len = 0;
                if (groupInfo.stream == null) {
                    groupInfo.stream = new ChunkedMemoryStream();
                }
                else if (groupInfo.stream.CanSeek){
                    groupInfo.stream.Position = 0;
                }
                ReadingAnObject(masterKey, groupInfo.stream, category);
                len = (int)groupInfo.stream.Length;
                // Element lengths are computed only once per group; the zero length of the first
                // element marks a group not yet prepared, which also stops the metadata names from
                // getting the prefix twice. Each length is the gap to the next offset and the last
                // runs to the end of the master, e.g. offsets 0, 400 and 900 in a 1200-byte master
                // give 400, 500 and 300.
                if (g.elems.Count > 0 && g.elems[0].length == 0) {
                    Element last = null;
                    foreach (var e in g.elems) {
                        var md = e.metadata;
                        if (md != null) {
                            for (int i = 0; i < md.Length; i += 2) {
                                md[i] = "x-amz-meta-" + md[i];
                            }
                        }
                        if (last != null) {
                            last.length = e.offsetInMaster - last.offsetInMaster;
                        }
                        last = e;
                    }
                    if (last != null) {
                        last.length = len - last.offsetInMaster;
                    }
                }
                return groupInfo.stream;
            }

            /// <summary>
            /// Reads and parses the stored index; when there is none, every later GetChunk returns
            /// null.
            /// </summary>
            private void Load() {
                using (var s = new MemoryStream()) {
                    if (ReadingAnObject("groups", s, category, bSilent: true)) {
                        var data = Encoding.UTF8.GetString(Utils.Decompress(s));
                        groups = deserialiseGroups(data);
                    }
                    else {
                        groups = new List<ElemGroup>();
                    }
                }
            }

            /// <summary>
            /// Searches every group in turn and returns the first element with that key, also
            /// recording its master on the element. Returns null with a null masterKey when no
            /// group holds the key, which is the case for an element that was flushed alone and
            /// stored under its own key.
            /// </summary>
            internal Element GetChunk(string keyName, out string masterKey) {
                if (groups == null) {
                    Load();
                }
                foreach (var g in groups) {
                    var elems = g.elems;
                    var el = elems.Find(e => e.keyName == keyName);
                    if (el != null) {
                        masterKey = g.master;
                        el.masterKey = masterKey;
                        return el;
                    }
                }
                masterKey = null;
                return null;
            }
        }

        /// <summary>
        /// Deletes keys given relative to the project, without a category, in one request. An empty
        /// collection returns Success without a request; a missing project name returns
        /// InvalidParams. Service errors are only logged, so the result is Success in every other
        /// case. The cached listing is not changed here.
        /// </summary>
        internal static ResultInfo DeleteObjects(ICollection<string> keyNames) {
            if (keyNames.Count < 1) {
                return new ResultInfo(Result.Success);
            }
            if (string.IsNullOrEmpty(uniqProjectName)) {
                Log.Write("Error deleting objects: missing projectName");
                return new ResultInfo(Result.InvalidParams, "Error deleting objects: missing projectName");
            }
            var list = new DeleteObjectsRequest {
                BucketName = ProjectsBucket,
            };
            int n = 0;
            foreach (var keyName in keyNames) {
                var keyFullName = GetKeyFullName(keyName, "");
                Log.Write("Deleting {0}", keyName);
                list.AddKey(keyFullName);
                n++;
            }

            if (n > 0) {
                try {
                    var response = client.DeleteObjects(list);
                    Log.Write("Deleted {0} objects of {1}", response.DeletedObjects != null ? response.DeletedObjects.Count : 0, n);
                }
                catch (AmazonS3Exception error) {
                    LogS3ErrorMessage(error, "deleting objects");
                }
            }
            return new ResultInfo(Result.Success);
        }

        /// <summary>
        /// Copies within the project bucket, both keys built from the same category. With metadata
        /// the pairs replace the source's metadata; without it the copy keeps the source's. An odd
        /// number of metadata items throws ArgumentException to the caller, since only
        /// AmazonS3Exception is caught. Returns false for a missing project name, or for a service
        /// error when bSilent is set.
        /// </summary>
        internal static bool CopyAnObject(string keyName, string newKeyName, string category, string[] metadata = null, bool bSilent = false) {
            var keyFullName = GetKeyFullName(keyName, category);
            var newKeyFullName = GetKeyFullName(newKeyName, category);

            if (string.IsNullOrEmpty(uniqProjectName)) {
                Log.Write("Error copying {0}: missing projectName", keyFullName);
                return false;
            }

            try {
                var req = new CopyObjectRequest {
                    SourceBucket = ProjectsBucket,
                    SourceKey = keyFullName,
                    DestinationBucket = ProjectsBucket,
                    DestinationKey = newKeyFullName
                };
                if (metadata != null) {
                    if (metadata.Length % 2 != 0) {
                        throw new ArgumentException("metadata.Length must be even");
                    }
                    for (int ii = 0; ii < metadata.Length;) {
                        // Arguments are evaluated left to right, so each pass adds metadata[ii] as
                        // the name and metadata[ii + 1] as the value, then moves on by two.
                        req.Metadata.Add(metadata[ii++], metadata[ii++]);
                    }
                    req.MetadataDirective = S3MetadataDirective.REPLACE;
                }
                CopyObjectResponse cor = client.CopyObject(req);
                long size = 0;
                // Records the new key in the cached listing so that later existence checks find it
                // without another request; the size is taken from the source's cached entry, or 0
                // when the source is not listed.
                lock (remotedFilesLock) {
                    if (remotedFiles != null) {
                        MiscFileInfo srcInfo;
                        if (remotedFiles.GetList().TryGetValue(keyFullName, out srcInfo)) {
                            size = srcInfo.size;
                        }
                        NameValueCollection nvl = null;
                        if (cor.ResponseMetadata.Metadata != null) {
                            nvl = new NameValueCollection();
                            foreach (string key in cor.ResponseMetadata.Metadata.Keys) {
                                nvl.Add(key, cor.ResponseMetadata.Metadata[key]);
                            }
                        }
                        DateTime date;
                        // LastModified comes back as a string here; if it cannot be parsed, the
                        // local current time is used instead.
                        if (!DateTime.TryParse(cor.LastModified, out date)) {
                            Log.Write("CopyAnObject : invalid response date '{0}'", cor.LastModified);
                            date = DateTime.Now;
                        }


                        // AddEntry leaves an existing entry for the destination key unchanged and
                        // returns false.
                        remotedFiles.AddEntry(newKeyFullName, date, size, nvl);
                    }
                }
                Log.Write("Copying from {0} to {1}", keyName, newKeyName);
            }
            catch (AmazonS3Exception error) {
                return processAmazonS3Exception(error, keyFullName, bSilent, "Copying");
            }
            return true;
        }

	    /// <summary>
	    /// Existence check against the cached listing only, with no request sent. With bFullKey
	    /// false the key is built from key and category through GetKeyFullName. No listing at all
	    /// counts as missing. A missing key returns false when bSilent is set and otherwise throws
	    /// GetObjectException. During an async listing the check can wait for it to finish, through
	    /// ContainsKey.
	    /// </summary>
	    internal static bool CheckReadObject(string key, bool bSilent, bool bFullKey = true, string category = null)
	    {
		    var keyName = bFullKey ? key : GetKeyFullName(key, category);
		    lock (remotedFilesLock) {
		        if (remotedFiles == null || !remotedFiles.ContainsKey(keyName)) {
					if (bSilent) {
		            	return false;
		        	}
					else {
			            Log.Write("CheckReadObject {0}: ERROR", keyName);
						throw new GetObjectException(keyName);
					}
			    }
			}
		    return true;
		}

        /// <summary>
        /// Same lookup as CheckReadObject, but returns the cached entry with its size, date and
        /// metadata; null when silent and missing.
        /// </summary>
        internal static MiscFileInfo GetObjectInfo(string key, bool bSilent, bool bFullKey = true, string category = null) {
            var keyName = bFullKey ? key : GetKeyFullName(key, category);
            MiscFileInfo res = null;
            lock (remotedFilesLock) {
                if (remotedFiles == null || !remotedFiles.GetList().TryGetValue(keyName, out res)) {
                    if (bSilent) {
                        return null;
                    }
                    Log.Write("GetObjectInfo {0}: ERROR", keyName);
                    throw new GetObjectException(keyName);
                }
            }

            return res;
        }

        /// <summary>
        /// Access-denied and expired-token errors are always rethrown, even when bSilent is set, so
        /// callers can react to credential problems. Other errors return false when silent, or are
        /// logged and wrapped in GetObjectException with the original as inner exception. msg only
        /// changes the log text.
        /// </summary>
        private static bool processAmazonS3Exception(AmazonS3Exception amazonS3Exception, string fullKey, bool bSilent = false, string msg = "Reading") {
            if (amazonS3Exception.StatusCode == HttpStatusCode.Forbidden) {
                throw amazonS3Exception;
            }

            if (amazonS3Exception.StatusCode == HttpStatusCode.BadRequest 
                && amazonS3Exception.ErrorCode == "ExpiredToken") {
                throw amazonS3Exception;
            }

            if (!bSilent) {
                Log.Write("{1} {0}: ERROR", fullKey, msg);
                LogS3ErrorMessage(amazonS3Exception, msg + " an object");
                throw new GetObjectException(fullKey, amazonS3Exception);
            }
            return false;
        }
        /// <summary>
        /// Set by ReadingAnObject when it is called without a target stream; it wraps the live
        /// response, and closing it disposes that response.
        /// </summary>
        internal static Stream ReadedStream { get; private set; }

		/// <summary>
		/// Returns false without a request when there is no project name, and also when the key is
		/// missing from the cached listing and bSilent is set. The response's metadata is appended
		/// to the caller's collection when one is given. With a target stream the body is copied
		/// into it and the stream is rewound to 0. Without one, ReadedStream takes over the open
		/// response. Service and network errors return false when silent and throw
		/// GetObjectException otherwise.
		/// </summary>
		internal static bool ReadingAnObject(string keyName, Stream stream, string category, NameValueCollection metadata = null, bool bSilent = false)
        {
            var keyFullName = GetKeyFullName(keyName, category);
            if (string.IsNullOrEmpty(uniqProjectName)) {
                Log.Write("Error reading {0}: missing projectName", keyFullName);
                return false;
            }

		    if (!CheckReadObject(keyFullName, bSilent)) {
				return false;
			}
            GetObjectResponse response = null;
            try {
	            {
		            var getObjectRequest = new GetObjectRequest {
			            BucketName = ProjectsBucket,
			            Key = keyFullName,
		            };

		            using (var counter = ScoreCounter.ProcessS3(0)) {
                
			            response = client.GetObject(getObjectRequest);
			            if (metadata != null) {
				            foreach(string mKey in response.Metadata.Keys) {
					            metadata.Add(mKey, response.Metadata[mKey]);
				            }
			            }
                    
			            if (stream != null) {
				            // Sizing the target first also cuts off bytes left from a longer
				            // object when a stream is reused, as ChunkGroup's cache slots are.
				            stream.SetLength(response.ContentLength);
				            StreamUtils.Copy(response.ResponseStream, stream, new byte[1024 * 64]);
				            ReadingObjectLastModified = response.LastModified;
				            stream.Seek(0, SeekOrigin.Begin);
			            }
			            else {
				            // The response is not disposed in the finally block on this path,
				            // because AmazonNetStream keeps reading from it until it is closed.
				            ReadedStream = new AmazonNetStream(response);
			            }
			            counter.Size = response.ContentLength;
			            Log.Write((int)response.ContentLength,"Have read {0} #{1}", category, keyFullName);
			            return true;
		            }
	            }
            }
            catch (AmazonS3Exception amazonS3Exception) {
                return processAmazonS3Exception(amazonS3Exception, keyFullName, bSilent);
            } 
            catch (WebException webException) {
                if (!bSilent) {
                    Log.Write("Reading {0}: ERROR", keyFullName);
                    throw new GetObjectException(keyFullName, webException);
                }
                return false;
            }
            finally {
                if (stream != null && response != null) {
                    response.Dispose();
                }
            }
        }

        /// <summary>
        /// Stream view of an object body. Length comes from ContentLength rather than from the
        /// network stream, and Close disposes the whole response; every other member forwards to
        /// the response stream.
        /// </summary>
        private class AmazonNetStream : Stream {
            private GetObjectResponse response;

            public AmazonNetStream(GetObjectResponse response) {
                this.response = response;
            }

            public override bool CanRead {
                get { return response.ResponseStream.CanRead; }
            }

            public override bool CanSeek {
                get { return response.ResponseStream.CanSeek; }
            }

            public override bool CanWrite {
                get { return response.ResponseStream.CanWrite; }
            }

            public override void Flush() {
                response.ResponseStream.Flush();
            }

            public override long Length {
                get { return response.ContentLength; }
            }

            public override long Position {
                get { return response.ResponseStream.Position; }
                set { response.ResponseStream.Position = value; }
            }

            public override int Read(byte[] buffer, int offset, int count) {
                return response.ResponseStream.Read(buffer, offset, count);
            }

            public override long Seek(long offset, SeekOrigin origin) {
                return response.ResponseStream.Seek(offset, origin);
            }

            public override void SetLength(long value) {
                response.ResponseStream.SetLength(value);
            }

            public override void Write(byte[] buffer, int offset, int count) {
                response.ResponseStream.Write(buffer, offset, count);
            }

            public override void Close() {
                response.Dispose();
            }
        }

		internal static bool ReadingMetadata(string keyName, out NameValueCollection metadata, bool bSilent = false)
		{
			DateTime date;
			return ReadingMetadata(keyName, out metadata, out date, bSilent);
		}

        /// <summary>
        /// Fetches only the headers of keyName, resolved under the project with no category. It
        /// returns false with a default date when the key is missing from the cached listing and
        /// bSilent is set. metadata stays null when the response carries no metadata collection.
        /// With LocalClient the values come from the sidecar file.
        /// </summary>
        internal static bool ReadingMetadata(string keyName, out NameValueCollection metadata, out DateTime date, bool bSilent = false)
        {
            var keyFullName = GetKeyFullName(keyName, null);
            metadata = null;
            try {
	            if (!CheckReadObject(keyFullName, bSilent)) {
		            date = new DateTime();
		            return false;
	            }
                var request = new GetObjectMetadataRequest
                {
                    BucketName = ProjectsBucket,
                    Key = keyFullName
                };

                GetObjectMetadataResponse response = client.GetObjectMetadata(request);
                if (response.Metadata != null) {
                    metadata = new NameValueCollection();
                    foreach (string key in response.Metadata.Keys) {
                        metadata.Add(key, response.Metadata[key]);
                    }
                };
                date = response.LastModified;
                return true;
            }
            catch (AmazonS3Exception amazonS3Exception) {
                date = new DateTime();
                return processAmazonS3Exception(amazonS3Exception, keyFullName, bSilent, "Reading metadata");
            }
        }

        /// <summary>
        /// With a cached listing and a prefix, entries under "project/prefix" are filtered from the
        /// cache with no list request; this assumes the cache belongs to projectUniqueName. With
        /// the ReadMetadata flag, each matching entry costs one metadata request. Otherwise a new
        /// holder lists "project/" or "project/prefix" from the service, at once or in the
        /// background when bAsync is set. prefixLength is the project name's length, so that keys
        /// can later be made relative by dropping "project/".
        /// </summary>
        internal static ResultInfo ListingObjectsInProject(string projectUniqueName, out MiscFileInfoHolder miscFiles,
            ListingObjectsFlags flags = ListingObjectsFlags.ReadMetadata, string prefix = null, bool bAsync = false) {
            miscFiles = null;
            if (remotedFiles != null && !string.IsNullOrEmpty(prefix)) {
                miscFiles = new MiscFileInfoHolder(null, flags, projectUniqueName.Length, false);
                var keyPrefix = projectUniqueName + '/' + prefix;
                foreach (var entry in remotedFiles.GetList()) {
                    if (entry.Key.StartsWith(keyPrefix)) {
                        // Drops "project/" from the key, e.g. "abc/.files/x" becomes ".files/x",
                        // because ReadingMetadata adds the project prefix back.
                        var keyName = entry.Key.Substring(projectUniqueName.Length + 1);
                        NameValueCollection metadata = null;
                        if ((flags & ListingObjectsFlags.ReadMetadata) != 0) {
                            DateTime date;
                            ReadingMetadata(keyName, out metadata, out date);
                        }
                        if (!miscFiles.AddEntry(entry.Key, entry.Value.date, entry.Value.size, metadata)) {
                            Log.Write("ListingObjectsInProject : Failed to add entry : {0}", entry.Key);
                        }
                    }
                }
                return new ResultInfo(Result.Success);
            }

            try {
                var request = new ListObjectsRequest();
                request.BucketName = ProjectsBucket;
                request.Prefix = projectUniqueName;
                if (!string.IsNullOrEmpty(prefix)) {
                    request.Prefix = request.Prefix + '/' + prefix;
                }
                else {
                    request.Prefix = request.Prefix + '/';
                }
                miscFiles = new MiscFileInfoHolder(request, flags, projectUniqueName.Length, bAsync);
                return new ResultInfo(Result.Success);
            }
            catch (AmazonS3Exception error) {
                LogS3ErrorMessage(error, "listing objects");
                if (error.StatusCode == HttpStatusCode.Forbidden) {
                    return new ResultInfo(Result.AccessDenied, error.Message);
                }
                return new ResultInfo(Result.FailedToConnect, error.Message);
            }
        }

        /// <summary>
        /// Synchronous put; it is also the delegate target of BeginWritingAnObjectFunc.
        /// </summary>
        internal static void WritingAnObject(string keyName, System.IO.Stream stream, string category, string[] metadata = null) {
            PutObject(keyName, stream, category, metadata);
        }

        /// <summary>
        /// AutoCloseStream is false so the caller keeps its stream, which BatchWriteReset reuses
        /// for the next batch. Both timeouts are timeoutMs (ten minutes). Metadata comes as
        /// name/value pairs, and an odd count throws ArgumentException. stream.Length is read for
        /// logging and for the cache entry, so the stream must be able to seek. Service errors
        /// other than credential errors always become GetObjectException, since writes are never
        /// silent.
        /// </summary>
        private static void PutObject(string keyName, Stream stream, string category, string[] metadata = null) {
            var keyFullName = GetKeyFullName(keyName, category);

            try {
                var request = new PutObjectRequest {
                    InputStream = stream,
                    StorageClass = storageClass,
                    AutoCloseStream = false,
                    BucketName = ProjectsBucket,
                    Key = keyFullName,
                    ReadWriteTimeout = new TimeSpan(0,0,0,0, timeoutMs),
                    Timeout = new TimeSpan(0,0,0,0, timeoutMs), 
                };
                
                NameValueCollection nvl = null;
                if (metadata != null) {
                    if (metadata.Length % 2 != 0) {
                        throw new ArgumentException(string.Format("[{0}], metadata.Length must be even", keyFullName));
                    }
                    for (int ii = 0; ii < metadata.Length; ) {
                        request.Metadata.Add(metadata[ii++], metadata[ii++]);
                    }
                }

                var sw = Stopwatch.StartNew();
                Log.Write((int)stream.Length, "PutObject: {0}...", keyFullName);
                bool bSucceeded = false;
                try {
                    using (ScoreCounter.ProcessS3(stream.Length)) {
                        client.PutObject(request);
                        // Records the key with the current time and the stream length, with no
                        // metadata. Under a SkipEmpty listing, which is what Process and
                        // CreateClient build, a zero-length object gets no entry, so later
                        // existence checks report it missing. A key already listed keeps its old
                        // entry.
                        lock (remotedFilesLock) {
                            if (remotedFiles != null) {
                                remotedFiles.AddEntry(keyFullName, DateTime.Now, stream.Length, nvl);
                            }
                        }
                    }
                    bSucceeded = true;
                }
                finally {
                    // Runs in finally so a failed put is logged with its elapsed time too.
                    Log.Write("...{2} PutObject {0} at {1}ms", keyFullName, sw.ElapsedMilliseconds, bSucceeded ? "Succedeed" : "FAILED"); 
                }

            }
            catch (AmazonS3Exception amazonS3Exception) {
                processAmazonS3Exception(amazonS3Exception, keyFullName, false, "Writing");
            }
        }

        /// <summary>
        /// Adds a hint about the credentials for invalid-key and security errors; otherwise logs
        /// the message, the error code and the operation named by func.
        /// </summary>
        private static void LogS3ErrorMessage(AmazonS3Exception amazonS3Exception, string func) {
            if (amazonS3Exception.ErrorCode != null &&
                (amazonS3Exception.ErrorCode.Equals("InvalidAccessKeyId") ||
                 amazonS3Exception.ErrorCode.Equals("InvalidSecurity"))) {
                    Log.Write("  Please check the provided AWS Credentials.");
                    Log.Write("  If you haven't signed up for Amazon S3, please visit http://aws.amazon.com/s3");
            }
            else {
                Log.Write("  An error {1} occurred with the message '{0}' when {2}", amazonS3Exception.Message,
                    amazonS3Exception.ErrorCode, func);
            }
        }

        /// <summary>
        /// Lets progress handling get the BelbevikProgressArgs carried by an upload request.
        /// </summary>
        public interface IBelbevikProgress {
            BelbevikProgressArgs Progress { get; }
        }

	    /// <summary>
	    /// Upload request that carries the caller's progress object so progress events can update
	    /// it.
	    /// </summary>
	    public class JalrinexTransferUtilityUploadRequest : TransferUtilityUploadRequest, IBelbevikProgress {
		    public BelbevikProgressArgs progress;
		    public BelbevikProgressArgs Progress { get { return progress; } }
	    }

        public delegate void DisplayMessageBox(string message, string title, bool error);

        /// <summary>
        /// State of one upload or download run on a worker thread. _transferUtility holds the
        /// TransferUtility only while a transfer runs. res is the outcome reported to the caller.
        /// </summary>
        public abstract class TransferInfo  {
            public Amazon.S3.Transfer.TransferUtility _transferUtility;
            public Stream stream;
            public string keyName;
            public string key;
            public string filePath;
            public string projectName;
            public string folder;

            public Result res;
            public BelbevikProgressArgs progress;

            public AWSCredentials credentials;
            public DisplayMessageBox displayMessageBox;

            /// <summary>
            /// Splits a key or path into folder and file name, turning backslashes in the folder
            /// into '/', e.g. "models\\a.bin" gives folder "models" and keyName "a.bin". A bare
            /// name keeps the current folder, and BuildKey then sets key. Null or empty input
            /// changes nothing and builds no key.
            /// </summary>
            public void Set(string keyOrPath) {
                if (string.IsNullOrEmpty(keyOrPath)) {
                    return;
                }

                var dir = Path.GetDirectoryName(keyOrPath);
                if (!string.IsNullOrEmpty(dir)) {
                    folder = dir.Replace('\\', '/');
                    keyName = Path.GetFileName(keyOrPath);
                }
                else {
                    keyName = keyOrPath;    
                }
                
                BuildKey();
            }

            protected abstract void BuildKey();
        }

        public class DownloadInfo : TransferInfo {
            public EventHandler<WriteObjectProgressArgs> downloadFileProgressCallback;
            /// <summary>
            /// An empty folder becomes ".files", e.g. project "p" and keyName "a.bin" give
            /// "p/.files/a.bin", the same key as GetKeyFullName("a.bin", "files") while "p" is the
            /// current project.
            /// </summary>
            protected override void BuildKey() {
                if (string.IsNullOrEmpty(folder)) {
                    folder = miscFolder;
                }
                key = string.Format("{0}/{1}/{2}", projectName, folder, keyName);
            }
        }

        /// <summary>
        /// Describes one file upload; the comment, if any, is stored as object metadata, and the
        /// callback receives TransferUtility progress events.
        /// </summary>
        public class UploadInfo : TransferInfo {
            public string comment;
            public EventHandler<UploadProgressArgs> uploadFileProgressCallback;

            public UploadInfo(string projectName, string uploadFile, string comment, EventHandler<UploadProgressArgs> uploadFileProgressCallback) {
                this.projectName = projectName;
                filePath = uploadFile;
                this.comment = comment;
                this.uploadFileProgressCallback = uploadFileProgressCallback;
            }
            /// <summary>
            /// Uses keyName when it is set, and otherwise the file name of filePath, e.g.
            /// Set("models/") leaves keyName empty, so the key becomes "project/models/" plus the
            /// local file's name; an empty folder becomes ".files".
            /// </summary>
            protected override void BuildKey() {
                var fileInfo = Path.GetFileName(filePath);
                if (string.IsNullOrEmpty(folder)) {
                    folder = miscFolder;
                }
                
                key = string.IsNullOrEmpty(keyName) ? 
                    string.Format("{0}/{1}/{2}{3}", projectName, folder, fileInfo, "")
                        :string.Format("{0}/{1}/{2}", projectName, folder, keyName);
            }
        }

        public delegate Result threadedUploadFileFunc(UploadInfo state);
        public delegate Result threadedDownloadFileFunc(DownloadInfo state);

        /// <summary>
        /// Assignable, so callers can use another upload routine; it starts as threadedUploadFile.
        /// </summary>
        public static threadedUploadFileFunc UploadFunc = threadedUploadFile;
        /// <summary>
        /// Default folder for TransferInfo keys without a folder of their own.
        /// </summary>
        private static string miscFolder = ".files";
        /// <summary>
        /// Uploads ui.filePath to ui.key and stores the file's name, plus any comment, as metadata.
        /// An IOException is retried up to three more times, four attempts in all: attemp goes 0,
        /// 1, 2 with a retry each, and at 3 the exception is rethrown. Each retry rewinds progress
        /// to zero. UploadException is treated as a cancel: it sets UserCanceled and returns
        /// without rethrowing. Other errors set the result and rethrow. On success ui.res is
        /// returned unchanged.
        /// </summary>
        private static Result threadedUploadFile(UploadInfo ui) {
            int attemp = 0;
            const int attemps = 3;
            var fileInfo = new System.IO.FileInfo(ui.filePath);
            string fileName = Path.GetFileName(ui.filePath);
            while (true) {
                try {

                    var utilityUploadRequest = new JalrinexTransferUtilityUploadRequest {
                        progress = ui.progress,
                        BucketName = ProjectsBucket,
                        Key = ui.key,
                        FilePath = ui.filePath,
                        // Timeout = 125 min: the served TransferUtilityUploadRequest has no Timeout; GetS3Config gives the client the same
                        StorageClass = storageClass,
                    };
                    var request = utilityUploadRequest;
                    if (ui.uploadFileProgressCallback != null) {
                        // Reports zero of the file's length before the transfer starts, so the
                        // progress display begins at 0.
                        ui.uploadFileProgressCallback(request, new UploadProgressArgs(0, 0, fileInfo.Length));
                    }
                    request.UploadProgressEvent += ui.uploadFileProgressCallback;
                    request.Metadata.Add("name", fileName);
                    if (!string.IsNullOrEmpty(ui.comment)) {
                        request.Metadata.Add("comment", ui.comment);
                    }
                    // When ui.stream is set, the request also gets that stream along with
                    // FilePath.
                    request.InputStream = ui.stream;

                    {
                        // 10 MiB parts (10 * 2^20 = 10,485,760 bytes) for the service.
                        // LocalClient, or multipart switched off, raises the threshold to
                        // Int64.MaxValue, so everything goes out as a single put; LocalClient
                        // throws NotSupportedException for every multipart call.
                        long partSize = (settings.isMultipartUpload && client is LocalClient == false)
                            ? 10 * (long)Math.Pow(2, 20)
                            : Int64.MaxValue;

                        var transferUtility = (ui._transferUtility = new TransferUtility(client, new TransferUtilityConfig {
                            MinSizeBeforePartUpload = partSize
                        }));
                        // The utility is disposed when the upload ends; the field is set to null
                        // only after a successful upload.
                        using (transferUtility) {
                            ui._transferUtility.Upload(request);
                            ui._transferUtility = null;
                        }
                    }
                    if (ui.displayMessageBox != null) {
                        ui.displayMessageBox("Completed file upload!", "Success", false);
                    }
                }
                catch (UploadException) {
                    if (ui.displayMessageBox != null) {
                        ui.displayMessageBox("User cancel!", "Success", false);
                    }
                    ui.res = Result.UserCanceled;
                }
                catch (IOException error) {
                    Log.Write("FAILED threadedUploadFile : '{2}' '{0}', attemp {1}", error.Message, attemp, fileName);
                    if (attemp++ < attemps) {
                        if (ui.progress != null) {
                            ui.progress.Increment(-ui.progress.Value); // restore backward progress
                        }
                        continue;
                    }
                    throw;
                }
                catch (Exception e) {
                    if (ui.displayMessageBox != null) {
                        ui.displayMessageBox(e.Message, "Error", true);
                    }
                    if (e is IUserCancelException) {
                        ui.res = Result.UserCanceled;
                    }
                    else {
                        ui.res = Result.InvalidParams;
                    }
                    throw;
                }
                break;
            }
            return ui.res;
        }

        public static threadedDownloadFileFunc DownloadFunc= threadedDownloadFile;

        /// <summary>
        /// Downloads ui.key into ui.filePath when a path is given, or else copies it into
        /// ui.stream. When neither is set, nothing is transferred but the success message is still
        /// shown. A seekable stream's start position is noted so that each retry can cut off
        /// partial data and write from there again. An IOException is retried like in
        /// threadedUploadFile, four attempts in all, and the first IOException is the one finally
        /// thrown. A user cancel and other errors set ui.res and rethrow.
        /// </summary>
        private static Result threadedDownloadFile(DownloadInfo ui) {
            int attemp = 0;
            const int attemps = 3;
            IOException lastException = null;
            long streamStart = (ui.stream != null && ui.stream.CanSeek) ? ui.stream.Position : -1;
            while (true) {
                try {
                    ui._transferUtility = new TransferUtility(client);
                    using (var transferUtility = ui._transferUtility) {
                        if (!string.IsNullOrEmpty(ui.filePath)) {
                            string fileName = Path.GetFileName(ui.filePath);
                            var utilityDownloadRequest = new TransferUtilityDownloadRequest {
                                BucketName = ProjectsBucket,
                                Key = ui.key,
                                FilePath = ui.filePath,
                            };
                            var request = utilityDownloadRequest;
                            request.WriteObjectProgressEvent += ui.downloadFileProgressCallback;
                            ui._transferUtility.Download(request);
                        }
                        else if (ui.stream != null) {
                            var utilityDownloadRequest = new TransferUtilityOpenStreamRequest {
                                BucketName = ProjectsBucket,
                                Key = ui.key
                            };
                            var request = utilityDownloadRequest;
                            // Copies 8 KiB at a time, flushing the target after each chunk, and
                            // stops at the end of the body or as soon as
                            // BelbevikProgressArgs.Canceled is set, leaving whatever was already
                            // written.
                            using (var responseStream = ui._transferUtility.OpenStream(request)) {
                                var buffer = new byte[8192];
                                int readed = -1;
                                do {
                                    readed = responseStream.Read(buffer, 0, buffer.Length);
                                    ui.stream.Write(buffer, 0, readed);
                                    ui.stream.Flush();
                                } while (!BelbevikProgressArgs.Canceled &&  readed != 0);
                            }
                        }
                        ui._transferUtility = null;
                    }
                    if (ui.displayMessageBox != null) {
                        ui.displayMessageBox("Completed file download!", "Success", false);
                    }
                }
                catch (RevisionControl.UserCancelException userCancelException) {
                    if (ui.displayMessageBox != null) {
                        ui.displayMessageBox("User cancel!", "Success", false);
                    }
                    ui.res = Result.UserCanceled;
                    throw userCancelException;
                }
                catch (IOException e) {
                    if (lastException == null) {
                        lastException = e;
                    }
                    Log.Write("FAILED threadedDownloadFile : {0}, attemp {1}", e.Message, attemp);
                    if (attemp++ < attemps) {
                        // Only a seekable stream is cut back and rewound before a retry.
                        if (streamStart >= 0) {
                            ui.stream.SetLength(streamStart);
                            ui.stream.Position = streamStart;
                        }
                        continue;
                    }
                    throw lastException;
                }
                catch (Exception e) {
                    if (ui.displayMessageBox != null) {
                        ui.displayMessageBox(e.Message, "Error", true);
                    }
                    ui.res = Result.InvalidParams;
                    throw e;
                }
                break;
            }
            return ui.res;
        }

        /// <summary>
        /// Raised on cancellation; it sets Canceled on the active client's config. LocalClient
        /// derives from AmazonS3Client, so it is matched as well; with no client nothing happens.
        /// </summary>
        internal static void DoCancel() {
            var ac = client as AmazonS3Client;
            if (ac != null) {
                ac.Config.Canceled = true;
                Log.Write("cancelling S3Client...");
            }
        }

	    #region projectSync
        /// <summary>
        /// Class that represents file info in S3
        /// </summary>
        public class FileInfo
        {
            /// <summary>
            /// name, author and comments come from the prefixed metadata when there is any; date
            /// and size are filled in by whoever creates the object.
            /// </summary>
            public string name;
            public string author;
            public string comments;
            public DateTime date;
            public long size;
            public NameValueCollection metadata;
            public FileInfo(NameValueCollection metadata) {
                this.metadata = metadata;
                if (metadata != null) {
                    name = tryGetMetadata(metadata, "name");
                    author = tryGetMetadata(metadata, "author");
                    comments = tryGetMetadata(metadata, "comments");
                }
            }
            public override string ToString() {
                return string.Format("{0} {1} {2} {3}", name, author, comments, 
                    date.ToString(CultureInfo.CurrentUICulture));
            }
        }

        /// <summary>
        /// Created by InitDBClient at the start of a call and cleaned up and set to null by
        /// Cleanup.
        /// </summary>
        internal static IDBClient DBClient { get; private set; }

        /// <summary>
        /// Class that represents project information in S3
        /// </summary>
        public class ProjectInfo : FileInfo {
            public string bucketName;
            public int revision;
            public bool viewerOnly;
            public int access;
            public string previewLink;
            public string smallPreviewLink;
            public DateTime created;
            public string localStorage;
            public bool suspended;
            public bool archived;
            public ProjectInfo(NameValueCollection metadata) : base(metadata){}
            public override string ToString()
            {
                return string.Format("{0} {1} {2} {3} {4}", name, author, revision.ToString(CultureInfo.CurrentUICulture), comments, 
                    date.ToString(CultureInfo.CurrentUICulture));
            }
        }

        /// <summary>
        /// Class that represents miscellaneous file information in S3
        /// </summary>
        public class MiscFileInfo : FileInfo {
            /// <summary>
            /// Parsed from the "hash" metadata value; a missing or unparsable value leaves 0.
            /// </summary>
            public ulong hash;
            /// <summary>
            /// Full key including "project/", the same key as in the holder's dictionary.
            /// </summary>
            public string key;
            public string url;
            public MiscFileInfo(NameValueCollection metadata) : base(metadata) {
                if (metadata != null) {
                    var hashStr = tryGetMetadata(metadata, "hash");
                    ulong.TryParse(hashStr, out hash);
                }
            }
        }

        [Flags]
        internal enum ListingObjectsFlags
        {
            /// <summary>
            /// SkipEmpty leaves zero-size objects out of the listing; ReadMetadata fetches each
            /// object's metadata with one extra request per object.
            /// </summary>
            SkipEmpty = 1,
            ReadMetadata = 2,
        }

        /// <summary>
        /// Cached listing of a project, keyed by full object key. Without a request it starts empty
        /// and only AddEntry fills it. A synchronous request pulls every page in the constructor.
        /// An async one starts the first page, and the first of the completion callback or GetList
        /// to get the lock then finishes the whole listing.
        /// </summary>
        internal class MiscFileInfoHolder {
            private IDictionary<string, MiscFileInfo> objectsList = new Dictionary<string, MiscFileInfo>();
            private IAsyncResult asyncResult;
            private ListObjectsRequest request;
            private int prefixLength;
            private ListingObjectsFlags flags;
            private object asyncResultLock = new object();
            /// <summary>
            /// Static, so one holder finishing a listing makes ContainsKey on every holder wait.
            /// </summary>
            private static bool bInsideGetList;

            public MiscFileInfoHolder(ListObjectsRequest request, ListingObjectsFlags flags, int prefixLength, bool bAsync) {
                this.request = request;
                this.prefixLength = prefixLength;
                this.flags = flags;
                if (request != null) {
                    if (bAsync) {
                        // The callback runs on another thread when the first page arrives; GetList
                        // may run EndListObjects first, and the lock plus the null check decide
                        // which one handles the response.
                        this.asyncResult = client.BeginListObjects(request, ar => EndListObjects(), null);
                    }
                    else {
                        fillObjects(string.Empty);
                    }
                }
            }

            /// <summary>
            /// Handles the first page, then fetches the remaining pages synchronously while still
            /// holding the lock. A caller of GetList therefore blocks until the full listing is in.
            /// Returns at once when another caller has already finished, or when Cleanup has
            /// removed the client.
            /// </summary>
            private void EndListObjects() {
                lock (asyncResultLock) {
                    if (asyncResult == null || (object)client == null) {
                        return;
                    }
                    var response = client.EndListObjects(asyncResult);
                    if (response == null) {
                        return;
                    }
                    fillListObjectFromResponce(response);

                    bool bTruncated = response.IsTruncated;
                    request.Marker = response.NextMarker;
                    if (bTruncated) {
                        fillObjects(response.NextMarker);
                    }
                    asyncResult = null;
                }
            }

            /// <summary>
            /// Calls GetList first so that a pending listing completes before the new key goes in;
            /// otherwise the listing's own Add could later fail on a duplicate. Returns false for a
            /// key that is already listed, or for one GetFileInfo leaves out, such as a zero-size
            /// entry under SkipEmpty.
            /// </summary>
            public bool AddEntry(string entryKey, DateTime entryLastModified, long entrySize, NameValueCollection metadata = null, string url = null) {
                if (GetList().ContainsKey(entryKey)) {
                    return false;
                }
                var info = GetFileInfo(entryKey, entryLastModified, entrySize, metadata);
                if (info != null) {
                    info.url = url;
                    GetList().Add(entryKey, info);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Returns null for zero-size entries under SkipEmpty. The key is made relative by
            /// dropping prefixLength + 1 characters, e.g. "abc/.files/x" with prefixLength 3 gives
            /// ".files/x", which is passed to ReadingMetadata and used as the fallback name. With
            /// ReadMetadata and no metadata given, the date comes from the metadata response
            /// instead of the listing.
            /// </summary>
            private MiscFileInfo GetFileInfo(string entryKey, DateTime entryLastModified, long entrySize,
                NameValueCollection metadata = null) {
                if (((flags & ListingObjectsFlags.SkipEmpty) != 0) && entrySize == 0) {
                    return null;
                }
                var keyName = entryKey.Substring(prefixLength + 1);
                DateTime date;
                if (((flags & ListingObjectsFlags.ReadMetadata) != 0) && metadata == null) {
                    ReadingMetadata(keyName, out metadata, out date);
                } else {
                    date = entryLastModified;
                }
                var objectInfo = new MiscFileInfo(metadata);
                objectInfo.size = entrySize;
                objectInfo.date = date;
                objectInfo.key = entryKey;
                if (String.IsNullOrEmpty(objectInfo.name)) {
                    objectInfo.name = keyName;
                }
                return objectInfo;
            }

            /// <summary>
            /// Dictionary.Add throws on a key that is already present, which is why AddEntry
            /// completes the listing before adding.
            /// </summary>
            private void fillListObjectFromResponce(ListObjectsResponse response) {
                foreach (var s3Object in response.S3Objects) {
                    var objectInfo = GetFileInfo(s3Object.Key, s3Object.LastModified, s3Object.Size);
                    if (objectInfo != null) {
                        objectsList.Add(s3Object.Key, objectInfo);
                    }
                }
            }

            /// <summary>
            /// Requests pages from marker onward, each time continuing from the NextMarker of the
            /// previous response, until one is not truncated; LocalClient answers with one
            /// untruncated page.
            /// </summary>
            private void fillObjects(string marker) {
                bool bTruncated = true;
                request.Marker = marker;

                while (bTruncated) {
                    var response = client.ListObjects(request);
                    fillListObjectFromResponce(response);

                    bTruncated = response.IsTruncated;
                    request.Marker = response.NextMarker;
                }
            }

            /// <summary>
            /// Returns the holder's own dictionary, so later AddEntry calls show up in it. A
            /// pending async listing is finished first, and bInsideGetList is set meanwhile so that
            /// ContainsKey on other threads waits.
            /// </summary>
            public IDictionary<string, MiscFileInfo> GetList() {
                lock (asyncResultLock) {
                    if (asyncResult != null) {
                        try {
                            bInsideGetList = true;
                            EndListObjects();
                        }
                        finally {
                            bInsideGetList = false;
                        }
                    }
                }
                return objectsList;
            }

            /// <summary>
            /// Waits in 200 ms steps, at most 150 of them (30,000 ms), while any holder is inside
            /// GetList, then answers from the finished listing.
            /// </summary>
            public bool ContainsKey(string key) {
                if (bInsideGetList) { //if inside GetList -> wait for ending EndListObjects with timeout = 30 seconds
                    int timeOut = 30 * 1000;
                    while (bInsideGetList) {
                        int delayMilliSeconds = 200;
                        System.Threading.Thread.Sleep(delayMilliSeconds);
                        timeOut -= delayMilliSeconds;
                        if (timeOut <= 0) {
                            return true; //so it's not to upload
                        }
                    }
                }
                return GetList().ContainsKey(key);
            }
        }

        #endregion //projectSync

        /// <summary>
        /// 10 * 60 * 1000 = 600,000 ms, the PutObject timeouts.
        /// </summary>
        private const int timeoutMs = 10 * 60 * 1000;

        /// <summary>
        /// Timepan for upload 5 minutes
        /// </summary>
        public const int FIVE_MINUTES = 300000;
        
        /// <summary>
        /// Timepan for upload 125 minutes
        /// </summary>
        public const int HUNDRED_TWENTY_FIVE_MINUTES = 7500000;

        /// <summary>
        /// Caught by threadedUploadFile as a user cancel, so the upload ends with UserCanceled and
        /// no exception.
        /// </summary>
        internal class UploadException : Exception {
            public UploadException() {
            }
        }

        /// <summary>
        /// Lasts beyond one Process call, so that ProcessExisting on the same project reference can
        /// reuse the header and listing; Project_ProjectClosed empties it.
        /// </summary>
        private class ProjectPersistance {
            public MiscFileInfoHolder remotedFiles;
            public ProjectReference projectReference;
            public BelbevikProjectInfo remoteHeader;
        }

        /// <summary>
        /// The cached listing of the current project; always access it under remotedFilesLock,
        /// because async writes add to it.
        /// </summary>
        private static MiscFileInfoHolder remotedFiles {
            get { return projectPersistance.remotedFiles; }
            set { projectPersistance.remotedFiles = value; }
        }

        private static ProjectPersistance projectPersistance = new ProjectPersistance();

        internal static BelbevikProjectInfo RemoteHeader {
            get { return projectPersistance.remoteHeader; }
        }

		/// <summary>
		/// Keeps a client open outside Process for CreateClient callers. Dispose optionally drains
		/// pending tasks, unlocks the project if LockProject is set, then always disposes the
		/// client and runs Cleanup. Errors from draining or unlocking are swallowed so that cleanup
		/// still happens.
		/// </summary>
		private class S3ClientWrapper : IDisposable {
            private BelbevikProject project;
            private bool finishS3TaskOnDispose;

            public S3ClientWrapper(User user, BelbevikProject project, bool finishS3TaskOnDispose = true) {
                this.finishS3TaskOnDispose = finishS3TaskOnDispose;
                client = new AmazonS3Client(user.Credentials, GetS3Config());
                this.project = project;
            }

            public void Dispose() {
                try {
                    if (finishS3TaskOnDispose) {
                        FinishAsyncWriteTasks();
                        FinishAsyncReadTasks();
                    }
                    if ((flags & ProcessFlags.LockProject) != 0) {
                        BelbevikProject.Unlock(project.Params.bucketName);
                    }
                } catch {
                } finally {
                    client.Dispose();
                    Cleanup();
                }
            }
        }

        /// <summary>
        /// Gives a project with no stored objects a SkipEmpty listing, so that puts record their
        /// keys and existence checks answer without a request.
        /// </summary>
        internal static void CreateEmptyRemotedFilesList(string projectUniqueName) {
            lock (remotedFilesLock) {
                remotedFiles = new MiscFileInfoHolder(null, ListingObjectsFlags.SkipEmpty, projectUniqueName.Length, false);
            }
        }

        public delegate ResultInfo Func();

        /// <summary>
        /// Always true.
        /// </summary>
        public static bool UseAsync { get { return true;} }

        private static bool ShowLog {
            get { return (flags & ProcessFlags.Silent) == 0; }
        }

        /// <summary>
        /// Runs func, timing it in a log stopwatch unless the Silent flag is set; funcName defaults
        /// to the delegate's method name. A null result throws when logging is on, since its text
        /// is written to the log.
        /// </summary>
        private static ResultInfo process(Func func, string funcName) {
            if (string.IsNullOrEmpty(funcName)) {
                funcName = func.Method.Name;
            }
            ResultInfo res;
            using (var slog = ShowLog ? new vib.Utils.LogStopwatch(string.Format("processing {0}", funcName)) : null) {
                 res = func();
                if (ShowLog) {
                    Log.WriteTotalSize();
                    slog.ExtInfo = res.ToString();
                }
            }
            return res;
        }

        /// <summary>
        /// Set by Cleanup when the call ended with cancellation raised; Process and ProcessExisting
        /// reset it at start.
        /// </summary>
        internal static bool SyncCanceled { get; set; }
        /// <summary>
        /// Resets the shared state of a call: flags, pending tasks (errors ignored), the DB client,
        /// the client and the project prefix. remotedFiles and the stored header stay, so the next
        /// ProcessExisting for the same reference can reuse them.
        /// </summary>
        static private void Cleanup() {
            flags = ProcessFlags.None;
            if (BelbevikProgressArgs.Canceled) {
                SyncCanceled = true;
            }
            try {
                FinishAsyncWriteTasks();
                FinishAsyncReadTasks();
            }
            catch {
            }
            if (DBClient != null) {
                DBClient.Cleanup();
                DBClient = null;
            }
            client = null;
            uniqProjectName = null;
            AWSSDKUtils.ResetDispatcher();
        }

        /// <summary>
        /// InitDBClient's result is Init's result; for S3_DB that is always true.
        /// </summary>
        static private bool InitDBClient(AWSCredentials credentials) {
            if (UseS3_DB) {
                DBClient = new S3_DB();
            }
            return DBClient.Init(credentials);
        }

        /// <summary>
        /// Builds the client config from the settings: scheme from UseSSL, host from S3ServiceURL,
        /// signature version 4, and the connection limit from the global config. The timeout and
        /// read/write timeout are TimeSpan(2, 5, 0), i.e. 125 minutes or 7,500,000 ms, the same as
        /// HUNDRED_TWENTY_FIVE_MINUTES. Setting AWSConfigsS3.UseSignatureVersion4 changes that
        /// option for the whole process.
        /// </summary>
        internal static AmazonS3Config GetS3Config() {
	        var config = new AmazonS3Config();
	        if (settings.UseSSL) {
		        config.ServiceURL = "https://" + settings.S3ServiceURL;
	        }
	        else {
		        config.ServiceURL = "http://" + settings.S3ServiceURL;
	        }
	        config.SignatureVersion = "4"; //s3-sig-v4-aws
	        config.ConnectionLimit = vib.Utils.GlobalConfig.GetConnectionLimit();
	        config.Timeout = config.ReadWriteTimeout = new TimeSpan(2, 5, 0);

            Log.Write("S3 Config : timeout={0}ms, MaxIdleTime={1}/{2}ms", config.Timeout, config.MaxIdleTime, ServicePointManager.MaxServicePointIdleTime);

	        AWSConfigsS3.UseSignatureVersion4 = true;
	        return config;
        }

        /// <summary>
        /// Presigned HTTPS GET for a full key, expiring lifeTimeMinutes after the local current
        /// time; it needs an active client, and LocalClient returns a plain file URL with no
        /// expiry.
        /// </summary>
        internal static string GetPresignedUrl(string key, int lifeTimeMinutes = 5) {
            var request = new GetPreSignedUrlRequest() {
                BucketName = ProjectsBucket,
                Key = key,
                Expires = DateTime.Now.AddMinutes(lifeTimeMinutes),
                Protocol = Protocol.HTTPS
            };
            return client.GetPreSignedURL(request);
        }

	    /// <summary>
	    /// No local path gives a service client; a path gives a LocalClient on that folder, which
	    /// an enterprise host refuses with ApplicationException.
	    /// </summary>
	    private static IAmazonS3 createClient(User user, string localStoragePath) {
            if (string.IsNullOrEmpty(localStoragePath)) {
                return new AmazonS3Client(user.Credentials, GetS3Config());
            }
            if (HostApp.IsEnterprise) {
                throw new ApplicationException("Project with shared location not supported for Enterprise version");
            }
            return new LocalClient(localStoragePath);
        }

        /// <summary>
        /// A call made while flags is already set runs func directly on the existing connection,
        /// with no connecting and no cleanup. Otherwise, under processLock, it starts statistics
        /// and opens the DB client when asked. With ConnectS3 it creates the client, runs func,
        /// waits for every queued read and write, and sends statistics. Cleanup runs on every exit
        /// from the locked block. With neither connect flag, the result is InvalidParams without
        /// running func.
        /// </summary>
        internal static ResultInfo Process(User user, Func func, string localStoragePath, ProcessFlags flags = ProcessFlags.ConnectBoth, string funcName = null) {

            if (S3Sample.flags != ProcessFlags.None) {
                return process(func, funcName);
            }
            S3Sample.flags = flags;
            SyncCanceled = false;
            lock (processLock) { //So two or more threads won't access the remote files at a time
                try {
                    Statistics.Instance.Start();
                    if ((flags & ProcessFlags.ConnectDB) != 0) { //DynamoDB
                        if (!InitDBClient(user.Credentials)) {
                            return new ResultInfo(Result.FailedToConnect);
                        }
                        if ((flags & ProcessFlags.ConnectS3) == 0) {
                            return process(func, funcName);
                        }
                    }
                    if ((flags & ProcessFlags.ConnectS3) != 0) {
                        if (ShowLog) {
                            Log.Write("Connect to the server...");
                        }
                        using (client = createClient(user, localStoragePath)) {
                            var res = process(func, funcName);
                            FinishAsyncWriteTasks();
                            FinishAsyncReadTasks();

                            Statistics.Instance.SendAndReset();

                            return res;
                        }
                    }

                }
                finally {
                    Cleanup();
                }
            }
            return new ResultInfo(Result.InvalidParams);
        }

        /// <summary>
        /// Needs an active client. It lists the whole project with SkipEmpty in the background, and
        /// GetList waits for it, then sums the sizes. A negative Result value counts as failure and
        /// gives 0.
        /// </summary>
        internal static long ComputeProjectSize(string bucketName, out ResultInfo result)
        {
            var flags = S3Sample.ListingObjectsFlags.SkipEmpty;
            MiscFileInfoHolder miscFiles;
            result = ListingObjectsInProject(bucketName, out miscFiles, flags, null, true);
            if (result.res < 0) {
                return 0;
            }
            long projectSize = 0;
            foreach (var fileInfo in miscFiles.GetList()) {
                projectSize += fileInfo.Value.size;
            }
            return projectSize;
        }

        /// <summary>
        /// Like Process, but first loads the project's remote header and checks access. Header and
        /// listing are fetched again only when ForceUpdateListFiles is set or the reference differs
        /// from the cached one; otherwise both are reused. Writing (openRead false) needs at least
        /// Collaborate access. With LockProject the project is locked before connecting and
        /// unlocked in finally. Early returns before the locked block call Cleanup themselves.
        /// </summary>
        internal static ResultInfo ProcessExisting(User user, BelbevikProject project, Func func, 
            ProcessFlags flags = ProcessFlags.ConnectBoth,
            bool openRead = true, ProjectReference reference = null, string funcName = null) {
            // A null event field means nothing is subscribed yet, so the handler is added only
            // once.
            if (vib.Project.ProjectClosed == null) {
                vib.Project.ProjectClosed += Project_ProjectClosed;
            }

	        if (reference == null) {
		        reference = project.GetProjectReference();
	        }
			if (string.IsNullOrEmpty(reference.BucketName)) {
                return new ResultInfo(Result.MissingParams, "missing project id");
            }
	        var res = new ResultInfo(Result.InvalidParams);
            if (S3Sample.flags != ProcessFlags.None) {
                return process(func, funcName);
            }
            S3Sample.flags = flags;
            SyncCanceled = false;

			if ((flags & ProcessFlags.ForceUpdateListFiles) != 0 || !Equals(reference, projectPersistance.projectReference)) {
                try {
                    BelbevikProject.ClearProjectInfoCache();
                    res = BelbevikProject.GetHeader(reference, out projectPersistance.remoteHeader);
                }
                catch {
                    // Resets flags before rethrowing so that the next call is not taken as a
                    // nested one.
                    S3Sample.flags = ProcessFlags.None;
                    throw;
                }
            }
            else {
                Log.Write("reusing remoteHeader :) {0}", projectPersistance.remoteHeader);
                res.res = Result.Success;
            }
            if (res.res != Result.Success) {
                Cleanup();
                return res;
            }
            if (user != null && !openRead && RemoteHeader.accessLevel < ProjectAccessLevel.Collaborate) {
                RevisionControl.ErrorMessage = "You have no rigth to commit changes";
                Cleanup();
                return new ResultInfo(Result.Canceled);
            }

            if ((flags & ProcessFlags.LockProject) != 0) {
                BelbevikProject.Lock(reference.BucketName);
            }
            if (!project.IsFolderStorage) {
                project.Title = RemoteHeader.Name;
            }
            lock (processLock) { //So two or more threads won't access the remote files at a time
                try {
                    Statistics.Instance.Start();
                    if ((flags & ProcessFlags.ConnectDB) != 0) { //DynamoDB
                        if (!InitDBClient(user.Credentials)) {
                            return new ResultInfo(Result.FailedToConnect);
                        }
                        if ((flags & ProcessFlags.ConnectS3) == 0) {
                            return process(func, funcName);
                        }
                    }
                    if (!string.IsNullOrEmpty(reference.BucketName)) {
                        // Makes the project id the key prefix for every read and write during
                        // func.
                        SetCurrentBucket(reference.BucketName);
                    }
                    Web.UpdateCloudStorageParam(ref project.Params.cloudStorage);
                    if (String.IsNullOrEmpty(project.Params.cloudStorage.localDir)) {
                        project.Params.cloudStorage.localDir = RemoteHeader.localStorage;
                    }
                    // A reference to local storage keeps its own path; otherwise the header's
                    // local storage path, empty for service projects, decides whether createClient
                    // opens a LocalClient.
                    if (reference.IsLocalStorage) {
                        project.Params.cloudStorage.localDir = reference.LocalStoragePath;
                    }
                    else {
                        reference.LocalStoragePath = RemoteHeader.localStorage;
                    }

                    if ((flags & ProcessFlags.ConnectS3) != 0) {
                        if (reference.IsLocalStorage) {
                            Log.Write("Connect to the local storage...");
                        }
                        else {
                            Log.Write("Connect to the s3 server...");
                        }
                        using (client = createClient(user, reference.LocalStoragePath)) {
                            // Uses the same condition as the header refresh, so the cached header
                            // and listing always belong to the stored reference.
                            if ((flags & ProcessFlags.ForceUpdateListFiles) != 0 || !Equals(reference, projectPersistance.projectReference)) {
                                projectPersistance.projectReference = reference;
                                MiscFileInfoHolder fII;
                                // The listing may run in the background while func starts; the
                                // first existence check waits for it.
                                res = ListingObjectsInProject(reference.BucketName, out fII, ListingObjectsFlags.SkipEmpty,
                                    bAsync: client is AmazonS3Client);
                                remotedFiles = fII;
                            }
                            else {
                                Log.Write("reusing remotedFiles :)");
                            }
                            if (res.res < 0) {
                                return res;
                            }
                            res = process(func, funcName);
                            FinishAsyncWriteTasks();
                            FinishAsyncReadTasks();

                            Statistics.Instance.SendAndReset();

                            return res;
                        }
                    }
                }
                finally {
                    try {
                        if ((flags & ProcessFlags.LockProject) != 0) {
                            BelbevikProject.Unlock(reference.BucketName);
                        }
                    } finally {
                        Cleanup();
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Forgets the cached reference, listing and header when their project closes, so the next
        /// ProcessExisting fetches them again.
        /// </summary>
        private static void Project_ProjectClosed(ProjectReference obj) {
            if (Equals(obj, projectPersistance.projectReference)) {
                projectPersistance.projectReference = null;
                remotedFiles = null;
                projectPersistance.remoteHeader = null;
            }
        }

        /// <summary>
        /// Opens a lasting client for a project and starts listing its files in the background. It
        /// refuses with InvalidParams and null while another client is active. The key prefix is
        /// not set here, so reads and writes return "missing projectName" until SetCurrentBucket is
        /// called. On a listing failure the wrapper is disposed, which runs Cleanup. Dispose the
        /// returned object to end the session.
        /// </summary>
        internal static IDisposable CreateClient(User user, BelbevikProject project, out Result res, bool finishS3TaskOnDispose = true) {
            if (client != null) {
                res = Result.InvalidParams;
                return null;
            }
            var cWrapper = new S3ClientWrapper(user, project, finishS3TaskOnDispose);
            MiscFileInfoHolder fII;
            res = ListingObjectsInProject(project.Params.bucketName, out fII, ListingObjectsFlags.SkipEmpty, bAsync: true).res;
            remotedFiles = fII;
            if (res != Result.Success) {
                cWrapper.Dispose();
                return null;
            }
            return cWrapper;
        }

        /// <summary>
        /// Only the key prefix is set.
        /// </summary>
        internal static void SetCurrentBucket(string bucketName, bool forceNoTest = false) {
            uniqProjectName = bucketName;
        }

        internal static bool IsProjectLocked { get { return (flags & ProcessFlags.LockProject) != 0; } }

        public interface IDBClient {
            //IN MAIN THREAD ONLY
            bool Init(AWSCredentials credentials);
            void Cleanup();
            IBatchPutProcess BatchPut(string domainSuffix, Action<float> progressFunc = null);
            bool GetChunksBatch(string domainSuffix, out IDictionary<ulong, string> chunksData, IEnumerator<ulong> keyList = null);
            void GetChunk<T>(string id, out T light, string domainSuffix) where T:Chunk;
        }

        public abstract class IBatchPutProcess : IDisposable {
            internal abstract void PutChunk(Chunk chunk);

            internal abstract void Put(ulong item, string value);
            public abstract void Dispose();
        }

        internal partial class LocalClient : AmazonS3Client, IAmazonS3, IDisposable, Amazon.Runtime.SharedInterfaces.ICoreAmazonS3 {
            /// <summary>
            /// Root folder, always ending with the platform separator; a key such as "p/.files/a"
            /// is a relative path below it.
            /// </summary>
            private string destDir;

            /// <summary>
            /// Serves the S3 calls this code uses from a local folder and throws
            /// NotSupportedException for all others. Backslashes in the root become the platform
            /// separator, and a trailing separator is added so that MakeRelativePath gives keys
            /// without a leading one. An empty path throws, since its last character is read.
            /// </summary>
            public LocalClient(string destDir) : base(new AnonymousAWSCredentials(), LocalClientBase.Config()) {
                this.destDir = destDir.Replace('\\', Path.DirectorySeparatorChar);
                if (this.destDir[this.destDir.Length - 1] != Path.DirectorySeparatorChar) {
                    this.destDir = this.destDir + Path.DirectorySeparatorChar;
                }
                Log.Write("Local storage path : '{0}'", this.destDir);
            }

            public void Dispose() {
                GC.SuppressFinalize(this);
            }

            ~LocalClient() {
                Dispose();
            }

            /// <summary>
            /// A file URL under the root, with no signature or expiry.
            /// </summary>
            public string GetPreSignedURL(GetPreSignedUrlRequest request) {
                string url = "file://" + Path.Combine(destDir, request.Key);
                return url;
            }

            /// <summary>
            /// Multipart calls are never reached through threadedUploadFile, which uploads to
            /// LocalClient in a single part.
            /// </summary>
            public AbortMultipartUploadResponse AbortMultipartUpload(string bucketName, string key, string uploadId) { throw new NotSupportedException(); }
            public AbortMultipartUploadResponse AbortMultipartUpload(AbortMultipartUploadRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginAbortMultipartUpload(AbortMultipartUploadRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public AbortMultipartUploadResponse EndAbortMultipartUpload(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public CompleteMultipartUploadResponse CompleteMultipartUpload(CompleteMultipartUploadRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginCompleteMultipartUpload(CompleteMultipartUploadRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public CompleteMultipartUploadResponse EndCompleteMultipartUpload(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public CopyObjectResponse CopyObject(string sourceBucket, string sourceKey, string destinationBucket, string destinationKey) { throw new NotSupportedException(); }
            public CopyObjectResponse CopyObject(string sourceBucket, string sourceKey, string sourceVersionId, string destinationBucket, string destinationKey) { throw new NotSupportedException(); }
            public CopyObjectResponse CopyObject(CopyObjectRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginCopyObject(CopyObjectRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public CopyObjectResponse EndCopyObject(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public CopyPartResponse CopyPart(string sourceBucket, string sourceKey, string destinationBucket, string destinationKey, string uploadId) { throw new NotSupportedException(); }
            public CopyPartResponse CopyPart(string sourceBucket, string sourceKey, string sourceVersionId, string destinationBucket, string destinationKey, string uploadId) { throw new NotSupportedException(); }
            public CopyPartResponse CopyPart(CopyPartRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginCopyPart(CopyPartRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public CopyPartResponse EndCopyPart(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public DeleteBucketResponse DeleteBucket(string bucketName) { throw new NotSupportedException(); }
            public DeleteBucketResponse DeleteBucket(DeleteBucketRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginDeleteBucket(DeleteBucketRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public DeleteBucketResponse EndDeleteBucket(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public DeleteBucketPolicyResponse DeleteBucketPolicy(string bucketName) { throw new NotSupportedException(); }
            public DeleteBucketPolicyResponse DeleteBucketPolicy(DeleteBucketPolicyRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginDeleteBucketPolicy(DeleteBucketPolicyRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public DeleteBucketPolicyResponse EndDeleteBucketPolicy(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public DeleteBucketReplicationResponse DeleteBucketReplication(DeleteBucketReplicationRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginDeleteBucketReplication(DeleteBucketReplicationRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public DeleteBucketReplicationResponse EndDeleteBucketReplication(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public DeleteBucketTaggingResponse DeleteBucketTagging(string bucketName) { throw new NotSupportedException(); }
            public DeleteBucketTaggingResponse DeleteBucketTagging(DeleteBucketTaggingRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginDeleteBucketTagging(DeleteBucketTaggingRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public DeleteBucketTaggingResponse EndDeleteBucketTagging(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public DeleteBucketWebsiteResponse DeleteBucketWebsite(string bucketName) { throw new NotSupportedException(); }
            public DeleteBucketWebsiteResponse DeleteBucketWebsite(DeleteBucketWebsiteRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginDeleteBucketWebsite(DeleteBucketWebsiteRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public DeleteBucketWebsiteResponse EndDeleteBucketWebsite(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public DeleteCORSConfigurationResponse DeleteCORSConfiguration(string bucketName) { throw new NotSupportedException(); }
            public DeleteCORSConfigurationResponse DeleteCORSConfiguration(DeleteCORSConfigurationRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginDeleteCORSConfiguration(DeleteCORSConfigurationRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public DeleteCORSConfigurationResponse EndDeleteCORSConfiguration(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public DeleteLifecycleConfigurationResponse DeleteLifecycleConfiguration(string bucketName) { throw new NotSupportedException(); }
            public DeleteLifecycleConfigurationResponse DeleteLifecycleConfiguration(DeleteLifecycleConfigurationRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginDeleteLifecycleConfiguration(DeleteLifecycleConfigurationRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public DeleteLifecycleConfigurationResponse EndDeleteLifecycleConfiguration(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public DeleteObjectResponse DeleteObject(string bucketName, string key) { throw new NotSupportedException(); }
            public DeleteObjectResponse DeleteObject(string bucketName, string key, string versionId) { throw new NotSupportedException(); }

            /// <summary>
            /// Removes only the data file; any metadata sidecar is left.
            /// </summary>
            public DeleteObjectResponse DeleteObject(DeleteObjectRequest request) {
                string filePath = Path.Combine(destDir, request.Key);
                File.Delete(filePath);
                return new DeleteObjectResponse();
            }

            public IAsyncResult BeginDeleteObject(DeleteObjectRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public DeleteObjectResponse EndDeleteObject(IAsyncResult asyncResult) { throw new NotSupportedException(); }

            /// <summary>
            /// Deletes each existing data file and its sidecar and reports it in DeletedObjects.
            /// Missing files are skipped. Errors are logged per key and the loop goes on.
            /// DeletedObjects stays null when nothing was deleted, which DeleteObjects above allows
            /// for.
            /// </summary>
            public DeleteObjectsResponse DeleteObjects(DeleteObjectsRequest request) {
                var response = new DeleteObjectsResponse();
                foreach (KeyVersion keyVersion in request.Objects) {
                    string filePath = Path.GetFullPath(Path.Combine(destDir, keyVersion.Key));
                    try {
                        if (File.Exists(filePath)) {
                            File.Delete(filePath);
                            if (response.DeletedObjects == null) {
                                response.DeletedObjects = new List<DeletedObject>();
                            }
                            response.DeletedObjects.Add(new DeletedObject { Key = keyVersion.Key });
                            string dir = Path.GetDirectoryName(filePath);
                            string fileName = Path.GetFileName(keyVersion.Key);
                            string metaPath = vib.Utils.ChangeExtension(Path.Combine(dir, fileName), MetadataExt);
                            if (File.Exists(metaPath)) {
                                File.Delete(metaPath);
                            }
                        }
                    }
                    catch (Exception e) {
                        Log.Write("ERROR at DeleteObjects : {0} ({1})", e.Message, filePath);
                    }
                }
                return response;
            }

            public IAsyncResult BeginDeleteObjects(DeleteObjectsRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public DeleteObjectsResponse EndDeleteObjects(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public GetACLResponse GetACL(string bucketName) { throw new NotSupportedException(); }
            public GetACLResponse GetACL(GetACLRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginGetACL(GetACLRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public GetACLResponse EndGetACL(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public GetBucketLocationResponse GetBucketLocation(string bucketName) { throw new NotSupportedException(); }
            public GetBucketLocationResponse GetBucketLocation(GetBucketLocationRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginGetBucketLocation(GetBucketLocationRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public GetBucketLocationResponse EndGetBucketLocation(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public GetBucketLoggingResponse GetBucketLogging(string bucketName) { throw new NotSupportedException(); }
            public GetBucketLoggingResponse GetBucketLogging(GetBucketLoggingRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginGetBucketLogging(GetBucketLoggingRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public GetBucketLoggingResponse EndGetBucketLogging(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public GetBucketNotificationResponse GetBucketNotification(string bucketName) { throw new NotSupportedException(); }
            public GetBucketNotificationResponse GetBucketNotification(GetBucketNotificationRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginGetBucketNotification(GetBucketNotificationRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public GetBucketNotificationResponse EndGetBucketNotification(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public GetBucketPolicyResponse GetBucketPolicy(string bucketName) { throw new NotSupportedException(); }
            public GetBucketPolicyResponse GetBucketPolicy(GetBucketPolicyRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginGetBucketPolicy(GetBucketPolicyRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public GetBucketPolicyResponse EndGetBucketPolicy(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public GetBucketReplicationResponse GetBucketReplication(GetBucketReplicationRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginGetBucketReplication(GetBucketReplicationRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public GetBucketReplicationResponse EndGetBucketReplication(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public GetBucketRequestPaymentResponse GetBucketRequestPayment(string bucketName) { throw new NotSupportedException(); }
            public GetBucketRequestPaymentResponse GetBucketRequestPayment(GetBucketRequestPaymentRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginGetBucketRequestPayment(GetBucketRequestPaymentRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public GetBucketRequestPaymentResponse EndGetBucketRequestPayment(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public GetBucketTaggingResponse GetBucketTagging(GetBucketTaggingRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginGetBucketTagging(GetBucketTaggingRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public GetBucketTaggingResponse EndGetBucketTagging(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public GetBucketVersioningResponse GetBucketVersioning(string bucketName) { throw new NotSupportedException(); }
            public GetBucketVersioningResponse GetBucketVersioning(GetBucketVersioningRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginGetBucketVersioning(GetBucketVersioningRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public GetBucketVersioningResponse EndGetBucketVersioning(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public GetBucketWebsiteResponse GetBucketWebsite(string bucketName) { throw new NotSupportedException(); }
            public GetBucketWebsiteResponse GetBucketWebsite(GetBucketWebsiteRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginGetBucketWebsite(GetBucketWebsiteRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public GetBucketWebsiteResponse EndGetBucketWebsite(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public GetCORSConfigurationResponse GetCORSConfiguration(string bucketName) { throw new NotSupportedException(); }
            public GetCORSConfigurationResponse GetCORSConfiguration(GetCORSConfigurationRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginGetCORSConfiguration(GetCORSConfigurationRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public GetCORSConfigurationResponse EndGetCORSConfiguration(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public GetLifecycleConfigurationResponse GetLifecycleConfiguration(string bucketName) { throw new NotSupportedException(); }
            public GetLifecycleConfigurationResponse GetLifecycleConfiguration(GetLifecycleConfigurationRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginGetLifecycleConfiguration(GetLifecycleConfigurationRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public GetLifecycleConfigurationResponse EndGetLifecycleConfiguration(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public GetObjectResponse GetObject(string bucketName, string key) { throw new NotSupportedException(); }
            public GetObjectResponse GetObject(string bucketName, string key, string versionId) { throw new NotSupportedException(); }

            /// <summary>
            /// Opens the file, which throws when it is missing, and copies sidecar entries into the
            /// response headers. ContentLength is the file size, and the key is rebuilt as the
            /// file's path relative to the root.
            /// </summary>
            public GetObjectResponse GetObject(GetObjectRequest request) {
                var response = new GetObjectResponse();
                NameValueCollection metadata;
                System.IO.FileInfo fi;
                response.ResponseStream = ReadLocalObject(destDir, request.Key, out metadata, out fi);
                if (metadata != null) {
                    foreach (string key in metadata.AllKeys) {
                        response.Headers[key] = metadata[key];
                    }
                }
                response.ContentLength = fi.Length;
                response.Key = GetKey(fi);
                return response;
            }

            public IAsyncResult BeginGetObject(GetObjectRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public GetObjectResponse EndGetObject(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public GetObjectMetadataResponse GetObjectMetadata(string bucketName, string key) { throw new NotSupportedException(); }
            public GetObjectMetadataResponse GetObjectMetadata(string bucketName, string key, string versionId) { throw new NotSupportedException(); }

            /// <summary>
            /// Reads the sidecar, if any, into the headers; reading Length throws
            /// FileNotFoundException when the data file is missing.
            /// </summary>
            public GetObjectMetadataResponse GetObjectMetadata(GetObjectMetadataRequest request) {
                var response = new GetObjectMetadataResponse();
                string filePath = Path.Combine(destDir, request.Key);
                var fi = new System.IO.FileInfo(filePath);
                string dir = Path.GetDirectoryName(filePath);
                string fileName = Path.GetFileName(request.Key);
                string metaPath = vib.Utils.ChangeExtension(Path.Combine(dir, fileName), MetadataExt);
                NameValueCollection metadata;
                TryReadMetadata(metaPath, out metadata);
                if (metadata != null) {
                    foreach (string key in metadata.AllKeys) {
                        response.Headers[key] = metadata[key];
                    }
                }
                response.ContentLength = fi.Length;
                return response;
            }

            public IAsyncResult BeginGetObjectMetadata(GetObjectMetadataRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public GetObjectMetadataResponse EndGetObjectMetadata(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public GetObjectTorrentResponse GetObjectTorrent(string bucketName, string key) { throw new NotSupportedException(); }
            public GetObjectTorrentResponse GetObjectTorrent(GetObjectTorrentRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginGetObjectTorrent(GetObjectTorrentRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public GetObjectTorrentResponse EndGetObjectTorrent(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public InitiateMultipartUploadResponse InitiateMultipartUpload(string bucketName, string key) { throw new NotSupportedException(); }
            public InitiateMultipartUploadResponse InitiateMultipartUpload(InitiateMultipartUploadRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginInitiateMultipartUpload(InitiateMultipartUploadRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public InitiateMultipartUploadResponse EndInitiateMultipartUpload(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public ListBucketsResponse ListBuckets() { throw new NotSupportedException(); }
            public ListBucketsResponse ListBuckets(ListBucketsRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginListBuckets(ListBucketsRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public ListBucketsResponse EndListBuckets(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public ListMultipartUploadsResponse ListMultipartUploads(string bucketName) { throw new NotSupportedException(); }
            public ListMultipartUploadsResponse ListMultipartUploads(string bucketName, string prefix) { throw new NotSupportedException(); }
            public ListMultipartUploadsResponse ListMultipartUploads(ListMultipartUploadsRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginListMultipartUploads(ListMultipartUploadsRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public ListMultipartUploadsResponse EndListMultipartUploads(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public ListObjectsResponse ListObjects(string bucketName) { throw new NotSupportedException(); }
            public ListObjectsResponse ListObjects(string bucketName, string prefix) { throw new NotSupportedException(); }

            /// <summary>
            /// Runs the async pair on the spot, so the result is always one untruncated page.
            /// </summary>
            public ListObjectsResponse ListObjects(ListObjectsRequest request) {
                var asyncResult = BeginListObjects(request, null, null);
                return EndListObjects(asyncResult);
            }

            /// <summary>
            /// Lists every file below the prefix folder, recursively, through an async delegate
            /// call, e.g. prefix "abc/" searches root + "abc/".
            /// </summary>
            public IAsyncResult BeginListObjects(ListObjectsRequest request, AsyncCallback callback, object state) {
                string path = Path.Combine(destDir, request.Prefix);
                GetFilesDelegate getFiles = Directory.GetFiles;
                return getFiles.BeginInvoke(path, "*", SearchOption.AllDirectories, callback, state);
            }

            /// <summary>
            /// Relative path with '/' separators, the same form as service keys.
            /// </summary>
            private string GetKey(System.IO.FileInfo fi) {
                string key = vib.Utils.MakeRelativePath(destDir, fi.FullName);
                key = key.Replace('\\', '/');
                return key;
            }

            /// <summary>
            /// Gets the delegate back from the remoting AsyncResult to collect the file array. It
            /// builds S3Object entries in parallel, adding them under a lock on the response, so
            /// their order is not kept. Sidecar files are left out. Any error, such as a missing
            /// project folder, is logged and gives an empty listing, so a new local project lists
            /// as empty.
            /// </summary>
            public ListObjectsResponse EndListObjects(IAsyncResult asyncResult) {
                var result = (System.Runtime.Remoting.Messaging.AsyncResult)asyncResult;
                var getFiles = (GetFilesDelegate)result.AsyncDelegate;
                using (new vib.Utils.LogStopwatch("EndListObjects")) {
                    try {
                        string[] files = getFiles.EndInvoke(asyncResult);
                        var lst = new ListObjectsResponse();
                        lst.S3Objects.Capacity = files.Length;
                        var fileList = new List<string>(files);
                        vib.Utils.Parallel.ForEach(fileList, file => {
                            var fi = new System.IO.FileInfo(file);
                            if (string.Equals(fi.Extension, MetadataExt, StringComparison.OrdinalIgnoreCase)) {
                                return;
                            }
                            string key = GetKey(fi);
                            var s3Object = new S3Object { Key = key, Size = fi.Length };
                            s3Object.LastModified = fi.LastWriteTimeUtc;
                            lock (lst) {
                                lst.S3Objects.Add(s3Object);
                            }
                        }, 50);
                        return lst;
                    }
                    catch (IOException e) {
                        Log.Write("ERROR at EndListObjects : {0}", e.Message);
                        return new ListObjectsResponse();
                    }
                    catch (Exception e) {
                        Log.Write("ERROR at EndListObjects : {0}", e.Message);
                        return new ListObjectsResponse();
                    }
                }
            }

            public ListPartsResponse ListParts(string bucketName, string key, string uploadId) { throw new NotSupportedException(); }
            public ListPartsResponse ListParts(ListPartsRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginListParts(ListPartsRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public ListPartsResponse EndListParts(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public ListVersionsResponse ListVersions(string bucketName) { throw new NotSupportedException(); }
            public ListVersionsResponse ListVersions(string bucketName, string prefix) { throw new NotSupportedException(); }
            public ListVersionsResponse ListVersions(ListVersionsRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginListVersions(ListVersionsRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public ListVersionsResponse EndListVersions(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public PutACLResponse PutACL(PutACLRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginPutACL(PutACLRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public PutACLResponse EndPutACL(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public PutBucketResponse PutBucket(string bucketName) { throw new NotSupportedException(); }
            public PutBucketResponse PutBucket(PutBucketRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginPutBucket(PutBucketRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public PutBucketResponse EndPutBucket(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public PutBucketLoggingResponse PutBucketLogging(PutBucketLoggingRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginPutBucketLogging(PutBucketLoggingRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public PutBucketLoggingResponse EndPutBucketLogging(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public PutBucketNotificationResponse PutBucketNotification(PutBucketNotificationRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginPutBucketNotification(PutBucketNotificationRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public PutBucketNotificationResponse EndPutBucketNotification(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public PutBucketPolicyResponse PutBucketPolicy(string bucketName, string policy) { throw new NotSupportedException(); }
            public PutBucketPolicyResponse PutBucketPolicy(string bucketName, string policy, string contentMD5) { throw new NotSupportedException(); }
            public PutBucketPolicyResponse PutBucketPolicy(PutBucketPolicyRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginPutBucketPolicy(PutBucketPolicyRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public PutBucketPolicyResponse EndPutBucketPolicy(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public PutBucketReplicationResponse PutBucketReplication(PutBucketReplicationRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginPutBucketReplication(PutBucketReplicationRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public PutBucketReplicationResponse EndPutBucketReplication(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public PutBucketRequestPaymentResponse PutBucketRequestPayment(string bucketName, RequestPaymentConfiguration requestPaymentConfiguration) { throw new NotSupportedException(); }
            public PutBucketRequestPaymentResponse PutBucketRequestPayment(PutBucketRequestPaymentRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginPutBucketRequestPayment(PutBucketRequestPaymentRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public PutBucketRequestPaymentResponse EndPutBucketRequestPayment(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public PutBucketTaggingResponse PutBucketTagging(string bucketName, List<Amazon.S3.Model.Tag> tagSet) { throw new NotSupportedException(); }
            public PutBucketTaggingResponse PutBucketTagging(PutBucketTaggingRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginPutBucketTagging(PutBucketTaggingRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public PutBucketTaggingResponse EndPutBucketTagging(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public PutBucketVersioningResponse PutBucketVersioning(PutBucketVersioningRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginPutBucketVersioning(PutBucketVersioningRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public PutBucketVersioningResponse EndPutBucketVersioning(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public PutBucketWebsiteResponse PutBucketWebsite(string bucketName, WebsiteConfiguration websiteConfiguration) { throw new NotSupportedException(); }
            public PutBucketWebsiteResponse PutBucketWebsite(PutBucketWebsiteRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginPutBucketWebsite(PutBucketWebsiteRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public PutBucketWebsiteResponse EndPutBucketWebsite(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public PutCORSConfigurationResponse PutCORSConfiguration(string bucketName, CORSConfiguration configuration) { throw new NotSupportedException(); }
            public PutCORSConfigurationResponse PutCORSConfiguration(PutCORSConfigurationRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginPutCORSConfiguration(PutCORSConfigurationRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public PutCORSConfigurationResponse EndPutCORSConfiguration(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public PutLifecycleConfigurationResponse PutLifecycleConfiguration(string bucketName, LifecycleConfiguration configuration) { throw new NotSupportedException(); }
            public PutLifecycleConfigurationResponse PutLifecycleConfiguration(PutLifecycleConfigurationRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginPutLifecycleConfiguration(PutLifecycleConfigurationRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public PutLifecycleConfigurationResponse EndPutLifecycleConfiguration(IAsyncResult asyncResult) { throw new NotSupportedException(); }

            /// <summary>
            /// Rewinds the input to 0, so it must be able to seek, and copies it in 8 KiB chunks.
            /// After each chunk the request's progress callback receives that chunk's size, the
            /// running total and reqDataLen.
            /// </summary>
            private void writeStreamToService(PutObjectRequest request, long reqDataLen, Stream inputStream, Stream requestStream) {
                if (inputStream != null) {
                    long totalWritten = 0;
                    inputStream.Position = 0;
                    byte[] buffer = new byte[8192];
                    int bytesRead = 0;
                    while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0) {
                        totalWritten += bytesRead;
                        requestStream.Write(buffer, 0, bytesRead);
                        if (request != null) {
                            var progressCallback = ((Amazon.Runtime.Internal.IAmazonWebServiceRequest)request).StreamUploadProgressCallback;
                            if (progressCallback != null) {
                                progressCallback(this, new StreamTransferProgressArgs(bytesRead, totalWritten, reqDataLen));
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Creates missing folders. The sidecar is replaced only when the request has metadata,
            /// so a put without metadata leaves any earlier sidecar in place. FilePath wins over
            /// InputStream and that file is closed afterwards, while a caller's stream stays open.
            /// The old data file is deleted and written again from start to end.
            /// </summary>
            public PutObjectResponse PutObject(PutObjectRequest request) {
                string fileName = Path.GetFileName(request.Key);
                string filePath = Path.Combine(destDir, request.Key);
                string dir = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(dir)) {
                    Directory.CreateDirectory(dir);
                }
                if (request.Metadata.Count > 0) {
                    string metaPath = vib.Utils.ChangeExtension(Path.Combine(dir, fileName), MetadataExt);
                    if (File.Exists(metaPath)) {
                        File.Delete(metaPath);
                    }
                    using (var fs = File.Create(metaPath)) {
                        var data = new ObjectDescripData();
                        data.descriptions = new List<EntryStringString>();
                        var requestMetadata = request.Metadata;
                        foreach (string key in requestMetadata.Keys) {
                            data.descriptions.Add(new EntryStringString { key = key, value = requestMetadata[key] });
                        }
                        ObjectDescripData.Serialize(fs, data);
                    }
                }

                bool closeInputStream = false;
                if (!string.IsNullOrEmpty(request.FilePath)) {
                    request.InputStream = new FileStream(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    closeInputStream = true;
                }
                try {
                    long dataLength = request.InputStream.CanSeek ? request.InputStream.Length : 0;
                    if (File.Exists(filePath)) {
                        File.Delete(filePath);
                    }
                    using (var fs = File.Create(filePath)) {
                        writeStreamToService(request, dataLength, request.InputStream, fs);
                    }
                }
                finally {
                    if (closeInputStream) {
                        request.InputStream.Close();
                    }
                }
                return new PutObjectResponse();
            }

            public IAsyncResult BeginPutObject(PutObjectRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public PutObjectResponse EndPutObject(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public RestoreObjectResponse RestoreObject(string bucketName, string key) { throw new NotSupportedException(); }
            public RestoreObjectResponse RestoreObject(string bucketName, string key, int days) { throw new NotSupportedException(); }
            public RestoreObjectResponse RestoreObject(string bucketName, string key, string versionId) { throw new NotSupportedException(); }
            public RestoreObjectResponse RestoreObject(string bucketName, string key, string versionId, int days) { throw new NotSupportedException(); }
            public RestoreObjectResponse RestoreObject(RestoreObjectRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginRestoreObject(RestoreObjectRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public RestoreObjectResponse EndRestoreObject(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public UploadPartResponse UploadPart(UploadPartRequest request) { throw new NotSupportedException(); }
            public IAsyncResult BeginUploadPart(UploadPartRequest request, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public UploadPartResponse EndUploadPart(IAsyncResult asyncResult) { throw new NotSupportedException(); }
            public string GeneratePreSignedURL(string bucketName, string objectKey, DateTime expiration, IDictionary<string, object> additionalProperties) { throw new NotSupportedException(); }
            public IList<string> GetAllObjectKeys(string bucketName, string prefix, IDictionary<string, object> additionalProperties) { throw new NotSupportedException(); }
            public void Delete(string bucketName, string objectKey, IDictionary<string, object> additionalProperties) { throw new NotSupportedException(); }
            public void Deletes(string bucketName, IEnumerable<string> objectKeys, IDictionary<string, object> additionalProperties) { throw new NotSupportedException(); }
            public void UploadObjectFromStream(string bucketName, string objectKey, Stream stream, IDictionary<string, object> additionalProperties) { throw new NotSupportedException(); }
            public void UploadObjectFromFilePath(string bucketName, string objectKey, string filepath, IDictionary<string, object> additionalProperties) { throw new NotSupportedException(); }
            public void DownloadToFilePath(string bucketName, string objectKey, string filepath, IDictionary<string, object> additionalProperties) { throw new NotSupportedException(); }
            public Stream GetObjectStream(string bucketName, string objectKey, IDictionary<string, object> additionalProperties) { throw new NotSupportedException(); }
            public void MakeObjectPublic(string bucketName, string objectKey, bool enable) { throw new NotSupportedException(); }
            public void EnsureBucketExists(string bucketName) { throw new NotSupportedException(); }
            public bool DoesS3BucketExist(string bucketName) { throw new NotSupportedException(); }
            public IAsyncResult BeginDelete(string bucketName, string objectKey, IDictionary<string, object> additionalProperties, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public void EndDelete(IAsyncResult result) { throw new NotSupportedException(); }
            public IAsyncResult BeginUploadObjectFromStream(string bucketName, string objectKey, Stream stream, IDictionary<string, object> additionalProperties, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public void EndUploadObjectFromStream(IAsyncResult result) { throw new NotSupportedException(); }
            public IAsyncResult BeginUploadObjectFromFilePath(string bucketName, string objectKey, string filepath, IDictionary<string, object> additionalProperties, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public void EndUploadObjectFromFilePath(IAsyncResult result) { throw new NotSupportedException(); }
            public IAsyncResult BeginDownloadToFilePath(string bucketName, string objectKey, string filepath, IDictionary<string, object> additionalProperties, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public void EndDownloadToFilePath(IAsyncResult result) { throw new NotSupportedException(); }
            public IAsyncResult BeginGetObjectStream(string bucketName, string objectKey, IDictionary<string, object> additionalProperties, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public Stream EndGetObjectStream(IAsyncResult result) { throw new NotSupportedException(); }

            /// <summary>
            /// Same signature as Directory.GetFiles(path, pattern, option), so that method can be
            /// called asynchronously.
            /// </summary>
            private delegate string[] GetFilesDelegate(string path, string searchPattern, SearchOption searchOption);
        }

        /// <summary>
        /// Chunk store that keeps each category's chunk list as JSON strings in the project,
        /// through BelbevikProject.readString and writeString. BatchPut and GetChunk are not
        /// supported. Init always succeeds.
        /// </summary>
        internal class S3_DB : IDBClient {
            bool IDBClient.Init(AWSCredentials credentials) {
                return true;
            }

            void IDBClient.Cleanup() {
                if (ddbClient != null) {
                    ddbClient.Cleanup();
                }
            }

            IBatchPutProcess IDBClient.BatchPut(string domainSuffix, Action<float> progressFunc) {
                throw new InvalidOperationException();
            }

            /// <summary>
            /// Reads the chunk JSON array for the current scene revision and pairs each key from
            /// keyList with the array entry at the same position, stored again as a JSON string.
            /// Projects below version "v2.01" are converted first when the data is missing, or when
            /// the revision is above 0 and has no hashes. If that conversion reports less than
            /// Success, the answer comes from ddbClient instead. It needs getProjectFunc and a
            /// non-null keyList. The return value false marks this batch as the last one.
            /// </summary>
            bool IDBClient.GetChunksBatch(string domainSuffix, out IDictionary<ulong, string> chunksData, IEnumerator<ulong> keyList) {
                var revision = Scene2.currentRevision;
                chunksData = null;

                var chunksJsonData = BelbevikProject.readString(revision, domainSuffix);
                var project = getProjectFunc();
                if (project.Params.version.CompareTo("v2.01") < 0) {
                    var hashesData = BelbevikProject.readString(revision, domainSuffix, hashesSuffix);
                    bool bHashMissing = hashesData == null && revision > 0;
                    if (chunksJsonData == null ||
                        bHashMissing && !isListEqual(hashesData, keyList)) {
                        if (ddbClient != null) {
                            if (ConvertDynamoDBToS3DB_2(Scene2.currentVimTable, null, revision,
                                    new BelbevikProgressArgs("GetChunksBatch", null, 0f, 1f, 1f)) < Result.Success) {
                                return ddbClient.GetChunksBatch(domainSuffix, out chunksData, keyList);
                            }
                        }
                        else {
                            throw new ApplicationException("Can't convert ddb project (ddbClient = null)");
                        }
                        chunksJsonData = BelbevikProject.readString(revision, domainSuffix);
                    }
                }


                var jsonData = JsonMapper.ToObject(chunksJsonData);
                chunksData = new Dictionary<ulong, string>(jsonData.Count);
                int i = 0;
                while (keyList.MoveNext()) {
                    var data = jsonData[i++];
                    chunksData.Add(keyList.Current, JsonMapper.ToJson(data));
                }
		        // An array longer than the key list is only logged; its extra entries are ignored.
		        if (i < jsonData.Count) {
			        Log.Write("keyList.Count != objData.Count");
		        }

                return false;
            }

            void IDBClient.GetChunk<T>(string id, out T light, string domainSuffix) {
                throw new NotSupportedException();
            }

			/// <summary>
			/// Looks for an object named by the revision number in the category, stepping down to
			/// 0, e.g. revision 3 tries "3", "2", "1" and "0"; true when any of them is in the
			/// cached listing.
			/// </summary>
			private static bool CheckReadObject(int revision, string category) {
				while(revision >= 0) {
					var key = revision.ToString(CultureInfo.InvariantCulture);
					if (S3Sample.CheckReadObject(key, bSilent: true, bFullKey: false, category: category)) {
						return true;
					}
					--revision;
				}
				return false;
			}

            /// <summary>
            /// Skips the category, returning null, when the stored hashes equal chunksHashes and an
            /// object exists for this revision or an earlier one. Otherwise it parses each hash to
            /// ulong and collects all chunk JSON from ddbClient's batches, keeping the first value
            /// for a repeated hash. It deserialises each chunk into T in hash order. It then writes
            /// the hash list as "&lt;revision&gt;.hashes" and the chunk list as "&lt;revision&gt;"
            /// in the category, and returns the async result of the chunk write.
            /// </summary>
            private IAsyncResult convertCategory<T>(string cat, int currentRevision, string[] chunksHashes, BelbevikProgressArgs progress) where T:Chunk {
                var keys = chunksHashes.ToArray();
                var hashesData = BelbevikProject.readString(currentRevision, cat, hashesSuffix);
				if (isListEqual(hashesData, keys) && CheckReadObject(currentRevision, cat)) {
                    return null;
                }
                List<T> lights = new List<T>();

                if (keys.Length > 0) {
                    var objHashes = new List<ulong>();
                    foreach (var s in keys) {
                        ulong hash;
                        Extensions.tryParse(s, out hash);
                        objHashes.Add(hash);
                    }

                    var allChunksData = new Dictionary<ulong, string>();

                    using (var objectEnumerator = objHashes.GetEnumerator()) {
                        IDictionary<ulong, string> objData;

                        while (ddbClient.GetChunksBatch(cat, out objData, objectEnumerator)) {
                            foreach (var kvp in objData) {
                                if (!allChunksData.ContainsKey(kvp.Key)) {
                                    allChunksData.Add(kvp.Key, kvp.Value);
                                }
                            }
                        }
                        // When GetChunksBatch returns false its output is the final batch, so that
                        // batch is merged after the loop too.
                        foreach (var kvp in objData) {
                            if (!allChunksData.ContainsKey(kvp.Key)) {
                                allChunksData.Add(kvp.Key, kvp.Value);
                            }
                        }

                        lights.Capacity = objHashes.Count;

                        string json;
                        foreach (var hash in objHashes) {
                            allChunksData.TryGetValue(hash, out json);
                            var l = JsonMapper.ToObject<T>(json);
                            lights.Add(l);
                        }

                    }
                }
                {
                    var dataKey = JsonMapper.ToJson(keys);
                    BelbevikProject.writeString(dataKey, currentRevision.ToString(CultureInfo.InvariantCulture) + hashesSuffix, cat);

                    var data = JsonMapper.ToJson(lights);
                    return BelbevikProject.writeString(data, currentRevision.ToString(CultureInfo.InvariantCulture), cat);
                }
            }

            /// <summary>
            /// Returns the current project; ConvertDynamoDBToS3DB_2 uses it when no project is
            /// passed, and GetChunksBatch always uses it.
            /// </summary>
            internal static System.Func<BelbevikProject> getProjectFunc;
            /// <summary>
            /// One conversion runs at a time, under the static convertLock. A failure stored in
            /// convertingStatus, such as AccessDenied, makes later calls on the same instance
            /// return it at once. ManageUsers access is needed. The project is locked around the
            /// work only when no LockProject call is already in progress. 80% of the progress is
            /// shared by chunk counts, e.g. 10 materials, 30 lights and 60 objects get 0.08, 0.24
            /// and 0.48. The result is Canceled when every category was already up to date, and
            /// Success after waiting on every write.
            /// </summary>
            internal Result ConvertDynamoDBToS3DB_2(VimTable sc2, BelbevikProject project, int currentSceneRevision, BelbevikProgressArgs progress) {
                var bLocked = !IsProjectLocked;
                if (project == null) {
                    project = getProjectFunc();
                }
                Result res = Result.Success;

                lock (convertLock) {
                    if (convertingStatus != Result.Success) {
                        return convertingStatus;
                    }
                    BelbevikProjectInfo info;
                    res = BelbevikProject.GetHeader(project.GetProjectReference(), out info).res;
                    if (res != Result.Success) {
                        return res;
                    }
                    if (info.accessLevel < ProjectAccessLevel.ManageUsers) {
                        convertingStatus = Result.AccessDenied;
                        res = convertingStatus;
                        RevisionControl.ReportConvertFailed(res, project.Params.bucketName);
                        return res;
                    }

                    var sw = Stopwatch.StartNew();
                    try {
                        Log.Write("Start converting DDB->S3DB...");
                        if (bLocked) {
                            BelbevikProject.Lock(project.Params.bucketName);
                        }

                        Belbevik.SetWriteChunksAsId(false);
                        int totalChunks = sc2.Materials.Length + sc2.Lights.Length + sc2.Objects.Length;
                        var targetWork = 0.8f;
                        var materialsWork = targetWork * sc2.Materials.Length / totalChunks;
                        var lightsWork = targetWork * sc2.Lights.Length / totalChunks;
                        var objectsWork = targetWork * sc2.Objects.Length / totalChunks;
                        var tasks = new IAsyncResult[3];
                        tasks[0] = convertCategory<Material>("Materials", currentSceneRevision, sc2.Materials, progress.Child(materialsWork, "Materials"));
                        tasks[1] = convertCategory<Light>("Lights", currentSceneRevision, sc2.Lights, progress.Child(lightsWork, "Lights"));
                        tasks[2] = convertCategory<Object>("Objects", currentSceneRevision, sc2.Objects, progress.Child(objectsWork, "Objects"));

                        res = Result.Canceled;
                        foreach (var task in tasks) {
                            if (task != null) {
                                res = Result.Success;
                                task.AsyncWaitHandle.WaitOne();
                            }
                        }
                        progress.SetValue(1f);
                    }
                    catch {
                        throw;
                    }
                    finally {
                        if (bLocked) {
                            BelbevikProject.Unlock(project.Params.bucketName);
                        }
                        Log.Write("Converting DDB->S3DB done at {0} sec. res = {1}", (0.001f * sw.ElapsedMilliseconds).ToString("f1"), res);
                    }
                }
                return res;
            }

            private static object convertLock = new object();

            /// <summary>
            /// Compares the stored hashes with the keys, in order, parsing each stored value to
            /// ulong. Every key must match the entry at the same position; stored entries after the
            /// last key are not checked. The enumerator is reset on every path so the caller can
            /// walk it again.
            /// </summary>
            private bool isListEqual(string hashesData, IEnumerator<ulong> keyList) {
                if (hashesData == null) {
                    return false;
                }

                var jsonData = JsonMapper.ToObject(hashesData);
                int i = 0;
                while (keyList.MoveNext()) {
                    if (i >= jsonData.Count) {
                        keyList.Reset();
                        return false;
                    }

                    var data = jsonData[i++];
                    ulong hash;
                    var str = ((object)data).ToString();
				    Extensions.tryParse(str, out hash);
                    if (keyList.Current != hash) {
                        keyList.Reset();
                        return false;
                    }
                }
                keyList.Reset();
                return true;
            }

            /// <summary>
            /// Needs the same count and equal text at each position, so "12" and "012" differ; the
            /// parsed hash is not used in the comparison.
            /// </summary>
            private bool isListEqual(string hashesData, string[] keyList) {
                if (hashesData == null) {
                    return false;
                }

                var jsonData = JsonMapper.ToObject(hashesData);
                if (jsonData.Count != keyList.Length) {
                    return false;
                }
                for (int i = 0; i < jsonData.Count; ++i) {
                    {
                        var data = jsonData[i];
                        ulong hash;
                        var str = ((object)data).ToString();
				        Extensions.tryParse(str, out hash);
                        if (keyList[i] != ((object)data).ToString()) {
                            return false;
                        }
                    }
                }
                return true;
            }

			private const string hashesSuffix = ".hashes";
            private IDBClient ddbClient;

            private Result convertingStatus = Result.Success;
        }

	    /// <summary>
	    /// User ticket and log journal helpers; a ticket value is
	    /// "userName&amp;token&amp;avatar&amp;userId", with fields split on '&amp;'.
	    /// </summary>
	    internal static class AccountDB {
			private static byte[] GenerateRandom(int size) {
				byte[] ret = new byte[size];
				RandomNumberGenerator.Create().GetBytes(ret);
				return ret;
			}

			/// <summary>
			/// Returns no user info: null name, null email and no password.
			/// </summary>
			internal static string GetUserInfo(string userName, out string email, out bool userHasPassword) {
				userHasPassword = false;
				email = null;
				return null;
			}

            private static byte[] TicketVer = 
                        { 0,1,0,1 };
            private class Ticket : ITicket {
                public Ticket(string value, System.Net.CookieCollection cooks = null) {
                    this.value = value;
                    this.cooks = cooks;
                }
                public bool SlidingExpiration {
                    get;
                    set;
                }

                public string Secret {
                    get;
                    set;
                }
                string ITicket.Value {
                    get { return value; }
                }
                private string value;
                private System.Net.CookieCollection cooks;

                /// <summary>
                /// Rebuilds the value with the new avatar and the same user name, hash and id; the
                /// value is unchanged when UserInfo cannot parse it.
                /// </summary>
                public void UpdateAvatar(string avatarUrl) {
                    string userName, hash, avatar, userId, errMsg;
                    if (UserInfo.ExtractUserNameAndToken(value, out userName, out hash, out avatar, out userId, out errMsg)) {
                        value = userName + '&' + hash + '&' + avatarUrl + '&' + userId;
                    }
                }
            }

            internal static ITicket CreateTicket(string value) {
                var ticket = new Ticket(value);
                return ticket;
            }

            internal static ITicket CreateTicketAndCurrentUser(string email, string uncoded, string token, string avatar, string userId, ServerNode region) {
                // Any '&' in the user name becomes '_', so splitting on '&' still finds the token
                // in the second field, e.g. "a&b" is stored as "a_b".
                uncoded = uncoded.Replace('&', '_'); //userName is encoded in js
                var ticket = new Ticket(uncoded + '&' + token + '&' + avatar + '&' + userId);
                UserInfo.CurrentUser = new UserInfo(ticket, email, region);
                return ticket;
            }

			internal static List<LogJournalEntry> logJournal = new List<LogJournalEntry>();
			internal static object logJournalLock = new object();

	        /// <summary>
	        /// Records the nickname, the operation and the OS user name, or "Unknown" when that
	        /// cannot be read; the list is locked because entries may come from several threads.
	        /// </summary>
	        internal static void AddLogEntry(string userName, string operation) {
				string userUser = String.Empty;
	        	try {
			        userUser = System.Environment.UserName;
		        }
		        catch {
			        userUser = "Unknown";
		        }
				var logEntry = new LogJournalEntry() {
					nick = userName,
					action = operation,
					user = userUser,
				};
				lock (logJournalLock) {
					logJournal.Add(logEntry);
				}
			}

			/// <summary>
			/// Returns at once when the journal is empty; otherwise it waits 2 ms and empties the
			/// journal under the lock.
			/// </summary>
			internal static void WriteLog() {
                if (logJournal.Count == 0){
					return;
				}
				Thread.Sleep(2);
				lock (logJournalLock) {
					logJournal.Clear();
	        	}
			}
            
            /// <summary>
            /// Needs at least two '&amp;'-separated fields; otherwise it returns false with
            /// "invalid ticket format" and null outputs.
            /// </summary>
            internal static bool ExtractUserNameAndToken(string ticketString, out string userName, out string token, out string errMsg) {
                string[] values = ticketString.Split(new char[] { '&' });
                userName = token = null;
                errMsg = "";
                if (values.Length < 2) {
                    errMsg = "invalid ticket format";
                    return false;
                }
                userName = values[0];
                token = values[1];
                return true;
            }

            /// <summary>
            /// Works only for tickets made by this class; returns the first field, or null when the
            /// value has fewer than two fields.
            /// </summary>
            internal static string GetUserName(ITicket ticket) {
                if (!(ticket is Ticket)) {
                    return null;
                }
                string[] items = ticket.Value.Split(new char[] { '&' });
                if (items.Length < 2) {
                    return null;
                }
                return items[0];
            }
        }

        /// <summary>
        /// Raised for objects that are missing or unreadable; the message is the full key, and any
        /// service or network error is kept as the inner exception.
        /// </summary>
        internal class GetObjectException : Exception {
            internal GetObjectException(string msg) 
                : base(msg)
            {
            }

            internal GetObjectException(string msg, Exception innerException)
                : base(msg, innerException) {
            }
        }

        /// <summary>
        /// Signature of ReadingAnObject, so the read can run through the delegate's BeginInvoke.
        /// </summary>
        internal delegate bool ReadingAnObjectFunc (string keyName, Stream stream, string category, NameValueCollection metadata = null, bool bSilent = false);
        /// <summary>
        /// Runs ReadingAnObject asynchronously and registers itself in listReadTasks once started.
        /// EndInvoke unregisters it, then blocks for the result and rethrows the read's exception.
        /// The IAsyncResult members forward to the delegate's result.
        /// </summary>
        private class BeginReadingAnObjectFunc : IAsyncResult {
            private ReadingAnObjectFunc func;
            private IAsyncResult asyncResult;
            public BeginReadingAnObjectFunc(string keyName, Stream stream, string category, NameValueCollection metadata = null, bool bSilent = false,
                                              AsyncCallback callback = null, object state = null) {
                func = ReadingAnObject;
                this.asyncResult = func.BeginInvoke(keyName, stream, category, metadata, bSilent, callback, state);
                
                lock(listReadTasksLockObj) {
                    listReadTasks.Add(this);
                }
            }
            
            public bool EndInvoke() {
                lock(listReadTasksLockObj) {
                    listReadTasks.Remove(this);
                }
                return func.EndInvoke(asyncResult);
            }
            public object AsyncState { get { return asyncResult.AsyncState; }}
		    public WaitHandle AsyncWaitHandle { get { return asyncResult.AsyncWaitHandle; }}
		    public bool CompletedSynchronously { get { return asyncResult.CompletedSynchronously; }}
		    public bool IsCompleted { get { return asyncResult.IsCompleted; }}
        }

        internal delegate void WritingAnObjectDelegate(string keyName, Stream stream, string category, string[] metadata = null);
        /// <summary>
        /// Runs WritingAnObject asynchronously and registers itself in listWriteTasks. With
        /// bCopyStream it writes a private copy taken from the caller's current position through a
        /// 16 KiB buffer. EndInvoke unregisters it, waits and rethrows any failure, then rewinds
        /// whichever stream was written.
        /// </summary>
        private class BeginWritingAnObjectFunc : IAsyncResult {
            private WritingAnObjectDelegate func;
            private IAsyncResult asyncResult;
            private Stream stream;
            public IAsyncResult InnerAsyncResult { get { return asyncResult; } }
            public BeginWritingAnObjectFunc(string keyName, Stream stream, string category, string[] metadata = null, 
                                              AsyncCallback callback = null, object state = null, bool bCopyStream = false) {
                func = WritingAnObject;
                if (bCopyStream) {
                    this.stream = new MemoryStream();
                    StreamUtils.Copy(stream, this.stream, new byte[16*1024]);
                    this.stream.Position = 0;
                } else {
                    this.stream = stream; 
                }
                this.asyncResult = func.BeginInvoke(keyName, this.stream, category, metadata, callback, state);
                
                lock(listWriteTasksLockObj) {
                    listWriteTasks.Add(this);
                }
            }
            
            public void EndInvoke() {
                lock(listWriteTasksLockObj) {
                    listWriteTasks.Remove(this);
                }
                func.EndInvoke(asyncResult);
                if (stream != null && stream.CanSeek) {
                    stream.Position = 0;
                }
            }
            public object AsyncState { get { return asyncResult.AsyncState; }}
		    public WaitHandle AsyncWaitHandle { get { return asyncResult.AsyncWaitHandle; }}
		    public bool CompletedSynchronously { get { return asyncResult.CompletedSynchronously; }}
		    public bool IsCompleted { get { return asyncResult.IsCompleted; }}
        }

        public delegate void InvokeDelegate();
        /// <summary>
        /// Runs threadedUploadFile asynchronously and is tracked with the writes, so
        /// FinishAsyncWriteTasks also waits for uploads; EndInvoke returns the upload's Result.
        /// </summary>
        internal class BeginUploadFileFunc : IAsyncResult {
            private threadedUploadFileFunc func;
            private IAsyncResult asyncResult;
            public IAsyncResult InnerAsyncResult { get { return asyncResult; } }
            public BeginUploadFileFunc(UploadInfo ui, AsyncCallback callback = null, object state = null) {
                func = threadedUploadFile; 
                this.asyncResult = func.BeginInvoke(ui, callback, state);
                
                lock(listWriteTasksLockObj) {
                    listWriteTasks.Add(this);
                }
            }
            
            public Result EndInvoke() {
                lock(listWriteTasksLockObj) {
                    listWriteTasks.Remove(this);
                }
                return func.EndInvoke(asyncResult);
            }
            public object AsyncState { get { return asyncResult.AsyncState; }}
		    public WaitHandle AsyncWaitHandle { get { return asyncResult.AsyncWaitHandle; }}
		    public bool CompletedSynchronously { get { return asyncResult.CompletedSynchronously; }}
		    public bool IsCompleted { get { return asyncResult.IsCompleted; }}
        }
        /// <summary>
        /// Runs threadedDownloadFile asynchronously and is tracked with the reads, so
        /// FinishAsyncReadTasks also waits for downloads; EndReadingAnObject counts it as success
        /// only for Result.Success.
        /// </summary>
        internal class BeginDownloadFileFunc : IAsyncResult {
            private threadedDownloadFileFunc func;
            private IAsyncResult asyncResult;
            public BeginDownloadFileFunc(DownloadInfo ui,
                                              AsyncCallback callback = null, object state = null) {
                func = threadedDownloadFile; 
                this.asyncResult = func.BeginInvoke(ui, callback, state);
                
                lock(listReadTasksLockObj) {
                    listReadTasks.Add(this);
                }
            }
            
            public Result EndInvoke() {
                lock(listReadTasksLockObj) {
                    listReadTasks.Remove(this);
                }
                return func.EndInvoke(asyncResult);
            }
            public object AsyncState { get { return asyncResult.AsyncState; }}
		    public WaitHandle AsyncWaitHandle { get { return asyncResult.AsyncWaitHandle; }}
		    public bool CompletedSynchronously { get { return asyncResult.CompletedSynchronously; }}
		    public bool IsCompleted { get { return asyncResult.IsCompleted; }}
        }
    }
}
