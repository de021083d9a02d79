/*
 * Puts three aged logs of 13 MB in all into the log folder under a temporary config folder, then
 * boots the viewer as a Windows player and checks which ones remain. A 20 MB log is then added and
 * the viewer boots again the same day. The constructor points JALRINEX_CONFIG_DIR at the temporary
 * folder; Dispose restores it, clears PlayerPrefs and deletes both folders.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace Program.Tests.Gui
{
	// The apps' logs (the viewer's and the GUI's jobs', one logs folder under the config folder) are cleaned at start,
	// once a day: the oldest files go until the rest take no more than 10 MB. Run through the viewer's start as a
	// Windows player (the viewer keeps logs there only), which keeps its cleanup date in PlayerPrefs (the GUI keeps it
	// in the user's registry: Usr).
	[Collection("PlayerLoop")]
	public class LogCleanupTests : IDisposable
	{
		readonly string config = Path.Combine(Path.GetTempPath(), "config-" + Guid.NewGuid().ToString("N"));
		readonly string data = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Captured when the field is initialized, before the constructor changes the variable.
		/// </summary>
		readonly string saved = Environment.GetEnvironmentVariable("JALRINEX_CONFIG_DIR");

		public LogCleanupTests()
		{
			Environment.SetEnvironmentVariable("JALRINEX_CONFIG_DIR", config);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("JALRINEX_CONFIG_DIR", saved);
			PlayerPrefs.DeleteAll();
			try { Directory.Delete(config, true); Directory.Delete(data, true); } catch (IOException) { }
		}

		void StartViewer()
		{
			// Saved before each boot, so the cleanup date written by an earlier start is there for
			// the next.
			PlayerPrefs.Save();
			var streamingAssets = Path.Combine(data, "Data", "StreamingAssets");
			Directory.CreateDirectory(streamingAssets);
			// The boot reads viewer.config from the data folder's StreamingAssets, so it is copied
			// there from the test output.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "StreamingAssets", "viewer.config"), Path.Combine(streamingAssets, "viewer.config"), true);
			PlayerLoopHost.Reset();
			PlayerLoopHost.FixedDeltaTime = 0.05f;
			PlayerLoopHost.SetDataFolder(data);
			Application.platform = RuntimePlatform.WindowsPlayer;
			global::Viewer.Boot.CreateScene();
			PlayerLoopHost.Run(3);
		}

		string OldLog(string name, long bytes, int daysAgo)
		{
			var path = Path.Combine(vib.Utils.LogHelper.LogFolder, name);
			Directory.CreateDirectory(vib.Utils.LogHelper.LogFolder);
			using (var f = File.Create(path))
				f.SetLength(bytes);
			// A log's age comes from its last write time.
			File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysAgo));
			return path;
		}

		[Fact]
		public void TheOldestLogsPastTenMegabytesGoOnceADay()
		{
			const long MB = 1024 * 1024;
			// 6 + 6 + 1 = 13 MB is over 10. Removing only the oldest leaves 7 MB, so the other two
			// stay.
			var oldest = OldLog("gui_shedule_20261201_010000.log", 6 * MB, 3);
			var older = OldLog("gui_export_20261202_010000.log", 6 * MB, 2);
			var old = OldLog("viewer_20261203_010000.log", 1 * MB, 1);
			StartViewer();

			Assert.False(File.Exists(oldest));
			Assert.True(File.Exists(older));
			Assert.True(File.Exists(old));
			Assert.StartsWith(vib.Utils.LogHelper.LogFolder, vib.Utils.LogHelper.LogFilePath);

			// This 20 MB log alone is over the limit, but the second boot falls on the same day,
			// so no cleanup runs.
			var big = OldLog("gui_edit_20261130_010000.log", 20 * MB, 4);
			StartViewer();

			Assert.True(File.Exists(big)); // cleaned today already
		}
	}
}
