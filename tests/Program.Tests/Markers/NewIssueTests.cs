using System;
using System.Collections.Generic;
using System.Linq;
using Program.Tests.Cloud;
using Program.Tests.Tools;
using UnityEngine;
using Xunit;

namespace Program.Tests.Markers
{
	// New issues and their markups through the start with the demo project open in 3D: the toolbar's new issue button takes a
	// snapshot of the 3D camera's view (ScreenshotMaker) and opens the new issue's markup screen on it; a shape drawn
	// with the markup toolbar is rendered over the picture (VectorDocumentProcessor.AsyncRenderMarkups); the title's
	// done button makes the issue, with the snapshot's bytes and the markups.
	[Collection("PlayerLoop")]
	public class NewIssueTests
	{
		static object markupScreen
		{
			get { return CloudStart.Instance("GUICreateIssueMarkup"); }
		}

		static void openNewIssue()
		{
			// the tools' toolbar's new issue; with the issue tracker open (as a new issue leaves it), the tracker strip's
			var tracker = CloudStart.Instance("IssueTrackerScreen");
			var button = (bool)CloudStart.Get(tracker, "Visible") ? CloudStart.Get(CloudStart.Get(tracker, "toolbar"), "addNewMarkerButton") : CloudStart.Get(CloudStart.Instance("ui.screens.MainToolbar"), "addMarker");
			CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(button, "addMarker"));
			Assert.True((bool)CloudStart.Get(markupScreen, "Visible"));
		}

