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
		static bool RunUntil(Func<bool> done)
		{
			return Program.Tests.Service.ServiceLinkTests.RunUntil(done, 15000);
		}

		// an issue the stand-in holds, as marker/add keeps it
		internal static void Hold(CloudStart start, string bucket, int id, string title, string reporter, params string[] tags)
		{
			var issue = new vim.Marker(reporter, new vim.Marker.CameraTransform(new vim.Marker.Vector3(id, 0, 0), new vim.Marker.Vector3(0, 0, 1), new vim.Marker.Vector3(0, 1, 0), 60),
				null, null, null, null, null, null) { Title = title, Tags = new System.Collections.Generic.List<string>(tags) };
			start.Cloud.Store.UpdateRecords("markers", records =>
			{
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
			Program.Tests.Tools.ObjectInfoTests.Click(Program.Tests.Galleries.ScreenshotsTests.At(element), 1);
		}

		[Fact]
		public void TheTrackerListsTheCloudsIssuesFiltersThemAndAStatusChangeReachesTheCloud()
		{
			using (var start = Program.Tests.Tools.DemoStart.Open())
			{
				string bucket = "p-school-" + Guid.NewGuid().ToString("N");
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
						Assert.True(RunUntil(() => list.GetList().Count == 2));
						Assert.Equal(new[] { "Crack in the wall", "Leak in the roof" }, list.GetList().Select(m => m.markerComponent.data.Title).OrderBy(t => t));
						// the rows shown top down: the code's one order (MarkersHelper.MarkerCompare: newest first; no sort control is wired)
						PlayerLoopHost.Run(15);
						Assert.Equal(new[] { "Crack in the wall", "Leak in the roof" }, list.GetList().Where(m => m.view != null)
							.OrderBy(m => ((iGUI.iGUIElement)CloudStart.Get(m.view, "area")).positionAndSize.y).Select(m => m.markerComponent.data.Title));

						// the filter's text field: the list keeps the issues whose title (or number) has it
						var filterInput = (SimpleFilterViewImpl)CloudStart.Get(guiMarkers, "filterInput");
						CloudStart.Type(filterInput.TextField, "roof");
						PlayerLoopHost.Run(2);
						Assert.Equal(new[] { "Leak in the roof" }, list.GetList().Where(m => !m.isFiltered).Select(m => m.markerComponent.data.Title));
						CloudStart.Type(filterInput.TextField, "");
						PlayerLoopHost.Run(2);
						Assert.Equal(2, list.GetList().Count(m => !m.isFiltered));

						// the filters panel: a predefined filter (reported by me) and a tag picked narrow the list, unpicked widen it
						ClickAt(((Component)CloudStart.Get(guiMarkers, "filtersButton")).GetComponent<iGUI.iGUIElement>());
						var complex = CloudStart.Get(guiMarkers.markerFilters, "filters");
						var radios = (System.Collections.IList)CloudStart.Get(CloudStart.Get(complex, "radioFilters"), "radioFilters");
						Func<string[]> listed = () => list.GetList().Where(m => !m.isFiltered).Select(m => m.markerComponent.data.Title).ToArray();
						var reportedByMe = radios[(int)MarkerFilers.PredefinedFilter.ReportedByMe];
						Assert.Equal("Reported by me", ((iGUI.iGUILabel)CloudStart.Get(reportedByMe, "label")).label.text);
						ClickAt(((iGUIToggleButtonController)CloudStart.Get(reportedByMe, "toggle")).area);
						Assert.Equal(new[] { "Crack in the wall" }, listed());
						ClickAt(((iGUIToggleButtonController)CloudStart.Get(radios[(int)MarkerFilers.PredefinedFilter.All], "toggle")).area);
						Assert.Equal(2, listed().Length);
						var tags = (System.Collections.IList)CloudStart.Get(CloudStart.Get(guiMarkers.markerFilters, "tagsFilter"), "toggleFilters");
						var roofTag = tags.Cast<ToggleStrokeButton>().Single(t => t.Text() == "roof");
						// the tags' section opened by its edit button, a tag's row picked, its clear button unpicks it, a done
						// button closes the section (each done button in turn), with the mouse
						var tagsFilter = (ToggleFiltersController)CloudStart.Get(guiMarkers.markerFilters, "tagsFilter");
						var tagsHeader = CloudStart.Get(tagsFilter, "header");
						foreach (var done in new[] { "doneButton", "doneButton2" })
						{
							ClickAt(((iGUIElementController)CloudStart.Get(tagsHeader, "editButton")).container);
							Assert.True(RunUntil(() => !tagsFilter.contentHidden && CloudStart.Get(tagsFilter, "anim") == null));
							ClickAt(((iGUIToggleButtonController)CloudStart.Get(roofTag, "toggle")).area);	// the roof's row
							Assert.Equal(new[] { "Leak in the roof" }, listed());
							ClickAt((iGUI.iGUIElement)CloudStart.Get(tagsHeader, "clearButton"));
							Assert.Equal(2, listed().Length);
							Assert.False(roofTag.IsOn());
							ClickAt((iGUI.iGUIElement)CloudStart.Get(tagsHeader, done));
							Assert.True(RunUntil(() => tagsFilter.contentHidden && CloudStart.Get(tagsFilter, "anim") == null));
						}

						// the roof's row clicked, its info shown, its status field's edit, the "in progress" status picked
						var roof = list.GetList().Single(m => m.markerComponent.data.Title == "Leak in the roof").markerComponent;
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
						System.Threading.Thread.Sleep(400);	// (not a double click)
						ClickAt(row);	// again before the first click's comments came
						Assert.Same(roof, list.selectedMarker.markerComponent);
						ClickAt(((Component)CloudStart.Get(guiMarkers, "infoButton")).GetComponent<iGUI.iGUIElement>());	// the info panel shown
						var ge = (MarkerInfoGuiElements)CloudStart.Get(guiMarkers.markerInfo, "ge");
						Assert.Equal("Leak in the roof", ((iGUI.iGUILabel)CloudStart.Get(ge.title, "text")).label.text);
						CloudStart.Click(CloudStart.Get(ge.status, "editButton"));
						var statuses = (System.Collections.IList)CloudStart.Get(ge.guiEditStatus, "statuses");
						var wip = statuses.Cast<SelectableStatus>().Single(s => s.eType == vim.Marker.StatusEnum.wip);
						var area = (iGUIAreaButton)CloudStart.Get(wip, "area");
						area.clickCallback(area);	// the status's row clicked
						PlayerLoopHost.Run(2);
						Assert.Equal(vim.Marker.StatusEnum.wip, roof.data.Status);
						Assert.True(RunUntil(() => start.Cloud.Store.ReadRecords("markers").Cast<LitJson.JsonData>()
							.Any(r => (string)r["uuid"] == roof.data.GUID.ToString() && (int)r["status"] == roof.data.data.status)));

						// the chat shown: ann's comment, once
						ClickAt(((Component)CloudStart.Get(guiMarkers, "chatButton")).GetComponent<iGUI.iGUIElement>());	// (the info panel open)
						var shown = ((System.Collections.IList)CloudStart.Get(guiMarkers.markerChat, "visibleChatElements")).Cast<iChatElement>();
						Assert.Equal(new[] { "Water on level 2" }, shown.SelectMany(e => e.GetComments()).OfType<vim.Marker.TextComment>().Select(c => c.Text));

						// the tracker closed (the top toolbar's 3D button): a click on the 3D view where its filters button was
						// does not reach it
						Assert.True(RunUntil(() => !(bool)CloudStart.Get(guiMarkers.GetComponent<GUIMarkersAnimation>(), "animationRunning")));	// (the chat's panel slid in)
						CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "mode3d"));
						Assert.True(RunUntil(() => !aux.Singleton<IssueTrackerScreen>.Instance.Visible));
						var filtersButton = (ui.common.ToggleButton2)CloudStart.Get(guiMarkers, "filtersButton");
						int filterClicks = 0;
						filtersButton.clickCallback += () => filterClicks++;
						ClickAt(filtersButton.GetComponent<iGUI.iGUIElement>());
						Assert.Equal(0, filterClicks);
					}
					finally
					{
						vim.Marker.api.CloseProject();
					}
				}
			}
		}
	}
}
