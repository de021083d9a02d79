using System.Collections.Generic;
using System.Linq;
using Program.Tests.Cloud;
using ui.common;
using ui.screens;
using ui.screens.gallery.mvc;
using ui.screens.revisions;
using Xunit;

namespace Program.Tests.Service
{
	// A cloud project's revision history through the viewer's start with the cloud stand-in: the gallery's
	// "show log" button on the focused cloud project opens the revisions screen, which lists the stand-in's revisions;
	// its search finds them by number, and a revision picked opens.
	[Collection("PlayerLoop")]
	public class RevisionsTests
	{
		[Fact]
		public void TheHistoryOfACloudProjectListsTheStandInsRevisions()
		{
			using (var start = new CloudStart())
			{
				GalleryTests.ForgetProjects();
				GalleryTests.AddCloudProject(start, "p-school", "Riverside school", 1);
				start.Cloud.Store.UpdateRecords("projects", records =>
				{
					var rev = new LitJson.JsonData();
					rev["number"] = 2;
					rev["size"] = 4096;
					rev["author"] = 2;
					rev["created"] = "2026-02-01T09:30:00";
					rev["comment"] = "roof";
					return records[0]["revisions"].Add(rev);
				});
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				Assert.True(ServiceLinkTests.RunUntil(() => GalleryTests.Elements().Count == 1 && GalleryTests.Elements()[0].View != null));

				ClickAt(CloudStart.Get(GalleryTests.Elements()[0].View, "Holder"));	// the element focused
				Assert.Same(GalleryTests.Elements()[0], ProjectsScreen.Instance.Controller.FocusedItem);
				ClickAt(CloudStart.Get(ProjectsScreen.Instance, "showLog"));
				UnityEngine.PlayerLoopHost.Run(5);

				Assert.Equal("PROJECT_REVISINS_SCREEN", CloudStart.State);
				var panel = (RevisionsHistoryPanel)CloudStart.Get(ProjectRevisionsScreen.Instance, "panel");
				Assert.True(ServiceLinkTests.RunUntil(() => panel.LatestRevision != null));
				var revisions = ((IDictionary<long, RevisionModel>)CloudStart.Get(panel, "revisions")).Values;
				Assert.Equal(new[] { "1 Bo Lind", "2 Ann Berg" }, revisions.Select(r => Shown(r) + " " + r.Author).OrderBy(s => s).ToArray());
				Assert.Equal("2", Shown(panel.LatestRevision));
				ClickAt(CloudStart.Get(panel.LatestRevision.View, "Holder"));	// its row picked as the panel opened
				Assert.Same(panel.LatestRevision, CloudStart.Get(panel, "SelectedRevision"));

				// the search finds a revision by the number its row shows; cleared, every row is back
				var search = ((SimpleFilterViewImpl)CloudStart.Get(panel, "searchView")).TextField;
				CloudStart.Type(search, "2");	// typed with the mouse at its place (under the top toolbar)
				UnityEngine.PlayerLoopHost.Run(5);
				Assert.Equal(new[] { "2" }, revisions.Where(r => r.View != null).Select(Shown).ToArray());
				CloudStart.Type(search, "");	// cleared with Backspace
				UnityEngine.PlayerLoopHost.Run(5);

				// the older revision's row (hidden by the search) clicked, then open: the progress names the revision opened
				ClickAt(CloudStart.Get(revisions.Single(r => Shown(r) == "1").View, "Holder"));
				Assert.Equal("1", Shown((RevisionModel)CloudStart.Get(panel, "SelectedRevision")));
				// make current needs the editor (RevisionControl.IsEditorAvalable: none here): greyed, a click at it leaves the panel open
				var makeCurrent = (Element)CloudStart.Get(panel, "makeCurrentElement");
				Assert.True(makeCurrent.Passive);
				ClickAt(makeCurrent);
				Assert.Equal("PROJECT_REVISINS_SCREEN", CloudStart.State);
				ClickAt(CloudStart.Get(panel, "openRevisionElement"));
				var operation = (Element)CloudStart.Get(ProgressScreenController.Instance, "operation");
				Assert.True(ServiceLinkTests.RunUntil(() => operation.Title.EndsWith("Riverside school (revision 1)")), operation.Title);
			}
		}

		// a click with the mouse at an element's place
		static void ClickAt(object element)
		{
			Program.Tests.Tools.ObjectInfoTests.Click(Program.Tests.Galleries.ScreenshotsTests.At((iGUI.iGUIElement)element), 1);
		}

		// the revision's number as its row shows it
		static string Shown(RevisionModel revision)
		{
			return ((Element)CloudStart.Get(revision.View, "revisionElement")).Title;
		}
	}
}