		static void enterTitleAndPressDone(string title)
		{
			var titleView = CloudStart.Get(markupScreen, "enterTitleContainer");
			CloudStart.Type((ui.text.TextControl)CloudStart.Get(titleView, "titleInput"), title);
			CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(titleView, "doneButton"));
			PlayerLoopHost.Run(2);
		}

		static List<vim.Marker> issues()
		{
			List<vim.Marker> loaded;
			vim.Marker.api.GetAllLoaded(out loaded);
			return loaded;
		}

		// a click with the mouse at an element's place
		static void ClickAt(iGUI.iGUIElement element)
		{
			ObjectInfoTests.Click(Program.Tests.Galleries.ScreenshotsTests.At(element), 1);
		}

		// a drag of the left mouse button over the view, from and to screen points (pixels, y up)
		static void drag(Vector2 from, Vector2 to)
		{
			Input.mousePosition = from;
			PlayerLoopHost.Run(1);
			Input.HostPress(KeyCode.Mouse0);
			PlayerLoopHost.Run(1);
			for (int i = 1; i <= 10; i++)
			{
				Input.mousePosition = Vector2.Lerp(from, to, i / 10f);
				PlayerLoopHost.Run(1);
			}
			Input.HostRelease(KeyCode.Mouse0);
			PlayerLoopHost.Run(2);
		}

		[Fact]
		public void ANewIssueHoldsTheSnapshotOfThe3DView()
		{
			using (DemoStart.Open())
			{
				openNewIssue();
				// the markup screen shows the 3D camera's shot, of the screen's size
				var shot = (Texture2D)((iGUI.iGUIImage)CloudStart.Get(markupScreen, "guiImg")).image;
				Assert.Equal(new Vector2(Screen.width, Screen.height), new Vector2(shot.width, shot.height));

				// an empty title is refused: the title's outline flashes red, no issue is made
				enterTitleAndPressDone("");
				Assert.True((bool)CloudStart.Get(markupScreen, "Visible"));
				Assert.True(((iGUI.iGUIElement)CloudStart.Get(CloudStart.Get(markupScreen, "enterTitleContainer"), "redTextOutluine")).opacity > 0);
				Assert.Empty(issues());

				enterTitleAndPressDone("Crack over the door");
				var issue = issues().Single();
				Assert.Equal("Crack over the door", issue.Title);
				var snapshot = new Texture2D(2, 2);
				Assert.True(snapshot.LoadImage(issue.data.snapshot.data_original));
				Assert.Equal(new Vector2(shot.width, shot.height), new Vector2(snapshot.width, snapshot.height));
				Assert.NotNull(issue.Camera);
			}
		}

		// two new issues made in turn are both in the list and in 3D; a click on the second row selects it and the info
		// shows its title; the up and down arrows move the selection along the list
		[Fact]
		public void TwoNewIssuesAreListedARowClickedIsShownAndTheArrowsMoveAlong()
		{
			using (DemoStart.Open())
			{
				openNewIssue();
				enterTitleAndPressDone("Crack over the door");
				openNewIssue();
				enterTitleAndPressDone("Stain on the ceiling");
				var list = aux.Singleton<GUIMarkers>.Instance.markersList;
				Assert.Equal(new[] { "Crack over the door", "Stain on the ceiling" }, list.GetList().Select(m => m.markerComponent.data.Title).OrderBy(t => t));
				Assert.All(aux.Singleton<Markers2>.Instance.markers, m => Assert.True(m.gameObj.gameObject.activeInHierarchy));

				PlayerLoopHost.Run(15);
				var rows = list.GetList().Where(m => m.view != null).OrderBy(m => ((iGUI.iGUIElement)CloudStart.Get(m.view, "area")).positionAndSize.y).ToList();
				ClickAt((iGUIAreaButton)CloudStart.Get(rows[1].view, "area"));
				Assert.Same(rows[1], list.selectedMarker);
				var title = (MarkerInfoTitle)CloudStart.Get(CloudStart.Get(aux.Singleton<GUIMarkers>.Instance.markerInfo, "ge"), "title");
				Assert.Equal(rows[1].markerComponent.data.Title, ((iGUI.iGUILabel)CloudStart.Get(title, "text")).label.text);

				foreach (var key in new[] { KeyCode.UpArrow, KeyCode.DownArrow })
				{
					Input.HostPress(key);
					PlayerLoopHost.Run(1);
					Input.HostRelease(key);
					PlayerLoopHost.Run(1);
					Assert.Same(rows[key == KeyCode.UpArrow ? 0 : 1], list.selectedMarker);
				}
			}
		}

		// on a cloud project (its synced copy open in 3D) a new issue's row shows the number the cloud gave it, also after
		// a comment of ann's (a member in the project's room) and a re-sync (as the project's opening runs it); ann's viewer
		// is sent the issue as the cloud numbered it and bo's comment, and nothing else: the viewer's reads of its comments
		// (each carrying the viewer's copy, which her viewer would take) go to no one; bo's comment, numbered by the cloud
		// after the issue's markups comment, is read again after the re-sync and after bo's restart
		[Fact]
		public void ANewCloudIssuesRowShowsTheNumberTheCloudGave()
		{
			var start = Program.Tests.Collaboration.ShareStart.Open();
			var ann = new Program.Tests.Collaboration.CameraShareTests.Party(start, "ann@example.org", Program.Tests.Collaboration.ShareStart.Bucket);
			try
			{
				Assert.True(Program.Tests.Service.ServiceLinkTests.RunUntil(() => aux.Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom.Users.Values.Any(u => u.FirstName == "Ann"), 15000));
				openNewIssue();
				enterTitleAndPressDone("Crack over the door");
				var issue = aux.Singleton<GUIMarkers>.Instance.markersList.GetList().Single();
				Assert.True(Program.Tests.Service.ServiceLinkTests.RunUntil(() => issue.markerComponent.data.Id > 0, 15000));
				var held = start.Cloud.Store.ReadRecords("markers").Cast<LitJson.JsonData>().Single(r => (string)r["uuid"] == issue.markerComponent.data.GUID.ToString());
				PlayerLoopHost.Run(15);
				Assert.Equal("#" + (int)held["id"], ((iGUI.iGUILabel)CloudStart.Get(issue.view, "idLabel")).label.text);

				// bo's comment, sent from the issue's chat (its row clicked, the chat shown), is held by the cloud
				ClickAt((iGUI.iGUIElement)CloudStart.Get(issue.view, "area"));
				var guiMarkers = aux.Singleton<GUIMarkers>.Instance;
				CloudStart.ClickAt(((Component)CloudStart.Get(guiMarkers, "chatButton")).GetComponent<iGUI.iGUIElement>());
				var message = guiMarkers.markerChat.messageController;
				CloudStart.Type((ui.text.TextControl)CloudStart.Get(CloudStart.Get(message, "content"), "text"), "I will check the drain");
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(message, "sendButton"));
				Assert.True(Program.Tests.Service.ServiceLinkTests.RunUntil(() => start.Cloud.Store.ReadRecords("marker_comments").Cast<LitJson.JsonData>().Any(r => (string)r["text"] == "I will check the drain"), 15000));

				Func<IEnumerable<vim.SMarkerOperation>> annGot = () => ann.Got.Where(m => m.eventCode != null && m.eventCode.val == (int)Notifier.protocol.EventEnum.Marker_Operation).Select(m => vim.SMarkerOperation.Deserialize(m.args));
				var annsCopy = new vim.Marker(annGot().First(op => op.code == vim.SMarkerOperation.Code.MarkerAdd).out_marker);
				annsCopy.Comments.Add(new vim.Marker.TextComment("ann@example.org", "Water on level 2"));
				ann.Send(new Notifier.protocol.Msg { eventCode = new Notifier.protocol.ObjInt((int)Notifier.protocol.EventEnum.Marker_Operation),
					args = vim.SMarkerOperation.SerializeToBytes(new vim.SMarkerOperation { code = vim.SMarkerOperation.Code.CommentAdds, out_marker = annsCopy.data }) });
				Assert.True(Program.Tests.Service.ServiceLinkTests.RunUntil(() => issue.markerComponent.data.UnreadComments == 1, 15000));
				vim.Marker.api.SyncList(null, true);
				Assert.True(Program.Tests.Service.ServiceLinkTests.RunUntil(() => !vim.Marker.api.IsSyncingList(), 15000));
				PlayerLoopHost.Run(15);
				Assert.Equal("#" + (int)held["id"], ((iGUI.iGUILabel)CloudStart.Get(issue.view, "idLabel")).label.text);
				var got = annGot().ToList();	// the new issue, as the cloud numbered it, and bo's comment: the viewer's reads went to no one
				Assert.Equal(new[] { vim.SMarkerOperation.Code.MarkerAdd, vim.SMarkerOperation.Code.CommentAdds }, got.Select(op => op.code).ToArray());
				Assert.Equal((int)held["id"], got[0].out_marker.id);
				// bo's comment stays with the issue: read again with its row clicked, after the re-sync and after a restart
				// of bo's viewer (the chat lists it behind the issue's markups comment)
				Func<MarkerElement2, bool> drainRead = row =>
				{
					System.Threading.Thread.Sleep(400);	// (not a double click)
					ClickAt((iGUI.iGUIElement)CloudStart.Get(row.view, "area"));
					return Program.Tests.Service.ServiceLinkTests.RunUntil(() => row.markerComponent.data.Comments.OfType<vim.Marker.TextComment>().Any(c => c.Text == "I will check the drain"), 5000);
				};
				Assert.True(drainRead(issue));
				Program.Tests.Collaboration.ShareStart.Restart(start);
				var again = aux.Singleton<GUIMarkers>.Instance.markersList.GetList().Single();
				Assert.True(drainRead(again));
				CloudStart.ClickAt(((Component)CloudStart.Get(aux.Singleton<GUIMarkers>.Instance, "chatButton")).GetComponent<iGUI.iGUIElement>());
				var shown = ((System.Collections.IList)CloudStart.Get(aux.Singleton<GUIMarkers>.Instance.markerChat, "visibleChatElements")).Cast<iChatElement>().SelectMany(e => e.GetComments()).ToList();
				Assert.IsType<vim.Marker.MarkupsComment>(shown.First());
				Assert.Equal(new[] { "I will check the drain" }, shown.OfType<vim.Marker.TextComment>().Select(c => c.Text));
			}
			finally
			{
				ann.Dispose();
				Program.Tests.Collaboration.ShareStart.Quit(start);
			}
		}

		// with two pictures named as two cameras (WEBCAMTEXTURE_DEVICES), the markup toolbar's set-position toggle is
		// hidden on a 3D issue (a click at its place turns nothing on, the toolbar is shorter) and the new issue's photo
		// (under the toolbar) opens the camera window on the first; the next camera, take, retake, take and apply make the
		// second picture the issue's, which the cloud holds
		[Fact]
		public void APhotoTakenThroughTheCameraWindowIsTheNewIssuesPicture()
		{
			var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			System.IO.Directory.CreateDirectory(folder);
			var pictures = new[] { "front", "back" }.Select((name, i) =>
			{
				var picture = new Texture2D(64, 48);
				picture.SetPixels32(Enumerable.Range(0, 64 * 48).Select(p => new Color32((byte)(p % 64 * 4), (byte)(p / 64 * 5), (byte)(i * 255), 255)).ToArray());
				System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, name + ".png"), picture.EncodeToPNG());
				return picture;
			}).ToArray();
			Environment.SetEnvironmentVariable("WEBCAMTEXTURE_DEVICES", "front=" + folder + "/front.png|back=" + folder + "/back.png");
			var start = Program.Tests.Collaboration.ShareStart.Open();
			try
			{
				openNewIssue();
				var window = CloudStart.Instance("WebCameraPhotoTaker");
				var setPosition = (ui.common.ToggleButton2)CloudStart.Get(CloudStart.Get(CloudStart.Get(markupScreen, "markups"), "toolbar"), "setPositionMode");
				CloudStart.ClickAt(setPosition.GetComponent<iGUI.iGUIElement>());	// the markup toolbar's last button's place, above the photo
				Assert.False(setPosition.GetComponent<iGUI.iGUIElement>().enabled);
				Assert.False(setPosition.IsOn);
				Assert.Equal(408, ((iGUI.iGUIElement)CloudStart.Get(CloudStart.Get(CloudStart.Get(markupScreen, "markups"), "toolbar"), "panel")).positionAndSize.height);	// seven buttons
				Assert.False(((iGUI.iGUIElement)CloudStart.Get(window, "container")).enabled);
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(markupScreen, "photoButton"));
				Assert.Equal("front", ((ui.common.Element)CloudStart.Get(window, "cameraName")).Title);
				foreach (var button in new[] { "nextCameraBtn", "takeBtn", "retakeBtn", "takeBtn", "applyBtn" })
				{
					Assert.True(((iGUI.iGUIElement)CloudStart.Get(window, "container")).enabled);
					CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(window, button));
				}
				Assert.False(((iGUI.iGUIElement)CloudStart.Get(window, "container")).enabled);
				Assert.Equal("back", ((ui.common.Element)CloudStart.Get(window, "cameraName")).Title);
				enterTitleAndPressDone("Crack over the door");
				var issue = aux.Singleton<GUIMarkers>.Instance.markersList.GetList().Single();
				Assert.True(Program.Tests.Service.ServiceLinkTests.RunUntil(() => issue.markerComponent.data.Id > 0, 15000));
				var held = start.Cloud.Store.ReadRecords("markers").Cast<LitJson.JsonData>().Single(r => (string)r["uuid"] == issue.markerComponent.data.GUID.ToString());
				var preview = new Texture2D(2, 2);
				Assert.True(preview.LoadImage(System.IO.File.ReadAllBytes(System.IO.Path.Combine(start.Cloud.Store.Folder, (string)held["preview_file"]))));
				Assert.Equal(pictures[1].GetPixels32(), preview.GetPixels32());
			}
			finally
			{
				Environment.SetEnvironmentVariable("WEBCAMTEXTURE_DEVICES", null);
				Program.Tests.Collaboration.ShareStart.Quit(start);
			}
		}

		[Fact]
		public void ARectangleDrawnWithTheMarkupToolbarIsRenderedAndKeptWithTheIssue()
		{
			using (DemoStart.Open())
			{
				openNewIssue();
				var markups = (MarkupManager)CloudStart.Get(markupScreen, "markups");
				var rectangle = CloudStart.Get(CloudStart.Get(markups, "toolbar"), "rectangle");
				ClickAt(((Component)rectangle).GetComponent<iGUI.iGUIElement>());	// the toolbar's rectangle, at its place
				Assert.True(((ui.common.ToggleButton2)rectangle).IsOn);
				drag(new Vector2(300, 300), new Vector2(500, 150));
				Assert.Single(markups.markups);

				// the rectangle's outline is drawn into the markups' image, within the dragged box
				var image = (Texture2D)((ui.common.Element)CloudStart.Get(markups, "img")).Image;
				var pixels = image.GetPixels32();
				var drawn = Enumerable.Range(0, pixels.Length).Where(i => pixels[i].a > 0).Select(i => new Vector2(i % image.width, i / image.width)).ToList();
				Assert.NotEmpty(drawn);
				Assert.All(drawn, p => Assert.True(p.x >= 295 && p.x <= 505 && p.y >= 145 && p.y <= 305, p.ToString()));
				Assert.Contains(drawn, p => p.x < 305);
				Assert.Contains(drawn, p => p.x > 495);

				enterTitleAndPressDone("Move the duct");
				var markup = issues().Single().Markups.Single();
				Assert.Equal(vim.Marker.MarkupType.Rect, markup.type);
				// the shape's size in picture widths: 200 by 150 pixels of a picture 1280 wide
				Assert.Equal(200f / Screen.width, markup.rect.size.x, 2);
				Assert.Equal(150f / Screen.width, markup.rect.size.y, 2);
			}
		}

		// a drawn rectangle, unselected by a click beside it, dragged by its side: the move is undone by Ctrl+Z, which puts
		// it back where it was drawn; a resize of the window then destroys the markups' image of the old size, and the
		// markups show one of the new size
		[Fact]
		public void ARectangleDraggedWhenNotSelectedIsPutBackByUndo()
		{
			using (DemoStart.Open())
			{
				openNewIssue();
				var markups = (MarkupManager)CloudStart.Get(markupScreen, "markups");
				var rectangle = CloudStart.Get(CloudStart.Get(markups, "toolbar"), "rectangle");
				ClickAt(((Component)rectangle).GetComponent<iGUI.iGUIElement>());
				drag(new Vector2(300, 300), new Vector2(500, 150));
				var shape = markups.markups.Single();
				var drawn = shape.GetBounds();
				ObjectInfoTests.Click(new Vector3(800, 500, 0), 1);
				drag(new Vector2(300, 225), new Vector2(400, 225));
				Assert.NotEqual(drawn, shape.GetBounds());

				Input.HostPress(KeyCode.LeftControl);
				Input.HostPress(KeyCode.Z);
				PlayerLoopHost.Run(2);
				Input.HostRelease(KeyCode.Z);
				Input.HostRelease(KeyCode.LeftControl);
				PlayerLoopHost.Run(2);
				Assert.Same(shape, markups.markups.Single());
				Assert.Equal(drawn, shape.GetBounds());

				var image = ((ui.common.Element)CloudStart.Get(markups, "img")).Image;
				Screen.SetResolution(1600, 900, false);
				PlayerLoopHost.Run(2);
				Assert.True(image == null);
				var resized = ((ui.common.Element)CloudStart.Get(markups, "img")).Image;
				Assert.Equal(new Vector2(1600, 900), new Vector2(resized.width, resized.height));
			}
		}
	}
}
