/*
 * Drives the new project flow from the top toolbar's project menu to the new project screen, for a
 * local project and for cloud projects under a licence. Tests reach the screens' private fields
 * through CloudStart.Get and click at their places. Between clicks they run the player loop or
 * poll with ServiceLinkTests.RunUntil while the product works asynchronously. The cloud tests also
 * start storage and write "licenses" records before the viewer starts. They wait for the screen's
 * licence model to report IsValid before checking the create button. Every test that ends with a
 * project loaded calls OpenProjectTests.CloseLoaded so the next test starts with none.
 */
using System.IO;
using System.Linq;
using Program.Tests.Cloud;
using ui.screens;
using ui.screens.gallery.mvc;
using ui.screens.revisions;
using Xunit;

namespace Program.Tests.Service
{
	// A new project through the viewer's start: the top toolbar's "new project" opens the new project screen;
	// a name, "local" and "create" make the project in the working folder, and it is the loaded one.
	[Collection("PlayerLoop")]
	public class NewProjectTests
	{
		[Fact]
		public void ANewLocalProjectIsMadeInTheWorkingFolderAndLoaded()
		{
			using (var start = new CloudStart())
			{
				GalleryTests.ForgetProjects();
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				// the top toolbar's project menu opened, its new project button pressed, with the mouse at their places
				var toolbar = CloudStart.Instance("SuperTopToolbar");
				var menu = (ui.common.ExpandableComboBox)CloudStart.Get(toolbar, "projectMenuComboBox");
				// Three clicks on the same toggle check that it unfolds, folds and unfolds again,
				// with the loop run after each so the state settles.
				CloudStart.ClickAt(menu.ToggleButon);
				UnityEngine.PlayerLoopHost.Run(10);
				Assert.True(menu.Expanded);
				CloudStart.ClickAt(menu.ToggleButon);	// a second click at the box folds the list back
				UnityEngine.PlayerLoopHost.Run(10);
				Assert.False(menu.Expanded);
				CloudStart.ClickAt(menu.ToggleButon);
				UnityEngine.PlayerLoopHost.Run(10);
				Assert.True(menu.Expanded);
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(toolbar, "projectMenuNewProject"));	// in the list
				UnityEngine.PlayerLoopHost.Run(5);
				Assert.Equal("NEW_PROJECT_SCREEN", CloudStart.State);
				Assert.False(menu.Expanded);	// the pick folded the list
				// its close returns to the gallery it was opened from; opened again
				var screen = CloudStart.Instance("ui5.NewProjectScreen");
				Sheets.SheetsImportTests.ClickAt((UnityEngine.Component)CloudStart.Get(screen, "close"));
				UnityEngine.PlayerLoopHost.Run(10);
				Assert.Equal("PROJECTS_GALLERY_SCREEN", CloudStart.State);
				// Reopened without running the loop between the two clicks, unlike the first time.
				CloudStart.ClickAt(menu.ToggleButon);
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(toolbar, "projectMenuNewProject"));
				UnityEngine.PlayerLoopHost.Run(5);
				Assert.Equal("NEW_PROJECT_SCREEN", CloudStart.State);

				// the screen's create (greyed while the name is empty: a click makes nothing), its name typed, local, create
				var create = (UnityEngine.UI.Button)CloudStart.Get(screen, "createProjectButton");
				Sheets.SheetsImportTests.ClickAt(create);
				UnityEngine.PlayerLoopHost.Run(5);
				Assert.Null(ProjectOpener.Instance.LoadedProject);
				Assert.Equal("NEW_PROJECT_SCREEN", CloudStart.State);
				TypeName(screen, "Depot");
				// The group's items are picked by position: 0 is the cloud choice in the cloud
				// tests and 2 the local one here.
				Sheets.SheetsImportTests.ClickAt(((UnityEngine.Component[])CloudStart.Get(CloudStart.Get(screen, "publishToGroup"), "items"))[2]);	// local
				Sheets.SheetsImportTests.ClickAt(create);

