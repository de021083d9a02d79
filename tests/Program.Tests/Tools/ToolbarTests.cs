using System;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Tools
{
	// The tools on the model (jobs 11-16) as far as they go without a scene: the README's start (the cloud stand-in,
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

		// Job 11: the minimap opens from the scene only; from the projects gallery (no scene open) the map button
		// leaves the state as it is.
		[Fact]
		public void TheMapButtonWithNoSceneLeavesTheGallery()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				Assert.Equal("PROJECTS_GALLERY_SCREEN", CloudStart.State);

				ObjectInfoTests.Click(Program.Tests.Galleries.ScreenshotsTests.At((iGUI.iGUIElement)Button("ui.screens.MainToolbar", "mapMode")), 1);

				Assert.Equal("PROJECTS_GALLERY_SCREEN", CloudStart.State);
				Assert.True((bool)CloudStart.Get(CloudStart.Instance("iGUIMinimap"), "Minimized"));
			}
		}

		// Job 16: the view points button puts the view points panel in the right panel (job 14's objects button, in the
		// left panel, is reached in the scene: LayersTests).
		[Fact]
		public void TheViewPointsButtonFillsTheRightPanel()
		{
			using (var start = new CloudStart())
			{
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");

				ObjectInfoTests.Click(Program.Tests.Galleries.ScreenshotsTests.At((iGUI.iGUIElement)Button("ui.screens.MainToolbar", "viewPoints")), 1);
				Assert.Same(CloudStart.Instance("ui.panel.ViewPointsPanel"), RightPanelChild());
			}
		}
	}
}
