/*
 * Plays a full viewer start against the local cloud. A cloud project is registered, then the
 * shipped demo project and its database are copied into the viewer's Persistent folder under the
 * bucket's name and given the bucket id and server region as properties. After login, the gallery
 * must list exactly one element, whose reference joins the bucket and the copy's path. The viewer
 * is then quit and started again with the copy as ProjectToOpen. The opened project must map to
 * the cloud entry of the projects list and enable the issue tracker's reporting button.
 */
using System;
using System.IO;
using System.Linq;
using Program.Tests.Cloud;
using Program.Tests.Collaboration;
using Program.Tests.Service;
using ui.screens.gallery.mvc;
using Xunit;

namespace Program.Tests.Project
{
	// A cloud project's copy that a sync left in the working folder (<bucket>.vimproj and its folder; its bucket and
	// server region in its properties, as the sync's fillProjectPropsV4 writes them) is the cloud project: the gallery
	// lists one element for both, and the copy opened is the cloud project's entry of the projects list (the one the
	// issue tracker's reporting button asks for).
	[Collection("PlayerLoop")]
	public class SyncedCopyTests
	{
		[Fact]
		public void TheGalleryListsASyncedCopyAsItsCloudProjectAndOpenedItCountsAsCloud()
		{
			var start = new CloudStart();
			try
			{
				GalleryTests.ForgetProjects();
				config.StartupSettings.ProjectToOpen = null;	// no project passed to the first start (an earlier start's stays in the settings)
				GalleryTests.AddCloudProject(start, "p-school", "Riverside school", 1);
				var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "StreamingAssets", "demo_project");
				var copy = Path.Combine(start.ViewerFolder, "Persistent", "p-school.vimproj");
				// Path.ChangeExtension(copy, null) drops .vimproj and gives the project's side
				// folder. It must exist before project.db is copied into it.
				Directory.CreateDirectory(Path.ChangeExtension(copy, null));
				File.Copy(Path.Combine(shipped, "demo.vimproj"), copy);
				File.Copy(Path.Combine(shipped, "demo", "project.db"), Path.Combine(Path.ChangeExtension(copy, null), "project.db"));
				// The using block closes the project after its two properties are set, before the
				// viewer is started on the same files.
				using (var p = vib.Project.Open(copy))
				{
					p.Prj4_PropSet(vib.db.ProjectPropType.s3_id, "p-school");
					p.Prj4_PropSet(vib.db.ProjectPropType.server_region, "local");	// the stand-in's region (region/services)
				}
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				// On a timeout, the failure message shows the start state and every gallery title
				// seen, so the cause can be read from the output.
				Assert.True(ServiceLinkTests.RunUntil(() => GalleryTests.Elements().Any(e => e.Title == "Riverside school"), 5000), CloudStart.State + ": " + string.Join(", ", GalleryTests.Elements().Select(e => e.Title)));
				UnityEngine.PlayerLoopHost.Run(20);
				var elements = GalleryTests.Elements().Cast<ProjectElementModel>().Select(e => e.Project.Reference.ToString());
				// The reference prints as the bucket, a colon and the copy's full path, so a
				// second element for the copy alone would fail this Equal.
				Assert.Equal(new[] { "p-school:" + copy }, elements);	// one element: the cloud project with its copy

				// the viewer quits and, its projects list kept, opens the copy passed to it (fileToOpenUrl=)
				aux.Singleton<NetworkControl>.Instance.OnAppQuit();
				// Sets the client's static Instance property to null through reflection, so the
				// next start cannot reuse the client of the start that quit.
				typeof(amazon.lib.Notifier.NetworkBaseClient).GetProperty("Instance").SetValue(null, null);
				start.StartViewer(10, null, "<setting name=\"ProjectToOpen\">" + copy + "</setting>");
				Assert.True(ServiceLinkTests.RunUntil(() => ProjectOpener.Instance.LoadedProject != null, 10000), CloudStart.State);
				var item = amazon.lib.RevisionControl.GetProjectsListItem(ProjectOpener.Instance.LoadedProject.GetProjectReference());
				Assert.True(item != null && item.IsCloud && item.BucketName == "p-school");
				// the open cloud project's team came (bo manages it): the issue tracker's reporting button is enabled
				var reporting = (ui.common.Area)CloudStart.Get(CloudStart.Get(aux.Singleton<IssueTrackerScreen>.Instance, "toolbar"), "reportingButton");
				Assert.True(ServiceLinkTests.RunUntil(() => !reporting.Passive, 5000));
			}
			finally
			{
				// Reset here as well, because the settings outlive a start and a failed run would
				// otherwise leave the copy for later starts to open.
				config.StartupSettings.ProjectToOpen = null;
				ShareStart.Quit(start);
			}
		}
	}
}
