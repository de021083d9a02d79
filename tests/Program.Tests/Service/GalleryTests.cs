/*
 * Exercises the projects gallery from the viewer's start. Each test runs inside a CloudStart and
 * empties the library's static project list. It then seeds local projects through the product's
 * own create call and cloud project records in the cloud store, starts the viewer and signs in.
 * The static helpers read the controller's elements and reduce them to the sorted titles that pass
 * its filter. They also click combo items, buttons and the confirmation box, running the player
 * loop between steps. ForgetProjects has to come before StartViewer, since the list is static and
 * would otherwise still hold projects an earlier test in the process made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Program.Tests.Cloud;
using ui.common;
using ui.text;
using ui.screens.gallery.mvc;
using Xunit;

namespace Program.Tests.Service
{
	// The projects gallery through the viewer's start, with the local service and the cloud stand-in running.
	[Collection("PlayerLoop")]
	public class GalleryTests
	{
		/// <summary>A new start knows no project yet: the library's project list (static, one a process) is emptied.</summary>
		internal static void ForgetProjects()
		{
			// The list is a private static field, so it is reached by reflection with
			// GetValue(null) and cast to IList to clear it without naming its element type; if the
			// field were renamed, GetField would return null and GetValue would throw
			// NullReferenceException.
			var list = (System.Collections.IList)typeof(amazon.lib.RevisionControl).GetField("projectsList", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
			list.Clear();
		}

		/// <summary>
		/// Takes a fresh snapshot of every element the controller enumerates, filtered out or not,
		/// so callers can poll it again as the gallery fills.
		/// </summary>
		internal static List<GalleryElementModel> Elements()
		{
			var list = new List<GalleryElementModel>();
			ProjectsScreen.Instance.Controller.ForEach(list.Add);
			return list;
		}

		/// <summary>A local project made in the viewer's working folder by the product's own code (as a new project is).</summary>
		internal static string MakeLocalProject(CloudStart start, string name)
		{
			// The working folder is pointed at ViewerFolder/Persistent before the create call;
			// NewProjectTests checks a new project lands there as a folder named "P_" plus the
			// project's name.
			var folder = Path.Combine(start.ViewerFolder, "Persistent");
			Directory.CreateDirectory(folder);
			vib.Utils.GlobalConfig.WorkingFolder = folder;
			vib.Project project;
			var res = amazon.lib.RevisionControl.Prj4_CreateProject(new amazon.lib.RevisionControl.CreateProjectParams { name = name }, out project);
			// The result's own text is the failure message, so a failed create reports why.
			Assert.True(res.IsOk, res.ToString());
			// The path is read before Dispose; the archiving test strips its extension to get the
			// project folder it expects to vanish.
			string path = project.GetProjectReference().FilePath;
			project.Dispose();
			return path;
		}

		/// <summary>A cloud project the stand-in holds (owner and members by account id), with one revision.</summary>
		internal static void AddCloudProject(CloudStart start, string id, string title, int owner, params int[] members)
		{
			// One record a call; for example "p-bridge" with owner 2 and members [1] is stored
			// with a single revision numbered 1 whose author is the owner.
			start.Cloud.Store.UpdateRecords("projects", records =>
			{
				var r = new LitJson.JsonData();
				r["id"] = id;
				r["title"] = title;
				r["owner"] = owner;
				var m = new LitJson.JsonData();
				// Typing the members value as an array keeps it an empty JSON array when no member
				// ids are given, as for "Riverside school", instead of an untyped value.
				m.SetJsonType(LitJson.JsonType.Array);
				foreach (var member in members)
					m.Add(member);
				r["members"] = m;
				r["created"] = "2026-01-05T10:00:00";
				var rev = new LitJson.JsonData();
				rev["number"] = 1;
				rev["size"] = 2048;
				rev["author"] = owner;
				rev["created"] = "2026-01-05T10:00:00";
				var revs = new LitJson.JsonData();
				revs.Add(rev);
				r["revisions"] = revs;
				return records.Add(r);
			});
		}

		/// <summary>Picks an item of one of the gallery's combo boxes (its id) as a user clicks it.</summary>
		internal static void Pick(string comboPath, int id)
		{
			// The combo is found by its full scene path and its item by id, not by position; after
			// the click the player loop runs so the new filter applies before Shown is read.
			var combo = UnityEngine.GameObject.Find(comboPath).GetComponent<ExpandableComboBox>();
			combo.Items.Find(id).holder.FireOnClick();
			UnityEngine.PlayerLoopHost.Run(2);
		}

		internal static string[] Shown()
		{
			var controller = ProjectsScreen.Instance.Controller;
			// Only elements passing the controller's filter count, and titles are sorted here, so
			// assertions do not depend on the gallery's own order; with no filter the first test
			// gets Depot, Harbour office, Old bridge, Riverside school.
			return Elements().Where(controller.HasBeenPassedFilter).Select(e => e.Title).OrderBy(t => t).ToArray();
		}

		// The gallery lists the local projects of the working folder and the cloud projects the account sees; the storage
		// filter narrows the list to the local or the cloud ones.
		[Fact]
		public void TheGalleryListsLocalAndCloudProjectsAndItsFilterNarrowsThem()
		{
			using (var start = new CloudStart())
			{
				ForgetProjects();
				MakeLocalProject(start, "Harbour office");
				MakeLocalProject(start, "Depot");	// a fourth tile: the first row's last lies under the order's "by name"
				// The signed-in account is expected to be account 1: it owns p-school and is a
				// member of p-bridge, but has no part in p-other, which must not be listed.
				AddCloudProject(start, "p-school", "Riverside school", 1);
				AddCloudProject(start, "p-bridge", "Old bridge", 2, 1);
				AddCloudProject(start, "p-other", "Not shared", 2);
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				Assert.Equal("PROJECTS_GALLERY_SCREEN", CloudStart.State);

				// The cloud projects arrive asynchronously, so the loop is polled until exactly
				// four elements exist; the failure message lists the titles seen.
				Assert.True(ServiceLinkTests.RunUntil(() => Elements().Count == 4), string.Join(", ", Elements().Select(e => e.Title)));
				Assert.Equal(new[] { "Depot", "Harbour office", "Old bridge", "Riverside school" }, Shown());

				// the search (text typed into it with the mouse at its place) narrows the list; the order's button folds out
				// its items, by name picked (by date at start)
				var search = Field<SimpleFilterViewImpl>(ProjectsScreen.Instance, "searchView").TextField;
				// "river" is expected to match "Riverside school" regardless of case; typing an
				// empty text afterwards restores all four before the order is changed.
				CloudStart.Type(search, "river");
				UnityEngine.PlayerLoopHost.Run(5);
				Assert.Equal(new[] { "Riverside school" }, Shown());
				CloudStart.Type(search, "");
				UnityEngine.PlayerLoopHost.Run(5);
				var order = Field<ExpandableComboBox>(ProjectsScreen.Instance, "orderBy");
				// The first click must unfold the list and the item's click must both set ByName
				// on the controller and fold the list again.
				CloudStart.ClickAt(order.ToggleButon);
				Assert.True(order.Expanded);
				CloudStart.ClickAt(order.Items.Find((int)GalleryScrollView.SortingTypeEnum.ByName).holder);
				Assert.Equal(GalleryScrollView.SortingTypeEnum.ByName, ProjectsScreen.Instance.Controller.SortingType);
				Assert.False(order.Expanded);

				Pick("Scene/ProjectsScreen/filter/storageFilterComboBox", 2);	// local
				Assert.Equal(new[] { "Depot", "Harbour office" }, Shown());
				Pick("Scene/ProjectsScreen/filter/storageFilterComboBox", 1);	// cloud
				Assert.Equal(new[] { "Old bridge", "Riverside school" }, Shown());
			}
		}

		static T Field<T>(object target, string name)
		{
			return (T)CloudStart.Get(target, name);
		}

		/// <summary>Clicks a button of an element's view (its edit menu, in edit mode: the gallery's edit button, then the
		/// element's), then OK in the confirmation that asks, with the mouse at their places.</summary>
		static void ClickAndConfirm(GalleryElementModel element, string button)
		{
			// The gallery's edit button is pressed only when elements are not already in edit
			// mode, so a second call in the same test does not press it again.
			if (!Field<bool>(ProjectsScreen.Instance, "AreElementsInEditMode"))
				CloudStart.ClickAt(Field<Area>(ProjectsScreen.Instance, "editButton"));
			CloudStart.ClickAt(Field<Area>(element.View, "editButton"));
			CloudStart.ClickAt(Field<Area>(element.View, button));
			// The action must raise a visible MessageBoxWindow; its OK is what carries out the
			// delete or unsubscribe.
			var box = CloudStart.Instance("MessageBoxWindow");
			Assert.True(((MessageBoxWindow)box).Visible);
			CloudStart.ClickAt(Field<Element>(box, "okButton"));
		}

		// The owner deletes a cloud project from its element: the stand-in archives it and the gallery shows it archived
		// (among the inactive projects, no longer among the cloud ones). Deleting a local project removes its folder and its
		// element. Each from the element's menu in edit mode, with the mouse.
		[Fact]
		public void ArchivingACloudProjectAndClearingALocalOneChangeTheCloudAndTheFolder()
		{
			using (var start = new CloudStart())
			{
				ForgetProjects();
				var local = MakeLocalProject(start, "Harbour office");
				// With "Harbour office" and the school this gives nine elements.
				for (int i = 1; i <= 7; i++)	// tiles enough for the second row's to lie under the confirmation's OK
					MakeLocalProject(start, "Depot " + i);
				AddCloudProject(start, "p-school", "Riverside school", 1);
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				// Every element needs a View, because ClickAndConfirm reads the buttons from the
				// element's view.
				Assert.True(ServiceLinkTests.RunUntil(() => Elements().Count == 9 && Elements().All(e => e.View != null)));

				var harbour = Elements().Single(e => e.Title == "Harbour office");
				ClickAndConfirm(harbour, "deleteElement");	// its delete (a local project's: its menu's one item)
				// The project folder is the created file path with its extension removed.
				Assert.False(Directory.Exists(Path.ChangeExtension(local, null)));
				Assert.DoesNotContain("Harbour office", Elements().Select(e => e.Title));

				ClickAndConfirm(Elements().Single(e => e.Title == "Riverside school"), "deleteFromCloudElement");	// its delete (a cloud project's)
				// Record 0 is the only project record seeded, so the archive flag is read from it
				// directly.
				var record = start.Cloud.Store.ReadRecords("projects")[0];
				Assert.True((bool)record["archived"]);
				var school = (ProjectElementModel)Elements().Single(e => e.Title == "Riverside school");
				// The element stays in the gallery; only its detail text turns to the archived
				// text.
				Assert.Equal(aux.UserText.Archived, school.DetailInformation);
				Pick("Scene/ProjectsScreen/filter/storageFilterComboBox", 1);	// cloud: the active cloud projects
				Assert.Empty(Shown());
				Pick("Scene/ProjectsScreen/filter/storageFilterComboBox", 4);	// inactive: archived or suspended
				Assert.Equal(new[] { "Riverside school" }, Shown());
			}
		}

		// A member leaves a cloud project (no local copy here) from its element: the stand-in takes her out of its
		// members, the element goes, and clearing the project's (absent) cache logs no error.
		[Fact]
		public void AMemberUnsubscribesFromACloudProjectWithNoLocalCopy()
		{
			using (var start = new CloudStart())
			{
				ForgetProjects();
				AddCloudProject(start, "p-bridge", "Old bridge", 2, 1);
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				Assert.True(ServiceLinkTests.RunUntil(() => Elements().Any(e => e.Title == "Old bridge" && e.View != null)));
				var errors = new List<string>();
				// Anything logged above Warning level, errors and exceptions included, counts as
				// an error.
				UnityEngine.Application.LogCallback onLog = (message, stack, type) => { if (type != UnityEngine.LogType.Log && type != UnityEngine.LogType.Warning) errors.Add(message); };
				UnityEngine.Application.logMessageReceived += onLog;
				// The handler is removed in finally, because logMessageReceived is static and
				// would otherwise keep collecting messages in later tests.
				try
				{
					ClickAndConfirm(Elements().Single(e => e.Title == "Old bridge"), "unsubscribeElement");
				}
				finally
				{
					UnityEngine.Application.logMessageReceived -= onLog;
				}

				Assert.Empty(errors);
				// The project had account 1 as its only member, so after leaving, its members
				// array must be empty.
				Assert.Equal(0, start.Cloud.Store.ReadRecords("projects")[0]["members"].Count);
				Assert.DoesNotContain("Old bridge", Elements().Select(e => e.Title));
			}
		}
	}
}
