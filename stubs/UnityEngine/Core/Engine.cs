// Stand-in for the Unity engine (a host these machines lack): Debug (to the console), Time, Application,
// Input and Screen (state the host sets), PlayerPrefs (kept in a file), SystemInfo.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
	public static class Debug
	{
		[ThreadStatic] static bool inHandler;
		/// <summary>
		/// True by default here; in Unity it is false in any player that is not a development
		/// build.
		/// </summary>
		public static bool isDebugBuild { get; set; } = true;
		public static bool developerConsoleVisible { get; set; }
		static void Write(LogType type, object message, string trace)
		{
			string text = message == null ? "Null" : message.ToString();
			var w = type == LogType.Log ? Console.Out : Console.Error;
			w.WriteLine(type == LogType.Log ? text : type + ": " + text);
			if (type == LogType.Exception && !string.IsNullOrEmpty(trace)) w.WriteLine(trace);
			if (inHandler) return;
			inHandler = true;
			try { Application.RaiseLog(text, trace ?? "", type); } finally { inHandler = false; }
		}
		public static void Log(object message) { Write(LogType.Log, message, null); }
		/// <summary>
		/// The context object is ignored by every overload here; in the Unity editor it marks the
		/// object the message belongs to.
		/// </summary>
		public static void Log(object message, Object context) { Write(LogType.Log, message, null); }
		public static void LogWarning(object message) { Write(LogType.Warning, message, null); }
		public static void LogWarning(object message, Object context) { Write(LogType.Warning, message, null); }
		public static void LogError(object message) { Write(LogType.Error, message, null); }
		public static void LogError(object message, Object context) { Write(LogType.Error, message, null); }
		public static void LogException(Exception e) { Write(LogType.Exception, e == null ? null : e.GetType().FullName + ": " + e.Message, e == null ? null : e.StackTrace); }
		public static void LogException(Exception e, Object context) { LogException(e); }
		public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
		public static void LogFormat(Object context, string format, params object[] args) { Log(string.Format(format, args)); }
		public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(format, args)); }
		public static void LogWarningFormat(Object context, string format, params object[] args) { LogWarning(string.Format(format, args)); }
		public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }
		public static void LogErrorFormat(Object context, string format, params object[] args) { LogError(string.Format(format, args)); }
		public static void LogAssertion(object message) { Write(LogType.Assert, message, null); }
		public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
		public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }
		public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message, null); }
		public static void DrawLine(Vector3 start, Vector3 end, Color color = default(Color), float duration = 0f, bool depthTest = true) { }
		public static void DrawRay(Vector3 start, Vector3 dir, Color color = default(Color), float duration = 0f, bool depthTest = true) { }
		public static void Break() { }
		public static void ClearDeveloperConsole() { }
	}

	public static class Time
	{
		static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
		static double lastReal, s_time, s_unscaledTime;
		public static float time { get { return (float)s_time; } }
		public static float unscaledTime { get { return (float)s_unscaledTime; } }
		public static float deltaTime { get; private set; }
		public static float unscaledDeltaTime { get; private set; }
		/// <summary>
		/// Equal to deltaTime here rather than Unity's smoothed value; timeSinceLevelLoad likewise
		/// never restarts when a scene loads.
		/// </summary>
		public static float smoothDeltaTime { get { return deltaTime; } }
		public static float timeSinceLevelLoad { get { return time; } }
		public static int frameCount { get; private set; }
		public static float timeScale { get; set; } = 1f;
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static float maximumDeltaTime { get; set; } = 1f / 3f;
		public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
		internal static void NextFrame(float fixedStep)
		{
			double now = clock.Elapsed.TotalSeconds;
			float dt = fixedStep > 0f ? fixedStep : (frameCount == 0 ? 0.02f : (float)Math.Min(now - lastReal, maximumDeltaTime));
			lastReal = now;
			frameCount++;
			unscaledDeltaTime = dt; s_unscaledTime += dt;
			deltaTime = dt * timeScale; s_time += (double)dt * timeScale;
		}
		internal static void Reset() { s_time = s_unscaledTime = 0; deltaTime = unscaledDeltaTime = 0f; frameCount = 0; timeScale = 1f; }
	}

	public static class Application
	{
		internal static bool s_quitting;
		public delegate void LogCallback(string condition, string stackTrace, LogType type);
		public static event LogCallback logMessageReceived;
		public static event LogCallback logMessageReceivedThreaded;
		[Obsolete] public static void RegisterLogCallback(LogCallback handler) { logMessageReceived += handler; }
		// logMessageReceived runs on the loop's thread: logs from other threads wait for the next frame.
		static readonly System.Collections.Concurrent.ConcurrentQueue<Action> pendingLogs = new System.Collections.Concurrent.ConcurrentQueue<Action>();
		/// <summary>
		/// Unity calls logMessageReceived only for messages logged on the main thread. This stub
		/// instead queues messages from other threads and hands them to that event at the next
		/// FlushLogs, so those handlers see them late rather than never.
		/// </summary>
		internal static void RaiseLog(string condition, string trace, LogType type)
		{
			var t = logMessageReceivedThreaded; if (t != null) t(condition, trace, type);
			if (!PlayerLoopHost.OnLoopThread) { pendingLogs.Enqueue(() => RaiseLog(condition, trace, type, true)); return; }
			RaiseLog(condition, trace, type, true);
		}
		static void RaiseLog(string condition, string trace, LogType type, bool onLoop) { var h = logMessageReceived; if (h != null) h(condition, trace, type); }
		internal static void FlushLogs() { Action a; while (pendingLogs.TryDequeue(out a)) a(); }

		public static RuntimePlatform platform { get; set; } = Environment.OSVersion.Platform == PlatformID.Win32NT ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
		public static bool isEditor { get { return platform == RuntimePlatform.WindowsEditor || platform == RuntimePlatform.OSXEditor || platform == RuntimePlatform.LinuxEditor; } }
		public static bool isMobilePlatform { get { return platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer; } }
		public static bool isConsolePlatform { get { return false; } }
		public static bool isPlaying { get { return true; } }
		/// <summary>
		/// Always true here; Unity's isFocused follows the window's focus.
		/// </summary>
		public static bool isFocused { get { return true; } }
		public static bool runInBackground { get; set; }
		public static bool isQuitting { get { return s_quitting; } }
		public static int targetFrameRate { get; set; } = -1;
		public static StackTraceLogType stackTraceLogType { get; set; }
		// The host's user interface language (English when it names none the engine knows).
		public static SystemLanguage systemLanguage { get; set; } = HostLanguage();
		static SystemLanguage HostLanguage()
		{
			SystemLanguage l;
			var name = CultureInfo.CurrentUICulture.EnglishName.Split(' ', '(')[0];
			return Enum.TryParse(name, out l) ? l : SystemLanguage.English;
		}
		public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
		public static string version { get; set; } = "1.0";
		public static string unityVersion { get { return "5.6.0f3"; } }
		public static string productName { get; set; } = "Viewer";
		public static string companyName { get; set; } = "";
		public static string identifier { get; set; } = "";
		public static string absoluteURL { get; set; } = "";
		public static string dataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "unity-host", "Data").Replace('\\', '/');
		public static string streamingAssetsPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "unity-host", "Data", "StreamingAssets").Replace('\\', '/');
		/// <summary>
		/// These paths sit under the system temporary folder and do not follow companyName or
		/// productName, as Unity's persistentDataPath does on desktop players.
		/// </summary>
		public static string persistentDataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "unity-host", "Persistent").Replace('\\', '/');
		public static string temporaryCachePath { get; internal set; } = Path.Combine(Path.GetTempPath(), "unity-host", "Temp").Replace('\\', '/');
		/// <summary>Ends the host's loop after this frame (OnApplicationQuit is called first).</summary>
		public static void Quit() { PlayerLoopHost.RequestQuit(); }
		/// <summary>
		/// The exit code is ignored, unlike Unity, where it becomes the process's exit code.
		/// </summary>
		public static void Quit(int exitCode) { Quit(); }
		[Obsolete] public static void CancelQuit() { PlayerLoopHost.CancelQuit(); }
		// No browser here: the address is only logged.
		public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }
	}

	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
		public int refreshRate { get; set; }
		public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
	}

	public static class Screen
	{
		public static int width { get; private set; } = 1280;
		public static int height { get; private set; } = 720;
		public static float dpi { get; set; } = 96f;
		public static bool fullScreen { get; set; }
		public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
		public static int sleepTimeout { get; set; }
		public static bool autorotateToPortrait { get; set; }
		public static bool autorotateToPortraitUpsideDown { get; set; }
		public static bool autorotateToLandscapeLeft { get; set; }
		public static bool autorotateToLandscapeRight { get; set; }
		public static Resolution currentResolution { get { return new Resolution { width = width, height = height, refreshRate = 60 }; } }
		public static Resolution[] resolutions { get { return new[] { currentResolution }; } }
		/// <summary>
		/// The size changes at once here; Unity applies SetResolution only when the current frame
		/// ends.
		/// </summary>
		public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
		/// <summary>
		/// The refresh rate is ignored, and currentResolution always reports 60 Hz.
		/// </summary>
		public static void SetResolution(int w, int h, bool full, int refreshRate) { SetResolution(w, h, full); }
	}

	public struct Touch
	{
		public int fingerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 rawPosition { get; set; }
		public Vector2 deltaPosition { get; set; }
		public float deltaTime { get; set; }
		public int tapCount { get; set; }
		public TouchPhase phase { get; set; }
		public float pressure { get; set; }
	}

	public struct LocationInfo
	{
		public float latitude { get; set; }
		public float longitude { get; set; }
		public float altitude { get; set; }
		public float horizontalAccuracy { get; set; }
		public float verticalAccuracy { get; set; }
		public double timestamp { get; set; }
	}
	public enum LocationServiceStatus { Stopped, Initializing, Running, Failed }
	// No location device here: the host may set the data; Start runs only when the user has allowed it.
	public class LocationService
	{
		public bool isEnabledByUser { get; set; }
		public LocationServiceStatus status { get; set; }
		public LocationInfo lastData { get; set; }
		/// <summary>
		/// Status goes straight to Running or Failed, with no Initializing step as on a device, and
		/// the accuracy arguments of the other overloads are dropped.
		/// </summary>
		public void Start() { status = isEnabledByUser ? LocationServiceStatus.Running : LocationServiceStatus.Failed; }
		public void Start(float accuracy) { Start(); }
		public void Start(float accuracy, float distance) { Start(); }
		public void Stop() { status = LocationServiceStatus.Stopped; }
	}

	public static class Input
	{
		static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), cur = new HashSet<KeyCode>(), prev = new HashSet<KeyCode>(), queuedDown = new HashSet<KeyCode>(), queuedUp = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
		static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
		static readonly Dictionary<string, KeyCode[]> buttons = new Dictionary<string, KeyCode[]>
		{
			{ "Fire1", new[] { KeyCode.LeftControl, KeyCode.Mouse0 } }, { "Fire2", new[] { KeyCode.LeftAlt, KeyCode.Mouse1 } }, { "Fire3", new[] { KeyCode.LeftShift, KeyCode.Mouse2 } },
			{ "Jump", new[] { KeyCode.Space } }, { "Submit", new[] { KeyCode.Return, KeyCode.KeypadEnter } }, { "Cancel", new[] { KeyCode.Escape } },
		};
		static readonly Dictionary<string, KeyCode[][]> keyAxes = new Dictionary<string, KeyCode[][]>();
		static Vector3 mouseDelta, lastMousePosition, pointer;
		static bool pointerPlaced;
		static string typed = "";
		// the pointer's position; the first the host gives is where the pointer is, no move
		public static Vector3 mousePosition { get { return pointer; } set { if (!pointerPlaced) lastMousePosition = value; pointerPlaced = true; pointer = value; } }
		public static Vector2 mouseScrollDelta { get; set; }
		public static Touch[] touches { get; set; } = new Touch[0];
		public static int touchCount { get { return touches.Length; } }
		public static Touch GetTouch(int index) { return touches[index]; }
		public static bool touchSupported { get; set; }
		public static bool multiTouchEnabled { get; set; } = true;
		public static bool simulateMouseWithTouches { get; set; } = true;
		public static bool mousePresent { get { return true; } }
		public static Vector3 acceleration { get; set; }
		public static DeviceOrientation deviceOrientation { get; set; }
		public static LocationService location { get; } = new LocationService();
		public static IMECompositionMode imeCompositionMode { get; set; }
		public static Vector2 compositionCursorPos { get; set; }
		public static string compositionString { get { return ""; } }
		public static string inputString { get; private set; } = "";
		public static bool anyKey { get { return cur.Count > 0; } }
		public static bool anyKeyDown { get { return down.Count > 0; } }

		public static bool GetKey(KeyCode key) { return cur.Contains(key); }
		public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
		public static bool GetKeyUp(KeyCode key) { return up.Contains(key); }
		public static bool GetKey(string name) { return GetKey(Parse(name)); }
		public static bool GetKeyDown(string name) { return GetKeyDown(Parse(name)); }
		public static bool GetKeyUp(string name) { return GetKeyUp(Parse(name)); }
		public static bool GetMouseButton(int b) { return GetKey(KeyCode.Mouse0 + b); }
		public static bool GetMouseButtonDown(int b) { return GetKeyDown(KeyCode.Mouse0 + b); }
		public static bool GetMouseButtonUp(int b) { return GetKeyUp(KeyCode.Mouse0 + b); }
		public static bool GetButton(string name) { return Keys(name).Any(GetKey); }
		public static bool GetButtonDown(string name) { return Keys(name).Any(GetKeyDown); }
		public static bool GetButtonUp(string name) { return Keys(name).Any(GetKeyUp); }
		public static float GetAxis(string name)
		{
			float v; KeyCode[][] k;
			if (axes.TryGetValue(name, out v)) return v;
			// the input manager's axes: key axes from their keys, the mouse's from its motion this frame (sensitivity 0.1)
			if (keyAxes.TryGetValue(name, out k)) return (k[0].Any(GetKey) ? 1f : 0f) - (k[1].Any(GetKey) ? 1f : 0f);
			if (name == "Mouse X") return mouseDelta.x * 0.1f;
			if (name == "Mouse Y") return mouseDelta.y * 0.1f;
			if (name == "Mouse ScrollWheel") return mouseScrollDelta.y;
			// An axis name nobody set gives 0 here, where Unity throws ArgumentException. The
			// usual Horizontal and Vertical axes also give 0 until the host adds them with
			// HostSetAxisKeys.
			return 0f;
		}
		public static float GetAxisRaw(string name) { return GetAxis(name); }
		public static void ResetInputAxes() { axes.Clear(); held.Clear(); cur.Clear(); }
		/// <summary>
		/// A button name that was never set yields no keys, so every GetButton call returns false;
		/// Unity throws ArgumentException for a button that is not set up.
		/// </summary>
		static IEnumerable<KeyCode> Keys(string button) { KeyCode[] k; return buttons.TryGetValue(button, out k) ? k : new KeyCode[0]; }
		static KeyCode Parse(string name)
		{
			var n = name.Replace(" ", "");
			if (n.Length == 1 && char.IsDigit(n[0])) return KeyCode.Alpha0 + (n[0] - '0');
			// A name that does not parse gives KeyCode.None, which no key set holds, so
			// GetKey(string) returns false where Unity throws ArgumentException. For example,
			// "left shift" becomes "leftshift", then "LeftShift", and parses to KeyCode.LeftShift.
			KeyCode k; return Enum.TryParse(n == "enter" ? "Return" : n.Replace("left", "Left").Replace("right", "Right"), true, out k) ? k : KeyCode.None;
		}

		// The host's side: what the user presses; a press and a release before the next frame still count. A key pressed
		// is also the GUI's key-down event, a mouse button pressed or released the GUI's mouse down or up where the
		// pointer is, as the player sends them to OnGUI. Return and Backspace are also typed text ("\n", "\b"), as the player gives them.
		public static void HostPress(KeyCode key) { held.Add(key); queuedDown.Add(key); typed += key == KeyCode.Return || key == KeyCode.KeypadEnter ? "\n" : key == KeyCode.Backspace ? "\b" : ""; PlayerLoopHost.QueueEvent(key < KeyCode.Mouse0 ? new Event { type = EventType.KeyDown, keyCode = key } : MouseEvent(EventType.MouseDown, key)); }
		public static void HostRelease(KeyCode key) { held.Remove(key); queuedUp.Add(key); if (key >= KeyCode.Mouse0) PlayerLoopHost.QueueEvent(MouseEvent(EventType.MouseUp, key)); }
		static Event MouseEvent(EventType type, KeyCode button) { return new Event { type = type, button = button - KeyCode.Mouse0, mousePosition = new Vector2(pointer.x, Screen.height - pointer.y) }; }
		public static void HostSetAxis(string name, float value) { axes[name] = value; }
		public static void HostSetButton(string name, params KeyCode[] keys) { buttons[name] = keys; }
		// an input manager axis of keys (also a button of them)
		public static void HostSetAxisKeys(string name, KeyCode[] positive, KeyCode[] negative) { keyAxes[name] = new[] { positive, negative }; buttons[name] = positive.Concat(negative).ToArray(); }
		// typed text: each character is also the GUI's key-down event with the character (no key code), as the player sends it
		public static void HostType(string text) { typed += text; foreach (var c in text) PlayerLoopHost.QueueEvent(new Event { type = EventType.KeyDown, character = c }); }
		internal static void NextFrame()
		{
			prev.Clear(); prev.UnionWith(cur);
			cur.Clear(); cur.UnionWith(held); cur.UnionWith(queuedDown);
			down.Clear(); down.UnionWith(cur.Where(k => !prev.Contains(k))); down.UnionWith(queuedDown);
			up.Clear(); up.UnionWith(prev.Where(k => !cur.Contains(k)));
			queuedDown.Clear(); queuedUp.Clear();
			inputString = typed; typed = "";
			mouseDelta = mousePosition - lastMousePosition; lastMousePosition = mousePosition;
		}
		internal static void Reset() { held.Clear(); cur.Clear(); prev.Clear(); queuedDown.Clear(); queuedUp.Clear(); down.Clear(); up.Clear(); axes.Clear(); typed = inputString = ""; mousePosition = mouseDelta = lastMousePosition = Vector3.zero; pointerPlaced = false; mouseScrollDelta = Vector2.zero; touches = new Touch[0]; }
	}

	// Kept in a text file (one "type<TAB>key<TAB>value" a line, escaped) under persistentDataPath; written by Save and at quit.
	public static class PlayerPrefs
	{
		static readonly object sync = new object();
		static Dictionary<string, object> values;
		static string file;
		static Dictionary<string, object> Values { get { if (values == null) Load(file ?? Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt")); return values; } }

		internal static void Load(string path)
		{
			lock (sync)
			{
				file = path; values = new Dictionary<string, object>();
				if (!File.Exists(path)) return;
				foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
				{
					var p = line.Split('\t'); if (p.Length != 3) continue;
					string k = Unescape(p[1]), v = Unescape(p[2]);
					if (p[0] == "i") values[k] = int.Parse(v, CultureInfo.InvariantCulture);
					else if (p[0] == "f") values[k] = float.Parse(v, CultureInfo.InvariantCulture);
					else values[k] = v;
				}
			}
		}
		public static void Save()
		{
			lock (sync)
			{
				var sb = new StringBuilder();
				foreach (var kv in Values)
				{
					string t = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
					string v = kv.Value is float ? ((float)kv.Value).ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
					sb.Append(t).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(v)).Append('\n');
				}
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
			}
		}
		static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }
		static string Unescape(string s)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
				char c = s[++i]; sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
			}
			return sb.ToString();
		}
		static T Get<T>(string key, T defaultValue) { lock (sync) { object v; return Values.TryGetValue(key, out v) && v is T ? (T)v : defaultValue; } }
		static void Set(string key, object value) { lock (sync) Values[key] = value; }
		public static int GetInt(string key) { return Get(key, 0); }
		public static int GetInt(string key, int defaultValue) { return Get(key, defaultValue); }
		public static float GetFloat(string key) { return Get(key, 0f); }
		public static float GetFloat(string key, float defaultValue) { return Get(key, defaultValue); }
		public static string GetString(string key) { return Get(key, ""); }
		public static string GetString(string key, string defaultValue) { return Get(key, defaultValue); }
		public static void SetInt(string key, int value) { Set(key, value); }
		public static void SetFloat(string key, float value) { Set(key, value); }
		public static void SetString(string key, string value) { Set(key, value ?? ""); }
		public static bool HasKey(string key) { lock (sync) return Values.ContainsKey(key); }
		public static void DeleteKey(string key) { lock (sync) Values.Remove(key); }
		public static void DeleteAll() { lock (sync) Values.Clear(); }
	}

	public static class SystemInfo
	{
		// A stable hash of the machine's id (/etc/machine-id where there is one, else its name).
		public static string deviceUniqueIdentifier
		{
			get
			{
				string id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
				using (var sha = System.Security.Cryptography.SHA1.Create())
					return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(id)).Select(b => b.ToString("x2")));
			}
		}
		public static string deviceModel { get { return "PC"; } }
		public static string deviceName { get { return Environment.MachineName; } }
		public static DeviceType deviceType { get { return DeviceType.Desktop; } }
		public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
		public static OperatingSystemFamily operatingSystemFamily { get { return Environment.OSVersion.Platform == PlatformID.Win32NT ? OperatingSystemFamily.Windows : OperatingSystemFamily.Linux; } }
		public static string processorType { get { return Environment.Is64BitProcess ? "x64" : "x86"; } }
		public static int processorCount { get { return Environment.ProcessorCount; } }
		// In megabytes, from /proc/meminfo where there is one.
		public static int systemMemorySize
		{
			get
			{
				// Where /proc/meminfo is missing, as on Windows, the result is a fixed 8192
				// instead of the machine's real memory, which Unity reports. The file gives
				// kilobytes, so "MemTotal: 16384000 kB" becomes 16000.
				try { var line = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")); return (int)(long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024); }
				catch (Exception) { return 8192; }
			}
		}
		public static int graphicsMemorySize { get; set; } = 1024;
		public static string graphicsDeviceName { get { return "None (no renderer)"; } }
		public static string graphicsDeviceVersion { get { return "None"; } }
		public static int graphicsShaderLevel { get { return 50; } }
		public static bool supportsImageEffects { get { return false; } }
		public static bool supportsRenderTextures { get { return false; } }
		public static int maxTextureSize { get { return 8192; } }
	}
}
