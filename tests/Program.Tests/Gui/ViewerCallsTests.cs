/*
 * Starts the viewer in this process as a Windows player and runs GuiCalls.exe under mono as a
 * separate process. That process sends the GUI's calls through the service and prints each answer
 * as a line. The calls run first with no project open, then with a project locked into
 * ViewerMaster and opened in the marker api. The answers, the markers and their cache file,
 * scene-changed events, activation and exit are all checked. ViewerMaster's static events outlive
 * one viewer start, so they are cleared by reflection before the viewer starts and again in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DorviLin;
using Program.Tests.Service;
using UnityEngine;
using Xunit;

namespace Program.Tests.Gui
{
	// The export GUI's calls of the viewer: the viewer started as the README starts it, after the
	// service stand-in, and an app connected to the service as the GUI connects (tests/GuiCalls) calling the viewer's
	// handlers as 003's AppShareGUIMaster does. Both find the working folder in one config folder (the viewer as a
	// Windows player). Opening a project in the viewer is OpenProjectTests': the test hands the viewer its project as
	// ProjectOpener does once it opens one (LoadedProjectLock, the issues opened).
	[Collection("PlayerLoop")]
	public class ViewerCallsTests : IDisposable
	{
		readonly string config = Path.Combine(Path.GetTempPath(), "config-" + Guid.NewGuid().ToString("N"));
		readonly string data = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
		readonly string saved = Environment.GetEnvironmentVariable("JALRINEX_CONFIG_DIR");

		/// <summary>
		/// The parameter ties the test to the service fixture; the body does not use it.
		/// </summary>
		public ViewerCallsTests(ServiceStandIn service)
		{
			Environment.SetEnvironmentVariable("JALRINEX_CONFIG_DIR", config);
			vib.Utils.GlobalConfig.SetWindowsWorkingFolder(Path.Combine(config, "Projects")); // the viewer's and the GUI's (global.config)
		}

		/// <summary>
		/// The peer passed to OnActivateMarkers; 0 means it was not raised.
		/// </summary>
		int activated;
		void activate(int peer) { activated = peer; }

		public void Dispose()
		{
			// OnExit is private and static, so it is nulled by reflection, dropping the test's
			// exit handler.
			typeof(ViewerMaster).GetField("OnExit", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, null);
			ViewerMaster.OnActivateMarkers -= activate;
			if (ViewerMaster.instance != null)
				ViewerMaster.instance.LoadedProjectUnLock();
			vim.Marker.api.CloseProject();
			vib.Utils.GlobalConfig.Set("working_folder", null);
			Environment.SetEnvironmentVariable("JALRINEX_CONFIG_DIR", saved);
			vib.Utils.GlobalConfig.WorkingFolder = null;
			PlayerPrefs.DeleteAll();
			try { Directory.Delete(config, true); Directory.Delete(data, true); } catch (IOException) { }
		}

		void StartViewer()
		{
			var streamingAssets = Path.Combine(data, "Data", "StreamingAssets");
			Directory.CreateDirectory(streamingAssets);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "StreamingAssets", "viewer.config"), Path.Combine(streamingAssets, "viewer.config"), true);
			PlayerLoopHost.Reset();
			Program.Tests.Viewer.FreshStart.ClearStaticEvents();
			PlayerLoopHost.FixedDeltaTime = 0.05f;
			PlayerLoopHost.SetDataFolder(data);
			Application.platform = RuntimePlatform.WindowsPlayer;
			global::Viewer.Boot.CreateScene();
			PlayerLoopHost.Run(5);
			ServiceLinkTests.RunUntil(() => ServiceClient.Singleton.IsConnected);	// bounded: WaitConnect waits for ever on a link that never answers
			// Asserted, unlike the connect wait above: the master and its appShare must exist
			// before any call.
			Assert.True(ServiceLinkTests.RunUntil(() => ViewerMaster.instance != null && ViewerMaster.instance.appShare != null));
		}

		// The GUI's calls, run by an app connected to the service as the GUI; its answers, one a line.
		List<string> GuiCalls(params string[] calls)
		{
			// Each call is quoted as one argument, so a call holding spaces, such as the marker
			// titles, stays whole.
			var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GuiCalls.exe") + "\" " + string.Join(" ", calls.Select(c => "\"" + c + "\"")))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			var lines = new List<string>();
			using (var process = Process.Start(psi))
			{
				// Output and error lines both go into one list under a lock, since the events come
				// on other threads.
				process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
				process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				// Waiting through RunUntil instead of a bare WaitForExit lets the viewer in this
				// process keep running frames while the child waits on its answers.
				bool exited = ServiceLinkTests.RunUntil(() => process.HasExited, 30000);
				Assert.True(exited, string.Join("\n", lines));
				// Once the process has exited, WaitForExit without a timeout also waits for the
				// redirected streams to finish, so no late line is lost.
				process.WaitForExit();
			}
			lock (lines)
				return new List<string>(lines);
		}

		[Fact]
		public void TheGuisCallsReachTheViewersProjectAndIssues()
		{
			string path = vib.ProjectReference.MakeFilePath("tower");
			// Created and closed before the viewer starts; the viewer is handed it later.
			using (var project = vib.Project.OpenOrCreateFolderStorage(path))
			{
				project.initProjectV4("Tower", true);
				project.Prj4_createRevisionBranch(vib.db.ProjectBranchType.main, false, true);
			}
			// a new viewer process starts without the subscriptions earlier starts made (Platform.Run's)
			foreach (var name in new[] { "OnActivateMarkers", "OnExit" })
				typeof(ViewerMaster).GetField(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, null);
			ViewerMaster.OnActivateMarkers += activate; // before the viewer's own subscriber (Platform: the issue tracker)
			StartViewer();

			// no project open: the viewer tells so
			var answers = GuiCalls("move:1", "branch");
			Assert.Contains("move 0 " + (int)amazon.lib.Result.NO_PROJECT_FILE + " no project open", answers);
			// Only the code is fixed for branch; any text may follow it.
			Assert.Contains(answers, a => a.StartsWith("branch 0 " + (int)amazon.lib.Result.BAD_PROJECT_FILE + " "));

			using (var project = vib.Project.Open(path, null, false, false))
			{
				project.Prj4_selectViewerRevision();
				// The viewer is given the project as its loaded one, and the marker api opens it,
				// before any call that needs a project.
				ViewerMaster.instance.LoadedProjectLock(project);
				vim.Marker.api.OpenProject(project.GetProjectReference(), project, true, true, false);
				// the GUI's export finds the viewer's branch (RequestExport) and makes its import branch (doCreateBranch)
				Assert.Equal(project.currentProjectRev.id, project.Prj4_QueryLastRevision(vib.db.ProjectBranchType.Viewer));
				project.Prj4_createRevisionBranch(vib.db.ProjectBranchType.vt_sync_folder, true, false);
				// The import branch's revision, passed to move as its argument.
				int import = project.Prj4_QueryLastRevision(vib.db.ProjectBranchType.vt_sync_folder);
				int sceneChanged = 0;
				Action changed = () => sceneChanged++;
				vib.Project.OnViewerSceneChanged += changed;
				try
				{
					answers = GuiCalls("activate", "move:0", "move:" + import, "branch", "apply:" + path + ":g-gui:From the GUI", "clashes:" + path + ":g-clash:Clash 1",
						"markers:" + path + ":g-load:Clash 2", "update:" + path, "launchcad:" + Path.Combine(config, "Revit.exe") + ":" + Path.Combine(config, "Tower.rvt"));
				}
				finally
				{
					vib.Project.OnViewerSceneChanged -= changed;
				}

				Assert.Contains("move 0 " + (int)amazon.lib.Result.InvalidState + " no import", answers);
				Assert.Contains("move 0 0 ", answers);
				Assert.Contains("branch 0 0 ", answers);
				Assert.Contains("apply 0 0", answers);
				// clashes must answer exactly these three lines, in this order.
				Assert.Equal(new[] { "clashes start", "clashes end", "clashes done" }, answers.Where(a => a.StartsWith("clashes")));
				Assert.Contains("markers 0 0", answers);
				// The update answer carries the app master's peer id.
				Assert.Contains(answers, a => a.StartsWith("update 0 0 " + ServiceClient.Singleton.appMaster.PeerID + " 0 0 "));
				Assert.Contains("launchcad 0 0", answers);	// no CAD app started: ImportTask.doLaunchCad ends the import
				Assert.True(sceneChanged >= 1);
				var titles = vim.Marker.api.getCache().Markers.Select(m => m.title).ToList();
				Assert.Contains("From the GUI", titles);
				Assert.Contains("Clash 1", titles);
				Assert.Contains("Clash 2", titles);
				// The markers cache sits under the working folder, in a folder named after the
				// project's file name.
				var cacheFile = Path.Combine(vib.Utils.GlobalConfig.WorkingFolder, ".markers_cache", "tower", "markers.json");
				Assert.Contains("Clash 1", File.ReadAllText(cacheFile));
				Assert.True(activated > 0); // Platform opens the scene's issue tracker on it (SceneScreen.OpenWithIssueTracker)

				// exit: told to the viewer's subscriber in place of Platform's Application.Quit, which would end this test
				// process's service link (the viewer program quits on it: README)
				int exits = 0;
				// Clears the viewer's own OnExit subscriber, so only the counter below sees the
				// exit.
				typeof(ViewerMaster).GetField("OnExit", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, null);
				ViewerMaster.OnExit += () => exits++;
				GuiCalls("exit");
				// Waits until the exit has been told exactly once.
				Assert.True(ServiceLinkTests.RunUntil(() => exits == 1));
			}
		}
	}
}
