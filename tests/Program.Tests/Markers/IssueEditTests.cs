/*
 * Every fact runs inside WithIssue. WithIssue opens the demo project, adds a cloud project with
 * one issue record in the cloud store, opens its folder storage through Markers2, enters the
 * tracker and clicks the issue's row before calling the fact's body. Edits are made by typing and
 * by mouse clicks, and ClickAt waits first for the tracker's panels to stop sliding. Each edit is
 * checked at once on the issue's data, and then by polling on the record the cloud store holds,
 * which Held finds by the issue's GUID. The chat facts send text and pictures, with the file
 * dialog's answer given through PCNATIVEDIALOGS_ANSWERS; the last fact writes a comment record
 * straight into the store and waits for its picture to be downloaded.
 */
using System;
using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Markers
{
	// Issue edits and chat on a cloud project's issue held by the stand-in (opened as IssueListTests opens it): the issue
	// info's assignee, deadline and tags edits reach marker/sync; a comment sent from the issue's chat reaches
	// marker/commentAdd and shows in the chat; another user's picture in the chat is downloaded by its url.
	[Collection("PlayerLoop")]
	public class IssueEditTests
	{
		/// <summary>
		/// Pumps the player loop until done holds or 15000 ms pass; it returns false on a timeout,
		/// so every call is wrapped in Assert.True.
		/// </summary>
		static bool RunUntil(Func<bool> done)
		{
			return Program.Tests.Service.ServiceLinkTests.RunUntil(done, 15000);
		}

		static LitJson.JsonData Held(CloudStart start, MarkerComponent issue)
		{
			// Single throws when no record, or more than one, has the issue's uuid, so every read
			// also checks that the issue is held once.
			return start.Cloud.Store.ReadRecords("markers").Cast<LitJson.JsonData>().Single(r => (string)r["uuid"] == issue.data.GUID.ToString());
		}

		// bo's viewer with the project (ann a member) open on its one issue in the tracker over the demo project's 3D view
		// (the top toolbar's tracker button), its row clicked with the mouse; test(start, issue) runs then
		static void WithIssue(Action<CloudStart, MarkerComponent> test)
		{
			using (var start = Program.Tests.Tools.DemoStart.Open())
			{
				// A new bucket name each run, so records left in the store by other runs never
				// match this project.
				string bucket = "p-depot-" + Guid.NewGuid().ToString("N");
				Program.Tests.Service.GalleryTests.AddCloudProject(start, bucket, "Depot", 1, 2);
				// its issue, as IssueListTests has the stand-in hold one
				IssueListTests.Hold(start, bucket, 1, "Leak in the roof", "bo@example.org");
				// Before the project is opened, the notifier must have an actor and the viewer
				// master its appShare.
				Assert.True(RunUntil(() => start.Cloud.Notifier.Actors().Any()));
				Assert.True(RunUntil(() => DorviLin.ViewerMaster.instance != null && DorviLin.ViewerMaster.instance.appShare != null));
				using (var project = vib.Project.OpenOrCreateFolderStorage(vib.ProjectReference.MakeFilePath(bucket), bucket))
				{
					aux.Singleton<Markers2>.Instance.OpenProject(project);
					try
					{
						CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "modeIssueTracker"));
						var list = aux.Singleton<GUIMarkers>.Instance.markersList;
						// Two users in the account list are needed before the assignee and
						// watchers edits, whose rows are looked up by a member's display name.
						Assert.True(RunUntil(() => list.GetList().Count == 1 && services.AccountController.Instance.Users.Count == 2));
						// Fifteen frames let the list bind its row views, so the row's view exists
						// for the click below.
						PlayerLoopHost.Run(15);
						var issue = list.GetList()[0].markerComponent;
						CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(list.GetList()[0].view, "area"));
						// The mouse click alone made the issue the selected marker.
						Assert.Same(issue, list.selectedMarker.markerComponent);
						test(start, issue);
					}
					finally
					{
						// Closing in finally keeps a failed assertion from leaving the marker
						// project open for the next fact in the collection.
						vim.Marker.api.CloseProject();
					}
				}
			}
		}

		// a row of an edit's list (a toggle stroke button) clicked with the mouse
		static void Tap(ToggleStrokeButton row)
		{
			// The toggle's area is clicked, not the row itself, because the area is the element
			// that takes the mouse.
			CloudStart.ClickAt(((iGUIToggleButtonController)CloudStart.Get(row, "toggle")).area);
		}

		// a button of a tracker's panel clicked with the mouse at its place, once the panels have stopped sliding
		static void ClickAt(object element)
		{
			// A click made while a panel slides would land where the button was, so the panel
			// animation is awaited first.
			Assert.True(RunUntil(() => !(bool)CloudStart.Get(aux.Singleton<GUIMarkers>.Instance.GetComponent<GUIMarkersAnimation>(), "animationRunning")));
			// Takes either an element itself or a component whose game object carries one.
			CloudStart.ClickAt(element as iGUI.iGUIElement ?? ((Component)element).GetComponent<iGUI.iGUIElement>());
		}

		[Fact]
		public void AssigneeDeadlineAndTagsEditedInTheInfoReachTheCloud()
		{
			WithIssue((start, issue) =>
			{
				var guiMarkers = aux.Singleton<GUIMarkers>.Instance;
				ClickAt(CloudStart.Get(guiMarkers, "infoButton"));	// the info panel shown
				// ge is private on the info, so it is read through CloudStart.Get, like the other
				// private fields here.
				var ge = (MarkerInfoGuiElements)CloudStart.Get(guiMarkers.markerInfo, "ge");

				// the title's edit button, a new title typed, its return
				ClickAt(CloudStart.Get(ge.title, "editButton"));
				CloudStart.Type((ui.text.TextControl)CloudStart.Get(ge.guiEditTitle, "textField"), "Leak in the east roof");
				ClickAt(CloudStart.Get(ge.guiEditTitle, "returnButton"));
				Assert.Equal("Leak in the east roof", issue.data.Title);
				// The local data changes at once; the held record changes only after the sync
				// reaches the store, so it is polled.
				Assert.True(RunUntil(() => (string)Held(start, issue)["title"] == "Leak in the east roof"));

				// the assignee's field, ann's row
				ClickAt(CloudStart.Get(ge.assignee, "button"));
				var rows = (System.Collections.IList)CloudStart.Get(ge.guiEditAssignee, "toggleUsers");
				var ann = rows.Cast<ToggleStrokeButton>().Single(b => b.Text() == "Ann Berg");
				Tap(ann);
				// The assignee is kept as the member's account name, not the name shown in the
				// row.
				Assert.Equal("ann@example.org", issue.data.Assigned);
				Assert.True(RunUntil(() => (string)Held(start, issue)["assigned"] == "ann@example.org"));

				// the deadline's field, the 20th of next month in its day picker, done
				ClickAt(CloudStart.Get(ge.deadline, "button"));
				var picker = (DayPicker)CloudStart.Get(ge.guiEditDate, "dayPicker");
				// Next moves the picker to the following month, so the 20th below is a day of that
				// month; GetDigitByDate is private and is called by reflection.
				ClickAt(CloudStart.Get(picker, "next"));
				var day = DateTime.Today.AddMonths(1);
				var digit = (CalendarDigit)typeof(DayPicker).GetMethod("GetDigitByDate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
					.Invoke(picker, new object[] { new DateTime(day.Year, day.Month, 20) });
				ClickAt(CloudStart.Get(digit, "button"));	// the 20th's day
				ClickAt(CloudStart.Get(ge.guiEditDate, "doneButton"));
				// Deadline is kept in UTC; converting it to local time before taking Date keeps a
				// local-midnight deadline from falling on the day before.
				Assert.Equal(new DateTime(day.Year, day.Month, 20), issue.data.Deadline.ToLocalTime().Date);
				// The store holds the deadline as a string, parsed back here and compared the same
				// way.
				Assert.True(RunUntil(() => DateTime.Parse((string)Held(start, issue)["deadline"]).ToLocalTime().Date == new DateTime(day.Year, day.Month, 20)));

				// the tags' field: new tags typed, each ended by Return ("hinge", "closer", an empty one adds none) or added by
				// the add button ("roof"), done
				ClickAt(CloudStart.Get(ge.tags, "editButton"));
				var tag = (ui.text.TextControl)CloudStart.Get(ge.guiEditTags, "inputField");
				// The empty text followed by Return adds no tag, so typing three entries and
				// adding one gives three tags, not four.
				foreach (var typed in new[] { "hinge", "closer", "" })
				{
					CloudStart.Type(tag, typed);
					CloudStart.Press(UnityEngine.KeyCode.Return);
				}
				CloudStart.Type(tag, "roof");
				ClickAt(CloudStart.Get(ge.guiEditTags, "addTagButton"));
				ClickAt(CloudStart.Get(ge.guiEditTags, "doneButton"));
				// Sorted, because only the set of tags is checked, not the order they were added
				// in.
				Assert.Equal(new[] { "closer", "hinge", "roof" }, issue.data.Tags.OrderBy(t => t));
				Assert.True(RunUntil(() => Held(start, issue)["tags"].Count == 3));

				// the watchers' edit button, ann's row, done
				ClickAt(CloudStart.Get(ge.watchers, "editButton"));
				var watchers = (System.Collections.IList)CloudStart.Get(ge.guiEditWatchers, "toggleWatchers");
				Tap(watchers.Cast<ToggleStrokeButton>().Single(b => b.Text() == "Ann Berg"));
				ClickAt(CloudStart.Get(ge.guiEditWatchers, "doneButton"));
				Assert.Contains("ann@example.org", issue.data.Watchers);
				// The held watchers are read by index through JsonData, and Held is read again for
				// each index.
				Assert.True(RunUntil(() => Enumerable.Range(0, Held(start, issue)["watchers"].Count).Any(i => (string)Held(start, issue)["watchers"][i] == "ann@example.org")));
			});
		}

		// the issue's chat: an empty message is not sent; a typed one reaches marker/commentAdd and is listed in the chat
		[Fact]
		public void ACommentSentFromTheChatReachesTheCloudAndIsListed()
		{
			WithIssue((start, issue) =>
			{
				var chat = aux.Singleton<GUIMarkers>.Instance.markerChat;
				ClickAt(CloudStart.Get(aux.Singleton<GUIMarkers>.Instance, "chatButton"));	// the chat shown
				var message = chat.messageController;
				var send = CloudStart.Get(message, "sendButton");
				ClickAt(send);
				// Sending with an empty field writes no comment record.
				Assert.Empty(start.Cloud.Store.ReadRecords("marker_comments"));

				// The message text lives in the text control inside the controller's content.
				CloudStart.Type((ui.text.TextControl)CloudStart.Get(CloudStart.Get(message, "content"), "text"), "The gutter is blocked");
				ClickAt(send);
				Assert.True(RunUntil(() => start.Cloud.Store.ReadRecords("marker_comments").Cast<LitJson.JsonData>()
					.Any(r => (string)r["issue_uuid"] == issue.data.GUID.ToString() && (string)r["text"] == "The gutter is blocked")));
				var shown = (System.Collections.IList)CloudStart.Get(chat, "visibleChatElements");
				// The sent text shows among the chat's visible elements once the store has it.
				Assert.Contains(shown.OfType<MarkerChatTextElement>(), e => e.GetComments().OfType<vim.Marker.TextComment>().Any(c => c.Text == "The gutter is blocked"));
			});
		}

		// a small PNG picked with the chat's attach button (the file dialog's stand-in answers with it) and sent: the
		// stand-in holds the comment and the picture's bytes (as the chat sends them: a JPEG of it), the chat lists it
		[Fact]
		public void APictureAttachedInTheChatReachesTheCloudWithItsBytes()
		{
			WithIssue((start, issue) =>
			{
				var chat = aux.Singleton<GUIMarkers>.Instance.markerChat;
				ClickAt(CloudStart.Get(aux.Singleton<GUIMarkers>.Instance, "chatButton"));
				// A new name each run, so the filename check below can only match this picture.
				var png = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gutter-" + Guid.NewGuid().ToString("N") + ".png");
				System.IO.File.WriteAllBytes(png, new Texture2D(4, 3).EncodeToPNG());
				var answers = png + ".answers";
				System.IO.File.WriteAllText(answers, png + "\n");
				Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", answers);
				try { ClickAt(CloudStart.Get(chat.messageController, "attachButton")); }
				finally { Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", null); }
				ClickAt(CloudStart.Get(chat.messageController, "sendButton"));

				Func<LitJson.JsonData> held = () => start.Cloud.Store.ReadRecords("marker_comments").Cast<LitJson.JsonData>().SingleOrDefault(r => (string)r["issue_uuid"] == issue.data.GUID.ToString());
				Assert.True(RunUntil(() => held() != null));
				// The held comment keeps the picked file's name.
				Assert.Equal(System.IO.Path.GetFileName(png), (string)held()["filename"]);
				Assert.Equal("image/jpeg", (string)held()["mime_type"]);
				var bytes = System.IO.File.ReadAllBytes(System.IO.Path.Combine(start.Cloud.Store.Folder, (string)held()["file"]));
				// The chat sends a JPEG of the picture, so the expected bytes come from loading
				// the same PNG the way the chat does and encoding it as JPEG.
				Assert.Equal(ChatMessageController.LoadTexture(png).EncodeToJPG(), bytes);
				var shown = (System.Collections.IList)CloudStart.Get(chat, "visibleChatElements");
				Assert.Contains(shown.OfType<MarkerAttachmentsElement>(), e => e.GetComments().OfType<vim.Marker.AttachmentComment>().Any(c => c.Filename == System.IO.Path.GetFileName(png)));
			});
		}

		// two phone photos (32x16 JPEGs, the top left quarter red, the rest blue) whose EXIF orientation says to turn them
		// clockwise (6) and counter-clockwise (8), attached in the chat and sent: the stand-in holds each upright, 16x32,
		// the red quarter at the top right and at the bottom left
		[Fact]
		public void APhonePhotoAttachedInTheChatIsTurnedUprightByItsExifOrientation()
		{
			WithIssue((start, issue) =>
			{
				var chat = aux.Singleton<GUIMarkers>.Instance.markerChat;
				ClickAt(CloudStart.Get(aux.Singleton<GUIMarkers>.Instance, "chatButton"));
				// Unity counts y from the bottom, so x < 16 and y >= 8 paint red the top left
				// quarter of the 32x16 photo.
				var photo = new Texture2D(32, 16);
				for (int x = 0; x < 32; x++)
					for (int y = 0; y < 16; y++)
						photo.SetPixel(x, y, x < 16 && y >= 8 ? Color.red : Color.blue);
				var jpeg = photo.EncodeToJPG();
				// For orientation 6 the photo turns clockwise and the red quarter moves to the top
				// right of the 16x32 result, which holds (12, 24), since y counts from the bottom;
				// for 8 it turns counter-clockwise to the bottom left, which holds (4, 8).
				foreach (var turn in new[] { new { orientation = 6, redX = 12, redY = 24 }, new { orientation = 8, redX = 4, redY = 8 } })
				{
					// the EXIF segment (APP1, big-endian TIFF, one IFD0 entry: orientation) after the JPEG's start
					var exif = new byte[] { 0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8,
						0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, (byte)turn.orientation, 0, 0, 0, 0, 0, 0 };
					var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N") + ".jpg");
					// A JPEG begins with its two-byte start marker, so the EXIF segment is spliced
					// in right after those two bytes.
					System.IO.File.WriteAllBytes(path, jpeg.Take(2).Concat(exif).Concat(jpeg.Skip(2)).ToArray());
					var answers = path + ".answers";
					System.IO.File.WriteAllText(answers, path + "\n");
					Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", answers);
					try { ClickAt(CloudStart.Get(chat.messageController, "attachButton")); }
					finally { Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", null); }
					ClickAt(CloudStart.Get(chat.messageController, "sendButton"));

					// The photos are matched by filename too, because after the first turn the
					// issue has more than one comment.
					Func<LitJson.JsonData> held = () => start.Cloud.Store.ReadRecords("marker_comments").Cast<LitJson.JsonData>().SingleOrDefault(r => (string)r["issue_uuid"] == issue.data.GUID.ToString() && (string)r["filename"] == System.IO.Path.GetFileName(path));
					Assert.True(RunUntil(() => held() != null));
					// LoadImage replaces the 2x2 size with the decoded picture's own size.
					var upright = new Texture2D(2, 2);
					Assert.True(upright.LoadImage(System.IO.File.ReadAllBytes(System.IO.Path.Combine(start.Cloud.Store.Folder, (string)held()["file"]))));
					Assert.Equal(16, upright.width);
					Assert.Equal(32, upright.height);
					var red = upright.GetPixel(turn.redX, turn.redY);
					// The thresholds allow for JPEG colour loss; the message names the orientation
					// that failed.
					Assert.True(red.r > 0.5f && red.b < 0.5f, "orientation " + turn.orientation + ": " + red);
				}
			});
		}

		// ann's picture on the issue, held by the stand-in: the chat opened lists it and shows it, downloaded by its url
		[Fact]
		public void AnotherUsersPictureInTheChatIsDownloadedByItsUrl()
		{
			WithIssue((start, issue) =>
			{
				var picture = new Texture2D(4, 3).EncodeToPNG();
				// Writes an image comment by another member as the store keeps one: SaveFile
				// stores the picture's bytes and returns the key kept under "file".
				start.Cloud.Store.UpdateRecords("marker_comments", records =>
				{
					var r = new LitJson.JsonData();
					r["project_id"] = vim.Marker.api.CurrentProjectReference().BucketName;
					r["issue_uuid"] = issue.data.GUID.ToString();
					r["uuid"] = Guid.NewGuid().ToString();
					r["order"] = 0;
					r["author"] = "ann@example.org";
					r["type"] = (int)vim.SMarker.Comment.CommentType.Image;
					r["filename"] = "leak.png";
					r["mime_type"] = "image/png";
					r["created"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
					r["file"] = start.Cloud.Store.SaveFile("markers/leak.png", picture);
					return records.Add(r);
				});
				var guiMarkers = aux.Singleton<GUIMarkers>.Instance;
				ClickAt(CloudStart.Get(guiMarkers, "chatButton"));	// the chat shown
				// Inactive children are included; commentData != null leaves out image parts not
				// bound to a comment.
				var image = guiMarkers.markerChat.GetComponentsInChildren<MarkerAttachImage>(true).Where(m => m.commentData != null);
				// The image is set only once the download has finished, so it is polled.
				Assert.True(RunUntil(() => image.Any(m => ((iGUI.iGUIImage)CloudStart.Get(m, "image")).image != null)));
				var shown = (Texture)((iGUI.iGUIImage)CloudStart.Get(image.Single(), "image")).image;
				// The shown texture's 4x3 size is the stored picture's.
				Assert.Equal(new Vector2(4, 3), new Vector2(shown.width, shown.height));
			});
		}
	}
}
