/*
 * Prepares one isolated viewer start for the scene tests. The constructor copies the shipped
 * StreamingAssets tree into a fresh temp folder. StartViewer adds settings to that copied
 * viewer.config, clears static state an earlier start left behind, overrides the platform and
 * boots the scene. Dispose closes the scene and undoes each of those changes. The static helpers
 * give tests the current feature state, timed frame running, private member reads and the camera
 * rig, and they assume StartViewer has already run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Program.Tests.Scene
{
	// The README's start for the 3D scene: the viewer (Boot + the player loop, the local service started by the
	// PlayerLoop collection) on a data folder of its own holding the shipped StreamingAssets (viewer.config, the demo
	// project); the project to open is named as fileToOpenUrl= names it (StartupSettings.ProjectToOpen, set from
	// viewer.config here: a test process has no command line of its own). Dispose closes the scene and clears what a
	// fresh process would not hold.
	sealed class SceneStart : IDisposable
	{
		/// <summary>
		/// A new Guid per instance keeps starts from sharing files; Dispose removes the folder.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "viewer-scene-" + Guid.NewGuid().ToString("N"));

		public string StreamingAssets { get { return Path.Combine(Folder, "Data", "StreamingAssets"); } }

		/// <summary>The shipped demo project's file in this start's StreamingAssets.</summary>
		public string DemoProject { get { return Path.Combine(StreamingAssets, "demo_project", "demo.vimproj"); } }

		/// <summary>
		/// Initialised here, so Dispose restores the real platform even when StartViewer never ran.
		/// </summary>
		RuntimePlatform hostPlatform = Application.platform;

		public SceneStart()
		{
			var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "StreamingAssets");
			foreach (var file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
			{
				// The relative path is found by cutting the shipped root's length plus one for the
				// separator, so shipped\demo_project\demo.vimproj becomes
				// StreamingAssets\demo_project\demo.vimproj.
				var copy = Path.Combine(StreamingAssets, file.Substring(shipped.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				// File.Copy without overwrite would throw on an existing file; the fresh Guid
				// folder starts empty.
				File.Copy(file, copy);
			}
		}

		/// <summary>Starts the viewer, opening projectFile (null: none) as fileToOpenUrl= does.</summary>
		public void StartViewer(string projectFile, string afterLoadingSceneMode = null, RuntimePlatform platform = RuntimePlatform.OSXPlayer)
		{
			var configPath = Path.Combine(StreamingAssets, "viewer.config");
			var config = File.ReadAllText(configPath);
			var extra = "";
			if (projectFile != null)
				extra += "  <setting name=\"ProjectToOpen\">" + projectFile + "</setting>\n";
			if (afterLoadingSceneMode != null)
				extra += "  <setting name=\"AfterLoadingSceneMode\">" + afterLoadingSceneMode + "</setting>\n";
			// The new settings go just before the closing settings tag, so the config must contain
			// that tag; a second call on the same start would add them again.
			File.WriteAllText(configPath, config.Replace("</settings>", extra + "</settings>"));
			// Static state lives on between tests in one process, so the server URL, current user,
			// player loop and static events are cleared before booting.
			amazon.lib.Web.ServerUrl = null;
			vim.UserInfo.CurrentUser = null;
			PlayerLoopHost.Reset();
			Program.Tests.Viewer.FreshStart.ClearStaticEvents();
			// a new process finds the camera rig anew: UnityHelpers keeps the last start's objects it found
			foreach (var field in typeof(aux.UnityHelpers).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
				if (typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType) || field.FieldType.IsArray && typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType.GetElementType()))
					field.SetValue(null, null);
			// Each fixed step is 0.05 seconds, so 20 frames stand for one second of scene time.
			PlayerLoopHost.FixedDeltaTime = 0.05f;
			PlayerLoopHost.SetDataFolder(Folder);
			// The real platform is saved just before it is overridden; Android selects the touch
			// path, and OSXPlayer is the default.
			hostPlatform = Application.platform;
			Application.platform = platform;
			global::Viewer.Boot.CreateScene();
			// Five frames let Boot start the scene before callers begin polling with RunUntil.
			PlayerLoopHost.Run(5);
		}

		public static string State
		{
			get { return application.logic.FeaturesController.Instance.CurrentState.ToString(); }
		}

		/// <summary>Runs frames (at the loop's fixed step, with real time passing for the scene's threads) until done.</summary>
		public static bool RunUntil(Func<bool> done, int timeoutMs = 20000)
		{
			return Program.Tests.Service.ServiceLinkTests.RunUntil(done, timeoutMs);
		}

		public static object Get(object target, string member)
		{
			return Program.Tests.Cloud.CloudStart.Get(target, member);
		}

		public static Transform Rig
		{
			get { return GameObject.Find("InteractiveCamera").transform; }
		}

		public void Dispose()
		{
			if (SceneBuilder2.Instance != null)
				SceneBuilder2.Instance.Close();
			// The startup settings are static, so they are reset here; otherwise the next start
			// would open the same project again.
			config.StartupSettings.ProjectToOpen = null;
			config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.None;
			PlayerPrefs.DeleteAll();
			PlayerLoopHost.Reset();
			Application.platform = hostPlatform;
			try
			{
				// A delete that fails because a file is still in use is ignored, and the temp
				// folder then stays behind.
				Directory.Delete(Folder, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
