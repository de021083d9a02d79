using System.IO;
using ui.common;
using UnityEngine;
using Xunit;
using Program.Tests.Cloud;

namespace Program.Tests.Settings
{
	// The update check: on leaving INITIALIZATiON the Updater asks the update server (the cloud stand-in, its
	// address the viewer's UpdateServerUrl setting) for the latest build and, when it is newer than the viewer's
	// (viewer.config's Revision, 4021), for the changelog since: the update message box shows it (its later keeps the
	// update offered, its skip skips that build). An equal build shows nothing.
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

				// later (the mouse at its button) leaves the update offered at the next start; skip skips it
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(box, "laterButton"));
				Assert.False(box.Visible);
				box = StartAndWait(start);
				Assert.True(box.Visible);
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(box, "skipButton"));
				Assert.False(box.Visible);
				Assert.False(StartAndWait(start).Visible);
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
