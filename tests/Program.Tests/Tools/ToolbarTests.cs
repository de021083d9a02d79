/*
 * Checks toolbar buttons by clicking their elements on screen, with the elements found through
 * private fields via CloudStart.Get. Button and RightPanelChild wrap those lookups. The first test
 * signs in without opening a project and checks that the clicks change nothing. The second opens
 * the demo, fills the right panel, and then opens and closes the about and settings windows one
 * after the other from the scene.
 */
using System;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Tools
{
	// The tools on the model as far as they go without a scene: the README's start (the cloud stand-in,
	// the viewer, signed in with the sample account), then the toolbar's and the menu's buttons as a user presses them.
	[Collection("PlayerLoop")]
	public class ToolbarTests
	{
		static object Button(string screen, string field)
		{
			return CloudStart.Get(CloudStart.Instance(screen), field);
		}

		static object RightPanelChild()
		{
			return CloudStart.Get(CloudStart.Instance("ui.screens.RightPanel"), "Child");
		}

		// The tools' toolbar is the scene's (SceneScreen's common content): in the projects gallery with no project open
		// it is not there, and a click at its map or view points button's place opens neither.
		[Fact]
		public void TheToolsToolbarIsNotInTheGallery()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				Assert.Equal("PROJECTS_GALLERY_SCREEN", CloudStart.State);

				CloudStart.ClickAt((iGUI.iGUIElement)Button("ui.screens.MainToolbar", "mapMode"));
				CloudStart.ClickAt((iGUI.iGUIElement)Button("ui.screens.MainToolbar", "viewPoints"));

				Assert.Equal("PROJECTS_GALLERY_SCREEN", CloudStart.State);
				// The minimap staying minimized shows that the map button's click did nothing, and
				// a null right panel child shows the same for view points.
				Assert.True((bool)CloudStart.Get(CloudStart.Instance("iGUIMinimap"), "Minimized"));
				Assert.Null(RightPanelChild());
			}
		}

		// The view points button puts the view points panel in the right panel; the about and settings windows,
		// opened over it, take their closes' clicks (the panel's minimize button lay under each close).
		[Fact]
		public void TheViewPointsButtonFillsTheRightPanelUnderTheAboutAndSettingsWindows()
		{
			using (DemoStart.Open())
			{
				LayersTests.ClickAt((iGUI.iGUIElement)Button("ui.screens.MainToolbar", "viewPoints"));
				Assert.Same(CloudStart.Instance("ui.panel.ViewPointsPanel"), RightPanelChild());

				// Each anonymous object pairs a window's opening button, its screen, its close
				// field and its state, so both windows go through the same open and close steps.
				foreach (var window in new[] { new { button = "about", screen = "AboutWindow", close = "closeButton", state = "ABOUT_SCREEN" },
					new { button = "preferences", screen = "ui.screens.SettingsWindow", close = "close", state = "SETTINGS_SCREEN" } })
				{
					LayersTests.ClickAt((iGUI.iGUIElement)Button("SuperTopToolbar", window.button));
					Assert.Equal(window.state, CloudStart.State);
					LayersTests.ClickAt((iGUI.iGUIElement)Button(window.screen, window.close));
					// Each close must return to SCENE_SCREEN, so the second window opens from the
					// scene and not over the first one.
					Assert.Equal("SCENE_SCREEN", CloudStart.State);
				}
			}
		}
	}
}
