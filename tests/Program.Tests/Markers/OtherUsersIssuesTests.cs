/*
 * Checks that issue operations sent to the project's room by another account reach the local
 * tracker. WithAnn logs the viewer in and waits for the notifier and the appShare link. It then
 * opens a new folder project with a unique bucket, so no cached issues exist, waits to be in the
 * room and hands the test a second party joined to that bucket. The project is closed in finally,
 * even when the test fails. Relay sends an operation as a Marker_Operation message with the
 * serialized issue, and AnnsIssue builds an issue whose camera is at (2,1,3).
 */
using System;
using System.Linq;
using Notifier.protocol;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Markers
{
	// Other users' changes: the viewer, signed in as bo, with a cloud project's issues open (what opening a cloud project
	// does: Markers2.OpenProject; a cloud project's sync stops at the service here, README), and ann in the project's room
	// (a plain notifier client, as CameraShareTests has her). What ann's viewer sends the room reaches bo's tracker.
	[Collection("PlayerLoop")]
	public class OtherUsersIssuesTests
	{
		static bool RunUntil(Func<bool> done)
		{
			// All waits in this file share the same 15000 ms limit.
			return Program.Tests.Service.ServiceLinkTests.RunUntil(done, 15000);
		}

		// bo's viewer with the project's issues open and ann in its room; test(start, ann, list) runs then
		static void WithAnn(Action<CloudStart, Program.Tests.Collaboration.CameraShareTests.Party, GUIMarkersList> test)
		{
			using (var start = new CloudStart())
			{
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				var client = aux.Singleton<NetworkControl>.Instance.Client;
				Assert.True(RunUntil(() => start.Cloud.Notifier.Actors().Any()));
				// the link to the local service settled (its connect posts to the service as opening issues does)
				Assert.True(RunUntil(() => DorviLin.ViewerMaster.instance != null && DorviLin.ViewerMaster.instance.appShare != null));
				string bucket = "p-tower-" + Guid.NewGuid().ToString("N");	// a project of its own: its issues' cache is new
				string path = vib.ProjectReference.MakeFilePath(bucket);
				using (var project = vib.Project.OpenOrCreateFolderStorage(path, bucket))
				{
					// The markers are opened on the project directly, without opening a scene.
					aux.Singleton<Markers2>.Instance.OpenProject(project);
					try
					{
						Assert.True(RunUntil(() => client.IsReady));	// in the project's room
						var list = aux.Singleton<GUIMarkers>.Instance.markersList;
						// An empty list confirms the project starts with no issues.
						Assert.Empty(list.GetList());
						// The party is disposed when the test returns, before the project is
						// closed.
						using (var ann = new Program.Tests.Collaboration.CameraShareTests.Party(start, "ann@example.org", bucket))
							test(start, ann, list);
					}
					finally
					{
						vim.Marker.api.CloseProject();
					}
				}
			}
		}

		// what ann's viewer sends the room once the cloud took an operation of hers
		static void Relay(Program.Tests.Collaboration.CameraShareTests.Party ann, vim.SMarkerOperation.Code code, vim.Marker issue)
		{
			// out_marker carries the whole issue data, so a later CommentAdds relay carries every
			// comment added so far.
			var op = new vim.SMarkerOperation { code = code, out_marker = issue.data };
			ann.Send(new Msg { eventCode = new ObjInt((int)EventEnum.Marker_Operation), args = vim.SMarkerOperation.SerializeToBytes(op) });
		}

		static vim.Marker AnnsIssue()
		{
			var camera = new vim.Marker.CameraTransform(new vim.Marker.Vector3(2, 1, 3), new vim.Marker.Vector3(0, 0, 1), new vim.Marker.Vector3(0, 1, 0), 60);
			return new vim.Marker("ann@example.org", camera, null, null, null, null, null, null) { Title = "Leak in the roof" };
		}

		// Ann's new issue becomes an issue of bo's tracker: a marker in 3D where its camera is, a row of its list.
		[Fact]
		public void AnotherAccountsNewIssueAppearsInTheTracker()
		{
			WithAnn((start, ann, list) =>
			{
				var issue = AnnsIssue();
				Relay(ann, vim.SMarkerOperation.Code.MarkerAdd, issue);

				Assert.True(RunUntil(() => list.GetList().Any(m => m.markerComponent.data.Title == "Leak in the roof")));
				var comp = aux.Singleton<Markers2>.Instance.markers.Single(m => m.data.GUID == issue.GUID);
				// The marker's object in 3D is placed at the issue camera's position.
				Assert.Equal(new Vector3(2, 1, 3), comp.gameObj.transform.position);
				Assert.Equal("ann@example.org", comp.data.Reporter);
			});
		}

		// Ann comments on her issue: bo has an unread comment; the tracker toolbar's mark-all-read reads it, and the
		// stand-in holds that bo read the issue's comments.
		[Fact]
		public void MarkAllReadReadsOtherUsersComments()
		{
			WithAnn((start, ann, list) =>
			{
				var issue = AnnsIssue();
				Relay(ann, vim.SMarkerOperation.Code.MarkerAdd, issue);
				Assert.True(RunUntil(() => list.GetList().Any()));
				// The comment goes onto the same issue object, so the second relay carries the
				// issue with one comment.
				issue.Comments.Add(new vim.Marker.TextComment("ann@example.org", "Water on level 2"));
				Relay(ann, vim.SMarkerOperation.Code.CommentAdds, issue);
				var comp = aux.Singleton<Markers2>.Instance.markers.Single(m => m.data.GUID == issue.GUID);
				Assert.True(RunUntil(() => comp.data.UnreadComments == 1));

				// the tracker's element shown (no scene opened here, so no top toolbar's tracker button), mark-all-read clicked at its place
				((iGUI.iGUIElement)CloudStart.Get(aux.Singleton<IssueTrackerScreen>.Instance, "container")).setEnabled(true);
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Get(aux.Singleton<IssueTrackerScreen>.Instance, "toolbar"), "markAllRead"));
				// The unread count drops to 0 as soon as the click is handled; the cloud's record
				// is waited for next.
				Assert.Equal(0, comp.data.UnreadComments);
				// The marker_reads record for the viewer's account and this issue counts one
				// comment read.
				Assert.True(RunUntil(() => start.Cloud.Store.ReadRecords("marker_reads").Cast<LitJson.JsonData>()
					.Any(r => (string)r["email"] == "bo@example.org" && (string)r["uuid"] == issue.GUID.ToString() && (int)r["comments_read"] == 1)));
			});
		}
	}
}
