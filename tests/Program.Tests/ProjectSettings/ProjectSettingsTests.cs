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
	// Job 8 (the project settings) through the viewer's start, with the local service and the cloud stand-in running:
	// a project opened from the gallery, its settings screens reached through the toolbar's edit-project menu.
	[Collection("PlayerLoop")]
	public class ProjectSettingsTests
	{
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
				Debug.LogException(e);
			}
		}

		static void Click(Button button)
		{
			Do(() => button.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }));
			Run();
		}

		static T Field<T>(object target, string name)
		{
			return (T)CloudStart.Get(target, name);
		}

		// Signs in, makes a local project in the working folder and opens it from the gallery; answers its path.
		static string OpenLocalProject(CloudStart start, string title)
		{
			string path = GalleryTests.MakeLocalProject(start, title);
			start.StartViewer();
			GalleryTests.LogIn("bo@example.org", "secret");
			Assert.True(ServiceLinkTests.RunUntil(() => GalleryTests.Elements().Any(e => e.Title == title), 5000), "not in the gallery");
			GalleryTests.Elements().First(e => e.Title == title).Action();
			Assert.True(ServiceLinkTests.RunUntil(() => Loaded != null, 10000), "not loaded; state " + CloudStart.State);
			Run();
			return path;
		}

		// The toolbar's edit-project menu: "properties", "scenes and scheduler" or "visuals".
		static void EditMenu(string element)
		{
			var toolbar = CloudStart.Instance("SuperTopToolbar");
			var menu = CloudStart.Get(toolbar, "editProjectMenuController");
			Do(() => Field<ui.common.Element>(menu, element).FireOnClick());
			Run(30);
		}

		[Fact]
		public void ALocalProjectsTitleEditedInItsPropertiesIsWhatTheProjectHolds()
		{
			using (var start = new CloudStart())
			{
				string path = OpenLocalProject(start, "Harbour office");

				EditMenu("projectPropertiesElement");
				Assert.Equal("PROJECT_PROPERTIES_SETTINGS_SCREEN", CloudStart.State);
				var screen = CloudStart.Instance("ui5.ProjectPropertiesSettingsScreen");
				Assert.False((bool)CloudStart.Get(screen, "Minimized"));
				var tab = CloudStart.Get(screen, "contentPanelController");
				var name = Field<InputField>(tab, "projectNameFiled");
				Assert.Equal("Harbour office", name.text);

				name.text = "Harbour office, east wing";
				var apply = Field<Button>(tab, "applyBtn");
				Click(apply);

				Assert.Equal("Harbour office, east wing", Loaded.Title);
				using (var held = vib.Project.Open(path, null, true, false))
					Assert.Equal("Harbour office, east wing", held.Title);
			}
		}
	}
}
