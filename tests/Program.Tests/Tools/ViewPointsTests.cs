/*
 * Moves the camera by holding the W or S key for a number of frames, then works the view points
 * panel and the home button. Results are checked in three places: the panel's models, the loaded
 * project's Prj4_GetViewPoints and the camera's transform. A flight to a view point gets 120
 * frames before the camera's position is compared within 0.01. The second test is one chain of
 * steps, each depending on the last: the first saved view point is renamed, made home and kept,
 * and a second one is saved only to be deleted.
 */
using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Tools
{
	// The view points through the start with the demo project open in 3D, with the mouse at each element's middle: the toolbar's
	// view points button shows the view points panel; its add button saves the camera's place as a view point of the
	// project (Prj4_AddUserViewPoint), listed in the panel; its title named, found by the panel's filter (a filter with
	// no match: the panel says "no matches"), a click on it flies the camera back there; renamed, made the home one, a
	// second one deleted in the delete mode, the panel closed.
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
				// Ten frames of W move the camera more than 0.5, so the flight home below is a
				// real move.
				PlayerLoopHost.Run(10);
				Input.HostRelease(KeyCode.W);
				PlayerLoopHost.Run(2);
				Assert.True((camera.position - home).magnitude > 0.5f);
				Assert.Equal("demo-home", ((ui.panel.ViewPointsPanel)CloudStart.Instance("ui.panel.ViewPointsPanel")).HomeViewPoint.GUID);

				LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("ui.screens.MainToolbar"), "home"));
				// The 120 frames cover the flight to home at x -12 and eye height 1.7, facing +x.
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
				LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("ui.screens.MainToolbar"), "viewPoints"));
				var panel = CloudStart.Instance("ui.panel.ViewPointsPanel");
				// This reads any holder's named field as an iGUIElement, for the many clicks that
				// follow.
				System.Func<object, string, iGUI.iGUIElement> element = (holder, name) => (iGUI.iGUIElement)CloudStart.Get(holder, name);
				Assert.Same(panel, CloudStart.Get(CloudStart.Instance("ui.screens.RightPanel"), "Child"));
				var camera = aux.UnityHelpers.Camera3d.transform;

				Input.HostPress(KeyCode.W);
				PlayerLoopHost.Run(10);
				Input.HostRelease(KeyCode.W);
				PlayerLoopHost.Run(2);
				var saved = camera.position;
				LayersTests.ClickAt(element(panel, "addViewPoint"));

				// Leaving out the home view point leaves exactly the new one, and Single fails if
				// there are none or two.
				var models = ((System.Collections.Generic.IDictionary<string, ui.panel.ViewPointModel>)CloudStart.Get(panel, "viewPoints")).Values.Where(m => !m.IsHome).ToArray();
				Assert.Single(models);
				var model = models[0];
				Assert.NotNull(model.PViewPoint);
				var title = (ui.text.TextControl)CloudStart.Get(model.View, "title");
				Assert.Equal(model.Name, title.Title);

				// named as the user types into the focused title and leaves it (a click elsewhere: the list's empty place)
				System.Action elsewhere = () => LayersTests.ClickAt(element(panel, "scrollView"));
				// A newly added view point's title already has focus, so typing needs no click
				// first.
				Assert.True(title.Focused);
				CloudStart.Type(title, "Entrance");
				Assert.Equal("Entrance", title.Value);
				elsewhere();
				Assert.False(title.Focused);
				// The typed name reaches the model only when the title loses focus.
				Assert.Equal("Entrance", model.Name);
				var search = ((SimpleFilterViewImpl)CloudStart.Get(panel, "searchView")).TextField;
				// the project holds it under its new name, at the camera's place
				var stored = ProjectOpener.Instance.LoadedProject.Prj4_GetViewPoints().Single(v => v.UUID == model.GUID);
				Assert.Equal("Entrance", stored.sViewPoint.name);
				// The stored position's components are cast to float and compared with the
				// camera's place captured before the add.
				Assert.True((new Vector3((float)stored.sViewPoint.camera.position.x, (float)stored.sViewPoint.camera.position.y, (float)stored.sViewPoint.camera.position.z) - saved).magnitude < 0.01f);

				var scrollView = (ui.iGUIScrollViewExtented)CloudStart.Get(panel, "scrollView");
				var filtered = (System.Collections.IDictionary)CloudStart.Get(panel, "filteredElements");
				CloudStart.Type(search, "nothing like it");
				// Two frames let the filter rebuild filteredElements before it is counted.
				PlayerLoopHost.Run(2);
				Assert.Equal(0, filtered.Count);
				Assert.Equal(aux.UserText.NoMatchesFound, scrollView.NoElementsMessage);
				CloudStart.Type(search, "entr");
				PlayerLoopHost.Run(2);
				Assert.Equal(1, filtered.Count);
				Assert.NotNull(model.View);
				elsewhere();	// the filter left: the keys move the camera again
				Assert.False(search.Focused);

				Input.HostPress(KeyCode.S);
				PlayerLoopHost.Run(20);
				Input.HostRelease(KeyCode.S);
				PlayerLoopHost.Run(2);
				// S held for 20 frames moves the camera away from the saved place, so the flight
				// back is a real move.
				Assert.True((camera.position - saved).magnitude > 0.5f);
				LayersTests.ClickAt(element(model.View, "actionButton"));
				PlayerLoopHost.Run(120);
				Assert.True((camera.position - saved).magnitude < 0.01f, camera.position + " for " + saved);

				// renamed: the row picked again (the camera's arrival marks it changed: its button takes the click, then its
				// title does), its title clicked and typed into
				LayersTests.ClickAt(element(model.View, "actionButton"));
				PlayerLoopHost.Run(20);
				LayersTests.ClickAt(title);
				Assert.True(title.Focused);
				CloudStart.Type(title, "Main entrance");
				elsewhere();
				Assert.Equal("Main entrance", model.Name);
				// The rename is written to the project's view point too, which is looked up by the
				// model's GUID.
				Assert.Equal("Main entrance", ProjectOpener.Instance.LoadedProject.Prj4_GetViewPoints().Single(v => v.UUID == model.GUID).sViewPoint.name);

				// made the project's home (the row picked: flown to)
				var typed = (ui.panel.ViewPointsPanel)panel;
				Assert.NotEqual(model.GUID, typed.HomeViewPoint.GUID);
				// The row is picked first so that makeHomeViewPoint acts on it.
				LayersTests.ClickAt(element(model.View, "actionButton"));
				LayersTests.ClickAt(element(panel, "makeHomeViewPoint"));
				Assert.Equal(model.GUID, typed.HomeViewPoint.GUID);

				// deleted: the delete mode's mark on another one's row, then its delete (the home one has no mark: a second
				// one is saved to delete)
				CloudStart.Type(search, "");	// the filter cleared
				elsewhere();
				LayersTests.ClickAt(element(panel, "addViewPoint"));
				// The second one is whichever model is neither the first nor demo-home.
				var second = ((System.Collections.Generic.IDictionary<string, ui.panel.ViewPointModel>)CloudStart.Get(panel, "viewPoints")).Values.Single(m => m.GUID != model.GUID && m.GUID != "demo-home");
				var secondTitle = (ui.text.TextControl)CloudStart.Get(second.View, "title");
				CloudStart.Type(secondTitle, "Stairs");
				elsewhere();
				Assert.Equal("Stairs", second.Name);
				LayersTests.ClickAt(element(panel, "deleteViewPoint"));
				// The delete button switches the panel's visual state, which is read here as text.
				Assert.Equal("DeleteView", CloudStart.Get(panel, "VisualState").ToString());
				var deleteMode = CloudStart.Get(panel, "deleteModeToolbar");
				var mark = element(second.View, "multipleSelectionToDeleteIcon");
				LayersTests.ClickAt(mark);
				// Marking the row adds a flag to the model's visual state, and any other flags it
				// holds are ignored.
				Assert.True(second.VisualState.HasFlag(ui.panel.ViewPointModel.VisualStateEnum.HasBeenMarkedToDelete));
				LayersTests.ClickAt(element(deleteMode, "delete"));
				Assert.Equal("MEASSAGE_BOX", CloudStart.State);	// asked first: its OK
				LayersTests.ClickAt(element(CloudStart.Instance("MessageBoxWindow"), "okButton"));
				// RunUntil polls the project's view points until the deleted one is gone, bounded
				// by 5000, before the asserts run.
				Program.Tests.Service.ServiceLinkTests.RunUntil(() => !ProjectOpener.Instance.LoadedProject.Prj4_GetViewPoints().Any(v => v.UUID == second.GUID), 5000);
				Assert.DoesNotContain(ProjectOpener.Instance.LoadedProject.Prj4_GetViewPoints(), v => v.UUID == second.GUID);
				// Only the marked view point is removed, and the home one stays.
				Assert.Contains(ProjectOpener.Instance.LoadedProject.Prj4_GetViewPoints(), v => v.UUID == model.GUID);

				// the panel's close closes it
				LayersTests.ClickAt(element(panel, "closeButton"));
				// The panel's close minimizes the whole right panel.
				Assert.True(ui.screens.RightPanel.Instance.Minimized);
			}
		}
	}
}
