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
	// Job 5 (open a project) through the viewer's start with the local service and the cloud stand-in running: a local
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
				GalleryTests.LogIn("bo@example.org", "secret");
				Assert.True(ServiceLinkTests.RunUntil(() => GalleryTests.Elements().Any(e => e.View != null)));

				var element = GalleryTests.Elements().Single(e => e.Title == "Harbour office");
				var holder = (Area)typeof(GalleryElementView).GetProperty("Holder", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(element.View, null);
				holder.FireOnDoubleClick();

				Assert.True(ServiceLinkTests.RunUntil(() => Loaded != null));
				Assert.Equal("Harbour office", Loaded.Title);
				var folder = Loaded.GetProjectReference().FolderName;
				Assert.True(service.WaitFor("LockHostProject " + folder + ": held by"), string.Join("\n", service.Output));
				Assert.True(ServiceLinkTests.RunUntil(() => DorviLin.ViewerMaster.instance.appShare.IsLockHost("LockHostProject", folder)));
				CloseLoaded();
			}
		}

		[Fact]
		public void ALocalProjectPassedAtStartOpensToTheLoadedState()
		{
			using (var start = new CloudStart())
			{
				GalleryTests.ForgetProjects();
				config.StartupSettings.ProjectToOpen = GalleryTests.MakeLocalProject(start, "Depot");
				try
				{
					start.StartViewer();
					Assert.True(ServiceLinkTests.RunUntil(() => Loaded != null));
				}
				finally
				{
					config.StartupSettings.ProjectToOpen = null;
				}
				Assert.Equal("Depot", Loaded.Title);
				CloseLoaded();
			}
		}

		// A cloud project picked in the gallery syncs through the service: the viewer takes the project's database
		// lock (LockHostDB) and asks the service for the uploader, which is the WPF GUI and does not run here; the
		// service answers none, so the sync ends without a project loaded.
		[Fact]
		public void ACloudProjectSyncRunsToTheServiceWhichHasNoUploader()
		{
			using (var start = new CloudStart())
			{
				GalleryTests.ForgetProjects();
				GalleryTests.AddCloudProject(start, "p-school", "Riverside school", 1);
				start.StartViewer();
				GalleryTests.LogIn("bo@example.org", "secret");
				Assert.True(ServiceLinkTests.RunUntil(() => GalleryTests.Elements().Any(e => e.View != null)));
				var element = GalleryTests.Elements().Single();
				var holder = (Area)typeof(GalleryElementView).GetProperty("Holder", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(element.View, null);
				holder.FireOnDoubleClick();

				Assert.True(ServiceLinkTests.RunUntil(() => service.WaitFor("no uploader", 0), 15000));
				Assert.True(service.WaitFor("LockHostDB "));
				ServiceLinkTests.RunUntil(() => false, 1000);
				Assert.Null(Loaded);
			}
		}

		[Fact]
		public void APassedPathThatDoesNotExistEndsInTheCodesErrorAndNoProjectLoaded()
		{
			using (var start = new CloudStart())
			{
				GalleryTests.ForgetProjects();
				var missing = Path.Combine(start.ViewerFolder, "Persistent", "Nowhere.vimproj");
				config.StartupSettings.ProjectToOpen = missing;
				try
				{
					start.StartViewer();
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
