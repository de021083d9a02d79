using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Tools
{
	// Job 16 through the start with the demo project open in 3D: the toolbar's view points button shows the view
	// points panel; its add button saves the camera's place as a view point of the project (Prj4_AddUserViewPoint),
	// listed in the panel; its title renamed, found by the panel's filter (a filter with no match: the panel says
	// "no matches"), and a click on it flies the camera back there.
	[Collection("PlayerLoop")]
	public class ViewPointsTests
	{
		// The toolbar's home button flies the camera to the project's home view point (the demo's: at eye height before
		// the building's west side, looking east).
		[Fact]
		public void TheHomeButtonFliesToTheProjectsHomeViewPoint()
		{
			using (DemoStart.Open())
			{
				var camera = aux.UnityHelpers.Camera3d.transform;
				var home = camera.position;
				Input.HostPress(KeyCode.W);
				PlayerLoopHost.Run(10);
				Input.HostRelease(KeyCode.W);
				PlayerLoopHost.Run(2);
				Assert.True((camera.position - home).magnitude > 0.5f);
				Assert.Equal("demo-home", ((ui.panel.ViewPointsPanel)CloudStart.Instance("ui.panel.ViewPointsPanel")).HomeViewPoint.GUID);

				DemoStart.Click("ui.screens.MainToolbar", "home");
				PlayerLoopHost.Run(120);
				Assert.True((camera.position - new Vector3(-12, 1.7f, 0)).magnitude < 0.01f, camera.position.ToString());
				Assert.True(Vector3.Angle(camera.forward, Vector3.right) < 0.1f, camera.forward.ToString());
			}
		}

		[Fact]
		public void AViewPointSavedIsListedRenamedFoundAndFliesTheCameraBack()
		{
			using (DemoStart.Open())
			{
				DemoStart.Click("ui.screens.MainToolbar", "viewPoints");
				var panel = CloudStart.Instance("ui.panel.ViewPointsPanel");
				Assert.Same(panel, CloudStart.Get(CloudStart.Instance("ui.screens.RightPanel"), "Child"));
				var camera = aux.UnityHelpers.Camera3d.transform;

				Input.HostPress(KeyCode.W);
				PlayerLoopHost.Run(10);
				Input.HostRelease(KeyCode.W);
				PlayerLoopHost.Run(2);
				var saved = camera.position;
				CloudStart.Click(CloudStart.Get(panel, "addViewPoint"));

				var models = ((System.Collections.Generic.IDictionary<string, ui.panel.ViewPointModel>)CloudStart.Get(panel, "viewPoints")).Values.Where(m => !m.IsHome).ToArray();
				Assert.Single(models);
				var model = models[0];
				Assert.NotNull(model.PViewPoint);
				var title = (ui.text.TextControl)CloudStart.Get(model.View, "title");
				Assert.Equal(model.Name, title.Title);

				// renamed as the user types into the focused title and leaves it
				Assert.True(title.Focused);
				title.Value = "Entrance";
				title.unFocus();
				PlayerLoopHost.Run(2);
				Assert.Equal("Entrance", model.Name);
				// the project holds it under its new name, at the camera's place
				var stored = ProjectOpener.Instance.LoadedProject.Prj4_GetViewPoints().Single(v => v.UUID == model.GUID);
				Assert.Equal("Entrance", stored.sViewPoint.name);
				Assert.True((new Vector3((float)stored.sViewPoint.camera.position.x, (float)stored.sViewPoint.camera.position.y, (float)stored.sViewPoint.camera.position.z) - saved).magnitude < 0.01f);

				var search = ((SimpleFilterViewImpl)CloudStart.Get(panel, "searchView")).TextField;
				var scrollView = (ui.iGUIScrollViewExtented)CloudStart.Get(panel, "scrollView");
				var filtered = (System.Collections.IDictionary)CloudStart.Get(panel, "filteredElements");
				search.Value = "nothing like it";
				PlayerLoopHost.Run(2);
				Assert.Equal(0, filtered.Count);
				Assert.Equal(aux.UserText.NoMatchesFound, scrollView.NoElementsMessage);
				search.Value = "entr";
				PlayerLoopHost.Run(2);
				Assert.Equal(1, filtered.Count);
				Assert.NotNull(model.View);

				Input.HostPress(KeyCode.S);
				PlayerLoopHost.Run(20);
				Input.HostRelease(KeyCode.S);
				PlayerLoopHost.Run(2);
				Assert.True((camera.position - saved).magnitude > 0.5f);
				CloudStart.Click(CloudStart.Get(model.View, "actionButton"));
				PlayerLoopHost.Run(120);
				Assert.True((camera.position - saved).magnitude < 0.01f, camera.position + " for " + saved);
			}
		}
	}
}
