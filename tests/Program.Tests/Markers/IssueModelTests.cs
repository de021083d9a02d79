/*
 * Builds one issue with every optional part filled in, adds it through the marker API against a
 * local cloud started for the test, and checks it three ways. It reads the raw record the cloud
 * stored, then the issue loaded from the cache after reopening the project, then the issue rebuilt
 * from the cloud after the cache is cleared. fullIssue supplies the issue and assertSame compares
 * it with each copy read back. The polling loops pump the player loop between short sleeps so
 * queued asynchronous work can advance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Program.Tests.Cloud;
using vim;
using Xunit;

namespace Program.Tests.Markers
{
	// The issue model: an issue's camera, snapshot, selections, section cuts, sheet, clash, markups, comments, watchers,
	// deadline and visibility go with it into the cache (markers.json) and to the cloud (marker/add), and come back.
	[Collection("PlayerLoop")]
	public class IssueModelTests
	{
		static Marker fullIssue(string reporter)
		{
			// The two markups fill different fields, so together they cover every markup part: a
			// rectangle with fill and stroke only, and a polyline with stroke, text, an arrow and
			// two points.
			var markups = new List<Marker.Markup>
			{
				new Marker.Markup(Marker.MarkupType.Rect, new Marker.MarkupRect(new Marker.Vector2(0.5f, 0.25f), new Marker.Vector2(0.2f, 0.1f), 15),
					new Marker.MarkupFill(0xff0000, 50), new Marker.MarkupStroke(0x00ff00, 1, 2.5f), null, null, null),
				new Marker.Markup(Marker.MarkupType.Polyline, null, null, new Marker.MarkupStroke(0x0000ff, 0, 1), new Marker.MarkupText("here", 0, 12, 1),
					new Marker.MarkupArrow(new Marker.Vector2(0, 0), new Marker.Vector2(1, 1), 3, 1, 2), new List<Marker.Vector2> { new Marker.Vector2(0.1f, 0.2f), new Marker.Vector2(0.3f, 0.4f) }),
			};
			var camera = new Marker.CameraTransform(Marker.CameraTransform.CameraType.ORTHOGRAPHIC, new Marker.Vector3(1, 2, 3), new Marker.Vector3(0, 0, 1), new Marker.Vector3(0, 1, 0), 60, 12.5f);
			var sheet = new Marker.Sheet("Plan", "A-101", 7, "sheet-guid", new Marker.Vector2(0.5f, 0.5f), 2, new Marker.Vector2(0.3f, 0.6f), "port", new Marker.Vector3(4, 5, 6), true, 1.5f, "sheet-uuid");
			// The snapshot bytes sit in a memory stream so they can later be compared with the
			// preview file in the cloud folder and with the cached copy.
			var snapshot = new Marker.Snapshot("snapshot.png", new MemoryStream(new byte[] { 0x89, 0x50, 0x4e, 0x47, 1, 2, 3 }), null);
			var m = new Marker(reporter, camera, snapshot, new List<Marker.Selection> { new Marker.Selection("wall-1"), new Marker.Selection("door-7") },
				new List<Marker.Plane> { new Marker.Plane(new Marker.Vector3(1, 0, 0), -2.5f) }, sheet, new ClashTest { name = "walls x ducts" }, markups)
			{
				Title = "Duct through the wall", Status = Marker.StatusEnum.wip, Assigned = "al@example.org",
				Tags = new List<string> { "mep", "level 2" }, Deadline = new DateTime(2027, 3, 1, 12, 0, 0, DateTimeKind.Utc), Visibility = Marker.VisibilityEnum.PRIVATE,
			};
			m.Watchers.Add("cy@example.org");
			m.Comments.Add(new Marker.TextComment(reporter, "see the duct"));
			// These attachment bytes are checked again in assertSame through Data_original.
			m.Comments.Add(new Marker.AttachmentComment(reporter, "image/png", 3, "pic.png", new MemoryStream(new byte[] { 9, 8, 7 }), null));
			return m;
		}

		/// <summary>
		/// Checks a sample of one or two fields per part rather than every field, with b as the
		/// copy read back.
		/// </summary>
		static void assertSame(Marker a, Marker b)
		{
			Assert.Equal(a.GUID, b.GUID);
			Assert.Equal(a.Title, b.Title);
			Assert.Equal(a.Status, b.Status);
			Assert.Equal(a.Assigned, b.Assigned);
			Assert.Equal(a.Tags, b.Tags);
			Assert.Equal(a.Camera.Type, b.Camera.Type);
			Assert.Equal(a.Camera.Position, b.Camera.Position);
			Assert.Equal(a.Camera.Distance, b.Camera.Distance);
			Assert.Equal(a.Selections.Select(s => s.AuthoringToolId), b.Selections.Select(s => s.AuthoringToolId));
			Assert.Equal(a.Sectioncuts.Single().dist, b.Sectioncuts.Single().dist);
			Assert.Equal(a.sheet.Number, b.sheet.Number);
			Assert.Equal(a.sheet.ViewMarker, b.sheet.ViewMarker);
			Assert.Equal(a.clash.name, b.clash.name);
			Assert.Equal(a.Markups.Count, b.Markups.Count);
			Assert.Equal(a.Markups[0].rect.rotation, b.Markups[0].rect.rotation);
			Assert.Equal(a.Markups[1].points, b.Markups[1].points);
			Assert.Equal(a.Markups[1].arrow.endType, b.Markups[1].arrow.endType);
			Assert.Equal(a.Watchers, b.Watchers);
			// b's deadline is converted to UTC first so that a value read back in local time still
			// matches the UTC deadline set in fullIssue.
			Assert.Equal(a.Deadline, b.Deadline.ToUniversalTime());
			Assert.Equal(a.Visibility, b.Visibility);
			Assert.Equal(a.Comments.Count, b.Comments.Count);
			// Comment order must survive: index 0 must be the text comment and index 1 the
			// attachment, or the casts throw.
			Assert.Equal("see the duct", ((Marker.TextComment)b.Comments[0]).Text);
			var file = (Marker.AttachmentComment)b.Comments[1];
			Assert.Equal(new byte[] { 9, 8, 7 }, ((MemoryStream)file.Data_original).ToArray());
		}

		[Fact]
		public void AnIssueWithAllItsFieldsSurvivesTheCacheAndTheCloud()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				var reference = new vib.ProjectReference("issues-model", Path.Combine(start.ViewerFolder, "issues-model.vimproj"), null);
				MarkerAPI.Cache.ClearCache(reference);
				Marker.api.OpenProject(reference);
				// Waits up to 500 rounds of 20 ms, about ten seconds, for marker operations to be
				// enabled; on timeout the loop just ends and later asserts fail.
				for (int i = 0; i < 500 && !Marker.api.WebAPI.MarkerOperationEnabled(); i++)
				{
					System.Threading.Thread.Sleep(20);
					UnityEngine.PlayerLoopHost.Run(1);
				}
				var made = fullIssue("bo@example.org");
				Marker.api.Add(made, null);
				// The add counts as reaching the cloud once markers.json exists in its folder, and
				// the two extra player loop runs give pending work more rounds.
				for (int i = 0; i < 500 && !File.Exists(Path.Combine(start.Cloud.Store.Folder, "markers.json")); i++)
				{
					System.Threading.Thread.Sleep(20);
					UnityEngine.PlayerLoopHost.Run(1);
				}
				UnityEngine.PlayerLoopHost.Run(2);

				// the stand-in holds every field, and the snapshot as the preview file
				var held = start.Cloud.Store.ReadRecords("markers")[0];
				Assert.Equal("Duct through the wall", (string)held["title"]);
				Assert.Equal("walls x ducts", (string)held["clash"]["name"]);
				Assert.Equal(2, held["markups"].Count);
				Assert.Equal(new byte[] { 0x89, 0x50, 0x4e, 0x47, 1, 2, 3 }, File.ReadAllBytes(Path.Combine(start.Cloud.Store.Folder, (string)held["preview_file"])));

				// the cache: written, read again
				Marker.api.CloseProject();
				// The cache was not cleared, so reopening loads the markers from the cache written
				// during the add.
				Marker.api.OpenProject(reference);
				List<Marker> cached;
				Marker.api.GetAllLoaded(out cached);
				assertSame(made, cached.Single());
				Assert.Equal(new byte[] { 0x89, 0x50, 0x4e, 0x47, 1, 2, 3 }, ((MemoryStream)cached.Single().snapshot.Data_original).ToArray());

				// the cloud: a fresh cache reads the list from the stand-in
				Marker.api.CloseProject();
				// With the cache cleared, the cloud is the only source left, so SyncList must
				// fetch the issue.
				MarkerAPI.Cache.ClearCache(reference);
				Marker.api.OpenProject(reference);
				bool done = false;
				// The callback only sets done and ignores its result and percent.
				Marker.api.SyncList((res, percent) => done = true, true);
				for (int i = 0; i < 500 && !done; i++)
				{
					System.Threading.Thread.Sleep(20);
					UnityEngine.PlayerLoopHost.Run(1);
				}
				List<Marker> listed;
				Marker.api.GetAllLoaded(out listed);
				assertSame(made, listed.Single());
				// Only the copy listed from the cloud is checked for its Id, which is expected to
				// be 1 for the single stored record.
				Assert.Equal(1, listed.Single().Id);
				Marker.api.CloseProject();
			}
		}
	}
}
