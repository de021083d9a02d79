/*
 * Tests opening a project through the viewer's start: by double click in the gallery, passed at
 * start through StartupSettings.ProjectToOpen, a cloud project synced through the service, and a
 * path that does not exist. The ServiceStandIn arrives through the constructor as an xUnit
 * fixture, and tests read its Output lines to see what the service did. ProjectToOpen is static,
 * so each test that sets it clears it in a finally right after the start, or later tests would
 * open it too. CloseLoaded, also used by the other test classes, frees what a loaded project
 * holds.
 */
using System;
using System.IO;
using System.Linq;
using Program.Tests.Cloud;
using ui.common;
using ui.screens.gallery.mvc;
using UnityEngine;
using Xunit;

namespace Program.Tests.Service
{
	// Opening a project through the viewer's start with the local service and the cloud stand-in running: a local
	// project picked in the gallery, or passed at start (fileToOpenUrl=, which sets StartupSettings.ProjectToOpen),
	// opens under the progress screen and ends loaded; the service holds its lock for the viewer.
	[Collection("PlayerLoop")]
	public class OpenProjectTests
	{
		readonly ServiceStandIn service;

		public OpenProjectTests(ServiceStandIn service)
		{
			this.service = service;
		}

		/// <summary>What the viewer's quit would free: the project's lock at the service and its issues (static).</summary>
		internal static void CloseLoaded()
		{
			// The viewer releases the service's lock on the loaded project, then the Marker API's
			// project is closed.
			DorviLin.ViewerMaster.instance.LoadedProjectUnLock();
			vim.Marker.api.CloseProject();
		}

		static vib.Project Loaded
		{
			get { return ProjectOpener.Instance.LoadedProject; }
		}

		[Fact]
		public void ALocalProjectDoubleClickedInTheGalleryOpensAndTheServiceLocksItForTheViewer()
		{
			using (var start = new CloudStart())
			{
				GalleryTests.ForgetProjects();
				GalleryTests.MakeLocalProject(start, "Harbour office");
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				// A view must exist before the double click, which acts on the element's view.
				Assert.True(ServiceLinkTests.RunUntil(() => GalleryTests.Elements().Any(e => e.View != null)));

				Program.Tests.Galleries.ScreenshotsTests.DoubleClick(GalleryTests.Elements().Single(e => e.Title == "Harbour office"));

				Assert.True(ServiceLinkTests.RunUntil(() => Loaded != null));
				Assert.Equal("Harbour office", Loaded.Title);
				// The project's folder name identifies it both in the service's "LockHostProject"
				// log line and in the viewer's IsLockHost check.
				var folder = Loaded.GetProjectReference().FolderName;
				Assert.True(service.WaitFor("LockHostProject " + folder + ": held by"), string.Join("\n", service.Output));
				Assert.True(ServiceLinkTests.RunUntil(() => DorviLin.ViewerMaster.instance.appShare.IsLockHost("LockHostProject", folder)));
				CloseLoaded();
			}
		}

