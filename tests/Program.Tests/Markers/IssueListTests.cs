/*
 * Seeds the cloud store's markers, marker_permissions and marker_comments records for a new
 * bucket, opens that bucket's folder storage through Markers2.OpenProject and drives the tracker
 * with the mouse, the wheel and keys. The first fact goes through listing, text and panel filters,
 * a status change, the chat and scrolling. The second makes issues in a local project, quits
 * through the quit box and starts a new process, then finds the issues again. The third uses the
 * list's multi-select, delete and export modes. Every wait pumps the player loop through RunUntil,
 * and every fact closes the marker project in finally.
 */
using System;
using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Markers
{
	// The issue tracker on a cloud project's issues held by the stand-in (opened as opening a cloud project does:
	// Markers2.OpenProject; a cloud project's own sync stops at the service here, README), shown by the top toolbar's
	// tracker button over the demo project's 3D view: the list lists them, the filter's text and the filters panel's
	// rows (clicked with the mouse) narrow it, a status picked in the info of the issue whose row is clicked is what
	// the stand-in then holds, and its chat shows another user's comment once.
	[Collection("PlayerLoop")]
	public class IssueListTests
	{
		/// <summary>
		/// Pumps the player loop until done holds or 15000 ms pass; false on a timeout.
		/// </summary>
		static bool RunUntil(Func<bool> done)
		{
			return Program.Tests.Service.ServiceLinkTests.RunUntil(done, 15000);
		}

		// the project lets any member change any issue (by default the stand-in lets only the author or assignee)
		static void LetAnyMemberChangeAnyIssue(CloudStart start, string bucket)
		{
			start.Cloud.Store.UpdateRecords("marker_permissions", records =>
			{
				var r = new LitJson.JsonData();
				r["project_id"] = bucket;
				// Fourteen entries, each with author, assigned and user all true, parsed from one
				// JSON array built by joining the repeated object.
				r["permissions"] = LitJson.JsonMapper.ToObject("[" + string.Join(",", Enumerable.Repeat("{\"author\": true, \"assigned\": true, \"user\": true}", 14)) + "]");
				return records.Add(r);
			});
		}

		// an issue the stand-in holds, as marker/add keeps it
		internal static void Hold(CloudStart start, string bucket, int id, string title, string reporter, params string[] tags)
		{
			// The camera's x is the issue's id, so issues made here do not share a viewpoint; the
			// tags passed are copied into the issue's list.
			var issue = new vim.Marker(reporter, new vim.Marker.CameraTransform(new vim.Marker.Vector3(id, 0, 0), new vim.Marker.Vector3(0, 0, 1), new vim.Marker.Vector3(0, 1, 0), 60),
				null, null, null, null, null, null) { Title = title, Tags = new System.Collections.Generic.List<string>(tags) };
			start.Cloud.Store.UpdateRecords("markers", records =>
			{
				// The issue is serialised by SMarker.ToJson, then given the fields the store adds:
				// project, uuid from the new marker's GUID, id, an updated time in UTC, and
				// deleted false.
				var r = LitJson.JsonMapper.ToObject(vim.SMarker.ToJson(issue.data, true, true));
				r["project_id"] = bucket;
				r["uuid"] = issue.GUID.ToString();
				r["id"] = id;
				r["updated"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
				r["deleted"] = false;
				return records.Add(r);
			});
		}

		// a click with the mouse at an element's place
		static void ClickAt(iGUI.iGUIElement element)
		{
			// Clicks once at the element's absolute place, so it reaches whatever the mouse would
			// hit there.
			Program.Tests.Tools.ObjectInfoTests.Click(Program.Tests.Galleries.ScreenshotsTests.At(element), 1);
		}

		[Fact]
		public void TheTrackerListsTheCloudsIssuesFiltersThemAndAStatusChangeReachesTheCloud()
		{
			using (var start = Program.Tests.Tools.DemoStart.Open())
			{
				// A new bucket each run keeps other runs' records out of this project.
				string bucket = "p-school-" + Guid.NewGuid().ToString("N");
				LetAnyMemberChangeAnyIssue(start, bucket);
				Hold(start, bucket, 1, "Leak in the roof", "ann@example.org", "roof");
				Hold(start, bucket, 2, "Crack in the wall", "bo@example.org");
				Assert.True(RunUntil(() => start.Cloud.Notifier.Actors().Any()));
				Assert.True(RunUntil(() => DorviLin.ViewerMaster.instance != null && DorviLin.ViewerMaster.instance.appShare != null));
				string path = vib.ProjectReference.MakeFilePath(bucket);
				using (var project = vib.Project.OpenOrCreateFolderStorage(path, bucket))
				{
					aux.Singleton<Markers2>.Instance.OpenProject(project);
					try
					{
						CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "modeIssueTracker"));
						var guiMarkers = aux.Singleton<GUIMarkers>.Instance;
						var list = guiMarkers.markersList;
						// Polls until both held issues have reached the list.
						Assert.True(RunUntil(() => list.GetList().Count == 2));
						// Sorted, because the list's own order is checked separately below.
						Assert.Equal(new[] { "Crack in the wall", "Leak in the roof" }, list.GetList().Select(m => m.markerComponent.data.Title).OrderBy(t => t));
						// the rows shown top down: the code's one order (MarkersHelper.MarkerCompare: newest first; no sort control is wired)
						PlayerLoopHost.Run(15);
						Assert.Equal(new[] { "Crack in the wall", "Leak in the roof" }, list.GetList().Where(m => m.view != null)
							.OrderBy(m => ((iGUI.iGUIElement)CloudStart.Get(m.view, "area")).positionAndSize.y).Select(m => m.markerComponent.data.Title));

						// the filter's text field: the list keeps the issues whose title (or number) has it
						var filterInput = (SimpleFilterViewImpl)CloudStart.Get(guiMarkers, "filterInput");
						CloudStart.Type(filterInput.TextField, "roof");
						// Two frames for the filter to apply the typed text.
						PlayerLoopHost.Run(2);
						Assert.Equal(new[] { "Leak in the roof" }, list.GetList().Where(m => !m.isFiltered).Select(m => m.markerComponent.data.Title));
						// Clearing the text shows both issues again.
						CloudStart.Type(filterInput.TextField, "");
						PlayerLoopHost.Run(2);
						Assert.Equal(2, list.GetList().Count(m => !m.isFiltered));

						// the filters panel: a predefined filter (reported by me) and a tag picked narrow the list, unpicked widen it
						ClickAt(((Component)CloudStart.Get(guiMarkers, "filtersButton")).GetComponent<iGUI.iGUIElement>());
						var complex = CloudStart.Get(guiMarkers.markerFilters, "filters");
						var radios = (System.Collections.IList)CloudStart.Get(CloudStart.Get(complex, "radioFilters"), "radioFilters");
						Func<string[]> listed = () => list.GetList().Where(m => !m.isFiltered).Select(m => m.markerComponent.data.Title).ToArray();
						// The radios are indexed by the PredefinedFilter value, so their order
						// must follow that enum.
						var reportedByMe = radios[(int)MarkerFilers.PredefinedFilter.ReportedByMe];
						Assert.Equal("Reported by me", ((iGUI.iGUILabel)CloudStart.Get(reportedByMe, "label")).label.text);
						ClickAt(((iGUIToggleButtonController)CloudStart.Get(reportedByMe, "toggle")).area);
						// Only the issue whose reporter is the signed-in user is left.
						Assert.Equal(new[] { "Crack in the wall" }, listed());
						ClickAt(((iGUIToggleButtonController)CloudStart.Get(radios[(int)MarkerFilers.PredefinedFilter.All], "toggle")).area);
						Assert.Equal(2, listed().Length);
						// The tag rows come from the issues' tags, and only the roof issue has
						// one.
						var tags = (System.Collections.IList)CloudStart.Get(CloudStart.Get(guiMarkers.markerFilters, "tagsFilter"), "toggleFilters");
						var roofTag = tags.Cast<ToggleStrokeButton>().Single(t => t.Text() == "roof");
						// the tags' section opened by its edit button, a tag's row picked, its clear button unpicks it, a done
						// button closes the section (each done button in turn), with the mouse
						var tagsFilter = (ToggleFiltersController)CloudStart.Get(guiMarkers.markerFilters, "tagsFilter");
						var tagsHeader = CloudStart.Get(tagsFilter, "header");
						// Each pass opens the section with its edit button and closes it with the
						// next done button, so both done buttons are tried.
						foreach (var done in new[] { "doneButton", "doneButton2" })
						{
							ClickAt(((iGUIElementController)CloudStart.Get(tagsHeader, "editButton")).container);
							// anim is null once the section's slide has finished, so the checks
							// after it see the final layout.
							Assert.True(RunUntil(() => !tagsFilter.contentHidden && CloudStart.Get(tagsFilter, "anim") == null));
							Assert.True(tagsFilter.container.getAbsoluteRect().yMax <= 36 + 547, tagsFilter.container.getAbsoluteRect().ToString());	// opened inside the tracker
							Assert.False(iGUIHelper.IsVisible(((iGUIElementController)CloudStart.Get(tagsHeader, "editButton")).container));	// its edit hidden, clear and done shown
							ClickAt(((iGUIToggleButtonController)CloudStart.Get(roofTag, "toggle")).area);	// the roof's row
							Assert.Equal(new[] { "Leak in the roof" }, listed());
							ClickAt((iGUI.iGUIElement)CloudStart.Get(tagsHeader, "clearButton"));
							Assert.Equal(2, listed().Length);
							// The clear button also turns the row's toggle off, not only the
							// list's filter.
							Assert.False(roofTag.IsOn());
							ClickAt((iGUI.iGUIElement)CloudStart.Get(tagsHeader, done));
							// Closing also waits for the slide to end before checking the header.
							Assert.True(RunUntil(() => tagsFilter.contentHidden && CloudStart.Get(tagsFilter, "anim") == null));
							Assert.False(iGUIHelper.IsVisible((iGUI.iGUIElement)CloudStart.Get(tagsHeader, "clearButton")));	// closed: its clear and done hidden
						}
						// the filters panel closed by its own done, as by the tracker's filters button
						var animation = guiMarkers.GetComponent<GUIMarkersAnimation>();
						ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Get(complex, "header"), "doneButton"));
						// Done hides the filters panel through the panel animation, like the
						// tracker's filters button.
						Assert.True(RunUntil(() => !animation.IsVisible(GUIMarkersAnimation.ePanel.FILTERS) && !(bool)CloudStart.Get(animation, "animationRunning")));
						// The tracker's filters button is back in state 0 after the panel is
						// closed by its own done.
						Assert.Equal(0, ((ui.common.ToggleButton2)CloudStart.Get(guiMarkers, "filtersButton")).CurrentState);

						// the roof's row clicked, its info shown, its status field's edit, the "in progress" status picked
						var roof = list.GetList().Single(m => m.markerComponent.data.Title == "Leak in the roof").markerComponent;
						// The comment is stored before the row is clicked, so loading the issue's
						// comments on selection finds it.
						start.Cloud.Store.UpdateRecords("marker_comments", records =>	// ann's comment on it
						{
							var r = new LitJson.JsonData();
							r["project_id"] = bucket;
							r["issue_uuid"] = roof.data.GUID.ToString();
							r["uuid"] = Guid.NewGuid().ToString();
							r["order"] = 0;
							r["author"] = "ann@example.org";
							r["type"] = (int)vim.SMarker.Comment.CommentType.Text;
							r["text"] = "Water on level 2";
							r["created"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
							return records.Add(r);
						});
						var row = (iGUIAreaButton)CloudStart.Get(list.GetList().Single(m => m.markerComponent == roof).view, "area");
						ClickAt(row);	// the second row
						// Clicks 400 ms apart are taken as two single clicks, not a double click;
						// the same pause is used before every later row click.
						System.Threading.Thread.Sleep(400);	// (not a double click)
						// The second click starts a new load while the first may still be running;
						// the chat check below expects the comment only once.
						ClickAt(row);	// again before the first click's comments came
						Assert.Same(roof, list.selectedMarker.markerComponent);
						ClickAt(((Component)CloudStart.Get(guiMarkers, "infoButton")).GetComponent<iGUI.iGUIElement>());	// the info panel shown
						var ge = (MarkerInfoGuiElements)CloudStart.Get(guiMarkers.markerInfo, "ge");
						Assert.Equal("Leak in the roof", ((iGUI.iGUILabel)CloudStart.Get(ge.title, "text")).label.text);
						// The info panel must finish sliding before its status button is clicked
						// at its place.
						Assert.True(RunUntil(() => !(bool)CloudStart.Get(guiMarkers.GetComponent<GUIMarkersAnimation>(), "animationRunning")));	// (the info's panel slid in)
						ClickAt((iGUI.iGUIElement)CloudStart.Get(ge.status, "editButton"));
						var statuses = (System.Collections.IList)CloudStart.Get(ge.guiEditStatus, "statuses");
						var wip = statuses.Cast<SelectableStatus>().Single(s => s.eType == vim.Marker.StatusEnum.wip);
						ClickAt((iGUIAreaButton)CloudStart.Get(wip, "area"));	// the status's row
						Assert.Equal(vim.Marker.StatusEnum.wip, roof.data.Status);
						// The held status is compared as a number with the issue's raw status
						// value.
						Assert.True(RunUntil(() => start.Cloud.Store.ReadRecords("markers").Cast<LitJson.JsonData>()
							.Any(r => (string)r["uuid"] == roof.data.GUID.ToString() && (int)r["status"] == roof.data.data.status)));

						// the chat shown: ann's comment, once
						ClickAt(((Component)CloudStart.Get(guiMarkers, "chatButton")).GetComponent<iGUI.iGUIElement>());	// (the info panel open)
						var shown = ((System.Collections.IList)CloudStart.Get(guiMarkers.markerChat, "visibleChatElements")).Cast<iChatElement>();
						// Exactly one text, so the two clicks did not list the comment twice.
						Assert.Equal(new[] { "Water on level 2" }, shown.SelectMany(e => e.GetComments()).OfType<vim.Marker.TextComment>().Select(c => c.Text));

						// the crack's row clicked, the chat shows it; its message field clicked (an issue's marker in the 3D view
						// lies under it: the roof's), typed into, a picture attached (the file dialog's stand-in answers with
						// it), sent: the cloud holds the comment and the picture on the crack, the roof keeps only ann's comment
						var crack = list.GetList().Single(m => m.markerComponent.data.Title == "Crack in the wall").markerComponent;
						System.Threading.Thread.Sleep(400);	// (not a double click)
						ClickAt((iGUI.iGUIElement)CloudStart.Get(list.GetList().Single(m => m.markerComponent == crack).view, "area"));
						// Clicking the crack's row selects it even while the roof's chat was open.
						Assert.Same(crack.data, guiMarkers.selectedVimMarker);
						var message = guiMarkers.markerChat.messageController;
						CloudStart.Type((ui.text.TextControl)CloudStart.Get(CloudStart.Get(message, "content"), "text"), "Filled on Monday");
						// Clicking into the message field and typing leaves the crack selected, so
						// the roof's marker under the field took no click.
						Assert.Same(crack.data, guiMarkers.selectedVimMarker);
						var png = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "crack-" + Guid.NewGuid().ToString("N") + ".png");
						System.IO.File.WriteAllBytes(png, new Texture2D(4, 3).EncodeToPNG());
						System.IO.File.WriteAllText(png + ".answers", png + "\n");
						Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", png + ".answers");
						// The attach dialog answers with the PNG through the answers file.
						try { CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(message, "attachButton")); }
						finally { Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", null); }
						CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(message, "sendButton"));
						Func<string, LitJson.JsonData[]> commentsOn = uuid => start.Cloud.Store.ReadRecords("marker_comments").Cast<LitJson.JsonData>().Where(r => (string)r["issue_uuid"] == uuid).ToArray();
						// The crack ends up with two comments, the text and the picture.
						Assert.True(RunUntil(() => commentsOn(crack.data.GUID.ToString()).Length == 2));
						Assert.Contains(commentsOn(crack.data.GUID.ToString()), r => r.ContainsKey("text") && (string)r["text"] == "Filled on Monday");
						Assert.Contains(commentsOn(crack.data.GUID.ToString()), r => r.ContainsKey("filename") && (string)r["filename"] == System.IO.Path.GetFileName(png));
						// The roof still holds only the other member's comment, so the send went
						// to the crack.
						Assert.Single(commentsOn(roof.data.GUID.ToString()));

						// three more issues (a sync lists them): the list's 5th row lies under its fold, inside the tracker; the wheel
						// over the list scrolls it into view and it is picked with the mouse
						for (int id = 3; id <= 5; id++)
							Hold(start, bucket, id, "Stain on the ceiling " + id, "ann@example.org");
						// SyncList makes the tracker fetch the three issues added to the store
						// after the project was opened.
						vim.Marker.api.SyncList(null, true);
						Assert.True(RunUntil(() => list.GetList().Count == 5));
						PlayerLoopHost.Run(15);
						var scrollView = (iGUI.iGUIScrollView)CloudStart.Get(list, "scrollView");
						var listed5 = scrollView.getAbsoluteRect();
						// The list's bottom must lie inside the tracker for the wheel and click
						// below to reach it.
						Assert.True(listed5.yMax <= 36 + 547, listed5.ToString());	// the list ends inside the tracker
						// A wheel event at the list's centre; the delta of 5 scrolls the list far
						// enough to bring the fifth row in.
						PlayerLoopHost.QueueEvent(new Event { type = EventType.ScrollWheel, mousePosition = listed5.center, delta = new Vector2(0f, 5f) });
						PlayerLoopHost.Run(15);
						var fifth = list.GetList().Where(m => m.view != null).OrderBy(m => ((iGUI.iGUIElement)CloudStart.Get(m.view, "area")).positionAndSize.y).ToList();
						// All five rows hold views after the scroll.
						Assert.Equal(5, fifth.Count);
						var fifthRow = (iGUI.iGUIElement)CloudStart.Get(fifth[4].view, "area");
						// The fifth row's centre now lies inside the list's visible rect, so a
						// click there reaches it.
						Assert.True(listed5.Contains(fifthRow.getAbsoluteRect().center), fifthRow.getAbsoluteRect().ToString());
						System.Threading.Thread.Sleep(400);	// (not a double click)
						ClickAt(fifthRow);
						// Clicking the fifth row selects it.
						Assert.Same(fifth[4], list.selectedMarker);

						// the tracker closed (the top toolbar's 3D button): a click on the 3D view where its filters button was
						// does not reach it
						Assert.True(RunUntil(() => !(bool)CloudStart.Get(guiMarkers.GetComponent<GUIMarkersAnimation>(), "animationRunning")));	// (the chat's panel slid in)
						CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "mode3d"));
						Assert.True(RunUntil(() => !aux.Singleton<IssueTrackerScreen>.Instance.Visible));
						var filtersButton = (ui.common.ToggleButton2)CloudStart.Get(guiMarkers, "filtersButton");
						int filterClicks = 0;
						// Counts clicks that reach the filters button after the tracker has
						// closed.
						filtersButton.clickCallback += () => filterClicks++;
						ClickAt(filtersButton.GetComponent<iGUI.iGUIElement>());
						// No click reaches it, because the hidden tracker's filters button no
						// longer takes the mouse.
						Assert.Equal(0, filterClicks);
					}
					finally
					{
						vim.Marker.api.CloseProject();
					}
				}
			}
		}

		// A local project's issues (signed in, a local project has no notifier room: its operations are not sent) are kept in
		// the project's issues cache: made in the tracker by the mouse and keys, one commented in its chat, one's status changed
		// in the info and one deleted in the list's delete mode, they are listed so again when the viewer, quit by the quit box
		// and started again (a new process: the tracker's memory gone with the old one), opens the project from the gallery.
		[Fact]
		public void ALocalProjectsIssuesAreListedAfterTheViewerQuitAndStartedAgain()
		{
			// A viewer started without the demo project; ForgetProjects clears the gallery, so
			// only the local project made here is listed.
			using (var start = new CloudStart())
			{
				Program.Tests.Service.GalleryTests.ForgetProjects();
				Program.Tests.Service.GalleryTests.MakeLocalProject(start, "Harbour office");
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				Func<GUIMarkersList> list = () => aux.Singleton<GUIMarkers>.Instance.markersList;
				// Used twice, before the quit and after the restart, so both sessions reach the
				// tracker the same way.
				Action open = () =>	// the project's element double-clicked in the gallery, then the top toolbar's tracker
				{
					Assert.True(RunUntil(() => Program.Tests.Service.GalleryTests.Elements().Any(e => e.View != null)), CloudStart.State);
					Program.Tests.Galleries.ScreenshotsTests.DoubleClick(Program.Tests.Service.GalleryTests.Elements().Single(e => e.Title == "Harbour office"));
					// Waits until the opener has loaded the project and the marker API has it open
					// before entering the tracker.
					Assert.True(RunUntil(() => ProjectOpener.Instance.LoadedProject != null && vim.Marker.api.IsOpen()), CloudStart.State);
					PlayerLoopHost.Run(10);
					CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "modeIssueTracker"));
				};
				open();
				// the tracker's new issues, each title typed, done (the info shows the new issue)
				foreach (var t in new[] { "Cracked sill", "Damp wall", "Loose rail" })
				{
					ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Get(CloudStart.Get(CloudStart.Instance("IssueTrackerScreen"), "toolbar"), "addNewMarkerButton"), "addMarker"));
					var title = CloudStart.Get(CloudStart.Instance("GUICreateIssueMarkup"), "enterTitleContainer");
					CloudStart.Type((ui.text.TextControl)CloudStart.Get(title, "titleInput"), t);
					// Done makes the issue, and the info shows it, so the last one made is the
					// issue the status edit below changes.
					CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(title, "doneButton"));
					Assert.True(RunUntil(() => list().GetList().Any(m => m.markerComponent.data.Title == t)));
					// Twenty frames after each new issue let the tracker settle before the next
					// add.
					PlayerLoopHost.Run(20);
				}
				// Loose rail's status (its info's status edit, the wip status); Damp wall's row, its chat, a message typed and sent (Enter);
				// Cracked sill deleted in the list's delete mode
				var guiMarkers = aux.Singleton<GUIMarkers>.Instance;
				var ge = (MarkerInfoGuiElements)CloudStart.Get(guiMarkers.markerInfo, "ge");
				// The info still shows the last issue made, so the status change goes to it.
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(ge.status, "editButton"));
				var wip = ((System.Collections.IList)CloudStart.Get(ge.guiEditStatus, "statuses")).Cast<SelectableStatus>().Single(s => s.eType == vim.Marker.StatusEnum.wip);
				CloudStart.ClickAt((iGUIAreaButton)CloudStart.Get(wip, "area"));
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(list().GetList().Single(m => m.markerComponent.data.Title == "Damp wall").view, "area"));
				ClickAt(((Component)CloudStart.Get(guiMarkers, "chatButton")).GetComponent<iGUI.iGUIElement>());
				Assert.True(RunUntil(() => !(bool)CloudStart.Get(guiMarkers.GetComponent<GUIMarkersAnimation>(), "animationRunning")));	// (the chat's panel slid in)
				var message = guiMarkers.markerChat.messageController;
				CloudStart.Type((ui.text.TextControl)CloudStart.Get(CloudStart.Get(message, "content"), "text"), "Mould behind the radiator");
				// Return sends the typed message, with no send button clicked.
				CloudStart.Press(KeyCode.Return);
				// The delete button puts the list into delete mode, where a row click picks the
				// row.
				CloudStart.ClickAt(((IssueTrackerToolbar)CloudStart.Instance("IssueTrackerToolbar")).deleteButton);
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(list().GetList().Single(m => m.markerComponent.data.Title == "Cracked sill").view, "area"));
				System.Threading.Thread.Sleep(400);	// (not a double click)
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(list(), "deleteSelectedButton"));
				// Deleting needs the message box's confirmation.
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("MessageBoxWindow"), "okButton"));
				// Two of the three issues are left.
				Assert.True(RunUntil(() => list().GetList().Count == 2));

				// the quit box (the top toolbar's quit hot key: its element has no place) and its ok
				CloudStart.Click(CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "quitHotKeyElement"));
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("MessageBoxWindow"), "okButton"));
				// The ok in the quit box ends the player loop.
				Assert.True(PlayerLoopHost.HasQuit);
				// a new process: no notifier client, service link or issue tracker of the ended one
				Program.Tests.Collaboration.ShareStart.NewProcess();
				Program.Tests.Collaboration.ShareStart.NewServiceLink();
				// A new MarkerAPI leaves nothing of the old session's issues in memory, so the
				// listing below can only come from the project's cache.
				vim.Marker.api = new vim.MarkerAPI();
				start.StartViewer();
				open();
				// Polls until the restarted viewer lists the cached issues.
				Assert.True(RunUntil(() => list().GetList().Count > 0));
				// Sorted by title: Damp wall first, Loose rail second, matching the indexes below.
				var listed = list().GetList().Select(m => m.markerComponent.data).OrderBy(m => m.Title).ToArray();
				Assert.Equal(new[] { "Damp wall", "Loose rail" }, listed.Select(m => m.Title));
				Assert.Equal(new[] { "Mould behind the radiator" }, listed[0].Comments.OfType<vim.Marker.TextComment>().Select(c => c.Text));
				Assert.Equal(vim.Marker.StatusEnum.wip, listed[1].Status);
				// The loaded project is closed, so the next fact opens its own.
				Program.Tests.Service.OpenProjectTests.CloseLoaded();
			}
		}

		// The list's modes by the tracker toolbar's buttons, each bar's buttons clicked at their places, the rows picked with the
		// mouse: two issues edited at once (the cloud holds the status on both), all picked, the mode cancelled (the tracker
		// closed in the mode logs no exception); a delete with nothing picked leaves the mode, then two deleted (the cloud
		// holds them deleted); two exported (the file holds them).
		[Fact]
		public void TheListsModesEditDeleteAndExportThePickedIssues()
		{
			using (var start = Program.Tests.Tools.DemoStart.Open())
			{
				string bucket = "p-school-" + Guid.NewGuid().ToString("N");
				LetAnyMemberChangeAnyIssue(start, bucket);
				// Five issues, so the modes have enough rows to pick from and to leave unpicked.
				for (int id = 1; id <= 5; id++)
					Hold(start, bucket, id, "Issue " + id, "bo@example.org");
				Assert.True(RunUntil(() => DorviLin.ViewerMaster.instance != null && DorviLin.ViewerMaster.instance.appShare != null));
				var exceptions = new System.Collections.Generic.List<string>();
				// Every exception logged from here on is kept, and the list must be empty at the
				// end.
				Application.LogCallback onLog = (message, stack, type) => { if (type == LogType.Exception) exceptions.Add(message + stack); };
				Application.logMessageReceived += onLog;
				using (var project = vib.Project.OpenOrCreateFolderStorage(vib.ProjectReference.MakeFilePath(bucket), bucket))
				{
					aux.Singleton<Markers2>.Instance.OpenProject(project);
					try
					{
						var trackerButton = (iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "modeIssueTracker");
						CloudStart.ClickAt(trackerButton);
						var guiMarkers = aux.Singleton<GUIMarkers>.Instance;
						var list = guiMarkers.markersList;
						Assert.True(RunUntil(() => list.GetList().Count == 5));
						PlayerLoopHost.Run(15);
						var toolbar = (IssueTrackerToolbar)CloudStart.Instance("IssueTrackerToolbar");
						Func<string, iGUI.iGUIElement> button = name => (iGUI.iGUIElement)CloudStart.Get(list, name);
						// the list's i-th row from the top, its issue's title, the row clicked (not as a double click)
						Func<int, MarkerElement2> rowAt = i => list.GetList().Where(m => m.view != null)
							.OrderBy(m => ((iGUI.iGUIElement)CloudStart.Get(m.view, "area")).positionAndSize.y).ElementAt(i);
						Func<int, string> titleAt = i => rowAt(i).markerComponent.data.Title;
						Action<int> pick = i =>
						{
							CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(rowAt(i).view, "area"));
							// The 400 ms pause keeps two picks from being taken as a double click.
							System.Threading.Thread.Sleep(400);
						};
						// The label shows how many rows are picked out of how many listed.
						Func<string> picked = () => ((iGUI.iGUIElement)CloudStart.Get(list, "selectedCountLabel")).label.text;
						Func<string, LitJson.JsonData> held = title => start.Cloud.Store.ReadRecords("markers").Cast<LitJson.JsonData>()
							.Single(r => (string)r["project_id"] == bucket && (string)r["title"] == title);
						// True once the tracker's panels have stopped sliding.
						Func<bool> still = () => !(bool)CloudStart.Get(guiMarkers.GetComponent<GUIMarkersAnimation>(), "animationRunning");

						// multi-select: the top two rows picked, their edit started, a status picked in the info, applied
						CloudStart.ClickAt(toolbar.multiSelectButton);
						Assert.True(list.IsInMultiSelectMode() && RunUntil(still));	// (the info's panel slid in)
						// The three top titles are taken before any edit, so the checks use the
						// issues picked and not the rows' later order.
						string a = titleAt(0), b = titleAt(1), c = titleAt(2);
						pick(0);
						pick(1);
						// Two of the five rows are picked.
						Assert.Equal("2 of 5 selected", picked());
						CloudStart.ClickAt(button("multiSelectStartEditButton"));
						var ge = (MarkerInfoGuiElements)CloudStart.Get(guiMarkers.markerInfo, "ge");
						CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(ge.status, "editButton"));
						var wip = ((System.Collections.IList)CloudStart.Get(ge.guiEditStatus, "statuses")).Cast<SelectableStatus>().Single(s => s.eType == vim.Marker.StatusEnum.wip);
						CloudStart.ClickAt((iGUIAreaButton)CloudStart.Get(wip, "area"));
						// Apply sends the status picked in the info to every picked issue.
						CloudStart.ClickAt(guiMarkers.markerInfo.applyButton);
						Func<string, bool> inProgress = title => (int)held(title)["status"] == (int)vim.Marker.StatusEnum.wip;
						Assert.True(RunUntil(() => inProgress(a) && inProgress(b)));
						// The third issue keeps its status, and applying ends multi-select mode.
						Assert.False(inProgress(c) || list.IsInMultiSelectMode());
						// all picked, cancelled; the info's panel closed
						CloudStart.ClickAt(toolbar.multiSelectButton);
						CloudStart.ClickAt(button("multiSelectPickAllButton"));
						// Pick all picks all five rows.
						Assert.Equal("5 of 5 selected", picked());
						CloudStart.ClickAt(button("multiSelectCancelButton"));
						Assert.False(list.IsInMultiSelectMode());
						// The info button closes the info panel that multi-select opened.
						ClickAt(((Component)CloudStart.Get(guiMarkers, "infoButton")).GetComponent<iGUI.iGUIElement>());
						Assert.True(RunUntil(still));

						// delete: with nothing picked it leaves the mode and deletes nothing; two picked and confirmed; all picked, cancelled
						CloudStart.ClickAt(toolbar.deleteButton);
						Assert.True(list.IsInDeleteMode());
						CloudStart.ClickAt(button("deleteSelectedButton"));
						// Delete with nothing picked just leaves delete mode.
						Assert.False(list.IsInDeleteMode());
						Assert.Equal(5, list.GetList().Count);
						CloudStart.ClickAt(toolbar.deleteButton);
						// The top titles are read again, because the rows at the top may have
						// changed since the status edit.
						a = titleAt(0);
						b = titleAt(1);
						c = titleAt(2);
						pick(0);
						pick(1);
						CloudStart.ClickAt(button("deleteSelectedButton"));
						CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("MessageBoxWindow"), "okButton"));
						// Deleting marks the held records as deleted; the records stay in the
						// store.
						Assert.True(RunUntil(() => (bool)held(a)["deleted"] && (bool)held(b)["deleted"]));
						Assert.False((bool)held(c)["deleted"]);
						// The list drops the two deleted issues and shows three.
						Assert.Equal(3, list.GetList().Count);
						CloudStart.ClickAt(toolbar.deleteButton);
						CloudStart.ClickAt(button("deleteSelectAllButton"));
						Assert.Equal("3 of 3 selected", picked());
						CloudStart.ClickAt(button("deleteCancelButton"));
						Assert.False(list.IsInDeleteMode());
						Assert.Equal(3, list.GetList().Count);

						// export: all picked at first, unselected, the first and third rows picked, done: the save dialog's file holds them
						CloudStart.ClickAt(toolbar.exportButton);
						// Export mode starts with every row picked.
						Assert.Equal("3 of 3 selected", picked());
						CloudStart.ClickAt(button("exportUnselectButton"));
						// The titles of the first and third rows are taken before they are picked.
						string[] exported = { titleAt(0), titleAt(2) };
						pick(0);
						pick(2);
						Assert.Equal("2 of 3 selected", picked());
						var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "issues-" + Guid.NewGuid().ToString("N") + ".vimmrk");
						System.IO.File.WriteAllText(file + ".answers", file + "\n");
						Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", file + ".answers");
						try { CloudStart.ClickAt(button("exportDoneButton")); }
						finally { Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", null); }
						// Waits until the save dialog's file exists and export mode has ended.
						Assert.True(RunUntil(() => System.IO.File.Exists(file) && !list.IsInExportMode()));
						// Thirty frames let the export's progress screen leave.
						PlayerLoopHost.Run(30);	// (the export's progress screen left: back in the 3D view)
						// The file is read as a JSON array of issue records, and their titles are
						// compared.
						var titles = LitJson.JsonMapper.ToObject(System.IO.File.ReadAllText(file)).Cast<LitJson.JsonData>().Select(r => (string)r["title"]);
						Assert.Equal(exported.OrderBy(t => t), titles.OrderBy(t => t));
						// the export's mode cancelled
						if (!aux.Singleton<IssueTrackerScreen>.Instance.Visible)
							CloudStart.ClickAt(trackerButton);
						CloudStart.ClickAt(toolbar.exportButton);
						// Cancel leaves export mode.
						CloudStart.ClickAt(button("exportCancelButton"));
						Assert.False(list.IsInExportMode());

						// the tracker closed in the multi-select mode (the top toolbar's 3D button)
						CloudStart.ClickAt(toolbar.multiSelectButton);
						Assert.True(list.IsInMultiSelectMode());
						CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "mode3d"));
						Assert.True(RunUntil(() => !aux.Singleton<IssueTrackerScreen>.Instance.Visible));
						// Closing the tracker while in multi-select mode logged no exception, nor
						// did anything before it.
						Assert.Empty(exceptions);
					}
					finally
					{
						// Removed in finally, so a failed assertion leaves no handler counting
						// exceptions in later facts.
						Application.logMessageReceived -= onLog;
						vim.Marker.api.CloseProject();
					}
				}
			}
		}
	}
}