				Assert.True(ServiceLinkTests.RunUntil(() => ProjectOpener.Instance.LoadedProject != null));
				Assert.Equal("Depot", ProjectOpener.Instance.LoadedProject.Title);
				// The project folder is "P_" plus the typed name, under ViewerFolder/Persistent
				// where MakeLocalProject also creates them.
				Assert.True(Directory.Exists(Path.Combine(start.ViewerFolder, "Persistent", "P_Depot")));
				// in its own session it is a local project, its maker's own: the edit-project menu's properties opens its screen
				var editMenu = CloudStart.Get(toolbar, "editProjectMenuController");
				CloudStart.ClickAt(((ui.common.ExpandableComboBox)CloudStart.Get(editMenu, "editMenuComboBox")).ToggleButon);
				UnityEngine.PlayerLoopHost.Run(10);
				CloudStart.ClickAt((ui.common.Element)CloudStart.Get(editMenu, "projectPropertiesElement"));
				Assert.True(ServiceLinkTests.RunUntil(() => CloudStart.State == "PROJECT_PROPERTIES_SETTINGS_SCREEN"), "state " + CloudStart.State);
				OpenProjectTests.CloseLoaded();
			}
		}

		// The new project screen's name typed at its field, with the mouse at its place.
		static void TypeName(object screen, string name)
		{
			// Clicking the field first gives it focus, so the typed keys reach it.
			Sheets.SheetsImportTests.ClickAt((UnityEngine.Component)CloudStart.Get(screen, "projectNameElement"));
			UnityEngine.Input.HostType(name);
			UnityEngine.PlayerLoopHost.Run(2);
		}

		// The viewer started with no projects remembered, bo signed in, a member of the licence "Studio" (7).
		internal static void StartWithLicence(CloudStart start)
		{
			// The licence record lists members by email; it is written before StartViewer so the
			// signed-in account is a member from the start.
			start.Cloud.Store.WriteRecords("licenses", LitJson.JsonMapper.ToObject("[{\"id\": 7, \"name\": \"Studio\", \"members\": [\"bo@example.org\"]}]"));
			GalleryTests.ForgetProjects();
			start.StartViewer();
			CloudStart.LogIn("bo@example.org", "secret");
		}

		// Signed in with a licence, the screen's cloud choice: an empty title leaves "create" greyed; a title and
		// "create" commit the new project: the stand-in holds it with its revision 1 and its files in the storage;
		// at the next start the gallery lists it among the cloud projects and its show-log lists revision 1.
		[Fact]
		public void ANewCloudProjectIsOnTheCloudWithItsRevision()
		{
			// The storage is disposed before the CloudStart, in the reverse order of the using
			// statements.
			using (var start = new CloudStart())
			using (CloudStart.StartStorage(start))
			{
				StartWithLicence(start);
				var menu = (ui.common.ExpandableComboBox)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "projectMenuComboBox");
				CloudStart.ClickAt(menu.ToggleButon);
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "projectMenuNewProject"));
				var screen = CloudStart.Instance("ui5.NewProjectScreen");
				Sheets.SheetsImportTests.ClickAt(((UnityEngine.Component[])CloudStart.Get(CloudStart.Get(screen, "publishToGroup"), "items"))[0]);	// cloud
				var create = (UnityEngine.UI.Button)CloudStart.Get(screen, "createProjectButton");
				var name = (UnityEngine.UI.InputField)CloudStart.Get(screen, "projectNameElement");
				// The licence model must be valid before the title is typed, so the create
				// button's state depends only on the name.
				Assert.True(ServiceLinkTests.RunUntil(() => (bool)CloudStart.Get(CloudStart.Get(CloudStart.Get(screen, "licensesController"), "Model"), "IsValid")));
				Assert.Equal("", name.text);
				Assert.False(create.interactable);
				TypeName(screen, "Depot");
				Assert.True(ServiceLinkTests.RunUntil(() => create.interactable));
				Sheets.SheetsImportTests.ClickAt(create);

				// Creating a cloud project gets a longer wait (30000) than the other RunUntil
				// calls.
				Assert.True(ServiceLinkTests.RunUntil(() => ProjectOpener.Instance.LoadedProject != null, 30000));
				var record = start.Cloud.Store.ReadRecords("projects")[0];
				string id = (string)record["id"];
				// Title and first revision number are joined into one string so a single assertion
				// checks both: "Depot" and 1 give "Depot 1".
				Assert.Equal(new[] { "Depot 1" }, new[] { (string)record["title"] + " " + (int)record["revisions"][0]["number"] });
				// The uploaded files are looked for under the cloud's DataFolder at
				// storage/projects/<project id>, in any subfolder.
				Assert.NotEmpty(Directory.GetFiles(Path.Combine(start.Cloud.Settings.DataFolder, "storage", "projects", id), "*", SearchOption.AllDirectories));
				OpenProjectTests.CloseLoaded();

				// The project list is forgotten before the second start, so the gallery must learn
				// the project from the cloud, not from memory.
				GalleryTests.ForgetProjects();
				start.StartViewer();
				Assert.True(ServiceLinkTests.RunUntil(() => GalleryTests.Elements().Count > 0));
				GalleryTests.Pick("Scene/ProjectsScreen/filter/storageFilterComboBox", 1);	// cloud
				Assert.Equal(new[] { "Depot" }, GalleryTests.Shown());
				// The only element passing the cloud filter is made the focused item directly,
				// since the show-log button acts on it.
				ProjectsScreen.Instance.Controller.FocusedItem = GalleryTests.Elements().Single(e => ProjectsScreen.Instance.Controller.HasBeenPassedFilter(e));
				((ui.common.Area)CloudStart.Get(ProjectsScreen.Instance, "showLog")).FireOnClick();
				var panel = (RevisionsHistoryPanel)CloudStart.Get(ProjectRevisionsScreen.Instance, "panel");
				Assert.True(ServiceLinkTests.RunUntil(() => panel.LatestRevision != null));
				Assert.Equal("1", ((ui.common.Element)CloudStart.Get(panel.LatestRevision.View, "revisionElement")).Title);	// its row shows revision 1
			}
		}

		// The licence list's rows shown (a row a licence of the account's, in the list's view), top first.
		static string[] LicenceRows()
		{
			// Rows are the active PickLicenseView objects under the list's scroll view; sorting by
			// descending y puts the top row first, as Unity's y grows upward.
			var view = ((UnityEngine.Component)CloudStart.Get(CloudStart.Get(CloudStart.Instance("FilteredScrollPickLicense"), "listBuilder"), "scrollView")).transform;
			return UnityEngine.Object.FindObjectsOfType<PickLicenseView>().Where(v => v.gameObject.activeInHierarchy && v.transform.IsChildOf(view))
				.OrderByDescending(v => v.transform.position.y).Select(v => v.btn.text).ToArray();
		}

		// An account with two licences: the screen's licence box shows the first; clicked, it shows the list of both, whose
		// filter narrows it to the text typed (one that matches none empties it); the second's row picked (the box shows it),
		// a title and create make the cloud project under the second licence, all with the mouse at their places.
		[Fact]
		public void ANewCloudProjectIsMadeUnderTheLicencePickedInTheList()
		{
			using (var start = new CloudStart())
			using (CloudStart.StartStorage(start))
			{
				// Two licences, ids 7 and 8, both listing the account; the box is expected to show
				// the first, "Studio".
				start.Cloud.Store.WriteRecords("licenses", LitJson.JsonMapper.ToObject("[{\"id\": 7, \"name\": \"Studio\", \"members\": [\"bo@example.org\"]}, {\"id\": 8, \"name\": \"Office\", \"members\": [\"bo@example.org\"]}]"));
				GalleryTests.ForgetProjects();
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				var menu = (ui.common.ExpandableComboBox)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "projectMenuComboBox");
				CloudStart.ClickAt(menu.ToggleButon);
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "projectMenuNewProject"));
				var screen = CloudStart.Instance("ui5.NewProjectScreen");
				Sheets.SheetsImportTests.ClickAt(((UnityEngine.Component[])CloudStart.Get(CloudStart.Get(screen, "publishToGroup"), "items"))[0]);	// cloud
				var model = (licenses.LicensesModel)CloudStart.Get(CloudStart.Get(screen, "licensesController"), "Model");
				Assert.True(ServiceLinkTests.RunUntil(() => model.IsValid));
				var list = ((UnityEngine.Component)screen).GetComponent<FilteredScrollPickLicense>();
				var box = (ui5.TextButton5)CloudStart.Get(list, "toggleBtn");
				Assert.Equal("Studio", box.text);

				Sheets.SheetsImportTests.ClickAt(box.button);
				UnityEngine.PlayerLoopHost.Run(5);
				Assert.Equal(new[] { "Studio", "Office" }, LicenceRows());
				Sheets.SheetsImportTests.ClickAt((UnityEngine.Component)CloudStart.Get(list, "filterInput"));
				// "x" matches neither name, so the list empties.
				UnityEngine.Input.HostType("x");
				UnityEngine.PlayerLoopHost.Run(5);
				Assert.Empty(LicenceRows());
				// Backspace removes the "x"; "off" is expected to match "Office" regardless of
				// case, leaving one row.
				CloudStart.Press(UnityEngine.KeyCode.Backspace);
				UnityEngine.Input.HostType("off");
				UnityEngine.PlayerLoopHost.Run(5);
				Assert.Equal(new[] { "Office" }, LicenceRows());
				// The row is found by its text among the active views, as inactive pooled views
				// could carry the same text.
				Sheets.SheetsImportTests.ClickAt(UnityEngine.Object.FindObjectsOfType<PickLicenseView>().Single(v => v.btn.text == "Office" && v.gameObject.activeInHierarchy).btn.button);	// its row
				UnityEngine.PlayerLoopHost.Run(5);
				Assert.Equal("Office", box.text);
				Assert.Equal(8, model.CurrentLicense.id);

				TypeName(screen, "Depot");
				var create = (UnityEngine.UI.Button)CloudStart.Get(screen, "createProjectButton");
				Assert.True(ServiceLinkTests.RunUntil(() => create.interactable));
				Sheets.SheetsImportTests.ClickAt(create);
				Assert.True(ServiceLinkTests.RunUntil(() => ProjectOpener.Instance.LoadedProject != null, 30000));
				var record = start.Cloud.Store.ReadRecords("projects")[0];
				// The record's licence is read as a string and joined to the title, so licence 8
				// gives "Depot 8".
				Assert.Equal("Depot 8", (string)record["title"] + " " + (string)record["license"]);
				OpenProjectTests.CloseLoaded();
			}
		}
	}
}
