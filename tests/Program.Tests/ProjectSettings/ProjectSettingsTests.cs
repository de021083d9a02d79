/*
 * Runs the viewer's UI end to end inside the player loop, with the local cloud and its store, and
 * checks that the project settings, save as and share screens write what the project or the
 * cloud's records then hold. Helpers open a local project from the gallery, or a cloud project's
 * local copy passed to a restarted start. Other helpers click at element positions, type with keys
 * and step frames, and read private fields by name through CloudStart.Get. Each instance collects
 * exceptions from the engine log. Dispose unhooks the log, closes the loaded project, clears the
 * editor and restores the platform.
 */
using System;
using System.Linq;
using Program.Tests.Cloud;
using Program.Tests.Service;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Program.Tests.ProjectSettings
{
	// The project settings through the viewer's start, with the local service and the cloud stand-in running:
	// a project opened from the gallery, its settings screens reached through the toolbar's edit-project menu.
	[Collection("PlayerLoop")]
	public class ProjectSettingsTests : IDisposable
	{
		/// <summary>
		/// Captured when the instance is built, so Dispose can put back the platform after a test
		/// has started the Windows player.
		/// </summary>
		readonly RuntimePlatform hostPlatform = Application.platform;
		// The exceptions the engine logs while a test runs (the screens' busy indicator, with no frames, threw each frame).
		readonly System.Collections.Generic.List<string> exceptions = new System.Collections.Generic.List<string>();

		public ProjectSettingsTests()
		{
			// xUnit builds one instance per test, so each test gets its own hook and its own list;
			// Dispose removes the hook.
			Application.logMessageReceived += OnLog;
		}

		void OnLog(string message, string stack, LogType type)
		{
			// Only exceptions are kept. Tests that must log none assert the list empty at their
			// end.
			if (type == LogType.Exception)
				exceptions.Add(message);
		}

		// What the viewer's quit frees (the project's lock at the service, its issues), so that the next test's viewer
		// opens its own; no editor and the host's platform again, for the next test.
		public void Dispose()
		{
			Application.logMessageReceived -= OnLog;
			OpenProjectTests.CloseLoaded();
			// InstallEditor(null) also resets the cached editor check, so the next test starts
			// with no editor seen.
			InstallEditor(null);
			Application.platform = hostPlatform;
		}

		// The editor (the product's CAD-side app) as its installer records it: its location under HKLM (the registry
		// stand-in's folder); the viewer reads it once a process (RevisionControl.IsEditorAvalable), so the check is
		// made again. null: none installed.
		static void InstallEditor(string location)
		{
			DorviLin.Utils.RegSetString(DorviLin.Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Evvirel4\Editor", "Location", location ?? "");
			foreach (var name in new[] { "isEditorAvalableChecked", "isEditorAvalable" })	// as a new process starts
				typeof(amazon.lib.RevisionControl).GetField(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, false);
		}

		static vib.Project Loaded { get { return ProjectOpener.Instance.LoadedProject; } }

		static void Run(int frames = 10)
		{
			PlayerLoopHost.Run(frames);
		}

		// A user's action, as the engine runs it: an exception a callback throws is logged, the frame goes on.
		static void Do(Action action)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				// Swallowing the exception lets the test go on to its own asserts; the logged
				// exception still reaches the exceptions list through OnLog.
				Debug.LogException(e);
			}
		}

		static void Click(Button button)
		{
			// A left-button click built on the current event system and sent straight to the
			// button, not by mouse position.
			Do(() => button.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }));
			// Ten frames, so what the click started has run before the caller asserts.
			Run();
		}

		// A click with the mouse at a Unity UI element's middle, once the screen it lies on has stopped sliding in.
		static void ClickAt(Component element)
		{
			var screen = element.GetComponentInParent<ui5.Screen5>();
			// Waits up to 3000 ms for the Screen5 holding the element to finish animating, since a
			// click at the middle of a sliding element can land off it.
			Assert.True(ServiceLinkTests.RunUntil(() => !screen.IsInTheProcessOfAnimation, 3000), screen.name + " still moves");
			Program.Tests.Sheets.SheetsImportTests.ClickAt(element);
			Run();
		}

		// A text field clicked with the mouse at its middle, emptied with Backspace and the text typed.
		static void Type(InputField field, string text)
		{
			ClickAt(field);
			// One Backspace for each character the field holds before typing. For "Harbour office"
			// that is 14 presses, which leaves the field empty.
			for (int i = field.text.Length; i > 0; i--)
				CloudStart.Press(KeyCode.Backspace);
			Input.HostType(text);
			Run();
			// Fails here if the click missed the field or the keys did not reach it.
			Assert.Equal(text, field.text);
		}

		// The top toolbar's share button, with the mouse at its place: the share screen (its busy indicator hidden: no
		// request runs); answers its panel.
		static object OpenShare()
		{
			// The share element is found by field name on the toolbar instance and clicked at its
			// place; 30 frames let the share screen open.
			CloudStart.ClickAt(Field<ui.common.Element>(CloudStart.Instance("SuperTopToolbar"), "shareProjectElement"));
			Run(30);
			Assert.Equal("PROJECT_SHARE_SETTINGS_SCREEN", CloudStart.State);
			var screen = CloudStart.Instance("ui5.ShareProjectScreen");
			// A visible busy image while nothing is requested fails the test with this message.
			Assert.False(Field<Component>(screen, "indicator").GetComponent<RawImage>().enabled, "busy with no request running");
			// The panel is answered as object; callers read its members by name through Field.
			return CloudStart.Get(screen, "sharePanel");
		}

		static T Field<T>(object target, string name)
		{
			// Casts what CloudStart.Get answers for the named member; a wrong T throws
			// InvalidCastException.
			return (T)CloudStart.Get(target, name);
		}

		// Signs in, makes a local project in the working folder and opens it from the gallery; answers its path.
		static string OpenLocalProject(CloudStart start, string title)
		{
			string path = GalleryTests.MakeLocalProject(start, title);
			start.StartViewer();
			CloudStart.LogIn("bo@example.org", "secret");
			// Waits up to 5000 ms after login for the title to appear. The element's Action then
			// opens the project as a click on it would.
			Assert.True(ServiceLinkTests.RunUntil(() => GalleryTests.Elements().Any(e => e.Title == title), 5000), "not in the gallery");
			GalleryTests.Elements().First(e => e.Title == title).Action();
			// Loaded reads ProjectOpener.Instance.LoadedProject, so this waits up to 10 s for the
			// open to finish.
			Assert.True(ServiceLinkTests.RunUntil(() => Loaded != null, 10000), "not loaded; state " + CloudStart.State);
			Run();
			return path;
		}

		// A cloud project of the stand-in (its owner and members by account id) with its local copy in the working
		// folder, as the uploader's sync leaves it (the project's files, its bucket the cloud's id; the uploader is the
		// WPF GUI and does not run here); signed in, the viewer is started again with that copy passed to it
		// (fileToOpenUrl=, which sets StartupSettings.ProjectToOpen) and opens it. license: the licence's id the project
		// was made under, as project/create records it (null: none).
		static void OpenCloudProject(CloudStart start, string id, string title, int owner, params int[] members)
		{
			// The macOS player, with no licence recorded on the project.
			OpenCloudProject(start, RuntimePlatform.OSXPlayer, null, id, title, owner, members);
		}

		static void OpenCloudProject(CloudStart start, RuntimePlatform platform, string license, string id, string title, int owner, params int[] members)
		{
			GalleryTests.ForgetProjects();
			GalleryTests.AddCloudProject(start, id, title, owner, members);
			if (license != null)
				start.Cloud.Store.UpdateRecords("projects", records => records.Cast<LitJson.JsonData>().Single(p => p["id"].ToString() == id)["license"] = license);
			string path = GalleryTests.MakeLocalProject(start, title);
			using (var copy = vib.Project.Open(path, null, false, true))
			{
				// Project_Bucket ties the local copy to the cloud id. title_need_commit starts
				// false here, so a true value read later can only come from an edit.
				copy.Prj4_PropSet(vib.db.ProjectPropType.Project_Bucket, id);
				copy.Prj4_PropSet(vib.db.ProjectPropType.title_need_commit, false);
			}
			start.StartViewer();
			CloudStart.LogIn("bo@example.org", "secret");
			aux.Singleton<NetworkControl>.Instance.OnAppQuit();	// it quits: the next start is a new process
			Program.Tests.Collaboration.ShareStart.NewProcess();
			// Set only for the restarted start and cleared in finally whether or not the load
			// succeeded, so no later start opens this path.
			config.StartupSettings.ProjectToOpen = path;
			try
			{
				start.StartViewer(10, null, null, platform);
				Assert.True(ServiceLinkTests.RunUntil(() => Loaded != null, 10000), "not loaded; state " + CloudStart.State);
			}
			finally
			{
				config.StartupSettings.ProjectToOpen = null;
			}
			// The copy, with its bucket set, must not open as a local project.
			Assert.False(Loaded.IsLocal);
			Run();
		}

		// The stand-in's record of a project.
		static LitJson.JsonData Record(CloudStart start, string id)
		{
			// Ids are compared as text, since the JSON value is turned into a string; Single
			// requires exactly one match.
			return start.Cloud.Store.ReadRecords("projects").Cast<LitJson.JsonData>().Single(p => p["id"].ToString() == id);
		}

		// The toolbar's edit-project menu: "properties", "scenes and scheduler" or "visuals", picked in the list its box
		// folds out, with the mouse at their places.
		static void EditMenu(string element)
		{
			var toolbar = CloudStart.Instance("SuperTopToolbar");
			var menu = CloudStart.Get(toolbar, "editProjectMenuController");
			var box = Field<ui.common.ExpandableComboBox>(menu, "editMenuComboBox");
			// The combo box is opened by a click at its toggle, and ten frames later it must
			// report Expanded before an item is picked.
			CloudStart.ClickAt(box.ToggleButon);
			Run(10);
			Assert.True(box.Expanded);
			// Wrapped in Do, so an exception from the item's handler is logged as the engine would
			// log it, rather than ending the test before the state is checked.
			Do(() => CloudStart.ClickAt(Field<ui.common.Element>(menu, element)));
			Run(30);
			Assert.False(box.Expanded);	// the pick folded the list
		}

		// With the demo project open, the edit-project menu's item (enabled: the editor is installed) opens its screen in
		// its state: answers the screen's tab (its content panel).
		static object EditorTab(string item, string state, string screen)
		{
			Assert.True(Loaded != null, "the demo project is not open; state " + CloudStart.State);
			// The item must be enabled before EditMenu clicks it, so a greyed item fails here and
			// not later on the state.
			Assert.True(Field<ui.common.Element>(CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "editProjectMenuController"), item).enabled);
			EditMenu(item);
			Assert.Equal(state, CloudStart.State);
			return CloudStart.Get(CloudStart.Instance(screen), "contentPanelController");
		}

		// A local project's properties by the mouse: the name typed and applied is the project's, its close returns to
		// where the menu was used; its share (the toolbar's share button) shows the local panel, whose upload opens the new
		// project screen for it.
		[Fact]
		public void ALocalProjectsTitleEditedInItsPropertiesIsWhatTheProjectHolds()
		{
			using (var start = new CloudStart())
			{
				string path = OpenLocalProject(start, "Harbour office");

				// The state before the menu is used; the close must lead back to it.
				string opened = CloudStart.State;
				EditMenu("projectPropertiesElement");
				Assert.Equal("PROJECT_PROPERTIES_SETTINGS_SCREEN", CloudStart.State);
				var screen = CloudStart.Instance("ui5.ProjectPropertiesSettingsScreen");
				// The properties screen must open at full size.
				Assert.False((bool)CloudStart.Get(screen, "Minimized"));
				var tab = CloudStart.Get(screen, "contentPanelController");
				var name = Field<InputField>(tab, "projectNameFiled");
				Assert.Equal("Harbour office", name.text);

				Type(name, "Harbour office, east wing");
				ClickAt(Field<Button>(tab, "applyBtn"));

				Assert.Equal("Harbour office, east wing", Loaded.Title);
				// A second open of the file shows the new title was written to disk, not only set
				// on the loaded object.
				using (var held = vib.Project.Open(path, null, true, false))
					Assert.Equal("Harbour office, east wing", held.Title);
				ClickAt(Field<Button>(screen, "close"));
				Assert.Equal(opened, CloudStart.State);

				var panel = OpenShare();
				// A local project shows the local panel and hides the cloud one. Its upload button
				// hands the loaded instance itself to the new project screen.
				Assert.True(Field<RectTransform>(panel, "localPanel").gameObject.activeSelf);
				Assert.False(Field<RectTransform>(panel, "cloudPanel").gameObject.activeSelf);
				ClickAt(Field<Button>(panel, "uploadOnTheCloud"));
				Assert.Equal("NEW_PROJECT_SCREEN", CloudStart.State);
				Assert.Same(Loaded, aux.Singleton<ui5.NewProjectScreen>.Instance.ProjectToUpload);
			}
		}
		// The project menu's save as on a local project: its box offers "<title> - <copy suffix>"; a name typed and its
		// confirm copy the project into the working folder, and the copy opens under that name.
		[Fact]
		public void ALocalProjectSavedAsATypedNameOpensItsCopy()
		{
			using (var start = new CloudStart())
			{
				OpenLocalProject(start, "Depot");
				var toolbar = CloudStart.Instance("SuperTopToolbar");
				CloudStart.ClickAt(Field<ui.common.ExpandableComboBox>(toolbar, "projectMenuComboBox").ToggleButon);
				CloudStart.ClickAt(Field<iGUI.iGUIElement>(toolbar, "projectMenuSaveAsElement"));
				var box = CloudStart.Instance("ProjectSaveAsMessage");
				var name = Field<ui.text.TextControl>(box, "textField");
				// The proposed name is the title, " - " and aux.UserText.copySuffix.
				Assert.Equal("Depot - " + aux.UserText.copySuffix, name.Value);
				CloudStart.Type(name, "Depot annex");
				CloudStart.ClickAt(Field<iGUI.iGUIElement>(box, "confirm"));

				// Polls with RunUntil's default timeout until the loaded project is the copy,
				// titled as typed.
				Assert.True(ServiceLinkTests.RunUntil(() => Loaded != null && Loaded.Title == "Depot annex"));
				// The copy's file in Persistent is P_Depot_01.vimproj, not named after the typed
				// title.
				Assert.Equal(System.IO.Path.Combine(start.ViewerFolder, "Persistent", "P_Depot_01.vimproj"), Loaded.ProjectPath);
				// No exception may be logged during the save as and the reopen.
				Assert.Empty(exceptions);
			}
		}

		// The demo project's scene in the Windows player with no editor installed (no location recorded): the edit-project
		// menu offers what the viewer edits itself, the properties; the scenes and scheduler, lighting and materials and
		// visuals items need the editor (RevisionControl.IsEditorAvalable) and are hidden (EditProjectMenuController.Initialize).
		[Fact]
		public void WithoutTheEditorTheMenusEditorItemsAreHiddenAndThePropertiesOffered()
		{
			// Clears the editor location and its cached check before the start, so the menu is
			// built with no editor found.
			InstallEditor(null);
			// The demo project is opened in the Windows player, the platform whose menu these
			// tests cover.
			using (var start = Program.Tests.Tools.DemoStart.Open(RuntimePlatform.WindowsPlayer))
			{
				Assert.True(Loaded != null, "the demo project is not open; state " + CloudStart.State);
				var menu = CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "editProjectMenuController");
				Assert.True(Field<ui.common.Element>(menu, "projectPropertiesElement").enabled);
				// Each editor item is asserted disabled, with its field name as the failure
				// message.
				foreach (var item in new[] { "sceneAndShedulerElement", "lightingAndMaterialsElement", "visualsElement" })
					Assert.False(Field<ui.common.Element>(menu, item).enabled, item);
			}
		}

		// The demo project's scene open in the Windows player, with the editor installed: the visuals menu item is enabled
		// and opens the visual settings screen; real-time shadows switched on and applied are the scene's settings the
		// project then holds (its editor scene settings), and the editor is asked to apply them (through the service).
		[Fact]
		public void TheVisualSettingsAppliedAreTheScenesSettingsTheProjectHolds()
		{
			// The location is recorded and the cached check reset before the demo start, so the
			// menu built at the start sees an editor.
			InstallEditor("/opt/Evvirel4/Editor.exe");
			using (Program.Tests.Tools.DemoStart.Open(RuntimePlatform.WindowsPlayer))
			{
				// a CAD file in the project (the visuals act on its geometry: without one the item is greyed), the toolbar
				// refreshed as on the project's change
				Loaded.Prj4_AddCad(new System.Collections.Generic.List<string> { "model.rvt" });
				// Refresh is an instance method that is not public. Type.EmptyTypes picks its
				// parameterless overload, which is invoked on the toolbar so the visuals item is
				// enabled by the new CAD file.
				typeof(SuperTopToolbar).GetMethod("Refresh", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, System.Type.EmptyTypes, null).Invoke(CloudStart.Instance("SuperTopToolbar"), null);
				var tab = EditorTab("visualsElement", "PROJECT_VISUAL_SETTINGS_SCREEN", "ui5.VisualSettingsScreen");
				var shadows = Field<ui5.RadioGroup5>(tab, "areShadowsActiveElement");
				Assert.Equal(1, shadows.SelectedItemId);	// off, as the demo scene has them

				// Item Id 0 of the shadows group is on, since 1 is off; clicking its button must
				// make the apply button interactable.
				var on = ((ui5.RadioGroupItem5[])CloudStart.Get(shadows, "items")).Single(i => i.Id == 0);
				Click(on.GetComponentInChildren<Button>());
				Assert.True(Field<Button>(tab, "applyChangesBtton").interactable);
				Click(Field<Button>(tab, "applyChangesBtton"));

				var settings = Loaded.Prj4_EditorSceneSettingsJson();
				// The applied value is read back from the project's editor scene settings JSON,
				// under lm_settings.
				Assert.True((bool)settings["lm_settings"]["isRealtimeShadows"]);
			}
		}

		// The demo project's scene in the Windows player with the editor installed: the scenes and scheduler item is enabled
		// and opens its screen, which shows what the project holds (a local project: the local panel, its sync type; no
		// schedule); the schedule switched on for Monday and Wednesday at 9:30 and applied is the project's schedule (its
		// editor scene settings), and the editor is asked to apply it.
		[Fact]
		public void TheScheduleSetInTheScenesAndSchedulerTabIsWhatTheProjectHolds()
		{
			InstallEditor("/opt/Evvirel4/Editor.exe");
			using (Program.Tests.Tools.DemoStart.Open(RuntimePlatform.WindowsPlayer))
			{
				var tab = EditorTab("sceneAndShedulerElement", "PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN", "ui5.ScenesAndScheluderProjectScreen");
				var sync = CloudStart.Get(tab, "syncSettingsController");
				Assert.True(Field<GameObject>(sync, "localProjectPanel").activeSelf);
				Assert.False(Field<GameObject>(sync, "cloudProjectPanel").activeSelf);
				// The sync type shown must agree with no_sync_vimed: 0 pairs with Partial.
				Assert.Equal(0, Loaded.Prj4_ProjectSettings().no_sync_vimed);	// the demo project syncs its scene: a partial sync
				Assert.Equal((int)ImportAndSync.SyncTypeEnum.Partial, Field<ui5.RadioGroup5>(sync, "syncTypeView").SelectedItemId);
				var panel = CloudStart.Get(tab, "syncSchedulerViewController");
				var scheduler = CloudStart.Get(panel, "schedulerViewController");
				var activity = Field<ui5.RadioGroup5>(scheduler, "activityScheduleControllerElement");
				Assert.Equal(1, activity.SelectedItemId);	// off

				// Find(0) is the on item of the activity group, 1 being off.
				Click(activity.Find(0).GetComponentInChildren<Button>());
				var days = (ui5.RadioGroupItem5[])CloudStart.Get(scheduler, "weekOfDays");
				// Each day is a separate item, clicked in turn; both selections must end up
				// stored.
				Click(days.Single(d => d.Id == (int)ImportAndSync.ScheduleDayEnum.Monday).GetComponentInChildren<Button>());
				Click(days.Single(d => d.Id == (int)ImportAndSync.ScheduleDayEnum.Wednesday).GetComponentInChildren<Button>());
				// Hours and minutes are written straight into the fields; the frames run next let
				// the panel read them before apply.
				Field<InputField>(scheduler, "hoursElement").text = "9";
				Field<InputField>(scheduler, "minutesElement").text = "30";
				Run();
				Assert.True(Field<Button>(panel, "applyButton").interactable);
				Click(Field<Button>(panel, "applyButton"));

				var schedule = Loaded.Prj4_EditorSceneSettingsJson()["schedule"];
				Assert.True((bool)schedule["active"]);
				// Days are stored as flags combined with OR, so Monday and Wednesday read as one
				// int.
				Assert.Equal((int)(ImportAndSync.ScheduleDayEnum.Monday | ImportAndSync.ScheduleDayEnum.Wednesday), (int)schedule["days"]);
				// The time is stored as minutes after midnight: 9 * 60 + 30 = 570.
				Assert.Equal(9 * 60 + 30, (int)schedule["minutes"]);
			}
		}

		// A cloud project in the Windows player with the editor installed: the import and sync tab (scenes and scheduler)
		// shows the cloud panel and the project's sync type (partial: it syncs the scene's file); the full sync chosen is
		// what the project then holds (its local parameters: no_sync_vimed).
		[Fact]
		public void TheSyncTypeChosenInTheImportAndSyncTabIsWhatTheCloudProjectHolds()
		{
			InstallEditor("/opt/Evvirel4/Editor.exe");
			using (var start = new CloudStart())
			{
				// The Windows player, no licence, account 1 as owner and no other members.
				OpenCloudProject(start, RuntimePlatform.WindowsPlayer, null, "p-school", "Riverside school", 1);
				EditMenu("sceneAndShedulerElement");
				Assert.Equal("PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN", CloudStart.State);
				var sync = CloudStart.Get(CloudStart.Get(CloudStart.Instance("ui5.ScenesAndScheluderProjectScreen"), "contentPanelController"), "syncSettingsController");
				Assert.True(Field<GameObject>(sync, "cloudProjectPanel").activeSelf);
				Assert.False(Field<GameObject>(sync, "localProjectPanel").activeSelf);
				var type = Field<ui5.RadioGroup5>(sync, "syncTypeView");
				Assert.Equal(0, Loaded.Prj4_ProjectSettings().no_sync_vimed);
				Assert.Equal((int)ImportAndSync.SyncTypeEnum.Partial, type.SelectedItemId);

				// Picking Full writes no_sync_vimed 1 at once, with no apply step between.
				Click(type.Find((int)ImportAndSync.SyncTypeEnum.Full).GetComponentInChildren<Button>());
				Assert.Equal(1, Loaded.Prj4_ProjectSettings().no_sync_vimed);
				Assert.Equal((int)ImportAndSync.SyncTypeEnum.Full, type.SelectedItemId);
			}
		}

		// Signed in, on a cloud project the account owns, the properties screen: the title applied is the project's at
		// once, kept in its local copy marked for the cloud (title_need_commit: the next sync's commit sends it as
		// project/edit; the sync runs in the uploader, the WPF GUI, which does not run here); the stand-in still holds
		// the old title until then.
		[Fact]
		public void ACloudProjectsTitleAppliedIsTheProjectsAndMarkedForTheCloud()
		{
			using (var start = new CloudStart())
			{
				// Account 2 is added as a member next to owner 1.
				OpenCloudProject(start, "p-school", "Riverside school", 1, 2);
				EditMenu("projectPropertiesElement");
				Assert.Equal("PROJECT_PROPERTIES_SETTINGS_SCREEN", CloudStart.State);
				var tab = CloudStart.Get(CloudStart.Instance("ui5.ProjectPropertiesSettingsScreen"), "contentPanelController");
				// The owner member is filled from the team the cloud answers, so the wait shows
				// the team has arrived before the title is edited.
				Assert.True(ServiceLinkTests.RunUntil(() => CloudStart.Get(tab, "projectOwner") != null, 5000), "no owner from the team");
				var name = Field<InputField>(tab, "projectNameFiled");
				Assert.Equal("Riverside school", name.text);

				Type(name, "Riverside school, gym");
				ClickAt(Field<Button>(tab, "applyBtn"));

				Assert.Equal("Riverside school, gym", Loaded.Title);
				Assert.Equal("Riverside school, gym", Loaded.Prj4_PropAsString(vib.db.ProjectPropType.title));
				Assert.True(Loaded.Prj4_PropAsBool(vib.db.ProjectPropType.title_need_commit));
				// The cloud record keeps the old title: the edit was only marked with
				// title_need_commit, not sent.
				Assert.Equal("Riverside school", (string)Record(start, "p-school")["title"]);
				// The message joins the title label and the applied text, ended with a newline.
				Assert.Equal(aux.UserText.Title + aux.UserText.ChangesApplied + "\n", Field<Text>(tab, "messageText").text);
				Assert.Empty(exceptions);	// none while the settings waited for the cloud
			}
		}

		// Signed in, on a cloud project the account owns, made under the second of its two licences (the stand-in's
		// licenses.json), the properties screen picks that licence and its members, the owner selected; another member of
		// it (not of the project's team nor of the first licence) picked in the owner's list and applied is the project's
		// owner that the stand-in then holds (project/edit team_member_id).
		[Fact]
		public void AMemberPickedAsOwnerAndAppliedIsTheOwnerTheStandInHolds()
		{
			using (var start = new CloudStart())
			{
				// Two licences replace the store's licences, ids 7 and 8, both with role 2; only
				// licence 8 lists a second account.
				start.Cloud.Store.WriteRecords("licenses", LitJson.JsonMapper.ToObject(
					"[{\"id\": 7, \"name\": \"Alm Studio\", \"role\": 2, \"frozen\": false, \"members\": [\"bo@example.org\"]}," +
					" {\"id\": 8, \"name\": \"Harbour Board\", \"role\": 2, \"frozen\": false, \"members\": [\"bo@example.org\", \"ann@example.org\"]}]"));
				// The project record gets licence "8" as text, so the owner list is drawn from
				// that licence's members.
				OpenCloudProject(start, RuntimePlatform.OSXPlayer, "8", "p-quarry", "Quarry Hall", 1);
				EditMenu("projectPropertiesElement");
				var tab = CloudStart.Get(CloudStart.Instance("ui5.ProjectPropertiesSettingsScreen"), "contentPanelController");
				var owners = Field<FilteredScrollPickUser>(tab, "usersList");
				// The owner list is built from the cloud's answer, so the test waits up to 5000 ms
				// for a selection before reading it.
				Assert.True(ServiceLinkTests.RunUntil(() => owners.selected != null, 5000), "no owner list");
				Assert.Equal("bo@example.org", owners.selected.user.EMail);

				ClickAt(Field<ui5.TextButton5>(owners, "toggleBtn").button);
				// items holds one model per account. A row's View may not exist until the list has
				// built it, hence the wait below.
				var ann = ((System.Collections.IEnumerable)CloudStart.Get(owners, "items")).Cast<PickUserModel>().Single(m => m.user.EMail == "ann@example.org");
				Assert.True(ServiceLinkTests.RunUntil(() => ann.View != null, 3000), "no row for ann");
				ClickAt(ann.View.btn.button);
				Assert.Equal("ann@example.org", owners.selected.user.EMail);
				Assert.False(owners.Visible);	// the pick folded the list
				ClickAt(Field<Button>(tab, "applyBtn"));

				// Owner 2 in the record shows the pick was sent to the cloud; it is polled because
				// the request answers asynchronously.
				Assert.True(ServiceLinkTests.RunUntil(() => (int)Record(start, "p-quarry")["owner"] == 2, 5000), "the owner is not handed on");
				Assert.True(ServiceLinkTests.RunUntil(() => Field<Text>(tab, "messageText").text.Contains(aux.UserText.Owner + aux.UserText.ChangesApplied), 5000), Field<Text>(tab, "messageText").text);
			}
		}

		// Signed in, on a cloud project the account owns, the share screen (the toolbar's share button), by the mouse and
		// keys: an e-mail invited with the view access waits invited in the stand-in's team, its row's access button gives
		// it the edit access, its remove button takes the invitation back; each time the list shows what the team holds.
		// An empty e-mail sends nothing (the code returns); a name that is not an e-mail is refused by the cloud, and the
		// panel shows the code's message for it: the team stays as it was. The close returns to where share was used.
		[Fact]
		public void AnInvitedEmailsAccessChangedThenRemovedIsWhatTheStandInsTeamHolds()
		{
			using (var start = new CloudStart())
			{
				OpenCloudProject(start, "p-school", "Riverside school", 1);
				string opened = CloudStart.State;
				var panel = OpenShare();
				// A record without invitations reads as an empty JsonData, whose Count is 0, so
				// the checks below need no key test.
				Func<LitJson.JsonData> invitations = () => { var r = Record(start, "p-school"); return r.ContainsKey("invitations") ? r["invitations"] : new LitJson.JsonData(); };
				var input = Field<InputField>(panel, "inviteInput");
				var invite = Field<Button>(panel, "inviteBtn");

				// Clicked with the field empty: nothing is sent, and the result text stays empty.
				ClickAt(invite);	// the field empty
				Assert.Equal(0, invitations().Count);
				Assert.Equal("", Field<Text>(panel, "resultText").text);
				// A name without a domain, which the cloud refuses; the panel must show the
				// invalid e-mail text, and no invitation may be stored.
				Type(input, "carl");	// not an e-mail: the cloud refuses it, the panel says so
				ClickAt(invite);
				Assert.True(ServiceLinkTests.RunUntil(() => Field<Text>(panel, "resultText").text == aux.UserText.InvalidShareEmails, 5000), Field<Text>(panel, "resultText").text);
				Assert.Equal(0, invitations().Count);

				Type(input, "carl@example.org");
				ClickAt(invite);
				// Two rows after the invitation, the owner and the invited address; one row after
				// the removal below.
				Assert.True(ServiceLinkTests.RunUntil(() => invitations().Count == 1 && Rows(panel).Count == 2, 5000), "not invited");
				Assert.Equal("carl@example.org", (string)invitations()[0]["email"]);
				Assert.Equal((int)amazon.lib.ProjectAccess.View, (int)invitations()[0]["access"]);

				Assert.True(ServiceLinkTests.RunUntil(() => Row(panel, "carl@example.org") != null, 3000), "no row for carl");
				// The row's access button raises the invitation from view to edit. The record and
				// the row's AccessLevel are each polled, since they change at different times.
				ClickAt(Row(panel, "carl@example.org").changeRightsBtn.button);
				Assert.True(ServiceLinkTests.RunUntil(() => (int)invitations()[0]["access"] == (int)amazon.lib.ProjectAccess.Edit, 5000), "access not changed");
				Assert.True(ServiceLinkTests.RunUntil(() => Row(panel, "carl@example.org").user.AccessLevel == (int)amazon.lib.ProjectAccess.Edit, 5000));

				ClickAt(Row(panel, "carl@example.org").removeBtn);
				Assert.True(ServiceLinkTests.RunUntil(() => invitations().Count == 0 && Rows(panel).Count == 1, 5000), "not removed");

				// The close must lead back to the state saved before share was opened.
				ClickAt(Field<Button>(CloudStart.Instance("ui5.ShareProjectScreen"), "close"));
				Assert.Equal(opened, CloudStart.State);
			}
		}

		// On a cloud project the account owns, the share screen's access picked as edit (its second toggle) and an
		// account's e-mail invited: the account joins the stand-in's team with the edit access, and the message says
		// so with the team's size.
		[Fact]
		public void AnAccountInvitedWithTheEditAccessJoinsTheTeamWithItAndTheMessageSaysTheTeamSize()
		{
			using (var start = new CloudStart())
			{
				OpenCloudProject(start, "p-school", "Riverside school", 1);
				var panel = OpenShare();
				var group = Field<ui5.MyRadioGroup>(panel, "canViewEditGroup");
				// Index 0 of the access group is selected first; the second toggle, index 1, is
				// the edit access.
				Assert.Equal(0, group.GetSelected());

				ClickAt(Field<System.Collections.Generic.List<ui5.Toggle5>>(group, "toggles")[1].GetComponent<Button>());
				Assert.Equal(1, group.GetSelected());
				Type(Field<InputField>(panel, "inviteInput"), "ann@example.org");
				ClickAt(Field<Button>(panel, "inviteBtn"));

				Assert.True(ServiceLinkTests.RunUntil(() => Field<Text>(panel, "resultText").text != "", 5000), "no message");
				// The message names the account and the team's size after it joined, as the cloud
				// reports them.
				Assert.Equal("'Ann Berg' joined the team. Team size: 2 of 10.", Field<Text>(panel, "resultText").text);
				// The access map is keyed by account id as text, here "2" for the invited account.
				Assert.Equal((int)amazon.lib.ProjectAccess.Edit, (int)Record(start, "p-school")["access"]["2"]);
				Assert.True(ServiceLinkTests.RunUntil(() => Rows(panel).Any(m => m.user.EMail == "ann@example.org" && m.View != null), 5000), "ann is not in the team list");
			}
		}

		// The share panel's team list: its members (the list builder shows each in a row).
		static System.Collections.Generic.List<ShareUserModel> Rows(object panel)
		{
			// Reads the team list's items by name. Each is a ShareUserModel whose View is set once
			// its row exists.
			var items = (System.Collections.IEnumerable)CloudStart.Get(CloudStart.Get(panel, "teamList"), "items");
			return items.Cast<ShareUserModel>().ToList();
		}

		// A member's row as shown.
		static ShareUserView Row(object panel, string email)
		{
			var row = Rows(panel).SingleOrDefault(m => m.user.EMail == email);
			// null when no member has that e-mail or when its row has not been built yet, which
			// lets callers poll until it appears.
			return row != null ? row.View : null;
		}
	}
}