		/// <summary>A copy of the shipped demo project, passed as fileToOpenUrl= passes it.</summary>
		static void PassDemoCopy(CloudStart start)
		{
			GalleryTests.ForgetProjects();
			// The shipped demo is looked for next to the test binaries, under
			// Data/StreamingAssets/demo_project.
			var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "StreamingAssets", "demo_project");
			foreach (var file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
			{
				// Each file keeps its path relative to the demo folder: Substring(shipped.Length +
				// 1) drops the folder and its separator, so shipped/sub/a becomes "demo
				// copy"/sub/a.
				var copy = Path.Combine(start.ViewerFolder, "demo copy", file.Substring(shipped.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}
			config.StartupSettings.ProjectToOpen = Path.Combine(start.ViewerFolder, "demo copy", "demo.vimproj");
		}

		// With no stored session, a copy of the demo project passed at start opens under the login screen, whose
		// expiry message the progress screen's box shows; signed in, the 3D button loads the scene: that box's OK,
		// pressed while the scene loads, only closes it (the answer goes to no load but the one that asked).
		[Fact]
		public void ALocalProjectPassedAtStartOpensAndItsSceneLoadsAfterTheSignIn()
		{
			using (var start = new CloudStart())
			{
				PassDemoCopy(start);
				UserInteractionController ask;
				Element message;
				try
				{
					start.StartViewer();
					// The progress screen's private userInteraction controller holds the message
					// box the test reads and answers.
					ask = (UserInteractionController)CloudStart.Get(UnityEngine.Object.FindObjectOfType<ui.screens.ProgressScreenController>(), "userInteraction");
					message = (Element)CloudStart.Get(ask, "messageElement");
					// Both must hold at once: the project loaded and the box showing the
					// expired-login text.
					Assert.True(ServiceLinkTests.RunUntil(() => Loaded != null && message.Title == aux.UserText.loginInformationHasExpired), message.Title + " / " + (Loaded != null) + " / " + CloudStart.State);
				}
				finally
				{
					config.StartupSettings.ProjectToOpen = null;
				}
				Assert.Equal("Demo building", Loaded.Title);

				CloudStart.LogIn("bo@example.org", "secret");
				Program.Tests.Tools.LayersTests.ClickAt((Area)CloudStart.Get(UnityEngine.Object.FindObjectOfType<SuperTopToolbar>(), "mode3d"));
				Assert.Equal("PROGRESS_SCREEN", CloudStart.State);
				Assert.False(((Animatable)CloudStart.Get(ask, "containerAnimation")).OriginalState);	// the box shows
				Program.Tests.Tools.LayersTests.ClickAt((Element)CloudStart.Get(ask, "cancelElement"));	// its one button, OK
				Assert.True(ServiceLinkTests.RunUntil(() => CloudStart.State == "SELECT_NAVIGATION_MODE_SCREEN"), CloudStart.State);
				Assert.True(SceneBuilder2.Instance.IsSceneLoaded);
				SceneBuilder2.Instance.Close();
				CloseLoaded();
			}
		}

		// With no stored session, the demo project passed at start to open in 3D shows the login over the navigation mode
		// screen: signed in with the mouse and keys, a mode picked and the next button, the scene screen shows the project.
		[Fact]
		public void ALocalProjectPassedAtStartIn3DOpensAfterTheSignInAndTheNavigationMode()
		{
			using (var start = new CloudStart())
			{
				PassDemoCopy(start);
				try
				{
					// The extra setting makes the viewer go to 3D after loading, which brings up
					// the navigation mode screen.
					start.StartViewer(settings: "<setting name=\"AfterLoadingSceneMode\">Mode3d</setting>");
					Assert.True(ServiceLinkTests.RunUntil(() => CloudStart.State == "SELECT_NAVIGATION_MODE_SCREEN"), CloudStart.State);
				}
				finally
				{
					config.StartupSettings.ProjectToOpen = null;
				}

				CloudStart.LogIn("bo@example.org", "secret");
				// Only the signed-in account has a session at the cloud.
				Assert.Equal(new[] { "bo@example.org" }, start.Cloud.Store.SessionEmails());
				var screen = CloudStart.Instance("ui.screens.SelectNavigationModeScreen");
				var modes = (RadioGroupItem[])CloudStart.Get(CloudStart.Get(screen, "navigationModeRadioGroup"), "items");
				// The mode's radio item is picked by the enum's value used as index into the
				// group's items.
				Program.Tests.Tools.LayersTests.ClickAt(modes[(int)settings.NavigationModeEnum.Revit].holder);
				Program.Tests.Tools.LayersTests.ClickAt((Area)CloudStart.Get(screen, "nextButton"));
				Assert.Equal("SCENE_SCREEN", CloudStart.State);
				// The picked mode must end up in the current settings.
				Assert.Equal(settings.NavigationModeEnum.Revit, aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode);
				Assert.Equal("Demo building", Loaded.Title);
				Assert.True(SceneBuilder2.Instance.IsSceneLoaded);
				SceneBuilder2.Instance.Close();
				CloseLoaded();
			}
		}

		// A cloud project picked in the gallery syncs through the service: the viewer takes the project's database
		// lock (LockHostDB) and asks the service for the uploader, which is the WPF GUI and does not run here; the
		// service answers none, so the sync ends without a project loaded. On a busy machine the lock's answer can
		// come before the viewer's request for it has returned: here the viewer's thread is held up after sending it.
		[Fact]
		public void ACloudProjectSyncRunsToTheServiceWhichHasNoUploader()
		{
			// Send is wrapped so it delays the caller after a sent message of this type whose RPC
			// method is "rpcLockHostDB"; the original is restored in finally, since the field is
			// static.
			var send = DorviLin.AppCommon.Send;
			DorviLin.AppCommon.Send = msg =>
			{
				bool sent = send(msg);
				if (msg.type == 190 && DorviLin.MsgRPC.Deserialize(msg.buf).method == "rpcLockHostDB")
					System.Threading.Thread.Sleep(500);
				return sent;
			};
			try
			{
				using (var start = new CloudStart())
				{
					GalleryTests.ForgetProjects();
					GalleryTests.AddCloudProject(start, "p-school", "Riverside school", 1);
					start.StartViewer();
					CloudStart.LogIn("bo@example.org", "secret");
					Assert.True(ServiceLinkTests.RunUntil(() => GalleryTests.Elements().Any(e => e.View != null)));
					var element = GalleryTests.Elements().Single();
					int seen;
					// The count is taken under the same lock the check below uses, so only lines
					// written after it are searched.
					lock (service.Output)
						seen = service.Output.Count;	// the service's lines of this open only
					Program.Tests.Galleries.ScreenshotsTests.DoubleClick(element);

					// Skip(seen) restricts the search to lines logged after the double click.
					Func<string, bool> logged = text => { lock (service.Output) return service.Output.Skip(seen).Any(l => l.Contains(text)); };
					Assert.True(ServiceLinkTests.RunUntil(() => logged("no uploader"), 15000), string.Join("\n", service.Output));
					Assert.True(logged("LockHostDB "));
					// The condition never holds, so this only runs the loop for its time limit,
					// giving a late load the chance to show before the null check.
					ServiceLinkTests.RunUntil(() => false, 1000);
					Assert.Null(Loaded);
				}
			}
			finally
			{
				DorviLin.AppCommon.Send = send;
			}
		}

		[Fact]
		public void APassedPathThatDoesNotExistEndsInTheCodesErrorAndNoProjectLoaded()
		{
			using (var start = new CloudStart())
			{
				GalleryTests.ForgetProjects();
				// No file is made at this path, so the start is handed a project that does not
				// exist.
				var missing = Path.Combine(start.ViewerFolder, "Persistent", "Nowhere.vimproj");
				config.StartupSettings.ProjectToOpen = missing;
				try
				{
					start.StartViewer();
					// The loop simply runs for its time limit, as there is no state to wait for.
					ServiceLinkTests.RunUntil(() => false, 1500);
				}
				finally
				{
					config.StartupSettings.ProjectToOpen = null;
				}
				Assert.Null(Loaded);
			}
		}
	}
}
