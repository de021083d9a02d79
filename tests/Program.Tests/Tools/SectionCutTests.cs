/*
 * Runs one session of the plane cut from start to finish. It opens the cut from the menu, checks
 * where the gizmo starts, drags the mover with mouse presses frame by frame, then checks
 * SceneBuilder2's clipping plane, the shader globals and a pick from above, and finally leaves the
 * screen. PickedFromAbove always casts the same ray, straight down from (2, 10, 1), so the
 * distance it reports is 10 minus the height of the hit.
 */
using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Tools
{
	// The section cut through the start with the demo project open in 3D (navigation mode Revit: the mouse turns the view only
	// with a button held): the main menu's section cut button opens the section cut screen, which puts the cut's
	// gizmo (a horizontal plane two thirds of the way to what the view's centre shows, its mover above it) in the
	// view; dragging the mover down cuts the scene there (SceneBuilder2 clipping: what the renderer and the picking
	// are told).
	[Collection("PlayerLoop")]
	public class SectionCutTests
	{
		// What a pick straight down through the middle of the building finds first.
		static string PickedFromAbove(out float distance)
		{
			SceneBuilder2.RaycastHitObj hit;
			// An out parameter must be set before the early return, so 0 stands for no hit.
			distance = 0;
			if (!SceneBuilder2.Instance.Raycast(new Ray(new Vector3(2, 10, 1), Vector3.down), out hit, 100f))
				return null;
			distance = hit.distance;
			// A hit that is not an Obj is described by its own text and type name, so an
			// unexpected hit shows in the failure message.
			return hit.obj is SceneBuilder2.Obj ? ((SceneBuilder2.Obj)hit.obj).GetColliderDef().name : hit.obj + " " + hit.obj.GetType().Name;
		}

		[Fact]
		public void TheSectionPlaneDraggedDownCutsTheScene()
		{
			using (DemoStart.Open(navigationMode: settings.NavigationModeEnum.Revit))
			{
				var builder = SceneBuilder2.Instance;
				var camera = aux.UnityHelpers.Camera3d;
				LayersTests.Menu("sectionCut");
				Assert.Equal("SECTION_CUT", CloudStart.State);
				var cut = aux.Singleton<SectionCut>.Instance;
				Assert.True(cut.IsActive());
				Assert.False(builder.Clipping);
				float distance;
				Assert.Equal("Meeting 201", PickedFromAbove(out distance));
				// the gizmo: the view's centre shows Office 101's west face (x -4.8) 7.2 ahead; the cut 4.8 ahead, level
				var cutTransform = (Transform)CloudStart.Get(cut, "cutTransform");
				// With the eye at x -12 and height 1.7, going 4.8 ahead puts the cut at x -7.2,
				// which is two thirds of the 7.2 to the face at -4.8.
				Assert.True((cutTransform.position - new Vector3(-7.2f, 1.7f, 0)).magnitude < 1e-3f, cutTransform.position.ToString());
				Assert.True(Vector3.Angle(Vector3.up, cutTransform.forward) < 0.01f, cutTransform.forward.ToString());

				// the mover dragged 60 pixels down: the cut goes down along its normal to where the mouse points
				var mover = (SectionCutMoveObject)CloudStart.Get(cut, "moveObject");
				// The press starts at the mover's projected screen point so that it lands on the
				// mover and begins the drag checked below.
				Input.mousePosition = camera.WorldToScreenPoint(mover.transform.position);
				PlayerLoopHost.Run(1);
				Input.HostPress(KeyCode.Mouse0);
				PlayerLoopHost.Run(1);
				Assert.True(cut.IsDragging());
				Input.mousePosition += new Vector3(0, -60, 0);
				PlayerLoopHost.Run(2);
				Input.HostRelease(KeyCode.Mouse0);
				// Two frames after the release let the drag end before IsDragging is read.
				PlayerLoopHost.Run(2);
				Assert.False(cut.IsDragging());
				float y = cutTransform.position.y;
				// Only bounds are checked: the cut has moved down from 1.7 but stays above 0.
				Assert.True(y < 1.7f && y > 0, y.ToString());

				// the scene is cut above it (0.02 above the gizmo): the renderer's clip values, and a pick from above
				// (which found Meeting 201's top 4.2 down) now passes the upper level and finds Office 101's floor
				Assert.True(builder.Clipping && builder.IsSectionClipping && !builder.IsClippingCube);
				Assert.True(Vector3.Angle(Vector3.up, builder.ClippingPlane.normal) < 0.01f, builder.ClippingPlane.normal.ToString());
				// The plane's distance is -y + 0.02 to four decimals, so a cut at y 1.2 gives
				// -1.18.
				Assert.Equal(-y + 0.02f, builder.ClippingPlane.distance, 4);
				Assert.Equal(1f, Shader.GetGlobalFloat("_IsSectionCut"));
				Assert.Equal(0f, Shader.GetGlobalFloat("_IsCubeCut"));
				Assert.Equal(1f, Shader.GetGlobalFloat("_ClipB1"), 4);
				Assert.Equal(-y + 0.02f, Shader.GetGlobalFloat("_ClipD1"), 4);
				Assert.Equal("Office 101", PickedFromAbove(out distance));
				// A distance of 10 from a start at y 10 puts the hit at y 0, which is Office 101's
				// floor.
				Assert.Equal(10f, distance, 3);

				// the left panel's toggle (beside the screen's plane / box toggle) opens the menu; the screen's close (the mouse
				// at it) leaves the section cut
				LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(ui.screens.LeftPanel.Instance, "minimizeButton"));
				Assert.False(ui.screens.LeftPanel.Instance.Minimized);
				Assert.Equal("SECTION_CUT", CloudStart.State);
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SectionCutScreen"), "close"));
				Assert.Equal("SCENE_SCREEN", CloudStart.State);
				// Closing the screen also switches the cut off.
				Assert.False(cut.IsActive());
			}
		}
	}
}
