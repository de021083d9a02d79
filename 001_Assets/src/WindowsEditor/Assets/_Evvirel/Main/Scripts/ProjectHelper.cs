/*
 * Static helpers for the loaded project. The save-as, export and import dialogs pass confirmed
 * choices to ProjectOpener or ViewerMaster. Other helpers strip characters that Path reports as
 * invalid from names and paths. Content becomes textures either by requesting a source and
 * downloading it through TextureCache, or by reading a local stream into TextureCache under a key
 * built from Id. Match, Id and the URI helpers compare projects by local path or bucket name.
 * LastVideoPreview follows the thumbnail of the last track and announces changes through
 * OnLastPreviewWasChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using amazon.lib;

using UnityEngine;

using vib;

using vim;

namespace aux {

    public static class ProjectHelper {
        /// <summary>
        /// Built lazily by ContainsABadCharacter from Path.GetInvalidPathChars and null until first
        /// use.
        /// </summary>
        private static Regex containsABadCharacter;

        private static Regex _containsABadFileNameCharacter = null;
        /// <summary>
        /// Built on first read as one character class holding every invalid file-name character,
        /// each escaped by Regex.Escape, and reused after that.
        /// </summary>
        static Regex containsABadFileNameCharacter {
            get {
                if (_containsABadFileNameCharacter != null)
                    return _containsABadFileNameCharacter;
                char[] invalidPathChars = Path.GetInvalidFileNameChars();

                _containsABadFileNameCharacter = new Regex("[" + Regex.Escape(new string(
                    invalidPathChars)) + "]");

                return _containsABadFileNameCharacter;
            }
        }

        /// <summary>
        /// Does nothing when no project is loaded. The proposed name is the title plus " - " and
        /// the copy suffix. A confirmed name is recorded in statistics and passed to Dublicate with
        /// a null path, the reverse of the arguments ShowExportToDialog uses.
        /// </summary>
        public static void ShowSaveAsDialog() {

            vib.Project project = ProjectOpener.LoadedProjectS;
            if (project == null) return;

            Action<string> onSave = delegate (string name) {
                Statistics.AddStat(StatActionType.SaveAs);
                Singleton<ProjectOpener>.Instance.Dublicate(name, null);
            };

            string suffix = " - " + UserText.copySuffix;
            Singleton<ProjectSaveAsMessage>.Instance.Show(project.Title + suffix, onSave, null);
        }

        public static void ShowExportToDialog() {

            bool lastConnected = amazon.lib.Web.LastConnected;
            bool isValidLicense = Singleton<licenses.LicensesHelper>.Instance.DoesUserHaveAValidLicense;
            // Export needs both a successful last connection and a valid license. The
            // expired-license text is shown only when connected and the last license request
            // returned LicenceIsExpired. Every other failure, including a connected user with a
            // different result, gets the offline text.
            if (!lastConnected || !isValidLicense) {

                string message = (lastConnected && Singleton<licenses.LicensesHelper>.Instance.LastRequestResult == amazon.lib.Result.LicenceIsExpired) ? 
                    UserText.GetLocalizedString("You must have a valid license in order to use export to exe.\nPlease visit our online store for more details.") : 
                    UserText.GetLocalizedString("Can't validate your license while offline.\nExport to exe won't be launched.");
                Singleton<MessageBoxWindow>.Instance.ShowInformation(message);
                return;

            }

            // Runs after the save dialog closes. A cancelled dialog or an empty path does nothing;
            // otherwise the chosen .exe path goes to Dublicate with a null name.
            Action<bool, string> processExe = delegate (bool approved, string path) {

                if (!approved) return;
                if (String.IsNullOrEmpty(path)) return;

                Statistics.AddStat(StatActionType.ExportToExe);

                Singleton<ProjectOpener>.Instance.Dublicate(null, path);
            };
            NativeDialogs.OpenSaveFileDialog(processExe, ProjectOpener.LoadedProjectS.Title, "Executable Files|*.exe||", "exe");
        }

        public static void ShowImportNewSourceDialog() {

            Action<bool, string[]> processSource = delegate (bool approved, string[] pathes) {

                // Only the first selected path is used. Null, empty or cancelled selections are
                // ignored.
                if (!approved || pathes == null || pathes.Length == 0) return;

                string path = pathes[0];
                if (String.IsNullOrEmpty(path)) return;

                // A failure while recording statistics is logged and does not stop the import
                // below.
                try {
                    string extension = Path.GetExtension(path);
                    var parameters = new Dictionary<string, string>() { { "type", extension } };
                    Statistics.AddStat(StatActionType.ImportNewSource, parameters);

                } catch (Exception exc) {
                    Debug.LogException(exc);
                }

                DorviLin.ViewerMaster.instance.ActivateImport(path);
            };

            // Each label maps to its patterns, and the first entry accepts both .ifc and .fbx.
            var filters = new Dictionary<string, string>() {
                { "IFC (*.ifc) or FBX (*.fbx)", "*.ifc;*.fbx" },
                { "FBX (*.fbx)", "*.fbx" },
                { "IFC (*.ifc)", "*.ifc" }
            };
            NativeDialogs.OpenSelectFileDialog(processSource, filters, false);
        }

        /// <summary>
        /// Returns the value unchanged when it holds no invalid path character and otherwise
        /// removes each such character. A null value fails both checks, so it yields an empty
        /// string after the error is logged.
        /// </summary>
        public static string AdaptForPath(string value) {

            if (IsValidPath(value)) {
                return value;
            }

            try {
                return ContainsABadCharacter.Replace(value, string.Empty);

            } catch (Exception exc) {
                DebugConsole.LogError("{0}", exc);
                return string.Empty;
            }
        }

        /// <summary>
        /// Works like AdaptForPath but uses the stricter file-name set, which on Windows also
        /// excludes separators and ':'. For example, "a:b" becomes "ab".
        /// </summary>
        public static string AdaptForFileName(string value) {

            if (IsValidFileName(value)) {
                return value;
            }

            try {
                return containsABadFileNameCharacter.Replace(value, string.Empty);

            } catch (Exception exc) {
                DebugConsole.LogError("{0}", exc);
                return string.Empty;
            }
        }
        /// <summary>
        /// IsMatch throws on null, so a null value is reported as invalid instead of raising an
        /// exception.
        /// </summary>
        public static bool IsValidFileName(string value) {
            var containsABadCharacter = containsABadFileNameCharacter;

            try {
                if (containsABadCharacter.IsMatch(value)) {
                    return false;
                }

            } catch (Exception) {
                return false;
            }
            return true;
        }
        static Regex ContainsABadCharacter {
            get {
                if (containsABadCharacter != null)
                    return containsABadCharacter;
                char[] invalidPathChars = Path.GetInvalidPathChars();

                containsABadCharacter = new Regex("[" + Regex.Escape(new string(invalidPathChars)) + "]");
                return containsABadCharacter;
            }
        }
        /// <summary>
        /// Mirrors IsValidFileName with the path character set, and null also counts as invalid
        /// here.
        /// </summary>
        public static bool IsValidPath(string value) {

            var containsABadCharacter = ContainsABadCharacter;

            try {
                if (containsABadCharacter.IsMatch(value)) {
                    return false;
                }

            } catch (Exception) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns the last segment of the document's path list, or empty when that list is null or
        /// empty.
        /// </summary>
        public static string Name(this Project.Document doc) {
            if (doc.path==null || doc.path.Count==0) return string.Empty;
            return doc.path[doc.path.Count - 1];
        }

        /// <summary>
        /// For example, Id "C:\p", file "a.png" and small give "C:\p_a.png_PreviewStream_". The
        /// suffix keeps the thumbnail and the full image of one file apart in the cache.
        /// </summary>
        public static string GetIdForCache(vib.Project project, string filename, bool small) {
            return Id(project) + "_" + filename + (small ? "_PreviewStream_" : "_ImageStream_");
        }

        /// <summary>
        /// Asynchronous variant. It asks RevisionControl for a source of the thumbnail or the full
        /// still stream, then downloads it through TextureCache, using point filtering for
        /// thumbnails and trilinear for full images. Each failure branch shown here hands null to
        /// setPreview: an error result, an empty source, or an exception while requesting.
        /// </summary>
        public static void CreateImage(Project.IContent content, bool small, Action<Texture> setPreview) {

            if (content == null || setPreview == null) return;

            try {
                Action<ResultInfo, string> action = delegate (ResultInfo result, string source) {

                    if (result.res != amazon.lib.Result.OK) {
                        Debug.LogError("source (" + source + ") receiving error: " + result + " ( " + result.info + " )");
                        setPreview(null);
                    } else {
                        if (!string.IsNullOrEmpty(source)) {
                            RequestToDownloadImage(source, true, small ? FilterMode.Point : FilterMode.Trilinear, setPreview);
                        } else {
                            setPreview(null);
                        }
                    }
                };

                amazon.lib.RevisionControl.Prj4_RequestContent(content, small ? Project.ContentSubtype.imgThumb : Project.ContentSubtype.imgStilStream, action);

            } catch (Exception exc) {

                Debug.LogException(exc);
                setPreview(null);
            }
        }

        // NOTE local project can has a preview
        public static Texture CreateImage(Project.IContent content, bool small) {

            // Synchronous variant. It reads the local file for the chosen subtype once and stores
            // the bytes in TextureCache under the GetIdForCache key, so later calls reuse that
            // entry. Point filtering is used for both sizes. Null is returned when there is no
            // local path, no stream, or any exception.
            if (content == null) return null;

            try {

                string filename = content.LocalPath(small ? Project.ContentSubtype.imgThumb : Project.ContentSubtype.imgStilStream);
                if (string.IsNullOrEmpty(filename)) return null;

                string idForCache = GetIdForCache(content.project, filename, small);
                if (!TextureCache.Contains(idForCache)) {

                    using (Stream imageStream = content.GetStream(small ? Project.ContentSubtype.imgThumb : Project.ContentSubtype.imgStilStream)) {
                        if (imageStream == null) {
                            Debug.LogWarning("stream is null, id: " + idForCache + ", filename: " + filename);
                            return null;
                        }
                        //---Добавляем текстуру в кэш
                        bool noLongerReadable = true;
                        // Sizing the buffer needs a stream that reports Length. A stream that
                        // cannot report it throws, which ends in the catch below and returns null.
                        byte[] bytes = new byte[imageStream.Length];
                        imageStream.Read(bytes, 0, bytes.Length);
                        TextureCache.Add(idForCache, bytes, FilterMode.Point, noLongerReadable);
                    }
                }
                return TextureCache.Use(idForCache);

            } catch (Exception exc) {
                Debug.LogException(exc);
                return null;
            }
        }

        public static Texture CreatePreview(Project.IContent content) {
            return CreateImage(content, true);
        }

        /// <summary>
        /// Like the asynchronous CreateImage, but always fetches the full still stream and hands
        /// the downloaded bytes, not a texture, to answer. Failures hand null.
        /// </summary>
        public static void GetRawData(Project.IContent content, Action<byte[]> answer) {

            if (answer == null) return;
            try {

                Action<ResultInfo, string> action = delegate (ResultInfo result, string source) {

                    if (result.res != amazon.lib.Result.OK) {

                        Debug.LogError("source (" + source + ") receiving error: " + result.res + " ( " + result.info + " )");
                        answer(null);
                    } else {
                        if (!string.IsNullOrEmpty(source)) {

                            RequestToDownloadImage(source, true, FilterMode.Point, answer);
                        } else {
                            answer(null);
                        }
                    }

                };

                amazon.lib.RevisionControl.Prj4_RequestContent(content, Project.ContentSubtype.imgStilStream, action);

            } catch (Exception exc) {

                Debug.LogException(exc);
                answer(null);
            }
        }

        /// <summary>
        /// Caches the project's local small preview under Id plus "_LocalPreviewSmall", so the
        /// stream is not opened again once the entry exists. A missing stream or a read error
        /// returns null and caches nothing.
        /// </summary>
        public static Texture GetPreviewFromLocalProject(Project project) {
            if (project == null) {
                return null;
            }

            string id = Id(project) + "_LocalPreviewSmall";
            if (!TextureCache.Contains(id)) {

                try {
                    //---Добавляем текстуру в кэш (key == id)
                    using (Stream stream = project.Prj4_GetLocalPreviewSmallStream()) {

                        if (stream == null) return null;

                        bool noLongerReadable = true;
                        var bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, bytes.Length);
                        TextureCache.Add(id, bytes, FilterMode.Point, noLongerReadable);
                    }
                } catch (Exception exc) {
                    Debug.LogException(exc);
                    return null;
                }
            }
            return TextureCache.Use(id);
        }

        /// <summary>
        /// The three overloads differ only in callback type, which selects the matching
        /// TextureCache.Request overload: texture with bytes, texture only, or bytes only.
        /// </summary>
        public static void RequestToDownloadImage(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<Texture, byte[]> answer) {
            TextureCache.Request(url, makeNoLongerReadable, filterMode, answer);
        }

        public static void RequestToDownloadImage(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<Texture> answer) {
            TextureCache.Request(url, makeNoLongerReadable, filterMode, answer);
        }

        public static void RequestToDownloadImage(string url, bool makeNoLongerReadable, FilterMode filterMode, Action<byte[]> answer) {
            TextureCache.Request(url, makeNoLongerReadable, filterMode, answer);
        }

        /// <summary>
        /// Uses the title from the screenshot metadata found by id. Without metadata it uses the
        /// id's file name minus its extension, so "shot1.png" gives "shot1". On any exception the
        /// raw id is returned.
        /// </summary>
        public static string GetScreenShotTitle(this Project project, string screenShotId) {

            try {

                Project.MiscFileItem item;
                project.getItemInfoByGuid(screenShotId, Project.FileType.screenshotMetadata, out item);
                return item != null ? item.title : Path.GetFileNameWithoutExtension(screenShotId);

            } catch (Exception exc) {
                DebugConsole.LogError("{0}", exc);
                return screenShotId;
            }
        }

        public static bool Match(this Project project, string projectId, bool doesCheckIdBeforeDetaching = false) {

            if (project == null || String.IsNullOrEmpty(projectId)) {
                return false;
            }

            projectId = ToACanonicalForm(projectId);

            string id = Id(project);
            string path = project.ProjectPath;
            string idBeforeDetaching = project.IsLocal ? project.Params.bucketNameBeforeDetaching : String.Empty;

            return string.Compare(id, projectId, true) == 0 ||
                    string.Compare(path, projectId, true) == 0 ||
                    (doesCheckIdBeforeDetaching && string.Compare(idBeforeDetaching, projectId, true) == 0);
        }

        /// <summary>
        /// Local projects are identified by their path and cloud projects by bucket name. A null
        /// project gives an empty id, which the cache keys built from it then carry.
        /// </summary>
        public static string Id(this Project project) {

            if (project == null) {
                return string.Empty;
            }
            return project.IsLocal ? project.ProjectPath : project.Params.bucketName;
        }
        //-------------------------------------------------------------        PREVIEWS        -------------------------------------------------------------
        public static event Action<Texture> OnLastPreviewWasChanged;
        /// <summary>
        /// Reads the loaded project's tracks on every access and returns the UUID of the last one.
        /// The result is empty when no project is loaded, there are no tracks, or reading fails.
        /// </summary>
        public static string LastVideoPreviewId {
            get {
                Project project = Singleton<ProjectOpener>.Instance.LoadedProject;
                if (project == null) {
                    return string.Empty;
                }

                try {
                    var tracks = project.Prj4_GetTracks();
                    if (tracks.Count > 0) {
                        return tracks[tracks.Count - 1].UUID;
                    } else {
                        return string.Empty;
                    }
                } catch (Exception exc) {
                    Debug.LogException(exc);
                    return string.Empty;
                }
            }
        }

        static Texture _lastVideoPreview;
        static Texture LastVideoPreviewInternal {
            get {
                return _lastVideoPreview;
            }
            // Assigning the same texture does nothing. A different texture, null included, is
            // stored and announced to OnLastPreviewWasChanged.
            set {
                if (_lastVideoPreview == value) return;

                _lastVideoPreview = value;
                if (OnLastPreviewWasChanged != null) {
                    OnLastPreviewWasChanged(_lastVideoPreview);
                }
            }
        }

        /// <summary>
        /// Each read starts a new asynchronous request for the last track's thumbnail and returns
        /// whatever is stored at that moment. The new texture reaches LastVideoPreviewInternal when
        /// the callback runs, so callers see it on a later read or through OnLastPreviewWasChanged.
        /// If the request answers synchronously, this read already sees it.
        /// </summary>
        public static Texture LastVideoPreview {
            get {
                try {
                    string previewId = LastVideoPreviewId;
                    if (string.IsNullOrEmpty(previewId)) {
                        return null;
                    }

                    Project project = Singleton<ProjectOpener>.Instance.LoadedProject;
                    if (project == null) {
                        return null;
                    }

                    Project.Track body = project.Prj4_GetTrack(previewId, null);
                    if (body == null || body.Body == null) {
                        return null;
                    }

                    Action<Texture> setPreview = delegate (Texture texture) {
                        LastVideoPreviewInternal = texture;
                    };

                    CreateImage(body.Body, true, setPreview);

                    return LastVideoPreviewInternal;

                } catch (Exception exc) {
                    Debug.LogException(exc);
                    return null;
                }
            }
        }

        //-------------------------------------------------------------        URI           -------------------------------------------------------------        
        public static string Uri(this ProjectReference reference) {
            // A cloud project is referred to by its bucket name only while the last connection
            // check succeeded. Otherwise, and for local projects, the file path is turned into a
            // file URI.
            if (reference==null) return string.Empty;
            return (amazon.lib.Web.LastConnected && reference.IsCloudProject()) ? reference.BucketName : ToUri(reference.FilePath);
        }

        public static bool UriToTheCloud(string uri) {
            
            // True when the text contains no http:, https: or file: scheme, as with a bare bucket
            // name. The pattern is unanchored and its trailing group may match nothing, so a
            // scheme anywhere in the text counts.
            Match match = Regex.Match(uri, "(http|https|file):(\\|/)*");
            return !match.Success;
        }

        public static bool UriToTheWebSolidProject(string uri) {

            // Same test without file:, so a file URI and a bare bucket name both give true. Any
            // text containing http: or https: gives false.
            Match match = Regex.Match(uri, "(http|https):(\\|/)*");
            return !match.Success;
        }

        public static bool IsUri(string path) {

            Match match = Regex.Match(path, "(http|https|file):(\\|/)*");
            return match.Success;
        }

        public static string ToUri(string path) {
            return IsUri(path) ? path : string.Format("file://{0}", path);
        }

        public static string ToACanonicalForm(string uri) {
            return Regex.Replace(uri, "file://", string.Empty);
        }

        public static string ToString2(this amazon.lib.RevisionControl.ProjectItem project) {

            if (project == null) return "null";
            return string.Format("project Id: {0}\n Title: {1}\n FilePath: {2}\n IsCloud: {3}\n HasCache: {4}\n SmallPreviewLink: {5}",
                project.Id,
                project.Title,
                project.Reference.FilePath,
                project.IsCloud,
                project.HasCache,
                project.SmallPreviewLink
                );
        }

        public static void SyncLoadedProject() {
            aux.Singleton<ProjectOpener>.Instance.SyncLoadedProject();
        }
    }
}
