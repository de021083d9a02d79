using System.IO;
using ui.common;
using UnityEngine;
using Xunit;
using Program.Tests.Cloud;

namespace Program.Tests.Settings
{
	// The update check (job 33): on leaving INITIALIZATiON the Updater asks the update server (the cloud stand-in, its
	// address the viewer's UpdateServerUrl setting) for the latest build and, when it is newer than the viewer's
	// (viewer.config's Revision, 4021), for the changelog since: the update message box shows it. An equal build
	// shows nothing.
	[Collection("PlayerLoop")]
	public class UpdateCheckTests
	{
		static void Release(CloudStart start, int versionId)
		{
			File.WriteAllText(Path.Combine(start.Cloud.Settings.DataFolder, "releases.json"),
				"[{\"product\":\"viewer\",\"versionId\":4021,\"version\":\"4.0\",\"published\":\"2026-10-01\",\"content\":\"first\"}," +
				"{\"product\":\"viewer\",\"versionId\":" + versionId + ",\"version\":\"4.1\",\"published\":\"2026-12-01\",\"content\":\"<b>Faster</b> sheets\"}]");
		}

		static UpdaterMessageBox StartAndWait(CloudStart start)
		{
			start.StartViewer();
			var box = Object.FindObjectOfType<UpdaterMessageBox>();
			for (int i = 0; i < 100 && !box.Visible; i++)
			{
				System.Threading.Thread.Sleep(20);
				PlayerLoopHost.Run(1);
			}
			return box;
		}

		[Fact]
		public void ANewerBuildOnTheUpdateServerShowsTheUpdateMessageBoxWithItsChangelog()
		{
			using (var start = new CloudStart())
			{
				Release(start, 4022);
				var box = StartAndWait(start);

				Assert.True(box.Visible);
				var message = ((Element)CloudStart.Get(box, "messageLabel")).Title;
				Assert.Contains("Version : 4.1", message);
				Assert.Contains("<color=black>Faster</color> sheets", message);
				Assert.DoesNotContain("first", message);
			}
		}

		[Fact]
		public void TheSameBuildOnTheUpdateServerShowsNoMessageBox()
		{
			using (var start = new CloudStart())
			{
				Release(start, 4021);
				var box = StartAndWait(start);

				Assert.False(box.Visible);
			}
		}
	}
}
