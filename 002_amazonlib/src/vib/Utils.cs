/*
 * Gathers process-wide helpers. GlobalConfig loads key=value settings once into a cached
 * dictionary under one lock and rewrites the whole file on each Set, and its typed getters parse
 * values with defaults. LogStopwatch and LogHelper write through Log; LogHelper also adds a file
 * handler and prunes old logs. The remaining helpers cover parallel runs, paths, file names, byte
 * comparison and stream copying.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace vib
{
	// Helpers of the product's core: the global configuration (working folder, server address, log flags, limits),
	// timed log scopes, file and stream helpers.
	public static partial class Utils
	{
		public const string GROUP_DELIMETER = "\u00A7";

		// the product's settings shared by the viewer, the GUI and the library, kept as key=value lines in
		// global.config of the settings folder (JALRINEX_CONFIG_DIR, else the user's local application data)
		public static class GlobalConfig
		{
			[Flags]
			public enum LogFlag { None = 0, NetLog = 1, DbLog = 2, Progress = 4 }

			public enum SettingsMode { Release = 0, Devel = 1, Stage = 2 }

			/// <summary>
			/// Guards values; load runs under it, so the file is read at most once per process.
			/// </summary>
			static readonly object sync = new object();
			/// <summary>
			/// Null until the first Get or Set, and never reloaded after that.
			/// </summary>
			static Dictionary<string, string> values;
			/// <summary>
			/// A cache of the working folder, kept apart from values.
			/// </summary>
			static string workingFolder;

			public static bool IsBinaryConsolidated;

			public static string ConfigFolder
			{
				get
				{
					var dir = System.Environment.GetEnvironmentVariable("JALRINEX_CONFIG_DIR");
					// An unset or empty variable falls back to the user's local application data.
					if (string.IsNullOrEmpty(dir))
						dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Jalrinex");
					return dir;
				}
			}

			static string ConfigPath { get { return Path.Combine(ConfigFolder, "global.config"); } }

			public static string Get(string key, string defaultValue = null)
			{
				lock (sync)
				{
					load();
					string v;
					return values.TryGetValue(key, out v) ? v : defaultValue;
				}
			}

			public static void Set(string key, string value)
			{
				lock (sync)
				{
					load();
					// A null value removes the key.
					if (value == null)
						values.Remove(key);
					else
						values[key] = value;
					EnsureDirectory(ConfigFolder);
					// Every pair is written back as key=value lines, replacing the file; lines
					// that load skipped are not written back.
					var sb = new StringBuilder();
					foreach (var kv in values)
						sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
					File.WriteAllText(ConfigPath, sb.ToString());
				}
			}

			static void load()
			{
				if (values != null)
					return;
				values = new Dictionary<string, string>();
				if (!File.Exists(ConfigPath))
					return;
				foreach (var line in File.ReadAllLines(ConfigPath))
				{
					// Split at the first '=', so a value may itself contain '='. Lines with no
					// '=', or starting with one, are skipped, and a repeated key keeps its last
					// value. Keys and values are trimmed.
					int eq = line.IndexOf('=');
					if (eq > 0)
						values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
				}
			}

			static int getInt(string key, int defaultValue)
			{
				int v;
				// Parsed with the invariant culture; a missing or non-numeric value gives
				// defaultValue.
				return int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : defaultValue;
			}

			// the folder that holds the local copies of the projects
			public static string WorkingFolder
			{
				get
				{
					// Read from the configuration once and then cached; the setter changes only
					// the cache, while SetWindowsWorkingFolder also stores the value.
					if (workingFolder == null)
						workingFolder = WindowsWorkingFolder();
					return workingFolder;
				}
				set { workingFolder = value; }
			}

			public static string WindowsWorkingFolder()
			{
				// Defaults to Projects under the settings folder.
				return Get("working_folder", Path.Combine(ConfigFolder, "Projects"));
			}

			public static void SetWindowsWorkingFolder(string folder)
			{
				Set("working_folder", folder);
				workingFolder = folder;
			}

			// the proxy the web requests go through (proxy_on, proxy_host, proxy_port, proxy_user, proxy_password)
			public static amazon.lib.ProxySetting GetProxySettings()
			{
				// proxy_on must be exactly 1 to count as on, and a missing port reads as 0.
				return new amazon.lib.ProxySetting {
					IsOn = Get("proxy_on") == "1", host = Get("proxy_host"), port = getInt("proxy_port", 0),
					UserName = Get("proxy_user"), Password = Get("proxy_password"),
				};
			}

			public static void SetProxySettings(amazon.lib.ProxySetting proxy)
			{
				Set("proxy_on", proxy.IsOn ? "1" : "0");
				Set("proxy_host", proxy.host);
				// The port is written with the invariant culture, the same culture getInt parses
				// with.
				Set("proxy_port", proxy.port.ToString(CultureInfo.InvariantCulture));
				Set("proxy_user", proxy.UserName);
				Set("proxy_password", proxy.Password);
			}

			/// <summary>
			/// True only when every requested flag is set. E.g. log_flags=3 holds NetLog and DbLog,
			/// so NetLog|Progress gives false; None always gives true.
			/// </summary>
			public static bool HasLogFlags(LogFlag flags) { return ((LogFlag)getInt("log_flags", 0) & flags) == flags; }
			public static int GetSettingsMode() { return getInt("settings_mode", (int)SettingsMode.Release); }
			public static int GetConnectionLimit() { return getInt("connection_limit", 16); }
			public static int GetMaxUploadTasks() { return getInt("max_upload_tasks", 4); }
			public static int GetNumUploadAttemps() { return getInt("upload_attempts", 3); }
		}

		// the cloud server's address and its single sign-on address, kept in the global configuration
		public static void GetServerConfigData(ref string serverUrl, ref string ssoUrl)
		{
			// serverUrl keeps its incoming value as its default; ssoUrl defaults to the resulting
			// server address, not to its own incoming value.
			serverUrl = GlobalConfig.Get("server_url", serverUrl);
			ssoUrl = GlobalConfig.Get("sso_url", serverUrl);
		}

		public static void SetServerConfigData(string serverUrl, string ssoUrl)
		{
			// A null address removes its key from the configuration.
			GlobalConfig.Set("server_url", serverUrl);
			GlobalConfig.Set("sso_url", ssoUrl);
		}

		// writes "<name>: begin" and, when disposed, "<name>: <ms> ms [ExtInfo]"; runs onDispose last
		public sealed class LogStopwatch : IDisposable
		{
			readonly string name;
			readonly Action onDispose;
			/// <summary>
			/// Timing starts when the object is built, before the begin line is written.
			/// </summary>
			readonly Stopwatch sw = Stopwatch.StartNew();
			bool disposed;
			public string ExtInfo;

			public LogStopwatch(string name, Action onDispose = null)
			{
				this.name = name;
				this.onDispose = onDispose;
				Log.Write("{0}: begin", name);
			}

			public long ElapsedMilliseconds { get { return sw.ElapsedMilliseconds; } }

			public void Dispose()
			{
				// Later Dispose calls write nothing and do not run onDispose again.
				if (disposed)
					return;
				disposed = true;
				sw.Stop();
				// ExtInfo, if set at any time before Dispose, is appended after a space.
				Log.Write("{0}: {1} ms{2}", name, sw.ElapsedMilliseconds, ExtInfo == null ? "" : " " + ExtInfo);
				if (onDispose != null)
					onDispose();
			}
		}

		// gathers what the statistics tell of the machine (the application sets it)
		public static Func<SystemInfo> GetHardwareInfo;

		// what the crash and statistics reports tell of the machine
		public class SystemInfo
		{
			public string device_model, os, processor, system_language, system_memory, uniqId,
				video_memory, video_name, video_opengl, video_resolution, word_length;
		}

		// the log file of an application (InitializeLog) and the clean-up of old log files
		public static class LogHelper
		{
			public static string LogFilePath { get; private set; }
			static StreamWriter writer;

			public static string LogFolder { get { return Path.Combine(GlobalConfig.ConfigFolder, "logs"); } }

			public static void InitializeLog(string appName)
			{
				EnsureDirectory(LogFolder);
				// One file per call, named <app>_yyyyMMdd_HHmmss.log from the local time.
				LogFilePath = Path.Combine(LogFolder, string.Format("{0}_{1:yyyyMMdd_HHmmss}.log", appName, DateTime.Now));
				// The file is shared for reading and writing so others can open it, and AutoFlush
				// writes each line at once.
				writer = new StreamWriter(new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
				// Each call adds another handler; the lock on the writer keeps lines written at
				// the same time from interleaving.
				Log.writeLogEvent += line => { lock (writer) writer.WriteLine(line); };
			}

			// the application's log files, newest first
			public static void RequestLogFiles(Action<List<string>> answer)
			{
				var list = new List<string>();
				if (Directory.Exists(LogFolder))
				{
					var files = new List<FileInfo>(new DirectoryInfo(LogFolder).GetFiles("*.log"));
					// Sorted by last write time, newest first; answer is called at once, with an
					// empty list when the folder is missing.
					files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
					list.AddRange(files.ConvertAll(f => f.FullName));
				}
				answer(list);
			}

			// once a day, deletes the oldest log files until they take no more than maxTotalSize bytes
			public static void Cleanup(long maxTotalSize, Func<string> getLastCleanupDate, Action<string> setLastCleanupDate)
			{
				var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
				// The stored date is compared with today's date as yyyy-MM-dd, so a second call on
				// the same day returns early.
				if (getLastCleanupDate() == today || !Directory.Exists(LogFolder))
					return;
				var files = new List<FileInfo>(new DirectoryInfo(LogFolder).GetFiles("*.log"));
				files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
				long total = 0;
				// Sizes add up newest first, and once the running total passes maxTotalSize every
				// older file is deleted except the current log. E.g. with a 10 MB limit and four 4
				// MB files, the third and fourth newest go (totals 12 and 16 MB).
				foreach (var f in files)
				{
					total += f.Length;
					if (total > maxTotalSize && f.FullName != LogFilePath)
						try { f.Delete(); } catch (IOException) { }
				}
				// The date is stored even if some deletions failed.
				setLastCleanupDate(today);
			}
		}

		// runs of outside processes (kept as a namespace of helpers for the callers' alias)
		public static class Process
		{
		}

		// work on many items at once, as many at a time as the configuration allows
		public static class Parallel
		{
			public static void ForEach<T>(IEnumerable<T> items, Action<T> action)
			{
				// Uses the configured connection limit, 16 unless set.
				ForEach(items, action, GlobalConfig.GetConnectionLimit());
			}

			public static void ForEach<T>(IEnumerable<T> items, Action<T> action, int maxAtATime)
			{
				// At least one item runs at a time, even for a limit of 0 or less; the call
				// returns once every item is done.
				var options = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxAtATime) };
				System.Threading.Tasks.Parallel.ForEach(items, options, action);
			}
		}

		// path relative to the folder fromDir (path itself when it is not under it)
		public static string MakeRelativePath(string fromDir, string path)
		{
			// The trailing separator keeps C:\w from matching C:\work\a. The comparison is ordinal
			// and case-sensitive, and a path outside the folder is returned unchanged, not made
			// absolute.
			var root = Path.GetFullPath(fromDir).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
			var full = Path.GetFullPath(path);
			return full.StartsWith(root, StringComparison.Ordinal) ? full.Substring(root.Length) : path;
		}

		public static void EnsureDirectory(string path)
		{
			if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
				Directory.CreateDirectory(path);
		}

		// path with its extension replaced; the extension is given with its dot
		public static string ChangeExtension(string path, string extension)
		{
			if (path == null)
				return null;
			// Only a dot after the last slash of either kind counts, e.g. dir.v1/file gives
			// dir.v1/file.ext instead of cutting the folder name.
			int slash = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
			int dot = path.LastIndexOf('.');
			if (dot > slash)
				path = path.Substring(0, dot);
			return path + extension;
		}

		static readonly char[] invalidFileChars = Path.GetInvalidFileNameChars();

		public static string GetValidFileName(string name)
		{
			var sb = new StringBuilder(name.Length);
			foreach (var c in name)
				sb.Append(Array.IndexOf(invalidFileChars, c) >= 0 || c == '#' || c == '&' ? '_' : c);
			return sb.ToString().Trim();
		}

		public static bool TryDeleteFile(string path)
		{
			try
			{
				// A missing file counts as success; any failure is logged and gives false.
				if (File.Exists(path))
					File.Delete(path);
				return true;
			}
			catch (Exception e)
			{
				Log.Write("TryDeleteFile '{0}': {1}", path, e.Message);
				return false;
			}
		}

		// "1:02.345" (minutes when there are, seconds, milliseconds)
		public static string MillisecToString(long ms)
		{
			var t = TimeSpan.FromMilliseconds(ms);
			// Minutes are total minutes, so 62345 ms gives 1:02.345 and 3723000 ms gives
			// 62:03.000; under a minute, 5200 ms gives 5.200s.
			return t.TotalMinutes >= 1 ? string.Format("{0}:{1:00}.{2:000}", (int)t.TotalMinutes, t.Seconds, t.Milliseconds) : string.Format("{0}.{1:000}s", t.Seconds, t.Milliseconds);
		}

		public static string DataSizeToString(long size)
		{
			return Log.appendSizeString(null, size);
		}

		public static bool IsEquals(byte[] a, byte[] b)
		{
			// The same reference, including both null, is equal; one null or a length difference
			// is not.
			if (a == b)
				return true;
			if (a == null || b == null || a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}

		// copies count bytes from position pos of src to dst through buffer
		public static void Copy(Stream src, Stream dst, long pos, long count, byte[] buffer)
		{
			// Reading starts at pos, wherever src stood, in buffer-sized pieces; a source that
			// ends before count bytes throws EndOfStreamException, after part of the data has
			// already been written to dst.
			src.Position = pos;
			while (count > 0)
			{
				int n = src.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
				if (n <= 0)
					throw new EndOfStreamException();
				dst.Write(buffer, 0, n);
				count -= n;
			}
		}

		public static void Copy(Stream src, Stream dst, byte[] buffer)
		{
			int n;
			// Copies from the current position of src to its end.
			while ((n = src.Read(buffer, 0, buffer.Length)) > 0)
				dst.Write(buffer, 0, n);
		}
	}
}
