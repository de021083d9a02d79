    /*
     * Starts the viewer. Awake wires global hooks, and Initialize then picks the runtime, builds a
     * per-platform working folder and hands that path to the caches, logging and network client.
     * Start calls Run, which merges launch arguments or the iOS start URL into
     * config.StartupSettings, settles the UI language, reports app readiness and opens the passed
     * project or the projects gallery. On non-Windows players a coroutine copies the bundled demo
     * project into the default project folder whenever the recorded revision changes. Static
     * helpers expand ${...} placeholders in paths and resolve the documents and special folders.
     */
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text.RegularExpressions;

    using amazon.lib;

    using aux;

    using ICSharpCode.SharpZipLib.Core;
    using ICSharpCode.SharpZipLib.Zip;
    using LitJson;
    using DorviLin;

    using settings;

    using ui.common;

    using UnityEngine;
    using Screen = UnityEngine.Screen;

    public class Platform : MonoBehaviour
    {
        public enum SpecialFolder
        {
            Desktop,
            Documents,
            Home
        }

        /// <summary>
        /// A new identifier is created on every Awake, so each launch gets its own session id.
        /// </summary>
        public Guid SessionId { get; private set; }
        public bool                    Initialized { get; private set; }
        /// <summary>
        /// Initialize sets this to false, and Run sets it to true only when the startup settings
        /// ask for DorviLin; OnAppQuit uses it to decide whether ViewerMaster gets its quit call.
        /// </summary>
        public bool IsDorviLinRunning { get; private set; }

        /// <summary>
        /// PlayerPrefs keys. The first two hold the user capability flags as 1 or 0; the
        /// WriteUserCapsFunc handler in Awake writes them and ReadUserCaps reads them back.
        /// </summary>
        private const string keyEnableMarkerOperations = "cloud.issues";
        private const string keyEnableScreenSharingOperations = "cloud.screenSharing";
        private const string lastLogCleanupDateKey = "lastLogCleanupDate";
        private const string defaultProjectVersionKey = "defaultProjectVersionKey";

        /// <summary>
        /// Maps each runtime platform to its working and cache folder. InitializeCache fills it, so
        /// CachePath must not be read before that runs.
        /// </summary>
        IDictionary<RuntimePlatform, string> platformCaches;
        public string CachePath {
            get {
                string path = String.Empty;
                // TryGetValue sets path to null when the current platform has no entry, so
                // platforms outside the map get null rather than an empty string.
                platformCaches.TryGetValue (Application.platform, out path);
                return path;
            }
        }

        private void InitializeCache() {
            Debug.Log ("Initialize cache paths...");

            // Web players get an empty path, macOS uses persistent storage, and the mobile
            // platforms use the temporary cache folder.
            platformCaches = new Dictionary<RuntimePlatform, string> {
                { RuntimePlatform.OSXWebPlayer, String.Empty },
                { RuntimePlatform.WindowsWebPlayer, String.Empty },
                { RuntimePlatform.OSXPlayer, Application.persistentDataPath },
                { RuntimePlatform.OSXEditor, Application.persistentDataPath },
                { RuntimePlatform.Android, Application.temporaryCachePath },
                { RuntimePlatform.IPhonePlayer, Application.temporaryCachePath },
            };

            // The Windows entries are added only when running on Windows, and the editor and the
            // player share one folder. A consolidated binary uses the StreamingAssets folder;
            // otherwise GlobalConfig supplies the working folder.
            if (Application.platform == RuntimePlatform.WindowsPlayer
                || Application.platform == RuntimePlatform.WindowsEditor)
            {
                string workingFolder = null;
                if (config.StartupSettings.IsBinaryConsolidated) {
                    workingFolder = StreamingAssetsPath;
                } else {
                    workingFolder = vib.Utils.GlobalConfig.WindowsWorkingFolder ();
                }
                platformCaches.Add (RuntimePlatform.WindowsPlayer, workingFolder);
                platformCaches.Add (RuntimePlatform.WindowsEditor, workingFolder);
            }
        }

        /// <summary>
        /// Static copy of Application.streamingAssetsPath, assigned in Awake after Initialize has
        /// run.
        /// </summary>
        public static string StreamingAssetsPathStatic { get; private set; }

        /// <summary>
        /// Awake runs before any Start. The hooks, caches and network client set up here therefore
        /// exist before Run parses arguments and opens a project.
        /// </summary>
        void Awake() {
            ApplicationQuitter.Instance.OnQuit += OnAppQuit;
            Application.targetFrameRate = 30;
            SessionId = Guid.NewGuid();

            // Runs once now, and the handler below repeats it each time UnityHelper raises its
            // event.
            SceneBuilder2.FixDetachThreadAndroidPlayer431 ();
            Amazon.Util.UnityHelper.fixDetachThreadAndroidPlayer431EventHandler += () => {
                SceneBuilder2.FixDetachThreadAndroidPlayer431 ();
            };
            Amazon.Util.UnityHelper.nativeTextureFormat = SceneBuilder2.GetNativeTextureFormat ();

            // Capability flags go to and from PlayerPrefs: ReadUserCaps reads them, and the writer
            // stores each flag as 1 or 0.
            vib.Utils.ReadUserCapsFunc += ReadUserCaps;
            vib.Utils.WriteUserCapsFunc += (vim.UserInfo.Capabilities caps) => {
                PlayerPrefs.SetInt (keyEnableMarkerOperations, caps.Issues ? 1 : 0);
                PlayerPrefs.SetInt (keyEnableScreenSharingOperations, caps.ScreenSharing ? 1 : 0);
            };

            Initialize();

            // Applies an externally supplied camera position after a scene loads. The JSON is
            // mapped to CamLoc, and the X component of the position, direction and up vector is
            // negated before toUnity converts them. A malformed value is only logged.
            SceneLoader.Instance.SceneLoaded += (string sceneName) => {
                if (!config.StartupSettings.IsExternalCameraPositionExist) {
                    return;
                }
                Debug.Log ("Set start camera position: " + config.StartupSettings.CameraPosition);
                try {
                    var cloc = LitJson.JsonMapper.ToObject<vib.ProjectParams.CamLoc> (config.StartupSettings.CameraPosition);
                    cloc.pos.x = -cloc.pos.x;
                    cloc.dir.x = -cloc.dir.x;
                    cloc.up.x = -cloc.up.x;
                    UnityHelpers.SetCameraTransformation (cloc.pos.toUnity (), cloc.dir.toUnity (), cloc.up.toUnity ());
                } catch (Exception e) {
                    Debug.LogException (e);
                }
            };

            // Clearing the position on close means it applies only to the first scene loaded after
            // it was set; later scenes keep their own camera.
            SceneLoader.Instance.SceneClosed += (string sceneName) => {
                config.StartupSettings.CameraPosition = String.Empty;
            };

            Input.imeCompositionMode = IMECompositionMode.On;

            StreamingAssetsPathStatic = Application.streamingAssetsPath;

            VectorDocumentProcessor.Instance.Open();

            // Removes a folder that an earlier session recorded under PrevWorkingFolder, deleting
            // it recursively. The key is deleted first, so a failed delete is only logged and is
            // not tried again on the next launch.
            if (PlayerPrefs.HasKey ("PrevWorkingFolder")) {
                string prevWorkingFolder = PlayerPrefs.GetString ("PrevWorkingFolder");
                PlayerPrefs.DeleteKey ("PrevWorkingFolder");
                try {
                    Directory.Delete (prevWorkingFolder, true);
                } catch (Exception e) {
                    Debug.LogException (e);
                }
            }
        }

        /// <summary>
        /// Start runs after every Awake in the scene, so the singletons wired in Awake are ready
        /// when Run reads settings.
        /// </summary>
        private void Start() {
            Run ();
        }

        private void Initialize () {
        IsDorviLinRunning = false;
			// Puts the feature controller in the initialization state first; Run may later move it
			// to the projects gallery.
			application.logic.FeaturesController.Instance.CurrentState = application.logic.ScreensEnum.INITIALIZATiON;
			Revision.revisionN = config.StartupSettings.Revision;
			
            // Enterprise server mode becomes the last argument of HostApp.set below.
            var nexternal = config.StartupSettings.ServerMode == ServerModeEnum.Enterprise;
			// The OSX editor and player map to OSX, and Android and iOS map to their own runtimes.
			// Every other platform, Linux included, falls back to Windows.
			Amazon.Util.UnityHelper.Runtime = (Application.platform == RuntimePlatform.OSXEditor ||
			                                  Application.platform == RuntimePlatform.OSXPlayer) ? 
			                                            Amazon.Util.Runtime.OSX :
														Application.platform == RuntimePlatform.Android ? Amazon.Util.Runtime.Android :
														Application.platform == RuntimePlatform.IPhonePlayer ? Amazon.Util.Runtime.iOS :
			                                            Amazon.Util.Runtime.Windows ;
            vim.HostApp.Runtime rt = Amazon.Util.UnityHelper.Runtime;
            vim.HostApp.set(rt, vim.HostApp.Id.CurrentApp, nexternal);
            Debug.Log("Enterprise = " + vim.HostApp.IsEnterprise);

            vib.Utils.GlobalConfig.IsBinaryConsolidated = config.StartupSettings.IsBinaryConsolidated;

            // The cache map must exist before CachePath is read below. The working folder, the
            // project and download caches, zip temp files and the .markers_cache folder all then
            // live under that one path.
            InitializeCache();

            vib.Utils.GlobalConfig.WorkingFolder = CachePath;

            vim.MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder (CachePath);
            RevisionControl.cloudProjectsPath = CachePath;
            Web.SetCachedDownloadFolder (CachePath);
            ZipConstants.temporaryCachePath = CachePath;
            vim.MarkerAPI.Cache.FolderStorage.folder_path = Path.Combine (CachePath, ".markers_cache");

            InitLog ();

            Debug.Log("Runtime: " + rt);
            Debug.Log ("WorkingFolder: " + CachePath);

            // The demo project copy runs as a coroutine everywhere except the Windows player and
            // the editor.
            if (Application.platform != RuntimePlatform.WindowsPlayer && !Application.isEditor) {
                StartCoroutine (AdoptDefaultProject ());
            }

            // NetworkControl looks the client up through NetworkBaseClient.Instance every frame
            // and does nothing while that is not a NetworkClient.
            new NetworkClient (aux.Singleton<NetworkControl>.Instance);

            HotkeysController.Initialize ();
        }

        /// <summary>
        /// Starts DorviLin when requested, merges launch settings, marks the platform initialized
        /// and then chooses the first screen or project.
        /// </summary>
        private void Run() {
            if (config.StartupSettings.RunDorviLin) {
                ViewerMaster.OnAwake ();
                // Activating markers opens the scene screen with its issue tracker, and DorviLin's
                // exit quits the whole application.
                ViewerMaster.OnActivateMarkers += cadPeerId => aux.Singleton<ui.screens.SceneScreen>.Instance.OpenWithIssueTracker ();
                ViewerMaster.OnExit += Application.Quit;
                IsDorviLinRunning = true;
            }
            // Must come before the project check below, because it copies the fileToOpenUrl and
            // bucketName arguments into config.StartupSettings.
            LoadPlatformSettings ();
            Debug.Log ("Run! StartupSettings:\n  " + config.StartupSettings.ToString2 ());

            Initialized = true;

            bool isConnected = Web.IsConnected ();

            // The APP_READY statistic carries the current navigation mode, graphics quality and
            // language as strings.
            var targsAppReady = new Dictionary<string, string> {
                { "navigation_mode", SettingsService.Instance.CurrentSettings.NavigationMode.ToString () },
                { "graphic_mode", SettingsService.Instance.CurrentSettings.OverallQuality.ToString () },
                { "language", SettingsService.Instance.CurrentSettings.CurrentLanguage.ToString () },
            };
            Statistics.AddStat (vim.StatActionType.APP_READY, targsAppReady);

            // A file URL or a bucket name opens that project directly. Otherwise the gallery is
            // shown only when the startup action asks for it, and any other action leaves the
            // state as it was.
            if (!String.IsNullOrEmpty (config.StartupSettings.ProjectToOpen) || !String.IsNullOrEmpty (config.StartupSettings.BucketName)) {
                OpenPassedProject ();
            } else if (config.StartupSettings.StartUpAction == config.StartupSettings.StartUpActionEnum.ShowProjectsWindow) {
                application.logic.FeaturesController.Instance.CurrentState = application.logic.ScreensEnum.PROJECTS_GALLERY_SCREEN;
            }
        }

        /// <summary>
        /// Builds a ProjectReference from the startup settings, with the file URL taking priority
        /// over the bucket name.
        /// </summary>
        private void OpenPassedProject () {
            var fileUrl = config.StartupSettings.ProjectToOpen;
            var bucketName = config.StartupSettings.BucketName;
            var projectName = string.Empty;
            vib.ProjectReference reference = null;
            if (!string.IsNullOrEmpty (fileUrl)) {
                // The raw URL stays as the name if taking the file name from the canonical form
                // throws. For example, a URL ending in /house.zip gives the name house.
                projectName = fileUrl;
                var uri = ProjectHelper.ToACanonicalForm (fileUrl);
                try {
                    projectName = Path.GetFileNameWithoutExtension (uri);
                } catch (System.Exception ex) {
                    DebugConsole.LogError ("Exception: {0}", ex);
                }
                // With both values set, the bucket is combined with the URL; with only a URL, a
                // single-argument reference is built.
                if (!string.IsNullOrEmpty (bucketName)) {
                    reference = new vib.ProjectReference (bucketName, uri, null);
                } else {
                    reference = new vib.ProjectReference (uri);
                }
            } else {
                // A launch with only a bucket names the project after the bucket and points at
                // RevisionControl's cached path for it.
                projectName = bucketName;
                reference = new vib.ProjectReference (bucketName, RevisionControl.ProjectCachePath (bucketName, -1), null);
            }
            Debug.Log (string.Format ("Open projectReference: {0}", reference));
            ProjectOpener.Instance.Open (projectName, reference);
        }

        /// <summary>
        /// Runs from ApplicationQuitter.OnQuit. The texture cache is always notified, and
        /// ViewerMaster only when Run started it.
        /// </summary>
        private void OnAppQuit() {
            TextureCache.OnAppQuit ();
            if (IsDorviLinRunning) {
                DorviLin.ViewerMaster.OnAppQuit();
            }
        }

        /// <summary>
        /// Closes the document processor opened in Awake whenever this component is disabled or
        /// destroyed.
        /// </summary>
        private void OnDisable() {
            VectorDocumentProcessor.CloseInstance();
        }

        /// <summary>
        /// Matches the ReadUserCapsFunc delegate. Missing keys default to 0, so both capabilities
        /// read as false until they are written, and the result is always true.
        /// </summary>
        static bool ReadUserCaps (ref vim.UserInfo.Capabilities caps) {
            caps.Issues = PlayerPrefs.GetInt (keyEnableMarkerOperations, 0) != 0;
            caps.ScreenSharing = PlayerPrefs.GetInt (keyEnableScreenSharingOperations, 0) != 0;
            return true;
        }

        /// <summary>
        /// Receives Unity log messages once InitLog subscribes it on a non-consolidated Windows
        /// build. Exceptions are written with their stack trace, plain messages starting with
        /// Skipped are dropped, and everything else is written without a trace.
        /// </summary>
        void HandleLog(string logString, string stackTrace, LogType logType) {
            if (LogType.Exception == logType) {
                Log.Write ("{0} : {1}. {2}", logType, logString, stackTrace);
            } else if (LogType.Log == logType && logString.StartsWith("Skipped")) {
                return;
            } else {
                Log.Write ("{0} : {1}", logType, logString);
            }
        }

        void InitLog() {
            // Mobile platforms keep full stack traces; other platforms keep script frames only.
            Application.stackTraceLogType = (Application.isMobilePlatform) ? StackTraceLogType.Full : StackTraceLogType.ScriptOnly;

            // On Android the library's log event is echoed to the Unity console with a prefix.
            if (Application.platform == RuntimePlatform.Android) {
                Log.writeLogEvent += (string message) => {
                    Debug.LogFormat ("amazon.lib: {0}", message);
                };
            }

            // Everything after this point is for Windows only.
            if (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor)
                return;
            // A consolidated binary sends library messages to the Unity console. Otherwise Unity
            // messages go to the viewer log through HandleLog, and Cleanup reads and stores its
            // date under lastLogCleanupDateKey in PlayerPrefs.
            if (config.StartupSettings.IsBinaryConsolidated) {
                Log.writeLogEvent += (string message) => {
                    Debug.Log("amazon.lib: " + message);
                };
            } else {
                vib.Utils.LogHelper.InitializeLog ("viewer");
                Application.logMessageReceived += HandleLog;
                vib.Utils.LogHelper.Cleanup (1024 * 1024 * 10, () => { return PlayerPrefs.GetString(lastLogCleanupDateKey, String.Empty); }, (string s) => { PlayerPrefs.SetString (lastLogCleanupDateKey, s); }); // 10 MB
            }
        }

        /// <summary>
        /// Launch arguments and the iOS start URL are read only for a non-consolidated binary.
        /// Placeholder expansion and the language choice run for every build.
        /// </summary>
        private void LoadPlatformSettings() {
            if (!config.StartupSettings.IsBinaryConsolidated) {
                const string fileToOpenUrlParameter = "fileToOpenUrl";
                const string bucketNameParameter = "bucketName";
                const string navigationModeParameter = "navigationMode";
                const string navigation3dConnexionModeParameter = "navigation3dConnexionMode";
                const string campos = "campos";
                const string afterLoadingSceneModeParameter = "afterLoadingSceneMode";
                string fileToOpenUrl = String.Empty;
                string bucketName = String.Empty;

                if (Application.platform == RuntimePlatform.IPhonePlayer) {
                    // On iOS the file comes from the start URL instead of command-line arguments.
                    fileToOpenUrl = SceneOpenerScreen.GetStartUrl ();
                } else {
                    // Handles one matched name=value pair. Each pair has its own try, so an
                    // unparsable value is logged and the remaining arguments still apply.
                    Action<string, string> processArgument = (parameter, value) => {
                        try {
                            switch (parameter) {
                            case fileToOpenUrlParameter:
                                fileToOpenUrl = value;
                                break;

                                case bucketNameParameter:
                                    bucketName = value;
                                    break;

                                case navigationModeParameter:
                                    // Enum names match regardless of case, and an unknown name
                                    // throws into the catch. The parsed mode goes into both the
                                    // current settings and the startup settings.
                                    var nmParameterValue = (settings.NavigationModeEnum)Enum.Parse(typeof(settings.NavigationModeEnum), value, true);
                                    SettingsService.Instance.CurrentSettings.NavigationMode = nmParameterValue;
                                    config.StartupSettings.NavigationMode = nmParameterValue;
                                    break;

                                case navigation3dConnexionModeParameter:
                                    var nm3dParameterValue = (settings.Navigation3dConnexionModeEnum)Enum.Parse(typeof(settings.Navigation3dConnexionModeEnum), value, true);
                                    SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode = nm3dParameterValue;
                                    break;

                                case campos:
                                    // Single quotes are turned into the double quotes that JSON
                                    // needs; the SceneLoaded handler in Awake parses the string
                                    // later.
                                    config.StartupSettings.CameraPosition = value.Replace ('\'', '"');
                                    break;

                                case afterLoadingSceneModeParameter:
                                    var alsmParameterValue = (config.StartupSettings.AfterLoadingSceneModeEnum)Enum.Parse (typeof(config.StartupSettings.AfterLoadingSceneModeEnum), value, true);
                                    config.StartupSettings.AfterLoadingSceneMode = alsmParameterValue;
                                    break;
                            }//switch
                        } catch (Exception e) {
                            Debug.LogException(e);
                        }
                    };

                    ParseArguments (CommandLineArguments, processArgument);
                }

                // Empty results leave the values already in config.StartupSettings untouched.
                if (!string.IsNullOrEmpty (fileToOpenUrl)) {
                    config.StartupSettings.ProjectToOpen = fileToOpenUrl;
                }//if

                if (!String.IsNullOrEmpty(bucketName)) {
                    config.StartupSettings.BucketName = bucketName;
                }
            }//if

            // Expands ${...} placeholders in both paths; ProcessReplacements returns null or empty
            // input unchanged.
            config.StartupSettings.DefaultProject = ProcessReplacements(config.StartupSettings.DefaultProject);
            config.StartupSettings.ProjectToOpen = ProcessReplacements(config.StartupSettings.ProjectToOpen);

            // The language is set when none has been chosen yet or when the startup settings name
            // one. For example, current English with startup None keeps English, while current
            // None with startup None takes the system language.
            var languageChanged = SettingsService.Instance.CurrentSettings.CurrentLanguage == SupportedLanguageEnum.None ||
                                  config.StartupSettings.Language != SupportedLanguageEnum.None;

            if (languageChanged)
            {
                var language = config.StartupSettings.Language;
                if (language == SupportedLanguageEnum.None)
                {
                    language = SystemLanguage2SupportedLanguage();
                }

                SettingsService.Instance.CurrentSettings.CurrentLanguage = language;
            }
        }

    /// <summary>
    /// Maps by numeric value: the SystemLanguage number is cast straight to SupportedLanguageEnum.
    /// A number that enum does not define, or any failure, yields English.
    /// </summary>
    SupportedLanguageEnum SystemLanguage2SupportedLanguage () {
        try {
                Debug.Log ("get system language: " + Application.systemLanguage);
            int sysLanguageInt = (int)Application.systemLanguage;
            SupportedLanguageEnum sourceLanguage = (SupportedLanguageEnum)sysLanguageInt;
            return Enum.IsDefined (typeof (SupportedLanguageEnum), sourceLanguage) ? sourceLanguage : SupportedLanguageEnum.English;
        } catch (Exception e) {
                Debug.LogException (e);
            return SupportedLanguageEnum.English;
        }
    }

        /// <summary>
        /// Copies the bundled demo_project into the default project folder, replacing what is
        /// there. The copy is skipped when that folder already exists and the revision recorded in
        /// PlayerPrefs equals the current one.
        /// </summary>
        IEnumerator AdoptDefaultProject() {
            string defaultProjectVersion = PlayerPrefs.GetString(defaultProjectVersionKey, String.Empty);

            // ${StreamingAssetsPath} expands to the streaming assets path without ToUri, which
            // gives the source folder.
            string source = ProcessReplacements(Path.Combine ("${StreamingAssetsPath}", "demo_project"));
            string dest = ProjectHelper.ToACanonicalForm(ProcessReplacements(config.StartupSettings.DefaultProject));

		bool doesSourseExists = true;
		// On Android the streaming assets sit inside the package file, so Directory.Exists cannot
		// see them and the source is taken as present.
		if (Application.platform != RuntimePlatform.Android) {
			doesSourseExists = Directory.Exists (source);
		}
            bool destinationExists = Directory.Exists(dest);
            bool versionDiffers = defaultProjectVersion != config.StartupSettings.Revision;

            Debug.LogFormat("check to update demo project, source: {0} (Exist: {1}), destination: {2} (Exists: {3}), versionDiffers: {4} ({5}, {6})", source, doesSourseExists, dest, destinationExists, versionDiffers, defaultProjectVersion, config.StartupSettings.Revision);
            // Example: an existing destination and a stored revision equal to Revision mean no
            // copy. A missing destination or a new Revision causes a copy, as long as the source
            // exists.
            if (destinationExists && !versionDiffers) {
                yield break;
            }
		if (!doesSourseExists) {
                yield break;
            }

            // Removes any file or folder already at the destination, then copies the whole source
            // tree.
            if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.OSXPlayer) {
                try {
                    if (File.Exists(dest)) {
                        File.Delete(dest);
                    }
                    if (Directory.Exists(dest)) {
                        Directory.Delete(dest, true);
                    }
                    var log = UnityHelpers.CopyDirectory(source, dest, true);
                    Debug.LogFormat("demo project has copied: {0} => {1},\n{2}", source, dest, log);
                } catch (Exception ex) {
                    Debug.LogException(ex);
                }
            } else if (Application.platform == RuntimePlatform.Android) {
            try {
                if (File.Exists(dest)) {
                    File.Delete(dest);
                }
                if (Directory.Exists(dest)) {
                    Directory.Delete(dest, true);
                }
                // On Android Application.dataPath is the package file, which is opened here as a
                // zip. Only file entries under assets/demo_project/ are extracted; that prefix is
                // stripped and every # in the remaining name becomes a dot.
                using (var zip = new ZipFile(Application.dataPath)) {
                    // One 16 KB buffer is reused for every entry copy.
                    var buf = new byte[1024 * 16];
                    foreach (var _entry in zip) {
                        var entry = _entry as ZipEntry;
                        if (entry.IsFile && entry.Name.StartsWith("assets/demo_project/")) {
                            string file_name = entry.Name.Substring("assets/demo_project/".Length);
                            file_name = file_name.Replace('#', '.');
                            string dest_path = Path.Combine(dest, file_name);

                            using (System.IO.Stream from = zip.GetInputStream(entry))
                            {
                                // EnsureDirectory is called with the file path before the stream
                                // opens it, and FileMode.Create overwrites any existing file.
                                vib.Utils.EnsureDirectory(dest_path);
                                using (var file = new FileStream(dest_path, FileMode.Create, FileAccess.Write))
                                {
                                    StreamUtils.Copy(from, file, buf);
                                }
                            }
                        }
                    }
                }
                Debug.LogFormat("demo project has copied: => {0}", dest);

            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
		}

            // The current revision is recorded once the copy step is over, so the next launch
            // skips the copy while the destination exists.
            PlayerPrefs.SetString(defaultProjectVersionKey, config.StartupSettings.Revision);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns an empty array if the command line cannot be read. Otherwise every raw argument
        /// is returned, and each is later tested against the known parameter names.
        /// </summary>
        static string[] CommandLineArguments {
            get {
                try {
                    var args = System.Environment.GetCommandLineArgs ();
                    Debug.Log ("GetCommandLineArgs: " + (args != null ? String.Join (", ", args) : String.Empty));
                    return args;
                } catch {
                    return new string[] { };
                }
            }
        }

        /// <summary>
        /// Gives each argument to the first parameter name, in the fixed order below, whose pattern
        /// matches it. Arguments that match none are ignored, and null input does nothing.
        /// </summary>
        static void ParseArguments(IEnumerable<string> args, Action<string, string> argumentProcessor) {
            if ( args == null || argumentProcessor == null ) {
                return;
            }
            foreach (var arg in args) {
                if (CheckParameter (arg, "fileToOpenUrl", argumentProcessor)) {
                    continue;
                }
                if (CheckParameter (arg, "bucketName", argumentProcessor)) {
                    continue;
                }
                if (CheckParameter (arg, "navigationMode", argumentProcessor)) {
                    continue;
                }
                if (CheckParameter (arg, "navigation3dConnexionMode", argumentProcessor)) {
                    continue;
                }
                if (CheckParameter (arg, "campos", argumentProcessor)) {
                    continue;
                }
                if (CheckParameter (arg, "afterLoadingSceneMode", argumentProcessor)) {
                    continue;
                }
            }//foreach
        }

        static bool CheckParameter (string argument, string parameter, Action<string, string> argumentProcessor) {
            // Builds a pattern such as campos=(?<campos>[\S\s]+) and matches it anywhere in the
            // argument, capturing everything after name= to the end. For example, -campos={'a':1}
            // yields {'a':1}, while campos= with nothing after it does not match.
            var pattern = string.Format("{0}=(?<{0}>[\\S\\s]+)", parameter);
            var match = Regex.Match(argument, pattern);
            var g = match.Groups[parameter];
            if (!g.Success) {
                return false;
            }
            argumentProcessor(parameter, g.Value);
            return true;
        }

        /// <summary>
        /// Cached result of DocumentsPath; an empty value means it has not been computed yet.
        /// </summary>
        static string documentsPath = string.Empty;

        public static string DocumentsPath {
            get {
                // Mobile platforms use persistent data storage. Elsewhere the user's personal
                // folder is used, or the folder above dataPath if that lookup throws.
                if (string.IsNullOrEmpty(documentsPath)) {
                    if (Application.platform == RuntimePlatform.IPhonePlayer) {
                        documentsPath = Application.persistentDataPath;
                    } else if (Application.platform == RuntimePlatform.Android) {
                        documentsPath = Application.persistentDataPath;
                    } else {
                        try {
                            documentsPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        } catch {
                            documentsPath = Path.Combine(Application.dataPath, "..");
                        }
                    }
                }
                return documentsPath;
            }
        }

        /// <summary>
        /// Computed once as the desktop and then the documents folder, or an empty array if the
        /// lookup throws; either result is cached.
        /// </summary>
        static string[] specialFolders = null;

        public static string[] SpecialFolders {
            get {
                if (specialFolders != null) {
                    return specialFolders;
                }
                try {
                    specialFolders = new string[] { Environment.GetFolderPath(Environment.SpecialFolder.Desktop), DocumentsPath };
                } catch (Exception e) {
                    DebugConsole.LogError ("{0}", e);
                    specialFolders = new string[] { };
                }
                return specialFolders;
            }
        }

        /// <summary>
        /// On iOS and Android DataPath is the documents path; elsewhere it is Unity's data path.
        /// </summary>
        static string DataPath {
            get {
                switch(Application.platform) {
                    case RuntimePlatform.IPhonePlayer:
                        return DocumentsPath;
                    case RuntimePlatform.Android:
                        return DocumentsPath;
                    default:
                        return Application.dataPath;
                }
            }
        }

        public static string StreamingAssetsPath { get { return Application.streamingAssetsPath; } }

        /// <summary>
        /// Replaces ${DataPath} and ${CachePath} with their paths passed through ToUri, and
        /// ${StreamingAssetsPath} with the raw streaming assets path. It then removes any other
        /// ${...} token, so ${Unknown}/x becomes /x. CachePath is read through the Platform
        /// singleton, so Initialize must have run first.
        /// </summary>
        public static string ProcessReplacements(string value) {
            if (string.IsNullOrEmpty(value)) {
                return value;
            }
            value = Regex.Replace(value, @"\${DataPath}", DataPath.ToUri());
            value = Regex.Replace(value, @"\${CachePath}", aux.Singleton<Platform>.Instance.CachePath.ToUri());
            value = Regex.Replace(value, @"\${StreamingAssetsPath}", StreamingAssetsPath);
            value = Regex.Replace(value, @"\${\S*}", string.Empty );
            return value;
        }

        /// <summary>
        /// Asks for confirmation first and quits only when the user accepts.
        /// </summary>
        public static void Quit() {
            Action<bool> onUserChoose = (ok) => {
                if (ok) {
                    Application.Quit();
                }
            };
            MessageBoxWindow.Instance.ShowConfirmation(UserText.ApplicationQuit, onUserChoose);
        }

        /// <summary>
        /// Rescales the screen so that the smaller of its width and height ratios to 1024x768
        /// becomes 1. For 1920x1080, kw is 1.875 and kh is 1.40625, so k is 1.40625 and the new
        /// fullscreen size is 1365x768. Ratios within 5% of 1 are left alone, and a zero-sized
        /// current resolution is only logged.
        /// </summary>
        void checkResolution() {
            Resolution targetResolution = new Resolution {
                width = 1024,
                height = 768
            };
            Resolution currentResolution = Screen.currentResolution;
            if (currentResolution.width == 0 || currentResolution.height == 0) {
                Debug.Log("Unknown current resolution");
                return;
            }
            float kw = (float)currentResolution.width / (float)targetResolution.width;
            float kh = (float)currentResolution.height / (float)targetResolution.height;
            float k = (kw > kh) ? kh : kw;

            if (Mathf.Abs(1f - k) < 0.05f)
                return;

            Resolution newResolution = new Resolution {
                width = Mathf.RoundToInt(currentResolution.width / k),
                height = Mathf.RoundToInt(currentResolution.height / k)
            };
            Debug.Log (string.Format ("Change resolution: {0}/{1} to {2}/{3}", currentResolution.width, currentResolution.height, newResolution.width, newResolution.height));
            Screen.SetResolution(newResolution.width, newResolution.height, true);

            StartCoroutine(updateNewResolution());
        }

        /// <summary>
        /// Reads Screen.currentResolution only after two frames have ended, then refreshes the iGUI
        /// root and raises ResolutionChange synchronously.
        /// </summary>
        IEnumerator updateNewResolution() {
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            Debug.Log (string.Format ("New resolution: {0}/{1}", Screen.currentResolution.width, Screen.currentResolution.height));
            iGUI.iGUIRoot.instance.refresh();
            ResolutionChange ev = new ResolutionChange();
            Events.CallSync(ev);
        }
    }
